/*
 * Writes the summary of a recorded (or played back) ghost / pace car run as a spreadsheet: one
 * row per lap, the lap number first and then each throttle sample in its short JSON form.
 */
using System.Collections.Generic;
using System.IO;
using OfficeOpenXml;
using Scorpius;

namespace RaceCoordinator
{
    /// <summary>
    /// Stores recorded or played-back runs as a one-sheet spreadsheet with a row per lap.
    /// </summary>
    public static class RecordingSummary
    {
        /// <summary>
        /// Turns each ghost lap's throttle samples into their short JSON strings, one list per lap
        /// in summary order, and passes them to Save. An empty summary gives a sheet with no rows.
        /// </summary>
        public static void SaveSummaryXLS(string path, bool playback, List<DynamicGhostLapData> summary)
        {
            List<List<string>> laps = new List<List<string>>();
            foreach (DynamicGhostLapData lap in summary)
            {
                List<string> samples = new List<string>();
                foreach (DynamicGhostThrottleData d in lap.samples_)
                {
                    samples.Add(d.ToShortJSON());
                }
                laps.Add(samples);
            }
            Save(path, playback, laps);
        }

        /// <summary>
        /// Same flattening for pace car laps, so both kinds of run share one sheet layout through
        /// Save.
        /// </summary>
        public static void SaveSummaryXLS(string path, bool playback, List<PaceCarLapData> summary)
        {
            List<List<string>> laps = new List<List<string>>();
            foreach (PaceCarLapData lap in summary)
            {
                List<string> samples = new List<string>();
                foreach (PaceCarThrottleData d in lap.samples_)
                {
                    samples.Add(d.ToShortJSON());
                }
                laps.Add(samples);
            }
            Save(path, playback, laps);
        }

        private static void Save(string path, bool playback, List<List<string>> laps)
        {
            using (ExcelPackage package = new ExcelPackage())
            {
                // The sheet's name is the only thing that tells a playback file from a recording.
                ExcelWorksheet sheet = package.Workbook.Worksheets.Add(playback ? "Playback" : "Recording");
                for (int row = 0; row < laps.Count; ++row)
                {
                    // Worksheet cells are 1-based, so lap index 0 goes to sheet row 1. Column 1
                    // holds the zero-based lap index, and samples start at column 2; for example,
                    // laps[2][0] lands in cell (3, 2).
                    sheet.Cells[row + 1, 1].Value = row;
                    for (int col = 0; col < laps[row].Count; ++col)
                    {
                        sheet.Cells[row + 1, col + 2].Value = laps[row][col];
                    }
                }
                package.SaveAs(new FileInfo(path));
            }
        }
    }
}
