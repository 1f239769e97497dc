using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using RaceCoordinator;
using Xunit;

namespace RaceCoordinator.Tests
{
    // The running race: its timer, tire wear, and a race run on a track interface without the race day window
    public class RaceTests
    {
        [Fact]
        public void RaceTimerCountsOnlyWhileRunning()
        {
            RaceTimer timer = new RaceTimer();
            timer.Start();
            Thread.Sleep(50);
            timer.Pause();
            Thread.Sleep(400);
            double time = timer.Time;
            Assert.Equal(0.0, time);
            timer.Start();
            Thread.Sleep(20);
            time = timer.Time;
            Assert.InRange(time, 0.06, 0.4);
        }

        [Fact]
        public void RaceTimerPausedBeforeStartCountsFromZero()
        {
            RaceTimer timer = new RaceTimer();
            timer.Pause();
            timer.Start();
            Assert.InRange(timer.Time, 0.0, 1.0);
        }

        [Fact]
        public void TireWearRecoversAfterRecoveryTimeInPits()
        {
            TireWearConfig config = new TireWearConfig();
            config.RecoveryTime = 5.0;
            TireWearManager manager = new TireWearManager(config, new List<ICommunicationProtocol>(), 4);
            RaceParticpant driver = new RaceParticpant(new DriverModel("Test"), null, 1);
            driver.TireWearPct = 40.0;
            driver.TireWearRecoveryTime = -1.0;

            manager.InPits(driver, 0, true, 0.0);
            manager.InPits(driver, 0, true, 3.0);
            Assert.Equal(40.0, driver.TireWearPct);
            manager.InPits(driver, 0, true, 3.0);
            Assert.Equal(100.0, driver.TireWearPct);
            manager.InPits(driver, 0, false, 1.0);
            Assert.Equal(-1.0, driver.TireWearRecoveryTime);
        }

        // A track interface that hands in laps the way the real protocols do (DataType.LAP with the 1-based lane)
        internal class LapProtocol : DefaultCommunicationProtocol
        {
            public LapProtocol() : base(2, false, false, new Dictionary<int, int>()) { }

            public override event ProtocolEventHandler EventCB_;

            public double Lap(int lane, double time)
            {
                return EventCB_(this, new ProtocolEventArgs(ProtocolEventArgs.LAP_TRIGGERED, time, new LapData(lane + 1, CarLocation.Main, 0, null)));
            }

            public void Deslot(int lane)
            {
                EventCB_(this, new ProtocolEventArgs((int)DataType.DESLOT, 0.0, new DeslotData(lane + 1)));
            }

            // A car report as the digital interface sends it: the lane brain segment the car is at, its controller's throttle and where it is
            public void Car(int lane, int segment, double throttle, CarLocation location = CarLocation.Main)
            {
                EventCB_(this, new ProtocolEventArgs((int)DataType.CAR, 0.0, new CarData(lane + 1, location, segment, CarLocation.Main, false, 0.0, throttle, throttle, null)));
            }

            // The throttle the race last allowed each lane
            public double[] Throttles = new double[2];

            public override void SetThrottlePCT(int lane, double pct)
            {
                Throttles[lane - 1] = pct;
            }
        }

