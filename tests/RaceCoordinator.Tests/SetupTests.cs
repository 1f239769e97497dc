/*
 * Tests that each setup model (track, driver, race config, event) keeps its values when saved and
 * read back. The database tests each make a new folder under the temp path and open it with
 * Database.InitDb. A race config needs a track, so those tests save one first and reload it by the
 * TrackId from GetTracks. The Hashtable tests work without a database: they build a model from a
 * row, edit it and check what ToHashtable gives back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using RaceCoordinator;
using Xunit;

public class SetupTests
{
    /// <summary>
    /// Builds one lane row with the keys the TrackModel(Hashtable) constructor reads; only color
    /// and length differ between lanes, because those are what the tests check.
    /// </summary>
    private static Hashtable Lane(string color, double length)
    {
        return new Hashtable { { "color", color }, { "font_color", "White" }, { "font_alert_color", "Red" }, { "length", length } };
    }

    [Fact]
    public void TrackWizardCreateSavesTheTrackThroughTheDatabase()
    {
        // A new GUID-named folder for each run, so no two tests share a database file.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        Database db = Database.InitDb(dir);
        TrackModel model = new TrackModel(db, dir);
        model.Name = "Wizard Track";
        model.NumTicks = 1;
        model.TrackScale = 32;
        model.ImageURI = "";
        // Values go in column order (color, font color, length), and the third is what comes back
        // as Lanes[i].Length.
        model.LaneData.Tables[0].Rows.Add("Red", "White", 12.5);
        model.LaneData.Tables[0].Rows.Add("Blue", "White", 13.0);

        Assert.True(model.Create());

        System.Data.DataSet tracks;
        Assert.True(db.GetTracks(out tracks));
        // The test takes the newly created track to be the last row GetTracks returns.
        System.Data.DataRow row = tracks.Tables[0].Rows[tracks.Tables[0].Rows.Count - 1];
        TrackModel saved = TrackModel.GetTrack(db, dir, Database.RowKeyToLong(row, "TrackId"));
        Assert.Equal("Wizard Track", saved.Name);
        Assert.Equal(2, saved.Lanes.Length);
        // 13.0 is the second row's length, so the lanes come back in the order they were added.
        Assert.Equal(13.0, saved.Lanes[1].Length);
    }

    [Fact]
    public void TrackRowRoundTripsThroughTheModel()
    {
        Hashtable row = new Hashtable
        {
            { "name", "Oval" }, { "scale", 32.0 },
            { "lanes", new List<Hashtable> { Lane("Red", 10.0), Lane("Blue", 11.0) } },
            { "traps", new List<Hashtable> { new Hashtable { { "label", "1/2" }, { "length", 5.0 } } } },
            { "interfaces", new ArrayList() }
        };
        TrackModel model = new TrackModel(row);
        // Removing lane 0 drops Red and leaves only Blue; the added trap makes 1 + 1 = 2 traps.
        model.RemoveLane(0);
        model.AddTrap(new Hashtable { { "label", "end" }, { "length", 9.0 } });

        Hashtable saved = model.ToHashtable();
        List<Hashtable> lanes = (List<Hashtable>)saved["lanes"];
        Assert.Equal("Oval", saved["name"]);
        Assert.Equal(32.0, saved["scale"]);
        Assert.Single(lanes);
        Assert.Equal("Blue", lanes[0]["color"]);
        Assert.Equal(11.0, lanes[0]["length"]);
        Assert.Equal(2, ((List<Hashtable>)saved["traps"]).Count);
        // The edits above mark the model changed, and AcceptChanges clears that flag.
        Assert.True(model.IsChanged);
        model.AcceptChanges();
        Assert.False(model.IsChanged);
    }

    [Fact]
    public void DriverRowRoundTripsAndKeepsUnknownKeys()
    {
        // finish_sound_uri is not set through any property in this test, yet ToHashtable still
        // returns it.
        Hashtable row = new Hashtable
        {
            { "name", "Ann" }, { "image_uri", "a.png" }, { "default_breakout_time", 4.5 },
            { "breakout_adjust_time", true }, { "finish_sound_uri", "f.wav" }
        };
        DriverModel driver = DriverModel.InitDriver(Path.GetTempPath(), row);
        Assert.True(driver.IsValid);
        Assert.True(driver.BreakoutAdjustTime);
        // Setting a property after InitDriver is enough to make IsChanged true.
        driver.DefaultBreakoutTime = 5.0;
        Assert.True(driver.IsChanged);

        Hashtable saved = driver.ToHashtable();
        Assert.Equal(5.0, saved["default_breakout_time"]);
        Assert.Equal("a.png", saved["image_uri"]);
        Assert.Equal("f.wav", saved["finish_sound_uri"]);
        Assert.False(DriverModel.GetFakeModel().IsValid);
    }

    [Fact]
    public void FileValidatorAcceptsEmptyOrExistingFilesOnly()
    {
        string dir = Path.GetTempPath();
        string name = Guid.NewGuid() + ".xaml";
        // An empty name passes, a GUID name with no file fails, and the same name passes once the
        // file is written.
        Assert.True(GIDFileValidator.IsValidFile(dir, ""));
        Assert.False(GIDFileValidator.IsValidFile(dir, name));
        File.WriteAllText(Path.Combine(dir, name), "");
        Assert.True(GIDFileValidator.IsValidFile(dir, name));
    }

    [Fact]
    public void GuidedRaceCreateSavesTheAnsweredModel()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        Database db = Database.InitDb(dir);
        TrackModel track = new TrackModel(db, dir);
        track.Name = "Oval";
        track.LaneData.Tables[0].Rows.Add("Red", "White", 12.5);
        Assert.True(track.Create());
        System.Data.DataSet tracks;
        db.GetTracks(out tracks);
        // The folder is passed with a trailing backslash, as RaceConfig is given it here.
        RaceConfig model = new RaceConfig(db, dir + "\\");
        model.Track = TrackModel.GetTrack(db, dir, Database.RowKeyToLong(tracks.Tables[0].Rows[0], "TrackId"));
        model.RaceName = "Guided";
        // GIDText reads then writes the text answers by name
        foreach (string name in new[] { "CustomSequenceStr", "OverallScoreListStr", "SeasonScoreListStr", "SeasonHeatScoreListStr" })
        {
            System.Reflection.PropertyInfo pi = typeof(RaceConfig).GetProperty(name);
            pi.SetValue(model, "[2, 1]", null);
            // Spaces are stripped before comparing, so the getter may return "[2, 1]" or "[2,1]".
            Assert.Equal("[2,1]", ((string)pi.GetValue(model, null)).Replace(" ", ""));
        }

        Assert.True(model.Create());

        long raceId;
        Assert.True(db.GetRaceId("Guided", out raceId));
        RaceConfig saved = new RaceConfig(db, dir + "\\", raceId);
        // The sequence string saved as text comes back as the list 2, 1 after a reload by race id.
        Assert.Equal(new List<int> { 2, 1 }, saved.CustomSequence);
        Assert.Equal("Oval", saved.Track.Name);
    }

    [Fact]
    public void SeasonLapCarryOverPercentKeepsItsValueThroughSaveAndLoad()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        Database db = Database.InitDb(dir);
        TrackModel track = new TrackModel(db, dir);
        track.Name = "Oval";
        track.LaneData.Tables[0].Rows.Add("Red", "White", 12.5);
        Assert.True(track.Create());
        System.Data.DataSet tracks;
        db.GetTracks(out tracks);
        RaceConfig model = new RaceConfig(db, dir + "\\");
        model.Track = TrackModel.GetTrack(db, dir, Database.RowKeyToLong(tracks.Tables[0].Rows[0], "TrackId"));
        model.RaceName = "Season";
        model.OverallScoreListStr = model.SeasonScoreListStr = model.SeasonHeatScoreListStr = "[2, 1]";
        // Set as 50, the value reads back as 0.5 from the reloaded config.
        model.SeasonLapCarryOverPCT = 50;

        Assert.True(model.Create());

        long raceId;
        Assert.True(db.GetRaceId("Season", out raceId));
        Assert.Equal(0.5, new RaceConfig(db, dir + "\\", raceId).SeasonLapCarryOverPCT);
    }

    [Fact]
    public void GuidedDriverAndEventWizardCreateReachTheMainLists()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        Database db = Database.InitDb(dir);
        DriverModel driver = new DriverModel(db);
        driver.Name = "Ann";
        driver.Nickname = "A";
        driver.LapSoundURI = "beep.wav";
        Assert.True(driver.Create());
        System.Data.DataSet drivers;
        db.GetDrivers(true, out drivers);
        System.Data.DataRow row = drivers.Tables[0].Select("Name = 'Ann'")[0];
        Assert.Equal("beep.wav", Database.RowKeyToString(row, "LapSoundURI"));

        // A one-row races table (RaceId 7, NumDrivers 4) in the shape EventModel.Races takes.
        System.Data.DataSet races = new System.Data.DataSet();
        races.Tables.Add("Races");
        races.Tables[0].Columns.Add("RaceId", typeof(long));
        races.Tables[0].Columns.Add("NumDrivers", typeof(int));
        races.Tables[0].Rows.Add(7L, 4);
        EventModel evt = new EventModel(db);
        evt.Name = "Cup";
        evt.AutoAdvance = 30;
        evt.Races = races;
        Assert.True(evt.Create());
        System.Data.DataSet events;
        db.GetEvents(out events);
        Assert.Equal("Cup", Database.RowKeyToString(events.Tables[0].Rows[0], "Name"));
        Assert.Equal(30, Database.RowKeyToInt(events.Tables[0].Rows[0], "AutoAdvance"));
    }
}
