using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using RaceCoordinator;
using Xunit;

public class SetupTests
{
    private static Hashtable Lane(string color, double length)
    {
        return new Hashtable { { "color", color }, { "font_color", "White" }, { "font_alert_color", "Red" }, { "length", length } };
    }

    [Fact]
    public void TrackWizardCreateSavesTheTrackThroughTheDatabase()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        Database db = Database.InitDb(dir);
        TrackModel model = new TrackModel(db, dir);
        model.Name = "Wizard Track";
        model.NumTicks = 1;
        model.TrackScale = 32;
        model.ImageURI = "";
        model.LaneData.Tables[0].Rows.Add("Red", "White", 12.5);
        model.LaneData.Tables[0].Rows.Add("Blue", "White", 13.0);

        Assert.True(model.Create());

        System.Data.DataSet tracks;
        Assert.True(db.GetTracks(out tracks));
        System.Data.DataRow row = tracks.Tables[0].Rows[tracks.Tables[0].Rows.Count - 1];
        TrackModel saved = TrackModel.GetTrack(db, dir, Database.RowKeyToLong(row, "TrackId"));
        Assert.Equal("Wizard Track", saved.Name);
        Assert.Equal(2, saved.Lanes.Length);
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
        Assert.True(model.IsChanged);
        model.AcceptChanges();
        Assert.False(model.IsChanged);
    }

    [Fact]
    public void DriverRowRoundTripsAndKeepsUnknownKeys()
    {
        Hashtable row = new Hashtable
        {
            { "name", "Ann" }, { "image_uri", "a.png" }, { "default_breakout_time", 4.5 },
            { "breakout_adjust_time", true }, { "finish_sound_uri", "f.wav" }
        };
        DriverModel driver = DriverModel.InitDriver(Path.GetTempPath(), row);
        Assert.True(driver.IsValid);
        Assert.True(driver.BreakoutAdjustTime);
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
        Assert.True(GIDFileValidator.IsValidFile(dir, ""));
        Assert.False(GIDFileValidator.IsValidFile(dir, name));
        File.WriteAllText(Path.Combine(dir, name), "");
        Assert.True(GIDFileValidator.IsValidFile(dir, name));
    }
}