        // A two lane round robin of two drivers over two laps, set up as the race day setup starts one
        internal static Race NewRace(ICommunicationProtocol protocol, Action<RaceConfig> setup = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Database db = Database.InitDb(dir);
            // App's data folder (the system folder plus the name startup sets) is led into the test folder
            FieldInfo dataName = typeof(Race).Assembly.GetType("RaceCoordinator.App").GetField("filePath", BindingFlags.NonPublic | BindingFlags.Static);
            dataName.SetValue(null, "/../.." + dir);
            TrackModel track = new TrackModel(db, dir);
            track.Name = "Oval";
            track.NumTicks = 1;
            track.ImageURI = "";
            track.LaneData.Tables[0].Rows.Add("Red", "White", 12.5);
            track.LaneData.Tables[0].Rows.Add("Blue", "White", 12.5);
            track.Create();
            DataSet tracks;
            db.GetTracks(out tracks);
            long trackId = Database.RowKeyToLong(tracks.Tables[0].Rows[tracks.Tables[0].Rows.Count - 1], "TrackId");

            // AddRace takes every race setting: the defaults of each type but for these
            Dictionary<string, object> set = new Dictionary<string, object>
            {
                { "name", "Sprint" }, { "trackId", trackId }, { "rotationType", ManageHeat.ROUND_ROBIN_ }, { "repeatHeatCount", 1 }, { "maxLaps", 2 },
                { "rankLap", 1 }, { "customHeatFiles", "[]" }, { "autoStartCallout", "[]" }, { "heatCallout", "[]" }
            };
            MethodInfo add = typeof(Database).GetMethod("AddRace");
            ParameterInfo[] ps = add.GetParameters();
            object[] args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                args[i] = set.ContainsKey(ps[i].Name) ? set[ps[i].Name] : t == typeof(string) ? "" : Activator.CreateInstance(t);
            }
            Assert.True((bool)add.Invoke(db, args));
            long raceId;
            db.GetRaceId("Sprint", out raceId);

            RaceConfig config = new RaceConfig(db, dir, raceId);
            Standings_v2 standings = new Standings_v2();
            List<RaceParticpant> drivers = new List<RaceParticpant>();
            for (int id = 1; id <= 2; id++)
            {
                drivers.Add(new RaceParticpant(new DriverModel("", id, "Driver " + id), null, id));
            }
            List<int> groups;
            int extras, groupMax;
            List<HeatModel> heats = ManageHeat.GetHeats(db, dir, trackId, config.AudioPracticeBestLapPrefix, config.AudioPracticeLap, config.RotationType,
                config.RepeatHeatsCount, config.AddGhostCars, config.ScoringMethod, config.OverallAccumulate, config.StepUp, config.StepUpCount,
                config.CustomHeatFiles, config.CustomSequence, drivers, standings, config.GroupUse, config.GroupMaxGroups, config.GroupBalanceSeeds,
                config.GroupEmptyLanes, config.GroupForceMultiple, config.GroupRotateHeats, out groups, out extras, out groupMax, config.ReverseHeats, false);
            Assert.True(config.Init(drivers, groups, extras, groupMax, heats));
            config.AssignTeams();
            if (setup != null)
            {
                setup(config);
            }

            // The race day window (null here) would start the race's timer
            return new Race(null, null, null, RaceEventModel.CreateRaceEventModel(raceId), 0L, config, standings, new List<ICommunicationProtocol> { protocol }, dir, db, false);
        }

        // The start (or restart) countdown, as the race day's start window puts the race into it
        internal static void Countdown(Race race, Race.RaceState state = Race.RaceState.Starting)
        {
            typeof(Race).GetMethod("ChangeState", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(race, new object[] { state });
        }

        // Driver 1 laps in 4 s and driver 2 in 5 s, on whichever lane the heat puts them
        internal static double RunHeat(Race race, LapProtocol protocol)
        {
            race.Start(race.NotStarted);
            race.FinishStart(true);
            int fast = race.Heat.Drivers[0].Driver.Driver.DriverId == 1 ? 0 : 1;
            protocol.Lap(fast, 4.0);
            protocol.Lap(1 - fast, 5.0);
            return protocol.Lap(fast, 4.0);
        }

        [Fact]
        public void HeatEndsOnTheLapCountAndTheNextHeatWaits()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            Assert.Equal(2, race.Config.Heats.Count);
            Assert.True(race.NotStarted);

            Assert.Equal(8.0, RunHeat(race, protocol));
            Assert.True(race.IsHeatOver);
            Assert.False(race.IsRaceOver);
            Assert.Equal(0.0, protocol.Lap(0, 4.0));
            Assert.Equal(1, race.Standings.GetSortedHeat()[0].Driver.Driver.DriverId);

            race.NextHeat();
            Assert.Equal(1, race.HeatNumber);
            Assert.True(race.NotStarted);
            Assert.Equal(0.0, race.GetDriverByLane(0).NumLaps);
        }

