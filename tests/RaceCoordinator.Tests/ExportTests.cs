using System;
using System.IO;
using OfficeOpenXml;
using RaceCoordinator;
using Xunit;

namespace RaceCoordinator.Tests
{
    // The Excel export of a race through the template the program ships (data/RaceStats.xlsx)
    public class ExportTests
    {
        // The template's #Heat sheet becomes one sheet per heat: its number, then each driver's name and laps in the heat's order
        [Fact]
        public void ExportOfAFinishedRaceWritesEachHeatsResults()
        {
            RaceTests.LapProtocol protocol = new RaceTests.LapProtocol();
            Race race = RaceTests.NewRace(protocol);
            RaceTests.RunHeat(race, protocol);
            race.NextHeat();
            RaceTests.RunHeat(race, protocol);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            Excel.ExportSingleRaceStats(null, AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "data", "RaceStats.xlsx"), race.Config.Track, race, file);

            using (ExcelPackage export = new ExcelPackage(new FileInfo(file)))
            {
                for (int heat = 1; heat <= 2; heat++)
                {
                    ExcelWorksheet sheet = export.Workbook.Worksheets["Heat " + heat];
                    Assert.Equal(heat, Convert.ToInt32(sheet.Cells[1, 2].Value));
                    // Each heat's drivers in the heat's own (lane) order beside their laps
                    for (int lane = 0; lane < 2; lane++)
                    {
                        DriverHeatModel d = race.Config.Heats[heat - 1].Drivers[lane];
                        Assert.Equal(d.Driver.Driver.Name, sheet.Cells[4 + lane, 1].Value);
                        Assert.Equal(d.NumLaps, Convert.ToDouble(sheet.Cells[4 + lane, 2].Value));
                    }
                }
            }
        }

        // The whole-race lap list of a driver who runs a lane twice keeps both heats' laps on that lane
        [Fact]
        public void RaceLapNumbersKeepEveryHeatOnALaneRunTwice()
        {
            RaceTests.LapProtocol protocol = new RaceTests.LapProtocol();
            Race race = RaceTests.NewRace(protocol, c => c.Heats.Add(new HeatModel(0, 0, new DriverHeatModel[] {
                new DriverHeatModel(c.Heats[0].Drivers[0].Driver, 0), new DriverHeatModel(c.Heats[0].Drivers[1].Driver, 0) })));
            for (int heat = 0; heat < 3; heat++)
            {
                RaceTests.RunHeat(race, protocol);
                race.NextHeat();
            }
            string template = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            using (ExcelPackage package = new ExcelPackage(new FileInfo(template)))
            {
                package.Workbook.Worksheets.Add("Results").Cells[1, 1].Value = "$HeatRaceLapNumber";
                package.Save();
            }
            Excel.ExportSingleRaceStats(null, AppContext.BaseDirectory, template, race.Config.Track, race, file);

            using (ExcelPackage export = new ExcelPackage(new FileInfo(file)))
            {
                // Driver 1 runs two laps a heat (race laps 1 to 6), driver 2 one (1 to 3)
                int numbers = 0;
                foreach (var cell in export.Workbook.Worksheets["Results"].Cells)
                {
                    numbers += cell.Value is double ? 1 : 0;
                }
                Assert.Equal(9, numbers);
            }
        }

        // A tag that expands into data cells passes its column's width on to the export's same column
        [Fact]
        public void ExpandedTagKeepsItsColumnsWidth()
        {
            RaceTests.LapProtocol protocol = new RaceTests.LapProtocol();
            Race race = RaceTests.NewRace(protocol);
            RaceTests.RunHeat(race, protocol);
            string template = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            using (ExcelPackage package = new ExcelPackage(new FileInfo(template)))
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Results");
                sheet.Cells[2, 3].Value = "$Name";
                sheet.Column(3).Width = 30;
                package.Save();
            }
            Excel.ExportSingleRaceStats(null, AppContext.BaseDirectory, template, race.Config.Track, race, file);

            using (ExcelPackage export = new ExcelPackage(new FileInfo(file)))
            {
                Assert.Equal(30, export.Workbook.Worksheets["Results"].Column(3).Width, 1);
            }
        }
    }
}
