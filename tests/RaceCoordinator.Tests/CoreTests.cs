using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using RaceCoordinator;
using Xunit;

public class CoreTests
{
    private static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void HCJSONParsesObjectsListsAndNumbersAndWritesDecimalsWithAPoint()
    {
        Hashtable ht = (Hashtable)HCJSON.parseJSONString("{\"Name\":\"A\",\"Placement\":[{\"Left\":10,\"W\":2.5}],\"On\":true,\"X\":null}");
        List<object> list = (List<object>)ht["Placement"];
        Assert.Equal("A", ht["Name"]);
        Assert.Equal(10.0, (double)((Hashtable)list[0])["Left"]);
        Assert.Equal(true, ht["On"]);
        Assert.True(ht.ContainsKey("X") && ht["X"] == null);

        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            string text = "{\"v\":" + HCJSON.ConvertForeignDecimal(1.25) + "}";
            Assert.Equal(1.25, (double)((Hashtable)HCJSON.parseJSONString(text))["v"]);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        Assert.IsType<ArrayList>(((Hashtable)JSON.JsonDecode("{\"standing\":[1,2]}"))["standing"]);
    }

    [Fact]
    public void HCJSONBadTextThrowsOrGivesNull()
    {
        Assert.ThrowsAny<Exception>(() => HCJSON.parseJSONStringThrow("{\"a\":1,"));
        Assert.ThrowsAny<Exception>(() => HCJSON.parseJSONStringThrow(""));
        Assert.Null(HCJSON.parseJSONString("[1,"));
        Assert.Null(JSON.JsonDecode("nope"));
    }

    [Fact]
    public void LoggerWritesAtOrAboveItsLevelOnly()
    {
        string file = Path.Combine(TempDir(), "log.txt");
        Logger log = new Logger(file);
        log.LogMsg(Logger.ERROR, "Owner", "disabled");
        log.SetLogLevel(Logger.MAJOR);
        log.LogMsg(Logger.DATA, "Owner", "too low");
        log.LogMsg(Logger.MAJOR, "SRMS Proto", "MISSED LAP");
        log.LogMsg(LogLevel.DEBUG, "App", "debug");
        log.Flush();

        string[] lines = File.ReadAllLines(file);
        Assert.Single(lines);
        Assert.EndsWith(" SRMS Proto -- WARN: MISSED LAP", lines[0]);
        Assert.True(log.LogLevel(Logger.ERROR));
        Assert.False(log.LogLevel(Logger.SPAM));
    }

    [Fact]
    public void LoggerHoldsLinesUntilTheFlushRate()
    {
        string file = Path.Combine(TempDir(), "log.txt");
        Logger log = new Logger(file);
        log.SetLogLevel(1);
        log.SetFlushRate(3);
        log.LogMsg(5, "A", "one");
        log.LogMsg(5, "A", "two");
        Assert.False(File.Exists(file));
        log.LogMsg(5, "A", "three");
        Assert.Equal(3, File.ReadAllLines(file).Length);
    }

    [Fact]
    public void SettingsAreSavedToTheDatabaseAndReadBack()
    {
        string dir = TempDir();
        Settings settings = Settings.GetInstance(Database.InitDb(dir));
        settings.Set("TCPServerPort", 5005);
        settings.Set("WebServerEnabled", true);
        settings.Set("WindowPlacement", "[]");
        Assert.True(settings.Save());

        Settings reread = Settings.GetInstance(Database.InitDb(dir));
        Assert.NotSame(settings, reread);
        Assert.Equal(5005, reread.GetInt("TCPServerPort"));
        Assert.True(reread.GetBool("WebServerEnabled"));
        Assert.Equal("[]", reread.GetString("WindowPlacement"));
        Assert.False(reread.GetBool("TCPServerEnabled"));
    }

    [Fact]
    public void LastRaceSetupKeepsWhatWasSaved()
    {
        string file = Path.Combine(TempDir(), "LastRaceSetup.json");
        LastRaceSetup setup = LastRaceSetup.Load(file);
        Assert.Equal(1, setup.RDSShowTip);
        setup.RaceId = 7;
        setup.Save();
        Assert.Equal(7, LastRaceSetup.Load(file).RaceId);
    }

    [Fact]
    public void MultimediaTimerTicksUntilStopped()
    {
        int ticks = 0;
        Multimedia.Timer timer = new Multimedia.Timer();
        timer.Period = 5;
        timer.Mode = Multimedia.TimerMode.Periodic;
        timer.Tick += (s, e) => Interlocked.Increment(ref ticks);
        timer.Start();
        for (int i = 0; i < 200 && ticks < 3; i++)
        {
            Thread.Sleep(10);
        }
        timer.Stop();
        int stopped = ticks;
        Thread.Sleep(60);
        Assert.True(stopped >= 3);
        Assert.Equal(stopped, ticks);
        Assert.False(timer.IsRunning);
    }

    [Fact]
    public void OneShotTimerTicksOnce()
    {
        int ticks = 0;
        Multimedia.Timer timer = new Multimedia.Timer();
        timer.Period = 5;
        timer.Mode = Multimedia.TimerMode.OneShot;
        timer.Tick += (s, e) => Interlocked.Increment(ref ticks);
        timer.Start();
        for (int i = 0; i < 200 && ticks < 1; i++)
        {
            Thread.Sleep(10);
        }
        Thread.Sleep(50);
        Assert.Equal(1, ticks);
        Assert.False(timer.IsRunning);
    }

    [Fact]
    public void FuelWeightCostsThrottleOnlyAboveTheLimit()
    {
        Assert.Equal(1.0, Simulation.LinearInterpolation(FuelCurveType.Linear, 0.2, 0.3, 0.1));
        Assert.Equal(0.9, Simulation.LinearInterpolation(FuelCurveType.Linear, 1.0, 0.3, 0.1), 6);
        Assert.Equal(0.95, Simulation.LinearInterpolation(FuelCurveType.Linear, 0.65, 0.3, 0.1), 6);
    }

    [Fact]
    public void QuadraticAndCubicFuelCurvesGiveTheReferenceUsageAtTheReferenceLapTime()
    {
        Assert.Equal(2.0, new FuelManager(FuelCurveType.Quadratic, 10.0, 2.0, 100.0, 0.0, true, false, 1.0, 0.0, 0.0).GetUsage(10.0, 1.0), 6);
        Assert.Equal(16.0, new FuelManager(FuelCurveType.Cubic, 10.0, 2.0, 100.0, 0.0, true, false, 1.0, 0.0, 0.0).GetUsage(5.0, 1.0), 6);
    }

    [Fact]
    public void AnEmptyPaceCarRecordingLoadsAsNoRecording()
    {
        Assert.Null(RecordedPaceCar.FromJSON("", 0.5, GhostCarData.GHOST_CAR_TYPE_RECORDED_LEFT));
    }

    [Fact]
    public void JsonFormatterCopiesAnObjectsFields()
    {
        CrashNLearnConfig config = new CrashNLearnConfig();
        config.IsEnabled = true;
        StringWriter writer = new StringWriter();
        new smg.Serializers.JSON.JsonFormatter().Serialize(writer, config);

        object copy = new smg.Serializers.JSON.JsonFormatter().Deserialize(new StringReader(writer.ToString()));
        Assert.IsType<CrashNLearnConfig>(copy);
        Assert.NotSame(config, copy);
        Assert.True(((CrashNLearnConfig)copy).IsEnabled);
    }
}
