/*
 * Records latency samples for ids 0 to 24 against a running time kept for each id, and exports
 * them to an Excel workbook through EPPlus. Each id's time and latency lists start with a 0.0 seed
 * entry and stay the same length, because AddLatency appends to both together. Save writes one
 * worksheet with a colour-coded table and a line chart for each id that has at least one real
 * sample.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using OfficeOpenXml;
using OfficeOpenXml.Drawing.Chart;
using OfficeOpenXml.Table.PivotTable;
using System.Drawing;
using OfficeOpenXml.Style;
using System.IO;

namespace RaceCoordinator
{
    /// <summary>
    /// Scorpius latency data.
    /// </summary>
    public class ScorpiusLatency
    {
        private List<RaceTimer> timers_;
        private List<List<double>> times_;
        private List<List<double>> latencies_;

        public ScorpiusLatency()
        {
            timers_ = new List<RaceTimer>();
            times_ = new List<List<double>>();
            latencies_ = new List<List<double>>();

            // Creates 25 slots, ids 0 through 24, each seeded with a 0.0 time and latency and
            // given its own started timer.
            for (int i = 0; i <= 24; i++ )
            {
                timers_.Add(new RaceTimer());
                times_.Add(new List<double>());
                latencies_.Add(new List<double>());

                times_[i].Add(0.0);
                latencies_[i].Add(0.0);

                timers_[i].Start();
            }
        }

        /// <summary>
        /// Each new time is the previous time plus the id's timer reading, and ids above 24 are
        /// dropped. Latency is taken in seconds, as the thresholds and microsecond conversion in
        /// Save show.
        /// </summary>
        public void AddLatency(int id, double latency)
        {
            if( id <= 24 )
            {
                times_[id].Add(times_[id][times_[id].Count - 1] + timers_[id].Time);
                latencies_[id].Add(latency);
            }
        }

        public void Save(string fullPath)
        {
            // An existing file is deleted first so the package starts empty. If it cannot be
            // removed, the user is warned and nothing is saved.
            FileInfo newFile = new FileInfo(fullPath);

            if (newFile.Exists)
            {
                try
                {
                    newFile.Delete();
                    newFile = new FileInfo(fullPath);
                }
                catch (IOException ex)
                {
                    MessageBox.Show(ex.Message, "Save Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            using(ExcelPackage package = new ExcelPackage(newFile))
            {
                for (int i = 0; i < times_.Count; ++i)
                {
                    // A count above 1 means at least one sample beyond the seed entry. Id 0
                    // becomes sheet "Graph 1".
                    if (times_[i].Count > 1)
                    {
                        ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("Graph " + (i + 1));

                        //Set column names
                        worksheet.Cells[1, 1].Value = "Relative Time (s)";
                        worksheet.Cells[1, 2].Value = "Latency (us)";

                        //Set values and latency colors
                        for (int j = 0; j < times_[i].Count; ++j)
                        {
                            // Rows start at 2, so the 0.0 seed entry lands in row 2 and the
                            // samples follow it.
                            worksheet.Cells[j + 2, 1].Value = times_[i][j];    // Add from 2'nd row.
                            // Seconds become whole microseconds, so 0.0123 becomes 12300.
                            worksheet.Cells[j + 2, 2].Value = (long)(latencies_[i][j] * 1000000.0f);    // Add from 2'nd row.

                            // Latencies above 15 ms are filled red, above 10 ms yellow, and all
                            // others light green.
                            if (latencies_[i][j] > 0.015)
                            {
                                worksheet.Cells[j + 2, 2].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                worksheet.Cells[j + 2, 2].Style.Fill.BackgroundColor.SetColor(Color.Red);
                            }
                            else if (latencies_[i][j] > 0.010)
                            {
                                worksheet.Cells[j + 2, 2].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                worksheet.Cells[j + 2, 2].Style.Fill.BackgroundColor.SetColor(Color.Yellow);
                            }
                            else
                            {
                                worksheet.Cells[j + 2, 2].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                worksheet.Cells[j + 2, 2].Style.Fill.BackgroundColor.SetColor(Color.LightGreen);
                            }
                        }

                        //Create Chart
                        ExcelChart chart = worksheet.Drawings.AddChart("ID " + (i + 1) + " Latency", eChartType.LineMarkers);
                        chart.Title.Text = "Latency";
                        // Places the chart to the right of the two data columns.
                        chart.SetPosition(5, 0, 3, 0);
                        chart.SetSize(640, 480);

                        // The series starts at row 3 to leave out the seed row. With the seed plus
                        // 3 samples, rows 2 to 5 hold data and the chart plots rows 3 to 5, with
                        // latencies as values against times on the x axis.
                        var serie = chart.Series.Add(worksheet.Cells[3, 2, times_[i].Count + 1, 2], worksheet.Cells[3, 1, latencies_[i].Count + 1, 1]);
                        serie.Header = "Latency";
                    }
                }

                // The file is written only when some id had samples. Otherwise no workbook is
                // saved, and an existing file at that path has already been deleted.
                if (package.Workbook.Worksheets.Count > 0)
                {
                    try
                    {
                        package.Save();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Save Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }
    }
}
