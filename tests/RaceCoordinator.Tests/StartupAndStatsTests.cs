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
    // A first start (the data folder, the splash screen's resource, the log reader's folder) and the stats row a race's end
    // writes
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

        // A race of an event ends: its stats row names the event, its date, the winner and the winner's score
        [Fact]
        public void RaceEndWritesTheEventWinnerAndScoreIntoTheStatsRow()
        {
            // The race as RaceTests builds it (Driver 1 and Driver 2 over two heats), run in an event
            RaceTests.LapProtocol protocol = new RaceTests.LapProtocol();
            Race race = RaceTests.NewRace(protocol);
            BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            Database db = (Database)typeof(RaceConfig).GetField("db_", field).GetValue(race.Config);
            DataSet races = new DataSet();
            races.Tables.Add("Races");
            races.Tables[0].Columns.Add("RaceId", typeof(long));
            races.Tables[0].Columns.Add("NumDrivers", typeof(long));
            races.Tables[0].Rows.Add(race.Config.Id, 2L);
            Assert.True(db.AddEvent("Cup", 0, races, out long eventId));
            object data = typeof(Race).GetField("data_", field).GetValue(race);
            data.GetType().GetField("eventModel_").SetValue(data, RaceEventModel.CreateRaceEventModel(db, eventId));
            RaceTests.RunHeat(race, protocol);
            race.NextHeat();
            RaceTests.RunHeat(race, protocol);

            db.GetRaceStats(race.Config.Id, out DataSet stats);
            DataRow row = Assert.Single(stats.Tables[0].Rows.Cast<DataRow>());
            Assert.Equal("Cup", Database.RowKeyToString(row, "EventName"));
            Assert.Equal(race.EventModel.Date, Database.RowKeyToString(row, "EventDate"));
            Assert.Equal("Driver 1", Database.RowKeyToString(row, "Winner"));
            Assert.Equal("2", Database.RowKeyToString(row, "Score"));
        }
    }
}