        [Fact]
        public void RaceEndsAfterTheLastHeatWithTheStandingsInOrder()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            RunHeat(race, protocol);
            race.NextHeat();
            Assert.Equal(8.0, RunHeat(race, protocol));

            Assert.True(race.IsRaceOver);
            Assert.True(race.Standings.RaceOver);
            Assert.Equal("Driver 1", race.Standings.GetDriverByOverallPosition(0, 0).Driver.Name);
            Assert.Equal(16.0, race.Standings.GetDriverByOverallPosition(0, 0).TotalLapTime);
            Assert.Equal("Driver 2", race.Standings.GetDriverByOverallPosition(1, 0).Driver.Name);
            Assert.Equal(4.0, race.BestLap.Value);
        }

        // A driver overtaken mid-heat keeps scoring laps; places count from 0 in finishing order, gaps are time behind
        [Fact]
        public void OvertakenDriverKeepsLappingAndPlacesCountFromZero()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            race.Config.AllowFinish = true;
            race.Start(true);
            DriverHeatModel first = race.GetDriverByLane(0);
            DriverHeatModel second = race.GetDriverByLane(1);
            protocol.Lap(0, 4.0);
            protocol.Lap(1, 3.0);
            Assert.Equal(8.0, protocol.Lap(0, 4.0));
            Assert.Equal(9.0, protocol.Lap(1, 6.0));
            Assert.True(race.IsHeatOver);
            Assert.Equal(0, first.FinalPosition);
            Assert.Equal(1, second.FinalPosition);
            Assert.Equal(1.0, second.GapLeader);
        }

        // Each lap records the driver's heat place (0 for the leader) and a lap led; the heat's end scores
        // the laps led, the places hold the heat's order from its setup, the overall lap figures follow every lap
        [Fact]
        public void LapsRecordPlacesAndLapsLedAndTheHeatEndScoresThem()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            Assert.Equal(1, race.Standings.GetDriverByHeatPosition(1).FinalPosition);
            race.Start(true);
            DriverHeatModel first = race.GetDriverByLane(0);
            DriverHeatModel second = race.GetDriverByLane(1);
            protocol.Lap(0, 4.0);
            protocol.Lap(1, 5.0);
            protocol.Lap(0, 6.0);
            Assert.True(race.IsHeatOver);
            Assert.Equal(new List<int> { 0, 0 }, first.HeatPositions);
            Assert.Equal(new List<int> { 1 }, second.HeatPositions);
            Assert.Equal(2, first.LapsLed);
            Assert.Equal(2, first.Driver.LapsLed);
            Assert.True(first.LedLeader && first.Driver.LedLeader);
            Assert.False(second.LedLeader || second.Driver.LedLeader);
            Assert.Equal(2.0, first.FinalValue);
            Assert.Equal(6.0, first.Driver.WorstLapTime);
            Assert.Equal(5.0, first.Driver.AvgLapTime);
        }

        // A lane's "Empty" placeholder is no driver: its laps don't count and the heat ends without it
        [Fact]
        public void EmptyLaneIsNoDriverAndTheHeatEndsWithoutIt()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            race.Config.RotationType = (int)eRotationTypes.ROTATION_RR;
            race.Config.AllowFinish = true;
            race.Heat.Drivers[1] = new DriverHeatModel(new RaceParticpant(new DriverModel("", 0, "Empty"), null, -1), 0);
            race.HeatsChanged();
            race.Start(true);
            Assert.Equal(0.0, protocol.Lap(1, 4.0));
            Assert.Equal(0.0, race.GetDriverByLane(1).NumLaps);
            protocol.Lap(0, 4.0);
            Assert.Equal(8.0, protocol.Lap(0, 4.0));
            Assert.True(race.IsHeatOver);
        }

        // A season keeps an event's races under their index; the event's points (index -1) find any race of its date
        [Fact]
        public void SeasonRaceScoreOfAnEventFindsItsRaceOnTheDate()
        {
            Season season = new Season(null);
            season.SetRaceScores("e.json", "2024-05-01", 1, new List<DriverModel> { new DriverModel("", 5, "Ann") }, new List<double> { 10.0 }, false);
            DriverModel driver;
            double points;
            Assert.True(season.GetRaceScore(0, "2024-05-01", -1, out driver, out points));
            Assert.Equal(10.0, points);
            Assert.False(season.GetRaceScore(0, "2024-05-01", 0, out driver, out points));
        }

        [Fact]
        public void CrashAndLearnDeslotsCostLapsAndDisqualifyAtMaxDeslots()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            race.Config.CnL.IsEnabled = true;
            race.Config.CnL.IsMultipleDeslots = true;
            race.Config.CnL.LapPenalty = 1;
            race.Config.CnL.MaxDeslots = 2;
            race.Start(true);
            protocol.Lap(0, 4.0);
            DriverHeatModel d = race.GetDriverByLane(0);

            protocol.Deslot(0);
            Assert.Equal(0.0, d.NumLaps);
            Assert.False(d.IsDQ);
            protocol.Deslot(0);
            Assert.Equal(-1.0, d.NumLaps);
            Assert.True(d.IsDQ);
            Assert.Equal(2, d.Driver.DeslotCount);
        }

        // A time heat: after MaxTime on the race clock each driver's next lap still counts and finishes the driver
        [Fact]
        public void TimedHeatWithAllowFinishEndsWhenEveryDriverHasCrossed()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            race.Config.MaxLaps = 0;
            race.Config.MaxTime = 1;
            race.Config.AllowFinish = true;
            race.Start(true);
            Assert.Equal(0.0, protocol.Lap(0, 4.0));
            Thread.Sleep(1100);
            race.Tick();
            Assert.True(race.IsRacing);
            Assert.Equal(9.0, protocol.Lap(0, 5.0));
            Assert.Equal(0.0, protocol.Lap(0, 5.0));
            Assert.True(race.IsRacing);
            Assert.Equal(6.0, protocol.Lap(1, 6.0));
            Assert.True(race.IsHeatOver);
        }

        // Without AllowFinish a timed heat with a drift time waits for it: a crossing in it is a drift lap, adjusted to the part
        // driven before the end and shown with the drift lap image; the heat ends once every car has crossed
        [Fact]
        public void CrossingInTheDriftTimeIsAnAdjustedDriftLap()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            race.Config.MaxLaps = 0;
            race.Config.MaxTime = 1;
            race.Config.DriftTime = 5.0;
            race.Config.AdjustDriftLap = true;
            race.Config.DriftLapURI = "drift.png";
            DriverChangedEventArgs told = null;
            race.handlers_.DriverChanged_ += (o, e) => told = e.laneNumber_ == 0 ? e : told;
            race.Start(true);
            Thread.Sleep(1100);
            race.Tick();
            Assert.True(race.IsRacing);
            protocol.Lap(0, 2.0);
            Assert.True(race.GetDriverByLane(0).DriftLaps[0]);
            Assert.InRange(race.GetDriverByLane(0).NumLaps, 0.5, 0.99);
            Assert.Equal("drift.png", told.driftLapImage_);
            protocol.Lap(1, 2.0);
            Assert.True(race.IsHeatOver);
        }

        // Each lap's images: faster or slower than the driver's own best, the heat's best and the track record (none yet)
        [Fact]
        public void LapPerformanceImagesCompareTheLapWithTheBests()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol, c => { c.PerfSelfUpURI = "self up"; c.PerfHeatDownURI = "heat down"; c.PerfTrackUpURI = "track up"; });
            DriverChangedEventArgs told = null;
            race.handlers_.DriverChanged_ += (o, e) => told = e.laneNumber_ == 0 ? e : told;
            race.Start(true);
            protocol.Lap(1, 4.0);
            protocol.Lap(0, 5.0);
            Assert.Equal(new[] { "self up", "heat down", "track up" }, new[] { told.perfSelfImage_, told.perfHeatImage_, told.perfTrackImage_ });
        }

        // The race state image: green while racing, white once the heat leader is on the last lap, checkered at the end
        [Fact]
        public void HeatLeaderOnTheLastLapShowsTheWhiteFlag()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol, c => { c.GreenFlagImage = "green"; c.WhiteFlagImage = "white"; c.CheckeredFlagImage = "checkered"; });
            List<string> told = new List<string>();
            race.handlers_.RaceStateChanged_ += (o, e) => told.Add(e.raceStateImageURI_);
            race.Start(true);
            protocol.Lap(0, 4.0);
            protocol.Lap(0, 4.0);
            Assert.Equal("white", told[told.IndexOf("green") + 1]);
            Assert.Equal("checkered", told[told.Count - 1]);
        }

        // The race day's Pause and Toggle stop laps and the race clock; the countdown's Start resumes both
        [Fact]
        public void PauseStopsLapsAndTheClockOfATimedHeat()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            race.Config.MaxLaps = 0;
            race.Config.MaxTime = 1;
            race.Start(true);
            Thread.Sleep(600);
            race.Pause(0, true);
            Assert.True(race.IsPaused && race.CanManualStart && race.CanManualRestart);
            Assert.Equal(0.0, protocol.Lap(0, 4.0));
            Assert.Equal(0.0, race.GetDriverByLane(0).NumLaps);
            Thread.Sleep(600);
            race.Tick();
            Assert.InRange(race.RaceTime, 0.6, 0.99);
            race.Start(false);
            race.FinishStart(true);
            protocol.Lap(0, 4.0);
            race.CallbuttonCB(-1, true, 0.0);
            Assert.True(race.IsPaused);
            race.Start(false);
            Thread.Sleep(500);
            race.Tick();
            Assert.True(race.IsHeatOver);
            Assert.Equal(1.0, race.GetDriverByLane(0).NumLaps);
        }

        // Restart Heat clears the heat's laps and the bests they set, from a paused or a finished heat
        [Fact]
        public void RestartHeatClearsTheHeatsLapsAndBests()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            RunHeat(race, protocol);
            Assert.True(race.IsHeatOver && race.CanManualRestart);
            race.RestartHeat(true, true);
            Assert.True(race.NotStarted);
            Assert.Equal(0, race.HeatNumber);
            race.Start(true);
            protocol.Lap(0, 6.0);
            race.Pause(0, true);
            RaceParticpant p = race.GetDriverByLane(0).Driver;
            race.RestartHeat(true, true);
            Assert.True(race.NotStarted);
            Assert.Equal(0.0, p.NumLaps);
            Assert.Single(p.Heats);
            Assert.Equal(0.0, p.BestLapTime);
            Assert.Null(race.BestLap);
        }

        // A callout that notes its name when the race plays it
        private class NamedCallout : IAudioCallout
        {
            private string name_;
            private List<string> played_;

            public NamedCallout(string name, List<string> played) { name_ = name; played_ = played; }
            public override bool CanPlay() { return true; }
            public override bool Play(DriverModel driver, double time, int lane, string color) { played_.Add(name_ + " " + lane); return true; }
            public override void Dispose() { }
        }

        // A lap plays the first callout it earned that the driver has (a race best before the lap sound), the heat's end the heat over sound
        [Fact]
        public void LapsPlayTheDriversBestLapOrLapSoundAndTheHeatEndItsSound()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            List<string> played = new List<string>();
            int fast = race.Heat.Drivers[0].Driver.Driver.DriverId == 1 ? 0 : 1;
            DriverModel driver = race.GetDriverByLane(fast).Driver.Driver;
            BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            typeof(DriverModel).GetField("newBestLapSound_", field).SetValue(driver, new NamedCallout("best", played));
            typeof(DriverModel).GetField("lapSound_", field).SetValue(driver, new NamedCallout("lap", played));
            typeof(RaceConfig).GetField("heatOverSound_", field).SetValue(race.Config, new NamedCallout("heat over", played));

            RunHeat(race, protocol);
            Assert.Equal(new List<string> { "best " + (fast + 1), "lap " + (fast + 1), "heat over 0" }, played);
        }

        // Defer Heat moves the waiting heat to the end (a rebuilt schedule follows), Skip Heat moves on, Skip Race ends the race
        [Fact]
        public void DeferAndSkipHeatFollowTheScheduleAndSkipRaceEndsIt()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            List<HeatModel> order = new List<HeatModel>(race.Config.Heats);
            race.DeferHeat();
            Assert.Same(order[1], race.Heat);
            Assert.Same(order[0], race.Config.Heats[1]);
            Assert.True(race.NotStarted);
            Assert.Single(race.GetDriverByLane(0).Driver.Heats);
            List<HeatModel> rebuilt = new List<HeatModel>(order);
            race.ApplyDeferredHeats(rebuilt);
            Assert.Equal(race.Config.Heats, rebuilt);
            race.Start(true);
            protocol.Lap(0, 4.0);
            race.SkipHeat();
            Assert.True(race.IsRacing);
            race.Pause(0, true);
            race.SkipHeat();
            Assert.Equal(1, race.HeatNumber);
            Assert.Same(order[0], race.Heat);
            Assert.True(race.NotStarted);
            Assert.Equal(1.0, race.Standings.GetDriverByOverallPosition(0, 0).NumLaps);
            race.DeferHeat();
            Assert.Same(order[0], race.Heat);
            race.SkipRace();
            Assert.True(race.IsRaceOver && race.Standings.RaceOver);
        }

        // A heat set up after the first waits HeatAutoStartTime idle seconds, playing its callouts on the way; the start
        // it then opens is the countdown window, which the test host can't load
        [Fact]
        public void NextHeatWaitsTheAutoStartTimeWithItsCallouts()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            race.Config.RaceStartXAML = null;
            race.Config.HeatAutoStartTime = 1;
            List<string> played = new List<string>();
            RaceConfig.RaceCallout callout = new RaceConfig.RaceCallout(Path.GetTempPath(), "five.wav", 0.5);
            typeof(RaceConfig.RaceCallout).GetField("resource_", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(callout, new NamedCallout("five", played));
            race.Config.AutoStartCallouts.Add(callout);
            for (int i = 0; i < 12; i++)
            {
                race.Tick();
            }
            Assert.True(race.NotStarted);
            RunHeat(race, protocol);
            race.NextHeat();
            for (int i = 0; i < 9; i++)
            {
                race.Tick();
            }
            Assert.True(race.NotStarted);
            Assert.Equal(new List<string> { "five 0" }, played);
        }

        // Once a car finishes a lap heat the others finish on their next crossing, or drive the full distance with AllowLapFinish
        [Fact]
        public void AllowLapFinishLetsTheOthersDriveTheFullDistance()
        {
            foreach (bool full in new bool[] { false, true })
            {
                LapProtocol protocol = new LapProtocol();
                Race race = NewRace(protocol);
                race.Config.AllowFinish = true;
                race.Config.AllowLapFinish = full;
                race.Start(true);
                protocol.Lap(0, 4.0);
                Assert.Equal(8.0, protocol.Lap(0, 4.0));
                Assert.Equal(full ? 0.0 : 5.0, protocol.Lap(1, 5.0));
                Assert.Equal(!full, race.IsHeatOver);
            }
        }

        // A crossing during a hot start's countdown is a false start: the driver loses the false start's laps and takes its time;
        // so does more throttle than the false start throttle, once a countdown
        [Fact]
        public void CrossingDuringAHotStartCountdownTakesTheFalseStartPenalties()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            race.Config.HotStart = true;
            race.Config.FalseStartPenalty = 1.0;
            race.Config.FalseStartTimePenalty = 2.0;
            race.Config.FalseStartThrottlePCT = 20.0;
            Countdown(race);
            Assert.Equal(0.0, protocol.Lap(0, 1.0));
            protocol.Car(1, -1, 0.1);
            Assert.Equal(0.0, race.GetDriverByLane(1).PenaltyTime);
            protocol.Car(1, -1, 0.5);
            protocol.Car(1, -1, 0.5);
            Assert.Equal(2.0, race.GetDriverByLane(1).PenaltyTime);
            race.Start(true);
            protocol.Lap(0, 4.0);
            DriverHeatModel d = race.GetDriverByLane(0);
            Assert.Equal(0.0, d.NumLaps);
            Assert.Equal(6.0, d.Driver.TotalLapTime);
            Assert.Equal(-1.0, race.GetDriverByLane(1).NumLaps);
        }

        // Drivers level on laps are ordered by the race's tiebreaker, in the heat and overall (here the fastest lap)
        [Fact]
        public void DriversLevelOnLapsAreOrderedByTheTiebreaker()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol, c => { c.HeatTiebreaker = 3; c.OverallTiebreaker = 3; });
            race.Start(true);
            protocol.Lap(0, 5.0);
            protocol.Lap(1, 4.0);
            Assert.Same(race.GetDriverByLane(1), race.Standings.GetDriverByHeatPosition(0));
            Assert.Same(race.GetDriverByLane(1).Driver, race.Standings.GetDriverByOverallPosition(0, 0));
        }

        // A race saved during its second heat loads back paused at that heat with its laps, and finishes as the saved one does
        [Fact]
        public void RaceSavedMidHeatLoadsPausedWithItsLapsAndFinishesTheSame()
        {
            LapProtocol protocol = new LapProtocol();
            Race race = NewRace(protocol);
            RunHeat(race, protocol);
            race.NextHeat();
            race.Start(true);
            int fast = race.Heat.Drivers[0].Driver.Driver.DriverId == 1 ? 0 : 1;
            protocol.Lap(fast, 4.0);
            protocol.Lap(1 - fast, 5.0);
            string file = Path.GetTempFileName();
            race.Save(file, false);

            LapProtocol loadedProtocol = new LapProtocol();
            BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            Race loaded = Race.StartLoad(file, (Database)typeof(Race).GetField("db_", field).GetValue(race), (string)typeof(Race).GetField("startDir_", field).GetValue(race),
                new List<ICommunicationProtocol> { loadedProtocol }, null, null);
            Assert.True(loaded.IsPaused);
            Assert.Equal(1, loaded.HeatNumber);
            Assert.Equal(1.0, loaded.GetDriverByLane(fast).NumLaps);
            Assert.Equal(10.0, loaded.GetDriverByLane(1 - fast).Driver.TotalLapTime);
            race.Pause(0, true);
            foreach (Race r in new Race[] { race, loaded })
            {
                r.Start(false);
                r.FinishStart(true);
            }
            protocol.Lap(fast, 4.0);
            loadedProtocol.Lap(fast, 4.0);
            Assert.True(loaded.IsRaceOver);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(race.Standings.GetDriverByOverallPosition(i, 0).Driver.Name, loaded.Standings.GetDriverByOverallPosition(i, 0).Driver.Name);
                Assert.Equal(race.Standings.GetDriverByOverallPosition(i, 0).TotalLapTime, loaded.Standings.GetDriverByOverallPosition(i, 0).TotalLapTime);
            }
        }
    }
}
