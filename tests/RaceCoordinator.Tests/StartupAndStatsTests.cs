using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Resources.Extensions;
using RaceCoordinator;
using Xunit;

namespace RaceCoordinator.Tests
{
    // A first start (the data folder, the splash screen's resource, the log reader's folder), the stats row a race's end
    // writes and the exported heat sheets
    public class StartupAndStatsTests
    {
        // On a first start the data folder does not exist yet; the start's InitDb opens the database in it all the same
        [Fact]
        public void InitDbOpensTheDatabaseInADataFolderNotMadeYet()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Scorpius RMS");
            Assert.NotNull(Database.InitDb(dir));
            Assert.True(Directory.Exists(dir));
        }

        // ComponentResourceManager(typeof(SplashScreen)) reads the form's icon from the resource named after the form.
        // Neither the form (Windows Forms) nor a ResourceManager over the program's assembly (whose attributes name WPF)
        // loads here, nor can the icon be made: the entry is looked up in the embedded resource
        [Fact]
        public void SplashScreenResourceHoldsTheFormIcon()
        {
            Stream resource = typeof(Database).Assembly.GetManifestResourceStream("RaceCoordinator.SplashScreen.resources");
            List<string> keys = new List<string>();
            using (DeserializingResourceReader reader = new DeserializingResourceReader(resource))
            {
                IDictionaryEnumerator entry = reader.GetEnumerator();
                while (entry.MoveNext())
                {
                    keys.Add((string)entry.Key);
                }
            }
            Assert.Contains("$this.Icon", keys);
        }

        // The log reader opens on the log the race program's Logger writes: CarDataLog.txt in the race program's data folder
        [Fact]
        public void LogReaderDefaultsToTheRaceProgramsDataFolder()
        {
            // Both are reached through reflection: the reader's window type names WPF, the race program's folder is internal
            Type window = Type.GetType("srms_logreader.MainWindow, srmslogreader");
            object reader = RuntimeHelpers.GetUninitializedObject(window);
            object raceFolder = typeof(Database).Assembly.GetType("RaceCoordinator.Constants").GetMethod("DataFolder", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Assert.Equal(raceFolder, window.GetMethod("GetDefaultDirectory").Invoke(reader, null));
        }

        // The race as RaceTests builds it (a two lane round robin of Driver 1 and Driver 2) in the event model the race day
        // setup starts it in, given the database when asked (its end then saves the stat file), run to its end
        private static Race RunRace(Func<Database, long, RaceEventModel> model, bool withDb)
        {
            BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Static;
            BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            object protocol = Activator.CreateInstance(typeof(RaceTests).GetNestedType("LapProtocol", BindingFlags.NonPublic));
            Race race = (Race)typeof(RaceTests).GetMethod("NewRace", hidden).Invoke(null, new object[] { protocol });
            Database db = (Database)typeof(RaceConfig).GetField("db_", field).GetValue(race.Config);
            object data = typeof(Race).GetField("data_", field).GetValue(race);
            data.GetType().GetField("eventModel_").SetValue(data, model(db, race.Config.Id));
            typeof(Race).GetField("db_", field).SetValue(race, withDb ? db : null);
            MethodInfo runHeat = typeof(RaceTests).GetMethod("RunHeat", hidden);
            runHeat.Invoke(null, new object[] { race, protocol });
            race.NextHeat();
            runHeat.Invoke(null, new object[] { race, protocol });
            Assert.True(race.IsRaceOver);
            return race;
        }

        // Runs where the tests have the WindowsBase stand-in: the race's end saves its stat file, which names WindowsBase
        public sealed class FactWithWindowsBaseAttribute : FactAttribute
        {
            public FactWithWindowsBaseAttribute()
            {
                if (Type.GetType("System.Windows.Threading.Dispatcher, WindowsBase, Version=10.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") == null)
                {
                    Skip = "needs the WindowsBase stand-in";
                }
            }
        }

        // A race of an event ends: its stats row names the event, its date, the winner and the winner's score
        [FactWithWindowsBase]
        public void RaceEndWritesTheEventWinnerAndScoreIntoTheStatsRow()
        {
            Database db = null;
            Race race = RunRace((d, raceId) =>
            {
                db = d;
                DataSet races = new DataSet();
                races.Tables.Add("Races");
                races.Tables[0].Columns.Add("RaceId", typeof(long));
                races.Tables[0].Columns.Add("NumDrivers", typeof(long));
                races.Tables[0].Rows.Add(raceId, 2L);
                Assert.True(d.AddEvent("Cup", 0, races, out long eventId));
                return RaceEventModel.CreateRaceEventModel(d, eventId);
            }, true);

            db.GetRaceStats(race.Config.Id, out DataSet stats);
            DataRow row = Assert.Single(stats.Tables[0].Rows.Cast<DataRow>());
            Assert.Equal("Cup", Database.RowKeyToString(row, "EventName"));
            Assert.Equal(race.EventModel.Date, Database.RowKeyToString(row, "EventDate"));
            Assert.Equal("Driver 1", Database.RowKeyToString(row, "Winner"));
            Assert.Equal("2", Database.RowKeyToString(row, "Score"));
        }

        // The shipped template's heat sheet lists each heat's drivers in the heat's own (lane) order beside their laps
        [Fact]
        public void ExportedHeatSheetNamesEachHeatsOwnOrder()
        {
            Race race = RunRace((d, raceId) => RaceEventModel.CreateRaceEventModel(raceId), false);
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            // ExportSingleRaceStats names the window type in its signature; it is reached through reflection, without one
            typeof(Excel).GetMethod("ExportSingleRaceStats").Invoke(null, new object[] { null, AppContext.BaseDirectory,
                Path.Combine(AppContext.BaseDirectory, "data", "RaceStats.xlsx"), race.Config.Track, race, file });
            using (OfficeOpenXml.ExcelPackage export = new OfficeOpenXml.ExcelPackage(new FileInfo(file)))
            {
                OfficeOpenXml.ExcelWorksheet sheet = export.Workbook.Worksheets["Heat 2"];
                for (int lane = 0; lane < 2; lane++)
                {
                    DriverHeatModel d = race.Config.Heats[1].Drivers[lane];
                    Assert.Equal(d.Driver.Driver.Name, sheet.Cells[4 + lane, 1].Value);
                    Assert.Equal(d.NumLaps, Convert.ToDouble(sheet.Cells[4 + lane, 2].Value));
                }
            }
        }
    }
}
