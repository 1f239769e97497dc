/*
 * Tests for building heats and for scoring them. The first group covers custom heat files, step-up
 * on one lane and quick races that seat drivers by seed. The rest cover a driver's lap statistics,
 * heat and accumulated standings, the three-index lane list, and season totals with dropped races.
 * The Driver helper uses one number as both driver id and seed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using RaceCoordinator;
using Xunit;

public class HeatTests
{
    private static RaceParticpant Driver(int id)
    {
        return new RaceParticpant(new DriverModel("", id, "Driver " + id), null, id);
    }

    [Fact]
    public void CustomHeatFilePutsEachDriverOnItsLane()
    {
        List<RaceParticpant> drivers = new List<RaceParticpant> { Driver(1), Driver(2) };
        // Each int array lists one entry per lane, and non-negative entries index into drivers.
        // The test expects the -2 entry to become a slot whose driver id is -1 and whose step
        // number is 1.
        List<CustomHeatConfigModel> config = new List<CustomHeatConfigModel>
        {
            new CustomHeatConfigModel(0, 0, new int[] { 0, 1 }),
            new CustomHeatConfigModel(0, 1, new int[] { 1, -2 }),
        };

        List<HeatModel> heats = HeatModel.GetModel(null, "", 2, drivers, config, false);

        Assert.Equal(2, heats.Count);
        Assert.Same(drivers[0], heats[0].Drivers[0].Driver);
        Assert.Same(drivers[1], heats[0].Drivers[1].Driver);
        Assert.Same(drivers[1], heats[1].Drivers[0].Driver);
        Assert.Equal(-1, heats[1].Drivers[1].Driver.Driver.DriverId);
        Assert.Equal(1, heats[1].Drivers[1].StepNumber);
        // A two-lane configuration does not fit a three-lane track, so GetModel returns null.
        Assert.Null(HeatModel.GetModel(null, "", 3, drivers, config, false));
    }

    // A step-up race on a one-lane track seats one driver a step, and ends
    [Fact]
    public void StepUpOnOneLaneSeatsADriverEachStep()
    {
        List<RaceParticpant> drivers = new List<RaceParticpant> { Driver(1), Driver(2), Driver(3) };
        List<HeatModel> heats = null;

        // Wait(5000) returns false if the build has not finished in five seconds, which fails the
        // assert instead of hanging the test run. Three drivers on one lane give three heats.
        Assert.True(System.Threading.Tasks.Task.Run(() => heats = ManageHeat.SingleLaneByLaneCount(null, "", 1, drivers, null,
            new Standings_v2(), 1, 0, false, true, 1, false, false, false)).Wait(5000));
        Assert.Equal(3, heats.Count);
    }

    // A quick race puts each driver on the lane of its seed, past an empty lane
    [Fact]
    public void QuickRaceSeatsDriversBySeedBesideAnEmptyLane()
    {
        // Drivers are listed out of seed order on purpose. Seeds 1, 2 and 3 are expected on lanes
        // 0, 1 and 2, and lane 3 is filled by a driver with seed -1.
        List<RaceParticpant> drivers = new List<RaceParticpant> { Driver(2), Driver(1), Driver(3) };

        List<HeatModel> heats = ManageHeat.SingleLaneByLaneCount(null, "", 4, drivers, null, new Standings_v2(), 1, 0, false, false, 0, false, false, true);

        Assert.Single(heats);
        Assert.Same(drivers[1], heats[0].Drivers[0].Driver);
        Assert.Same(drivers[0], heats[0].Drivers[1].Driver);
        Assert.Same(drivers[2], heats[0].Drivers[2].Driver);
        Assert.Equal(-1, heats[0].Drivers[3].Driver.Seed);
    }

    [Fact]
    public void LapStatisticsFollowTheLapsInOrder()
    {
        DriverHeatModel heat = new DriverHeatModel(Driver(1), 0);
        foreach (double lap in new double[] { 5.0, 4.0, 6.0, 4.5 })
        {
            heat.AddLap(lap);
        }
        heat.PenaltyLaps = 1;
        heat.UserLapAdjustment = 0.5;

        // Absolute times are running sums: 5, 5 + 4 = 9, 15, 19.5. The average is 19.5 / 4 =
        // 4.875. The median of the sorted laps 4, 4.5, 5, 6 is (4.5 + 5) / 2 = 4.75.
        // GetLastLapTime(1) reads one lap back, giving 6.0. NumLaps is 4 laps − 1 penalty + 0.5
        // adjustment = 3.5.
        Assert.Equal(new List<double> { 5.0, 9.0, 15.0, 19.5 }, heat.AbsLapTimes);
        Assert.Equal(4.0, heat.BestHeatLapTime);
        Assert.Equal(4.875, heat.AvgLapTime);
        Assert.Equal(4.75, heat.MedianLapTime);
        Assert.Equal(4.5, heat.LastLapTime);
        Assert.Equal(6.0, heat.GetLastLapTime(1));
        Assert.Equal(3.5, heat.NumLaps);
    }

    [Fact]
    public void HeatStandingsOrderByLapsWithEmptyLanesLast()
    {
        Standings_v2 standings = new Standings_v2();
        CrashNLearnConfig cnl = new CrashNLearnConfig();
        standings.SetCnL(cnl, new CrashNLearnManager(cnl, false, false));
        DriverHeatModel empty = new DriverHeatModel(new RaceParticpant(new DriverModel("Empty"), null, -1), 0);
        DriverHeatModel slow = new DriverHeatModel(Driver(1), 0);
        DriverHeatModel fast = new DriverHeatModel(Driver(2), 0);
        slow.AddLap(5.0);
        fast.AddLap(4.0);
        fast.AddLap(4.0);

        // Ordered by lap count, fast (2 laps) comes before slow (1 lap). The empty lane (seed -1)
        // ends last even though it is listed first.
        standings.BeginHeat(new List<DriverHeatModel> { empty, slow, fast }, new MultidimensionalList<RaceParticpant>(), Standings_v2.LAP_COUNT_, true);

        Assert.Same(fast, standings.GetDriverByHeatPosition(0));
        Assert.Same(slow, standings.GetDriverByHeatPosition(1));
        Assert.Same(empty, standings.GetDriverByHeatPosition(2));
    }

    // In a step-up race the accumulated time and best lap count only the heats of the current step
    [Fact]
    public void AccumulatedStandingsCountOnlyTheCurrentStep()
    {
        Standings_v2 standings = new Standings_v2();
        CrashNLearnConfig cnl = new CrashNLearnConfig();
        cnl.IsEnabled = true;
        cnl.DQHeatOverallScorPct = 10;
        standings.SetCnL(cnl, new CrashNLearnManager(cnl, false, false));
        RaceParticpant driver = Driver(1);
        DriverHeatModel first = new DriverHeatModel(driver, 0);
        first.AddLap(5.0);
        first.AddLap(5.0);
        DriverHeatModel second = new DriverHeatModel(driver, 1);
        second.AddLap(4.0);
        second.AddLap(4.0);
        driver.Heats.Add(first);
        driver.Heats.Add(second);
        double tiebreaker;

        // Accumulated, only the second heat counts: total time 4 + 4 = 8 rather than 18, and the
        // best lap is 4.
        Assert.Equal(8.0, standings.GetOverallValue(driver, Standings_v2.TOTAL_TIME_, true, out tiebreaker));
        Assert.Equal(4.0, standings.GetOverallValue(driver, Standings_v2.FASTEST_LAP_, true, out tiebreaker));
        // A disqualified heat's best lap takes the penalty share of that lap, as when not accumulated
        second.IsDQ = true;
        // With DQHeatOverallScorPct 10, the disqualified heat's 4.0 best lap becomes 4.0 × 1.10 =
        // 4.4.
        Assert.Equal(4.4, standings.GetOverallValue(driver, Standings_v2.FASTEST_LAP_, true, out tiebreaker), 6);
        Assert.Equal(4.4, standings.GetOverallValue(driver, Standings_v2.FASTEST_LAP_, false, out tiebreaker), 6);
    }

    // Lane lists grow as laps come in; a lane not seen yet must read empty, not another lane's driver
    [Fact]
    public void LaneListsReadEmptyOutsideTheirSize()
    {
        MultidimensionalList<RaceParticpant> lanes = new MultidimensionalList<RaceParticpant>();
        RaceParticpant first = Driver(1);
        RaceParticpant second = Driver(2);
        lanes[0, 0, 0] = first;
        lanes[0, 1, 0] = second;

        Assert.Same(second, lanes[0, 1, 0]);
        // An index never written reads as null, and Count for that first index is 0.
        Assert.Null(lanes[1, 0, 0]);
        Assert.Equal(0, lanes.Count(1));
    }

    [Fact]
    public void SeasonDropsEachDriversWorstRaces()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        Database db = Database.InitDb(dir);
        Assert.True(db.AddSeason("Winter", 1));
        long id;
        db.GetSeasonId("Winter", out id);
        Season season = Season.GetSeason(db, dir, id, false);
        List<DriverModel> drivers = new List<DriverModel> { new DriverModel("", 1, "A"), new DriverModel("", 2, "B") };

        // B scores 18, 20 and 5 across three races; A scores 20 and 10 and misses r2.
        season.SetRaceScores("r1.json", "2024-01-01", 0, drivers, new List<double> { 20, 18 }, true);
        season.SetRaceScores("r2.json", "2024-02-01", 0, new List<DriverModel> { drivers[1] }, new List<double> { 20 }, true);
        season.SetRaceScores("r3.json", "2024-03-01", 0, drivers, new List<double> { 10, 5 }, true);

        Season saved = Season.GetSeason(db, dir, id, false);
        DriverModel first;
        double total, dropped;
        int races;
        Assert.Equal(3, saved.NumRaces);
        saved.GetInfoByPosition(0, out first, out total, out dropped, out races);
        // Position 0 is B: 43 − 5 dropped = 38 over 3 races. Position 1 is A with 30 and nothing
        // dropped.
        Assert.Equal(38, total);
        Assert.Equal(5, dropped);
        Assert.Equal(3, races);
        saved.GetInfoByPosition(1, out first, out total, out dropped, out races);
        Assert.Equal(30, total);
        Assert.Equal(0, dropped);
        Assert.Equal(2, races);
    }

    // The race's season led bonuses count in its season points (the race is built and run as RaceTests does)
    [Fact]
    public void SeasonPointsTakeTheLedBonuses()
    {
        // RaceTests keeps LapProtocol, RunHeat and NewRace non-public, so they are reached by
        // reflection. NewRace gets null for its configuration callback.
        Type tests = typeof(RaceCoordinator.Tests.RaceTests);
        object protocol = Activator.CreateInstance(tests.GetNestedType("LapProtocol", BindingFlags.NonPublic));
        MethodInfo runHeat = tests.GetMethod("RunHeat", BindingFlags.NonPublic | BindingFlags.Static);
        Race race = (Race)tests.GetMethod("NewRace", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { protocol, null });
        runHeat.Invoke(null, new object[] { race, protocol });
        race.NextHeat();
        runHeat.Invoke(null, new object[] { race, protocol });
        // The bonuses are set after both heats are run, and are applied when the season updates
        // its drivers.
        race.Config.SeasonBonusLedOverallLaps = 3;
        race.Config.SeasonBonusMostOverallLed = 5;
        race.Config.SeasonBonusLedHeatLaps = 1;
        race.Config.SeasonBonusMostHeatLed = 2;

        Season season = new Season(null);
        season.UpdateCurrentDrivers(race, race.Config.Drivers, 0, true);
        DriverModel driver;
        double points;
        // The expected race scores are 13 for position 0 and 0 for position 1.
        Assert.True(season.GetRaceScore(0, race.RaceDate, 0, out driver, out points));
        Assert.Equal(13.0, points);
        Assert.True(season.GetRaceScore(1, race.RaceDate, 0, out driver, out points));
        Assert.Equal(0.0, points);
    }
}
