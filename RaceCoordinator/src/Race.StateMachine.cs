/*
 * Runs a race heat by heat. Protocol events arrive in ProtocolEventCB and go to LapCompleted,
 * HandleCarData and Deslot, while Tick advances the race clock, counts down penalties and ends
 * timed heats. A heat moves from NotStarted through Racing (or RacingYellow behind a safety car)
 * and Paused to HeatOver. SetupHeat prepares each heat, EndHeat scores it and NextHeat advances,
 * until the last heat's EndHeat calls EndRace. Only data_ is saved; the managers, timers and
 * protocol list are rebuilt by Init. Every state change goes through ChangeState, which tells the
 * protocols, the TCP server and the handlers.
 */
using System;
using System.Collections.Generic;

namespace RaceCoordinator
{
    // The race state machine: protocol events, laps, heats and the race day commands that need no window
    public partial class Race
    {
        // What a race saves and loads (the resumable state)
        [Serializable]
        private class RaceData
        {
            public RaceConfig config_;
            public Standings_v2 standings_;
            public RaceEventModel eventModel_;
            /// <summary>
            /// Position of this race within its event; EndRace compares it with the event's race
            /// count.
            /// </summary>
            public int eventIndex_;
            public long seasonId_;
            /// <summary>
            /// Index into Config.Heats of the current heat. It can equal the count, in which case
            /// Heat is null.
            /// </summary>
            public int heatNumber_;
            public RaceState state_;
            /// <summary>
            /// Seconds raced in the current heat, summed from the timer in Tick; reset by
            /// SetupHeat.
            /// </summary>
            public double raceTime_;
            /// <summary>
            /// Set once a timed heat's clock reaches MaxTime. From then on every lap finishes its
            /// driver and counts as a drift lap unless AllowFinish is on.
            /// </summary>
            public bool timeUp_;
            /// <summary>
            /// Number of drivers who have finished the current heat.
            /// </summary>
            public int finished_;
            public string raceDate_;
            public string statFile_;
            public bool quickRace_;
            /// <summary>
            /// Heat indexes passed to DeferHeat, in the order they were deferred, so the same moves
            /// can be replayed on a rebuilt schedule.
            /// </summary>
            public List<int> deferred_;
            public RaceOveralRecordHolder bestLap_;
            public List<RaceOveralRecordHolder> bestLaneLaps_;
            public CrashNLearnManager cnl_;
        }

        /// <summary>
        /// The only state Save writes; every other field below is rebuilt when a race is loaded.
        /// </summary>
        private RaceData data_;
        private string saveName_;
        private Database db_;
        private string startDir_;
        private List<ICommunicationProtocol> comm_;
        private Logger log_;
        private RaceTimer raceTimer_;
        /// <summary>
        /// Seconds (counted at 0.1 per Tick call) spent not started or after a heat, used for
        /// warmups, auto advance and auto start.
        /// </summary>
        private double idleTime_;
        private PowerManager powerManager_;
        private TireWearManager tireWearManager_;
        private IFuelManager fuelManager_;
        private Season season_;
        /// <summary>
        /// Seconds left, per lane, of a Crash &amp; Learn power-off penalty; 0 or less means none.
        /// </summary>
        private double[] powerPenalties_;
        private List<PaceCarData> ghosts_;
        private SafetyCar safetyCar_;
        /// <summary>
        /// Race time at which the current yellow began, for the auto restart delay and the black
        /// flag delay.
        /// </summary>
        private double yellowTime_;
        private bool autoRestarted_;
        /// <summary>
        /// Drivers already penalized during the current countdown, so each false start is punished
        /// once; Start clears it.
        /// </summary>
        private HashSet<DriverHeatData> falseStarts_ = new HashSet<DriverHeatData>();
        /// <summary>
        /// Per lane, the last lap compared with [0] the driver's best, [1] the heat's best and [2]
        /// the track record.
        /// </summary>
        private int[,] lapPerf_;

        // The names Standings_v2 reads the tiebreakers by (GIDRaceTiebreaker: none, average, median, fastest lap)
        private static readonly string[] HEAT_TIEBREAKERS = { null, "AvgLapTime", "MedianLapTime", "BestHeatLapTime" };
        /// <summary>
        /// Indexed by Config.OverallTiebreaker; slot 0 is never read because BeginRace checks for a
        /// value above 0 first.
        /// </summary>
        private static readonly string[] OVERALL_TIEBREAKERS = { null, "AvgLapTime", "MedianLapTime", "BestLapTime" };

        /// <summary>
        /// Wires a race's services to its data. A null protocol list becomes an empty one, so every
        /// loop over comm_ works without protocols. ProtocolEventCB is subscribed to each protocol
        /// here, and Stop unsubscribes it. Crash &amp; Learn is created only when data_ has none,
        /// so a loaded race keeps its counts. The penalty and performance arrays get one row per
        /// track lane.
        /// </summary>
        private void Init(Database db, string startDir, List<ICommunicationProtocol> protocols)
        {
            db_ = db;
            startDir_ = startDir;
            log_ = Logger.GetInstance();
            handlers_ = new RaceHandlers();
            raceTimer_ = new RaceTimer();
            comm_ = protocols != null ? protocols : new List<ICommunicationProtocol>();
            foreach (ICommunicationProtocol c in comm_)
            {
                c.EventCB_ += ProtocolEventCB;
            }
            powerManager_ = new PowerManager(comm_, Config);
            if (data_.cnl_ == null)
            {
                data_.cnl_ = new CrashNLearnManager(Config.CnL, comm_.Exists(c => c.HasPerLaneRelays()),
                    Config.RotationType == (int)eRotationTypes.ROTATION_SOLO || Config.RotationType == (int)eRotationTypes.ROTATION_SL_ANY);
            }
            Standings.SetCnL(Config.CnL, data_.cnl_);
            powerPenalties_ = new double[Config.Track.Lanes.Length];
            lapPerf_ = new int[Config.Track.Lanes.Length, 3];
            if (Config.TireWear != null && Config.TireWear.IsEnabled)
            {
                tireWearManager_ = new TireWearManager(Config.TireWear, comm_, Config.Track.Lanes.Length);
            }
            fuelManager_ = Config.CreatePreferredFuelManager();
            CreateSeason(false);
        }

        public RaceConfig Config { get { return data_.config_; } }
        public Standings_v2 Standings { get { return data_.standings_; } }
        public RaceEventModel EventModel { get { return data_.eventModel_; } }
        public int EventIndex { get { return data_.eventIndex_; } }
        public int HeatNumber { get { return data_.heatNumber_; } }
        /// <summary>
        /// Null once heatNumber_ is past the last heat, so callers that index Heat must be reached
        /// only while a heat exists.
        /// </summary>
        public HeatModel Heat { get { return data_.heatNumber_ < Config.Heats.Count ? Config.Heats[data_.heatNumber_] : null; } }
        public RaceState CurrentRaceState { get { return data_.state_; } }
        public bool IsRacing { get { return data_.state_ == RaceState.Racing || data_.state_ == RaceState.RacingYellow; } }
        public bool IsPaused { get { return data_.state_ == RaceState.Paused; } }
        public bool IsHeatOver { get { return data_.state_ == RaceState.HeatOver || data_.state_ == RaceState.RaceOver; } }
        public bool IsRaceOver { get { return data_.state_ == RaceState.RaceOver; } }
        public bool NotStarted { get { return data_.state_ == RaceState.NotStarted || data_.state_ == RaceState.NotRestarted; } }
        public bool QuickRace { get { return data_.quickRace_; } }
        public double RaceTime { get { return data_.raceTime_; } }
        public string RaceDate { get { return data_.raceDate_; } }
        public string StatFile { get { return data_.statFile_; } }
        public string SaveName { get { return saveName_; } set { saveName_ = value; } }
        public RaceOveralRecordHolder RecordLap { get { return Config.RecordLap; } }
        public RaceOveralRecordHolder RecordScore { get { return Config.RecordScore; } }
        public List<RaceOveralRecordHolder> RecordLaneLaps { get { return Config.RecordLaneLaps; } }
        public RaceOveralRecordHolder BestLap { get { return data_.bestLap_; } }
        public List<RaceOveralRecordHolder> BestLaneLaps { get { return data_.bestLaneLaps_; } }
        public Season GetSeason { get { return season_; } }

        public int CountDown
        {
            // 0 whenever no start countdown is running.
            get { return startManager_ != null && startManager_.IsCountingDown ? startManager_.Seconds : 0; }
        }

        private void LogMsg(int level, string msg)
        {
            log_.LogMsg(level, "RACE", msg);
        }

        /// <summary>
        /// what selects the check: 0 start, 1 pause, anything else restart. The answer is true only
        /// when every protocol allows it, and also true with no protocols.
        /// </summary>
        private bool CanManual(int what)
        {
            foreach (ICommunicationProtocol c in comm_)
            {
                bool can = what == 0 ? c.CanManualStart() : (what == 1 ? c.CanManualPause() : c.CanManualRestart());
                if (!can)
                {
                    return false;
                }
            }
            return true;
        }

        public bool CanIDCar()
        {
            // True as soon as any one protocol can identify cars.
            foreach (ICommunicationProtocol c in comm_)
            {
                if (c.CanIDCar())
                {
                    return true;
                }
            }
            return false;
        }

        public void CreateSeason(bool loading)
        {
            // A race without a season id or database keeps season_ null, and EndHeat and EndRace
            // then skip season updates.
            season_ = null;
            if (data_.seasonId_ > 0 && db_ != null)
            {
                season_ = Season.GetSeason(db_, startDir_, data_.seasonId_, loading);
            }
        }

        // Every driver of the race by group and step, as the standings sort them
        private MultidimensionalList<RaceParticpant> GetSteps()
        {
            // A participant is added only at the first heat it appears in. Negative group or step
            // numbers fall into 0, and each driver is appended at the next free index of its group
            // and step cell.
            MultidimensionalList<RaceParticpant> steps = new MultidimensionalList<RaceParticpant>();
            HashSet<RaceParticpant> added = new HashSet<RaceParticpant>();
            foreach (HeatModel heat in Config.Heats)
            {
                foreach (DriverHeatData d in heat.Drivers)
                {
                    if (IsDriver(d) && added.Add(d.Driver))
                    {
                        int group = Math.Max(heat.Group, 0);
                        int step = Math.Max(heat.StepNumber, 0);
                        steps[group, step, steps.Count(group, step)] = d.Driver;
                    }
                }
            }
            return steps;
        }

        private void BeginRace()
        {
            // Hands the standings the drivers and every scoring option once per race; the heat
            // itself is prepared by SetupHeat at the end.
            Standings.BeginRace(GetSteps(), Config.OverallScore ? Config.OverallScoreList : null, Config.OverallScoreLapBonus, Config.OverallScoreLaneLapBonus,
                Config.OverallOneBonusPer, Config.OverallScoreHeatLapBonus, Config.BonusMostOverallLed, Config.BonusLedOverallLaps,
                Config.BonusMostHeatLed, Config.BonusLedHeatLaps, Config.OverallLapCarryOverPCT, Config.DropHeats,
                Config.ScoringMethod, Config.OverallAccumulate, true);
            // A tiebreaker of 0 means none. Otherwise the number picks the standings field name
            // from the arrays above; the overall one also passes the matching heat name.
            if (Config.HeatTiebreaker > 0)
            {
                Standings.SetHeatTieBreaker(HEAT_TIEBREAKERS[Config.HeatTiebreaker]);
            }
            if (Config.OverallTiebreaker > 0)
            {
                Standings.SetOverallTieBreaker(OVERALL_TIEBREAKERS[Config.OverallTiebreaker], HEAT_TIEBREAKERS[Config.OverallTiebreaker]);
            }
            // One empty slot per lane, so LapCompleted can read and set bestLaneLaps_[lane]
            // directly.
            data_.bestLaneLaps_ = new List<RaceOveralRecordHolder>();
            for (int lane = 0; lane < Config.Track.Lanes.Length; lane++)
            {
                data_.bestLaneLaps_.Add(null);
            }
            SetupHeat();
        }

        /// <summary>
        /// The current heat's lanes holding real drivers, in lane order; empty when there is no
        /// heat.
        /// </summary>
        private List<DriverHeatData> HeatDrivers()
        {
            List<DriverHeatData> drivers = new List<DriverHeatData>();
            if (Heat != null)
            {
                foreach (DriverHeatData d in Heat.Drivers)
                {
                    if (IsDriver(d))
                    {
                        drivers.Add(d);
                    }
                }
            }
            return drivers;
        }

        // A lane's "Empty" placeholder (driver 0) is no driver, but in practice and pace car recording
        private bool IsDriver(DriverHeatData d)
        {
            return d != null && (d.Driver.Driver.DriverId != 0 || Config.RotationType == RotationTypes.SPEED_TEST || Config.RotationType == RotationTypes.TIMED_RACE);
        }

        /// <summary>
        /// Resets the clock, finish count and idle time for the heat at heatNumber_ and prepares
        /// each of its drivers. It then starts Crash &amp; Learn and the heat standings, and leaves
        /// the race NotStarted.
        /// </summary>
        private void SetupHeat()
        {
            data_.raceTime_ = 0.0;
            data_.timeUp_ = false;
            data_.finished_ = 0;
            idleTime_ = 0.0;
            Heat.Drivers = Heat.Drivers; // empties the heat's finishing order (Heat.Standings)
            List<DriverHeatData> drivers = HeatDrivers();
            foreach (DriverHeatData d in drivers)
            {
                RaceParticpant p = d.Driver;
                // The Contains check keeps a heat from being listed twice when the same heat is
                // set up again (HeatsChanged, DeferHeat).
                if (!p.Heats.Contains(d))
                {
                    p.Heats.Add(d);
                    p.HeatNumbers.Add(data_.heatNumber_);
                }
                if (p.BestLaneLapTimes == null)
                {
                    p.BestLaneLapTimes = new double[Config.Track.Lanes.Length];
                }
                // Fuel is refilled before the first heat and, when the fuel manager resets between
                // heats, before every heat.
                if (fuelManager_ != null && (data_.heatNumber_ == 0 || fuelManager_.GetResetBetweenHeats()))
                {
                    p.Fuel = fuelManager_.GetStartLevel();
                }
                if (tireWearManager_ != null)
                {
                    tireWearManager_.SetDriver(p, Array.IndexOf((DriverHeatData[])Heat.Drivers, d));
                }
                SendThrottle(Array.IndexOf((DriverHeatData[])Heat.Drivers, d), p);
                // Snapshot of the driver's bests, which RestartHeat restores with RestoreBest when
                // the heat's laps are thrown away.
                p.SaveBest();
            }
            data_.cnl_.StartHeat(Heat.Drivers);
            Standings.BeginHeat(drivers, GetSteps(), Config.ScoringMethod, Config.OverallAccumulate);
            // Initial finishing positions are the standings' order before any lap.
            List<DriverHeatData> sorted = Standings.GetSortedHeat();
            for (int i = 0; i < sorted.Count; i++)
            {
                sorted[i].FinalPosition = i;
            }
            ChangeState(RaceState.NotStarted);
            NofityHeatChanged();
            NotifyAllDriversChanged();
        }

        private void ChangeState(RaceState state)
        {
            // Every state change passes here, so the interfaces and the race day always show the
            // current state.
            data_.state_ = state;
            SendRaceState(null);
        }

        public void SendRaceState(RaceStateData rsd)
        {
            foreach (ICommunicationProtocol c in comm_)
            {
                c.SetRaceState(data_.state_, -1, rsd);
            }
            if (tcpServer_ != null)
            {
                tcpServer_.SendHeatStateChanged(data_.state_, data_.raceTime_, CountDown);
            }
            NotifyRaceStateChanged();
        }

        /// <summary>
        /// starting is true for a heat's first start and false for a resume after a pause; only a
        /// first start resets ghosts and the safety car, starts behind the line and begins heat
        /// stats. Start does nothing unless the race is not started, paused or counting down.
        /// </summary>
        public void Start(bool starting)
        {
            // The countdown of a restart under the safety car ends its yellow
            if (data_.state_ == RaceState.RacingYellow)
            {
                EndRacingYellow();
                return;
            }
            if (!(NotStarted || IsPaused || data_.state_ == RaceState.Starting || data_.state_ == RaceState.Restarting))
            {
                return;
            }
            falseStarts_.Clear();
            List<LocationData> locations = new List<LocationData>();
            // One location per lane of the heat, in lane order, for the protocols to start from.
            foreach (DriverHeatData d in Heat.Drivers)
            {
                locations.Add(d.Driver.LastLocation);
            }
            // The heat's ghost (pace) cars by one-based lane; a restart keeps them, so their playback goes on
            if (starting || ghosts_ == null)
            {
                ghosts_ = new List<PaceCarData>();
                for (int lane = 0; lane < Heat.Drivers.Length; lane++)
                {
                    DriverModel m = Heat.Drivers[lane] != null ? Heat.Drivers[lane].Driver.Driver : null;
                    if (m != null && m.GhostCarType != GhostCarData.GHOST_CAR_TYPE_NONE)
                    {
                        ghosts_.Add(PaceCarData.IsRecordedGhost(m.GhostCarType) ? new PaceCarData(lane + 1, m.GhostCarType, m.GhostCarFile, m.GhostCarSafeThrottlePCT) :
                            new PaceCarData(lane + 1, m.GhostCarType, m.GhostCarThrottlePCT, m.GhostCarLCAttemptTime, m.GhostCarLCPercent, m.GhostCarResetLC != 0));
                    }
                }
            }
            // With a safety car type the heat's safety car follows the cars' segments from its start; a restart
            // after a pause (its countdown a ready-set-go) lets a held procession race
            if (starting || safetyCar_ == null)
            {
                safetyCar_ = Config.SafetyCar.CarType != SafetyCarConfig.SafetyCarType.Disabled ? new SafetyCar(HeatDrivers().ToArray()) : null;
            }
            else
            {
                safetyCar_.SetRacingYellow(Standings, false, SafetyCarConfig.SafetyCarType.ReadyGo);
            }
            foreach (ICommunicationProtocol c in comm_)
            {
                c.StartTimer(locations, ghosts_, starting && Config.StartBehind);
            }
            // Master power on, then power to every lane (-1).
            powerManager_.Master(true);
            powerManager_.Lane(true, -1, true);
            raceTimer_.Start();
            if (starting)
            {
                Standings.StatsBeginHeat();
            }
            ChangeState(RaceState.Racing);
        }

        /// <summary>
        /// Only a racing heat or a running countdown can be paused.
        /// </summary>
        public void Pause(int lane, bool user)
        {
            if (!IsRacing && data_.state_ != RaceState.Starting && data_.state_ != RaceState.Restarting)
            {
                return;
            }
            LogMsg(5, "Pause lane " + lane + (user ? " by user" : ""));
            // Tick runs first so the time driven up to the pause is added to the race time before
            // the timer is paused.
            Tick();
            data_.cnl_.PauseHeat();
            raceTimer_.Pause();
            foreach (ICommunicationProtocol c in comm_)
            {
                c.PauseTimer();
            }
            powerManager_.Master(false);
            ChangeState(RaceState.Paused);
        }

        // A yellow with a safety car: the heat races on in RacingYellow behind it, the procession in the order it had
        private void RacingYellow()
        {
            safetyCar_.SetRacingYellow(Standings, true, Config.SafetyCar.CarType);
            yellowTime_ = data_.raceTime_;
            autoRestarted_ = false;
            ChangeState(RaceState.RacingYellow);
        }

        // The restart: ReadyGo goes green at once, SectorGo and SFGo once the restart leader reaches the restart (or at a second call)
        public void EndRacingYellow()
        {
            // The first call sets up the restart. With a restart type that waits for the go, the
            // state stays RacingYellow until Go is called by a second call or by SafetyCarLocation
            // once the restart leader reaches the restart.
            if (data_.state_ == RaceState.RacingYellow)
            {
                if (safetyCar_.IsWaitingForGo())
                {
                    safetyCar_.Go();
                }
                else
                {
                    safetyCar_.SetRacingYellow(Standings, false, Config.SafetyCar.CarType);
                }
                if (!safetyCar_.IsWaitingForGo())
                {
                    ChangeState(RaceState.Racing);
                }
            }
        }

        /// <summary>
        /// Turns one lane's power on or off by hand, whatever the race state.
        /// </summary>
        public void UserForcePower(bool on, int lane)
        {
            powerManager_.Lane(on, lane, true);
        }

        public void ClearLane(int lane)
        {
            // Restores a lane's power only while racing, for example after a deslot penalty;
            // otherwise nothing changes.
            DriverHeatData d = GetDriverByLane(lane);
            if (d != null && IsRacing)
            {
                powerManager_.Lane(true, lane, true);
            }
        }

        // The race clock, run by the window's timer while the race day is open
        public void Tick()
        {
            if (IsRacing)
            {
                // The timer's time is added as the step since the last tick; dt is used below for
                // every countdown.
                double dt = raceTimer_.Time;
                data_.raceTime_ += dt;
                handlers_.NotifyRaceTimeChanged(data_.raceTime_);
                // A timed heat's callouts, each as the time left passes its seconds
                foreach (RaceConfig.RaceCallout c in Config.HeatCallouts)
                {
                    // A callout plays in the one tick in which the time left crosses its seconds.
                    // Example: MaxTime 120, a callout at 30, race time moving from 89.95 to 90.05
                    // with dt 0.1: left is 29.95 (at most 30) and 29.95 + 0.1 = 30.05 is above 30,
                    // so it plays once.
                    if (Config.MaxTime > 0 && c.Resource != null && Config.MaxTime - data_.raceTime_ <= c.Time && Config.MaxTime - data_.raceTime_ + dt > c.Time)
                    {
                        c.Resource.Play(null, c.Time, 0, "none");
                    }
                }
                // Crash & Learn: a lane's power penalty runs out, a lane without a lap for the crash time has deslotted
                for (int lane = 0; lane < powerPenalties_.Length && lane < Heat.Drivers.Length; lane++)
                {
                    // The penalty is reduced by dt, and the lane's power returns in the tick in
                    // which it reaches 0.
                    if (powerPenalties_[lane] > 0.0 && (powerPenalties_[lane] -= dt) <= 0.0)
                    {
                        powerManager_.Lane(true, lane, true);
                    }
                    // Crash & Learn reports a lane whose time without a lap has run out; that
                    // counts as a deslot the track did not see.
                    if (data_.cnl_.UpdateDeslotTimes(lane, dt))
                    {
                        Deslot(lane, false, false);
                    }
                }
                // The safety car's automatic restart opens the restart countdown once its delay under the yellow has passed
                if (data_.state_ == RaceState.RacingYellow && Config.SafetyCar.AutoStartEnabled && !autoRestarted_ && data_.raceTime_ - yellowTime_ >= Config.SafetyCar.AutoStartDelay)
                {
                    autoRestarted_ = true;
                    ShowStartWindow();
                }
                // A timed stop's black flag counts down while the car stays in the pit bay
                bool serving = false;
                foreach (DriverHeatData d in HeatDrivers())
                {
                    RaceParticpant p = d.Driver;
                    if (p.BlackFlagTolerance > 0 && p.BlackFlagType == RaceConfig.BLACK_FLAG_TIMED_STOP_ && p.BlackFlagCanPit &&
                        p.LastLocation != null && p.LastLocation.location_ >= CarLocation.PitBay)
                    {
                        serving = true;
                        // The remaining stop time goes down only while the car sits in the bay;
                        // HandleCarData resets it when the car is back on track.
                        if ((p.BlackFlagTime -= dt) <= 0.0)
                        {
                            ServeBlackFlag(p);
                        }
                    }
                }
                if (serving)
                {
                    NotifyAllDriversChanged();
                }
                // Without AllowFinish a timed heat ends at its time, or with a drift time once that has passed too
                if (Config.MaxTime > 0 && data_.raceTime_ >= Config.MaxTime && !data_.timeUp_)
                {
                    data_.timeUp_ = true;
                    if ((!Config.AllowFinish && Config.DriftTime <= 0.0) || data_.finished_ >= HeatDrivers().Count)
                    {
                        EndHeat();
                    }
                }
                else if (data_.timeUp_ && !Config.AllowFinish && data_.raceTime_ >= Config.MaxTime + Config.DriftTime)
                {
                    EndHeat();
                }
            }
            else if (NotStarted || IsHeatOver)
            {
                // Each call counts as 0.1 second of idle time.
                idleTime_ += 0.1;
                powerManager_.UpdateWarmups(data_.state_, idleTime_);
                // A finished heat that is not the last one advances by itself once
                // HeatAutoAdvanceTime seconds have passed.
                if (IsHeatOver && !IsRaceOver && Config.HeatAutoAdvanceTime > 0 && idleTime_ >= Config.HeatAutoAdvanceTime)
                {
                    NextHeat();
                }
                // A heat set up after the first starts by itself after HeatAutoStartTime seconds; its callouts as the seconds left pass theirs
                else if (NotStarted && data_.heatNumber_ > 0 && Config.HeatAutoStartTime > 0)
                {
                    double left = Config.HeatAutoStartTime - idleTime_;
                    foreach (RaceConfig.RaceCallout c in Config.AutoStartCallouts)
                    {
                        if (c.Resource != null && left <= c.Time && left + 0.1 > c.Time)
                        {
                            c.Resource.Play(null, c.Time, 0, "none");
                        }
                    }
                    // The window of 0.1 second makes the start window open in one call only.
                    if (left <= 0.0 && left + 0.1 > 0.0)
                    {
                        ShowStartWindow();
                    }
                }
            }
        }

        // Every protocol's events: laps, car data (pit, fuel, finish), deslots, the call button and the track's race buttons
        private double ProtocolEventCB(object o, ProtocolEventArgs e)
        {
            // Event lanes are 1-based; they are turned to 0-based before use. Only a lap returns a
            // value (the driver's heat time on finishing); every other event returns 0.
            switch ((DataType)e.type_)
            {
                case DataType.LAP:
                    LapData lap = e.context_ as LapData;
                    // A lap crossed outside the pits brings a car the pits last reported back on the track (Carrera and Arduino
                    // report the pit entry alone)
                    DriverHeatData back = lap != null ? GetDriverByLane(lap.id_ - 1) : null;
                    if (back != null && lap.location_ < CarLocation.PitRow && back.Driver.LastLocation != null && back.Driver.LastLocation.location_ >= CarLocation.PitRow)
                    {
                        HandleCarData(new CarData(lap.id_, lap.location_, -1, back.Driver.LastLocation.location_, true, e.time_, 0.0, 0.0, lap.context_));
                    }
                    return lap != null ? LapCompleted(lap.id_ - 1, e.time_) : 0.0;
                case DataType.SEGMENT_LAP:
                    LapData segment = e.context_ as LapData;
                    DriverHeatData d = segment != null ? GetDriverByLane(segment.id_ - 1) : null;
                    // Segment times are kept only while racing and for drivers who have not yet
                    // finished.
                    if (d != null && IsRacing && !Heat.Standings.Contains(d))
                    {
                        d.AddLapSegmentTime(e.time_);
                    }
                    break;
                case DataType.CAR:
                    CarData car = e.context_ as CarData;
                    if (car != null)
                    {
                        HandleCarData(car);
                    }
                    break;
                case DataType.DESLOT:
                    DeslotData deslot = e.context_ as DeslotData;
                    if (deslot != null)
                    {
                        Deslot(deslot.lane_ - 1, true, false);
                    }
                    break;
                case DataType.CALL:
                    CallbuttonCB(-1, false, Config.YellowFlagDelay);
                    break;
                case DataType.START_RACE:
                    // A race not yet started gets a first start; a paused one is resumed.
                    if (NotStarted || IsPaused)
                    {
                        Start(NotStarted);
                    }
                    break;
                case DataType.PAUSE_RACE:
                    Pause(-1, false);
                    break;
                case DataType.END_RACE:
                // Ending and aborting from the track both end the heat the same way.
                case DataType.ABORT_RACE:
                    if (IsRacing || IsPaused)
                    {
                        EndHeat();
                    }
                    break;
            }
            return 0.0;
        }

        // Pit bay refuels, throttle reports and the finish records protocols send back
        private void HandleCarData(CarData car)
        {
            // Reports for lanes without a heat driver are ignored.
            DriverHeatData d = GetDriverByLane(car.lane_ - 1);
            if (d == null)
            {
                return;
            }
            RaceParticpant p = d.Driver;
            // A car with no earlier report counts as having been on the main track.
            CarLocation was = p.LastLocation != null ? p.LastLocation.location_ : CarLocation.Main;
            p.LastLocation = new LocationData(car.location_, car.context_);
            // More throttle than FalseStartThrottlePCT during the countdown is a false start
            if ((data_.state_ == RaceState.Starting || data_.state_ == RaceState.Restarting) && IsDriver(d) && Config.FalseStartThrottlePCT > 0.0 &&
                car.controllerThrottlePCT_ * 100.0 > Config.FalseStartThrottlePCT && falseStarts_.Add(d))
            {
                FalseStart(d, car.lane_ - 1, car.time_);
            }
            // A black flag is served in the pits the car enters after it: a drive-through in the pit lane, a stop-and-go in
            // the pit bay, a timed stop by staying in the bay (Tick counts it down; leaving early starts it over)
            if (p.BlackFlagTolerance > 0 && IsRacing)
            {
                // Each report on the track arms the black flag for the next pit visit and refills
                // its timed stop.
                if (car.location_ < CarLocation.PitRow)
                {
                    p.BlackFlagCanPit = true;
                    p.BlackFlagTime = p.BlackFlagMaxTime;
                }
                else if (p.BlackFlagCanPit && (p.BlackFlagType == RaceConfig.BLACK_FLAG_DRIVE_THROUGH_ ||
                         (p.BlackFlagType == RaceConfig.BLACK_FLAG_STOP_AND_GO_ && car.location_ >= CarLocation.PitBay)))
                {
                    ServeBlackFlag(p);
                }
            }
            // The throttle limit is sent again only when the car's location changes, for example
            // on entering or leaving the pits.
            if (was != car.location_)
            {
                SendThrottle(car.lane_ - 1, p);
            }
            if (car.location_ >= CarLocation.PitBay && fuelManager_ != null && IsRacing)
            {
                // Refuelling adds the amount for the report's time, capped at the tank capacity.
                p.Fuel = Math.Min(fuelManager_.GetCapcity(), p.Fuel + fuelManager_.GetRefuelAmount(car.time_));
                data_.cnl_.HandleRefuel(car.lane_ - 1);
                SendFuel(car.lane_ - 1, p, true);
            }
            if (tireWearManager_ != null)
            {
                tireWearManager_.InPits(p, car.lane_ - 1, car.location_ >= CarLocation.PitBay, car.time_);
            }
            // Reports with a lane brain segment move the car under the safety car; under its yellow, after the black
            // flag delay, a driver whose controller gives more than the yellow flag throttle is black flagged
            if (safetyCar_ != null && car.segment_ >= 0 && IsDriver(d) && IsRacing)
            {
                SafetyCarLocation(d, car);
                if (data_.state_ == RaceState.RacingYellow && Config.BlackFlagAutoControlRacingYellow && Config.BlackFlagYellowFlagThrottlePCT > 0.0 &&
                    data_.raceTime_ - yellowTime_ >= Config.BlackFlagDelay && car.controllerThrottlePCT_ * 100.0 > Config.BlackFlagYellowFlagThrottlePCT)
                {
                    BlackFlag(p, Config.BlackFlagPenaltyType, Config.BlackFlagLapTolerance, Config.BlackFlagTime);
                }
            }
        }

        // The pits take a car out of the procession, a segment moves it; a car that passes under the yellow is out of order
        // and black flagged once it stays so past the safety car's segment tolerance. The restart leader reaching the
        // restart ends the yellow
        private void SafetyCarLocation(DriverHeatData d, CarData car)
        {
            SafetyCarConfig sc = Config.SafetyCar;
            bool wasOutOfOrder, newLocation;
            int target;
            List<DriverHeatData> passed, passedBy;
            // A car in the pits leaves the procession; otherwise its segment is passed to the
            // safety car, which returns true when the driver's place was updated.
            if (car.location_ >= CarLocation.PitRow)
            {
                safetyCar_.ExitProcession(d, false, sc.CarType);
            }
            else if (safetyCar_.SetDriverLocation(d, car.segment_, sc.CarType, out wasOutOfOrder, out newLocation, out target, out passed, out passedBy))
            {
                RaceParticpant p = d.Driver;
                // -1 means the driver is in order. The first report out of order sets
                // SegmentTolerance and each further one takes one off. Example: SegmentTolerance 3
                // gives 3, 2, 1, 0, so the flag falls on the fourth out-of-order report.
                p.SafetyCarOrderTolerance = !safetyCar_.IsOutOfOrder(d) ? -1 : (p.SafetyCarOrderTolerance < 0 ? sc.SegmentTolerance : p.SafetyCarOrderTolerance - 1);
                if (p.SafetyCarOrderTolerance == 0)
                {
                    BlackFlag(p, sc.BlackFlagType, sc.BlackFlagLapTolerance, sc.BlackFlagTime);
                }
            }
            // Ends the yellow once the restart leader may pass the safety car while the restart
            // waits for its go.
            DriverHeatData leader = safetyCar_.GetRestartLeader();
            if (safetyCar_.IsWaitingForGo() && leader != null && safetyCar_.CanPass(leader))
            {
                EndRacingYellow();
            }
        }

        // A black flag (RaceConfig.BLACK_FLAG_*) to serve within tolerance laps, a timed stop of time seconds; one at a time
        private void BlackFlag(RaceParticpant p, int type, int tolerance, double time)
        {
            // BLACK_FLAG_NONE gives nothing, and a driver still serving a flag (tolerance not
            // below 0) gets no second one.
            if (type != RaceConfig.BLACK_FLAG_NONE && p.BlackFlagTolerance < 0)
            {
                LogMsg(5, "Black flag for " + p.Driver.Name);
                p.BlackFlagOrigType = type;
                p.BlackFlagType = type;
                p.BlackFlagTolerance = tolerance;
                p.BlackFlagTime = time;
                p.BlackFlagMaxTime = time;
                // A car flagged in the pits comes round to serve it
                p.BlackFlagCanPit = p.LastLocation == null || p.LastLocation.location_ < CarLocation.PitRow;
                // Counts every black flag the driver has been given in the race.
                p.BlackFlagPenaltyTotal++;
                PlayLapCallout(p.Driver, time, Array.FindIndex((DriverHeatData[])Heat.Drivers, o => o != null && o.Driver == p), p.Driver.StopAndGoPenaltySound);
                NotifyAllDriversChanged();
            }
        }

        /// <summary>
        /// Clears the flag (tolerance -1 means none) and sends the throttle again so the pit limit
        /// of a served flag is lifted.
        /// </summary>
        private void ServeBlackFlag(RaceParticpant p)
        {
            LogMsg(5, "Black flag served by " + p.Driver.Name);
            p.BlackFlagType = RaceConfig.BLACK_FLAG_NONE;
            p.BlackFlagTolerance = -1;
            p.BlackFlagTime = 0.0;
            SendThrottle(Array.FindIndex((DriverHeatData[])Heat.Drivers, o => o != null && o.Driver == p), p);
            NotifyAllDriversChanged();
        }

        // The throttle a car may use, told to the interfaces as a fraction: PitThrottlePCT in the pits (none set: full),
        // BlackFlagPitThrottlePCT there while the car serves a black flag, FuelOofThrottlePCT out of fuel
        private void SendThrottle(int lane, RaceParticpant p)
        {
            // Example: PitThrottlePCT 40 sends 0.4 to every protocol while the car is in the pits;
            // on the track with fuel left it sends 1.0.
            double pct = 100.0;
            if (p.LastLocation != null && p.LastLocation.location_ >= CarLocation.PitRow)
            {
                pct = p.BlackFlagTolerance > 0 && p.BlackFlagCanPit ? Config.BlackFlagPitThrottlePCT : (Config.PitThrottlePCT > 0.0 ? Config.PitThrottlePCT : 100.0);
            }
            else if (fuelManager_ != null && p.Fuel <= 0.0)
            {
                pct = Config.FuelOofThrottlePCT;
            }
            foreach (ICommunicationProtocol c in comm_)
            {
                // Protocols take lanes 1-based.
                c.SetThrottlePCT(lane + 1, pct / 100.0);
            }
        }

        // A false start takes the false start's laps and time and gives its black flag; with FalseStartRestart the countdown begins again
        private void FalseStart(DriverHeatData d, int lane, double time)
        {
            d.PenaltyLaps += Config.FalseStartPenalty;
            d.PenaltyTime += Config.FalseStartTimePenalty;
            PlayLapCallout(d.Driver.Driver, time, lane, d.Driver.Driver.FalseStartSound);
            BlackFlag(d.Driver, Config.BlackFlagFalseStartPenaltyType, Config.BlackFlagFalseStartLapTolerance, Config.BlackFlagFalseStartTime);
            if (Config.FalseStartRestart)
            {
                RestartCountdown();
            }
        }

        private void SendFuel(int lane, RaceParticpant p, bool refueling)
        {
            foreach (ICommunicationProtocol c in comm_)
            {
                c.SetFuelLevel(lane + 1, p.Fuel, fuelManager_.GetCapcity(), refueling);
            }
        }

        // A lap crossing on a lane (0-based); returns the driver's heat time once the driver has finished, else 0
        public double LapCompleted(int lane, double time)
        {
            // The driver, or null when the lane has none.
            DriverHeatData d = GetDriverByLane(lane);
            // A crossing during a hot start's countdown jumped the start
            if (IsDriver(d) && Config.HotStart && (data_.state_ == RaceState.Starting || data_.state_ == RaceState.Restarting))
            {
                if (falseStarts_.Add(d))
                {
                    FalseStart(d, lane, time);
                }
                return 0.0;
            }
            // Laps are counted only for real drivers while racing, and not after a driver has
            // finished.
            if (!IsDriver(d) || !IsRacing || Heat.Standings.Contains(d))
            {
                return 0.0;
            }
            RaceParticpant p = d.Driver;
            // When cars start behind the line, the first crossing is the driver's reaction time,
            // not a lap.
            if (Config.StartBehind && d.RawNumLaps == 0 && d.ReactionTime <= 0.0)
            {
                d.ReactionTime = time;
                return 0.0;
            }
            // A lap faster than MinLapTime is refused entirely: no stats, no fuel use and no lap
            // count.
            if (Config.MinLapTime > 0 && time < Config.MinLapTime)
            {
                LogMsg(5, "Lap under minimum on lane " + lane + ": " + time);
                PlayLapCallout(p.Driver, time, lane, p.Driver.MinLapTimeSound);
                return 0.0;
            }
            data_.cnl_.HandleLap(lane);
            // The lap against the driver's best, the heat's best and the track record: 1 faster, 0 even, -1 slower
            double heatBestTime = 0.0;
            // The heat's fastest lap so far, ignoring drivers with none (0 or below).
            foreach (DriverHeatData o in HeatDrivers())
            {
                heatBestTime = o.BestHeatLapTime > 0.0 && (heatBestTime <= 0.0 || o.BestHeatLapTime < heatBestTime) ? o.BestHeatLapTime : heatBestTime;
            }
            // Perf gives 1 when there is no best yet. Example: best 5.2, lap 5.0 gives
            // Math.Sign(0.2) = 1, faster.
            lapPerf_[lane, 0] = Perf(p.BestLapTime, time);
            lapPerf_[lane, 1] = Perf(heatBestTime, time);
            lapPerf_[lane, 2] = Perf(RecordLap != null ? RecordLap.Value : 0.0, time);
            // Both heat bests are decided before AddLap, so the new lap is compared with the laps
            // before it.
            bool heatBest = HeatDrivers().TrueForAll(o => o.BestHeatLapTime <= 0.0 || time < o.BestHeatLapTime);
            if (heatBest)
            {
                Standings.FastestHeatLap(p);
            }
            bool personalHeatBest = d.BestHeatLapTime <= 0.0 || time < d.BestHeatLapTime;
            d.AddLap(time);
            p.AddLap(time);
            // A lap crossed in the drift time after a timed heat's end is a drift lap; adjusted, it counts the part driven before the end
            if (data_.timeUp_ && !Config.AllowFinish)
            {
                // Example: MaxTime 60, race time 62 and a 5 second lap: the adjustment loses
                // min(1, 2/5) = 0.4, so the lap counts 0.6 of a lap.
                d.DriftLaps[d.RawNumLaps - 1] = true;
                if (Config.AdjustDriftLap)
                {
                    d.LapAdjustment -= Math.Min(1.0, (data_.raceTime_ - Config.MaxTime) / time);
                }
            }
            // Each lap with a black flag unserved takes one off its tolerance; at 0 the car is disqualified
            if (p.BlackFlagTolerance > 0 && --p.BlackFlagTolerance == 0)
            {
                d.PenaltyLaps += Config.BlackFlagDQLapPenalty;
                d.PenaltyTime += Config.BlackFlagDQTimePenalty;
            }
            bool personalBest = p.BestLapTime <= 0.0 || time < p.BestLapTime;
            if (personalBest)
            {
                p.BestLapTime = time;
            }
            p.WorstLapTime = Math.Max(p.WorstLapTime, time);
            p.AvgLapTime = p.LapTimes[p.LapTimes.Count - 1] / p.LapTimes.Count;
            // A new best on this lane also updates the lane standings.
            if (p.BestLaneLapTimes[lane] <= 0.0 || time < p.BestLaneLapTimes[lane])
            {
                p.BestLaneLapTimes[lane] = time;
                Standings.Lap(p, Config.Track.Lanes.Length, lane);
            }
            // raceBest compares with the best lap stored in data_; record also requires beating
            // the track's record lap.
            bool raceBest = data_.bestLap_ == null || time < data_.bestLap_.Value;
            bool record = raceBest && (RecordLap == null || time < RecordLap.Value);
            if (raceBest)
            {
                data_.bestLap_ = new RaceOveralRecordHolder(p.Driver.Name, p.Driver.Nickname, time, data_.raceDate_);
                Standings.FastestLap(p);
            }
            bool laneBest = data_.bestLaneLaps_[lane] == null || time < data_.bestLaneLaps_[lane].Value;
            RaceOveralRecordHolder laneRecord = RecordLaneLaps != null && lane < RecordLaneLaps.Count ? RecordLaneLaps[lane] : null;
            bool laneRecordBroken = laneBest && (laneRecord == null || time < laneRecord.Value);
            if (laneBest)
            {
                data_.bestLaneLaps_[lane] = new RaceOveralRecordHolder(p.Driver.Name, p.Driver.Nickname, time, data_.raceDate_);
            }
            if (fuelManager_ != null)
            {
                p.Fuel = Math.Max(0.0, p.Fuel - fuelManager_.GetUsage(time, 1.0));
                SendFuel(lane, p, false);
                if (p.Fuel <= 0.0)
                {
                    SendThrottle(lane, p);
                }
            }
            // The heat and race leaders are read before the standings update, so the callouts
            // below can tell a change of leader.
            DriverHeatData heatLeader = Standings.GetDriverByHeatPosition(0);
            RaceParticpant raceLeader = Standings.GetDriverByOverallPosition(0, Math.Max(Heat.Group, 0));
            Standings.Update(Config.OverallAccumulate, Config.ScoringMethod, Config.ScoringMethod);
            DriverModel m = p.Driver;
            PlayLapCallout(m, time, lane, record ? m.NewRecordLapSound : null, laneRecordBroken ? m.NewRecordLaneLapSound : null,
                raceBest ? m.NewBestLapSound : null, laneBest ? m.NewBestLaneLapSound : null, heatBest ? m.NewBestHeatLapSound : null,
                raceLeader != p && Standings.GetDriverByOverallPosition(0, Math.Max(Heat.Group, 0)) == p ? m.NewRaceLeaderSound : null,
                heatLeader != d && Standings.GetDriverByHeatPosition(0) == d ? m.NewHeatLeaderSound : null,
                personalBest ? m.BestLapSound : null, personalHeatBest ? m.BestHeatLapSound : null, m.LapSound);
            // Keeps the driver's heat position after each lap, and a lap led when the driver leads
            // after it.
            d.HeatPositions.Add(Standings.GetHeatPostionByDriver(d));
            if (Standings.GetDriverByHeatPosition(0) == d)
            {
                d.LapsLed++;
                p.LapsLed++;
            }
            // The heat leader's lane goes to the track interfaces after every lap (a lamp shows it when it changes), and the lap's performance
            foreach (ICommunicationProtocol c in comm_)
            {
                c.SetRaceLeader(Array.IndexOf<DriverHeatData>(Heat.Drivers, Standings.GetDriverByHeatPosition(0)));
                c.SetLapPerformance(lane + 1, lapPerf_[lane, 2], lapPerf_[lane, 1], lapPerf_[lane, 0], raceBest, heatBest);
            }
            // Gaps to the heat leader and to the driver one place ahead, from the standings after
            // this lap.
            d.GapLeader = TimeBehind(d, Standings.GetDriverByHeatPosition(0));
            d.GapPosition = TimeBehind(d, Standings.GetDriverByHeatPosition(Standings.GetHeatPostionByDriver(d) - 1));
            if (tcpServer_ != null)
            {
                tcpServer_.SendLap(lane, time);
            }

            // Once a car has finished a lap heat the others finish their lap, or the full distance with AllowLapFinish
            bool finished = data_.timeUp_ || (Config.MaxLaps > 0 && (d.NumLaps >= Config.MaxLaps || (data_.finished_ > 0 && !Config.AllowLapFinish))) ||
                            (fuelManager_ != null && fuelManager_.GetEndHeat() && p.Fuel <= 0.0);
            double finishTime = 0.0;
            if (finished)
            {
                Heat.DriverFinished(d);
                data_.finished_++;
                finishTime = d.TotalLapTime;
            }
            NotifyAllDriversChanged();
            NotifyRaceLapsChanged();
            NotifyRaceStateChanged();
            // The heat ends when every driver has finished, or at the first finisher when
            // AllowFinish is off and time is not up.
            if (data_.finished_ >= HeatDrivers().Count || (finished && !Config.AllowFinish && !data_.timeUp_))
            {
                EndHeat();
            }
            return finishTime;
        }

        // One callout a lap: the first the lap earned (records, race bests, leads, personal bests, in that order) that the driver
        // has a sound for, else the lap sound; the lane is told 1-based
        private static void PlayLapCallout(DriverModel driver, double time, int lane, params IAudioCallout[] callouts)
        {
            // The first callout in the argument order that is set and can play wins, so later
            // sounds are fallbacks.
            IAudioCallout callout = Array.Find(callouts, c => c != null && c.CanPlay());
            if (callout != null)
            {
                callout.Play(driver, time, lane + 1, "none");
            }
        }

        private static int Perf(double best, double time)
        {
            // 1 faster, 0 even, -1 slower; a missing best (0 or below) counts as faster.
            return best <= 0.0 ? 1 : Math.Sign(best - time);
        }

        // Heat time behind a driver ahead, from when that driver crossed the same lap; 0 (shown "--") for none
        private static double TimeBehind(DriverHeatData d, DriverHeatData ahead)
        {
            // Example: d has 10 raw laps, so lap index 9; with the driver ahead's ninth-lap
            // crossing at 50.0 and d's total at 51.3, the gap is 1.3.
            int lap = d.RawNumLaps - 1;
            return ahead != null && ahead != d && lap < ahead.AbsLapTimes.Count ? d.TotalLapTime - ahead.AbsLapTimes[lap] : 0.0;
        }

        /// <summary>
        /// Stops timing and power, scores the heat and then either ends the race after the last
        /// heat or leaves the race HeatOver with an autosave.
        /// </summary>
        private void EndHeat()
        {
            raceTimer_.Stop();
            foreach (ICommunicationProtocol c in comm_)
            {
                c.StopTimer();
            }
            powerManager_.Master(false);
            Standings.Update(Config.OverallAccumulate, Config.ScoringMethod, Config.ScoringMethod);
            List<DriverHeatData> sorted = Standings.GetSortedHeat();
            for (int i = 0; sorted != null && i < sorted.Count; i++)
            {
                sorted[i].FinalPosition = i;
                sorted[i].FinalValue = Standings.GetHeatValueByPosition(i, Config.ScoringMethod);
                // Every driver tied on the most laps led gets LedLeader; nobody does when no laps
                // were led.
                sorted[i].LedLeader = sorted[i].LapsLed > 0 && sorted.TrueForAll(o => o.LapsLed <= sorted[i].LapsLed);
            }
            foreach (RaceParticpant p in Config.Drivers)
            {
                p.LedLeader = p.LapsLed > 0 && Config.Drivers.TrueForAll(o => o.LapsLed <= p.LapsLed);
            }
            idleTime_ = 0.0;
            // The last heat ends the race; EndRace then sets RaceOver, so HeatOver is not set.
            if (data_.heatNumber_ >= Config.Heats.Count - 1)
            {
                EndRace();
            }
            else
            {
                // The season takes the race's points so far (it saves them at the race's end)
                if (season_ != null)
                {
                    season_.UpdateCurrentDrivers(this, Config.Drivers, EventIndex, true);
                }
                ChangeState(RaceState.HeatOver);
                if (Config.HeatOverSound != null)
                {
                    Config.HeatOverSound.Play(null, data_.raceTime_, 0, "none");
                }
                AutoSave();
            }
            NotifyAllDriversChanged();
        }

        /// <summary>
        /// Also reached by SkipRace. It saves the stat file and its database row only with a
        /// database.
        /// </summary>
        private void EndRace()
        {
            Standings.RaceOver = true;
            ChangeState(RaceState.RaceOver);
            if (Config.RaceOverSound != null)
            {
                Config.RaceOverSound.Play(null, data_.raceTime_, 0, "none");
            }
            // Recomputes the race's best laps from all laps, so bests from thrown-away laps are
            // dropped before records are compared.
            SetupRecords();
            // A new record lap, overall or on a lane, goes to the race's records
            bool newRecord = BestLap != null && (RecordLap == null || BestLap.Value < RecordLap.Value);
            RaceOveralRecordHolder recordLap = newRecord ? BestLap : RecordLap;
            List<string> laneLaps = new List<string>();
            for (int lane = 0; lane < BestLaneLaps.Count; lane++)
            {
                RaceOveralRecordHolder r = RecordLaneLaps != null && lane < RecordLaneLaps.Count ? RecordLaneLaps[lane] : null;
                if (BestLaneLaps[lane] != null && (r == null || BestLaneLaps[lane].Value < r.Value))
                {
                    r = BestLaneLaps[lane];
                    newRecord = true;
                }
                // Each lane's record goes to the database as JSON, or "null" when the lane has
                // none.
                laneLaps.Add(r != null ? r.ToJSON(RaceDate) : "null");
            }
            if (newRecord && db_ != null)
            {
                db_.UpdateRaceRecords(Config.Id, recordLap != null ? recordLap.ToJSON(RaceDate) : null, RecordScore != null ? RecordScore.ToJSON(RaceDate) : null, "[" + string.Join(",", laneLaps) + "]");
                Config.GetStats();
            }
            if (season_ != null)
            {
                season_.UpdateCurrentDrivers(this, Config.Drivers, EventIndex, false);
            }
            if (db_ != null)
            {
                string statPath = App.GetDataFolder() + "/stats/" + StatFile;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(statPath));
                Save(statPath, false);
                // The stats row names the event (a single race's model has no event id), the winner and the score
                int group;
                double score;
                RaceParticpant winner = Standings.GetFinalStandingsDriver(0, Config.ScoringMethod, Config.OverallAccumulate, Config.GroupMinAdvancing, Config.StepUp, out group, out score);
                bool inEvent = EventModel != null && EventModel.Id != 0;
                db_.AddRaceStats(Config.Id, RaceDate, StatFile, inEvent ? EventModel.Name : null, inEvent ? EventModel.Date : null,
                    winner != null ? winner.Driver.Name : null, winner != null ? Math.Round(score, 3).ToString() : null);
            }
            // The autosave is deleted after a single race or the last race of an event, so a
            // finished race is not resumed.
            if ((EventModel == null || EventIndex >= EventModel.NumRaces - 1) && System.IO.File.Exists(GetAutoSavePath(EventModel)))
            {
                System.IO.File.Delete(GetAutoSavePath(EventModel));
            }
        }

        /// <summary>
        /// Does nothing unless a heat is over and the race is not; the autosave afterwards lets a
        /// resumed race start at the new heat.
        /// </summary>
        public void NextHeat()
        {
            if (!IsHeatOver || IsRaceOver)
            {
                return;
            }
            data_.heatNumber_++;
            SetupHeat();
            AutoSave();
        }

        /// <summary>
        /// Throws away the current heat. Each driver's heat is removed from their lists, their
        /// bests are restored from the snapshot taken at SetupHeat, and a fresh DriverHeatData with
        /// the same step is put on the same lane. The heat is then set up again and the race bests
        /// recomputed without the discarded laps.
        /// </summary>
        public void RestartHeat(bool user, bool notify)
        {
            LogMsg(5, "Restart heat " + HeatNumber + (user ? " by user" : ""));
            raceTimer_.Stop();
            foreach (ICommunicationProtocol c in comm_)
            {
                c.StopTimer();
            }
            Standings.AbortHeat();
            foreach (DriverHeatData d in HeatDrivers())
            {
                d.Driver.Heats.Remove(d);
                d.Driver.HeatNumbers.Remove(data_.heatNumber_);
                d.Driver.RestoreBest();
                Heat.Drivers[Array.IndexOf((DriverHeatData[])Heat.Drivers, d)] = new DriverHeatData(d.Driver, d.StepNumber);
            }
            SetupHeat();
            SetupRecords();
            if (notify)
            {
                NotifyAllDriversChanged();
            }
        }

        /// <summary>
        /// Ends the heat unraced and moves on; after the last heat EndHeat ends the race, and
        /// NextHeat then does nothing.
        /// </summary>
        public void SkipHeat()
        {
            if (IsRacing)
            {
                return;
            }
            EndHeat();
            NextHeat();
        }

        /// <summary>
        /// Not allowed while racing or once the race is over.
        /// </summary>
        public void SkipRace()
        {
            if (IsRacing || IsRaceOver)
            {
                return;
            }
            raceTimer_.Stop();
            EndRace();
        }

        // Moves the waiting heat to the end of the schedule; ApplyDeferredHeats repeats it on a rebuilt schedule
        public void DeferHeat()
        {
            // Only a heat not yet started can be deferred, and never the last one. Example: heats
            // [A, B, C, D] at heat 1 become [A, C, D, B], and SetupHeat then prepares C at index
            // 1.
            if (!NotStarted || data_.heatNumber_ >= Config.Heats.Count - 1)
            {
                return;
            }
            data_.deferred_.Add(data_.heatNumber_);
            foreach (DriverHeatData d in HeatDrivers())
            {
                d.Driver.Heats.Remove(d);
                d.Driver.HeatNumbers.Remove(data_.heatNumber_);
            }
            ApplyDeferral(Config.Heats, data_.heatNumber_);
            SetupHeat();
        }

        private static void ApplyDeferral(List<HeatModel> heats, int heatNumber)
        {
            HeatModel heat = heats[heatNumber];
            heats.RemoveAt(heatNumber);
            heats.Add(heat);
        }

        /// <summary>
        /// Replays the deferrals in their order, skipping indexes beyond the list, so a rebuilt
        /// schedule gets the same heat order again.
        /// </summary>
        public void ApplyDeferredHeats(List<HeatModel> heats)
        {
            foreach (int heatNumber in data_.deferred_)
            {
                if (heatNumber < heats.Count)
                {
                    ApplyDeferral(heats, heatNumber);
                }
            }
        }

        // The drivers or heats were changed (late joiners): start the waiting heat over with them
        public void HeatsChanged()
        {
            if (NotStarted)
            {
                SetupHeat();
            }
            else
            {
                Standings.Update(Config.OverallAccumulate, Config.ScoringMethod, Config.ScoringMethod);
                NofityHeatChanged();
                NotifyAllDriversChanged();
            }
        }

        public DriverHeatData GetDriverByLane(int lane)
        {
            HeatModel heat = Heat;
            // Null for a lane out of range or without a heat; an empty lane returns its entry as
            // it stands.
            if (heat == null || lane < 0 || lane >= heat.Drivers.Length)
            {
                return null;
            }
            return heat.Drivers[lane];
        }

        private int GetLaneByHeatPosition(int position)
        {
            DriverHeatData d = Standings.GetDriverByHeatPosition(position);
            // -1 when no driver holds that position, which the lane methods then ignore.
            return d != null ? Array.IndexOf((DriverHeatData[])Heat.Drivers, d) : -1;
        }

        public void AddLapByLane(int lane, int inc)
        {
            DriverHeatData d = GetDriverByLane(lane);
            if (d != null)
            {
                // The lap count is changed by the adjustment only; the laps and lap times stay as
                // recorded.
                d.LapAdjustment += inc;
                UpdateRaceStats();
            }
        }

        public void ChangeLapCountByLane(int lane, string text)
        {
            DriverHeatData d = GetDriverByLane(lane);
            double laps;
            if (d != null && double.TryParse(text, out laps))
            {
                // Sets the adjustment so the count shows the typed number. Example: 12 raw laps
                // and "10" give an adjustment of -2. Text that is not a number is ignored.
                d.LapAdjustment = laps - d.RawNumLaps;
                UpdateRaceStats();
            }
        }

        public void ChangeLapCountByHeatPosition(int position, string text)
        {
            ChangeLapCountByLane(GetLaneByHeatPosition(position), text);
        }

        public void AdjustDeslotsByLane(int lane, int inc)
        {
            if (GetDriverByLane(lane) != null)
            {
                data_.cnl_.AdjustDeslot(lane, inc);
                DeslotsChanged(lane, inc);
            }
        }

        // A deslot the track saw or timed out, or a lane's call button: Crash & Learn counts it, and a time
        // penalty it hands back (per lane track power) is served with the lane's power off
        private void Deslot(int lane, bool checkMultiple, bool callbutton)
        {
            if (GetDriverByLane(lane) != null)
            {
                if (safetyCar_ != null)
                {
                    safetyCar_.ExitProcession(GetDriverByLane(lane), true, Config.SafetyCar.CarType);
                }
                double penalty = data_.cnl_.Deslot(lane, checkMultiple, callbutton);
                if (penalty > 0.0)
                {
                    powerPenalties_[lane] = penalty;
                    powerManager_.Lane(false, lane, true);
                }
                DeslotsChanged(lane, 1);
            }
        }

        // The heat's deslot count goes to the track interfaces and the race day
        private void DeslotsChanged(int lane, int inc)
        {
            DriverHeatData d = GetDriverByLane(lane);
            // The count never goes below 0; protocols get the lane 1-based.
            d.DeslotCount = Math.Max(0, d.DeslotCount + inc);
            foreach (ICommunicationProtocol c in comm_)
            {
                c.SetDeslotCount(lane + 1, d.DeslotCount, 0);
            }
            NotifyAllDriversChanged();
        }

        public void AdjustDeslotsByHeatPosition(int position, int inc)
        {
            AdjustDeslotsByLane(GetLaneByHeatPosition(position), inc);
        }

        // Heat heatIdx had laps edited: the standings are sorted again
        public void AdjustLaps(int heatIdx)
        {
            if (heatIdx == data_.heatNumber_)
            {
                Standings.Update(Config.OverallAccumulate, Config.ScoringMethod, Config.ScoringMethod);
            }
        }

        /// <summary>
        /// Re-sorts the standings and recomputes the race bests after a manual change, then tells
        /// the race day.
        /// </summary>
        public void UpdateRaceStats()
        {
            Standings.Update(Config.OverallAccumulate, Config.ScoringMethod, Config.ScoringMethod);
            SetupRecords();
            NotifyAllDriversChanged();
            NotifyRaceLapsChanged();
        }

        // The race's best lap and best lap per lane, from every lap driven
        public void SetupRecords()
        {
            data_.bestLap_ = null;
            data_.bestLaneLaps_ = new List<RaceOveralRecordHolder>();
            for (int lane = 0; lane < Config.Track.Lanes.Length; lane++)
            {
                data_.bestLaneLaps_.Add(null);
            }
            foreach (HeatModel heat in Config.Heats)
            {
                // Lanes are taken from each heat's position in its Drivers array and capped at the
                // track's lane count.
                for (int lane = 0; lane < heat.Drivers.Length && lane < data_.bestLaneLaps_.Count; lane++)
                {
                    DriverHeatData d = heat.Drivers[lane];
                    double best = 0.0;
                    for (int i = 0; d != null && i < d.RawNumLaps; i++)
                    {
                        // Laps kept out of the records and drift laps set none
                        if (!d.StatRejectLaps[i] && !d.DriftLaps[i] && (best <= 0.0 || d.LapTime(i) < best))
                        {
                            best = d.LapTime(i);
                        }
                    }
                    if (best <= 0.0)
                    {
                        continue;
                    }
                    DriverModel m = d.Driver.Driver;
                    if (data_.bestLap_ == null || best < data_.bestLap_.Value)
                    {
                        data_.bestLap_ = new RaceOveralRecordHolder(m.Name, m.Nickname, best, data_.raceDate_);
                    }
                    if (data_.bestLaneLaps_[lane] == null || best < data_.bestLaneLaps_[lane].Value)
                    {
                        data_.bestLaneLaps_[lane] = new RaceOveralRecordHolder(m.Name, m.Nickname, best, data_.raceDate_);
                    }
                }
            }
        }

        /// <summary>
        /// When several protocols have dynamic throttle, the message of the last one is returned;
        /// null when none has it.
        /// </summary>
        public string SaveGhostData(string path)
        {
            string msg = null;
            foreach (ICommunicationProtocol c in comm_)
            {
                if (c.HasDynamicThrottle())
                {
                    msg = c.SaveDynamicGhostData(path);
                }
            }
            return msg;
        }

        /// <summary>
        /// Closes the race: a racing heat is paused, the protocols stop and lose the event handler,
        /// and an unfinished race is autosaved. The Closing state a save records is turned back
        /// into Paused on load.
        /// </summary>
        public void Stop()
        {
            if (timer_ != null)
            {
                timer_.Stop();
            }
            if (IsRacing)
            {
                Pause(-1, false);
            }
            foreach (ICommunicationProtocol c in comm_)
            {
                c.StopTimer();
                c.EventCB_ -= ProtocolEventCB;
            }
            powerManager_.Master(false);
            if (!IsRaceOver)
            {
                AutoSave();
            }
            ChangeState(RaceState.Closing);
        }

        public void NotifyTrackChanged() { handlers_.NotifyTrackChanged(Config.Track); }
        /// <summary>
        /// A lap heat reports its lap count, a timed heat its time.
        /// </summary>
        public void NotifyEndHeatValueChanged() { handlers_.NotifyEndHeatValueChanged(Config.MaxLaps > 0 ? Config.MaxLaps : Config.MaxTime); }
        public void NotifyRaceTimeChanged() { handlers_.NotifyRaceTimeChanged(data_.raceTime_); }
        public void NotifyRaceFilterChanged() { handlers_.NotifyRaceFilterChanged(Config.RaceFilter); }
        public void NotifyRaceNameChanged() { handlers_.NotifyRaceNameChanged(Config.RaceName); }

        public void NotifyRaceLapsChanged()
        {
            // The most laps any driver of the current heat has.
            double laps = 0.0;
            foreach (DriverHeatData d in HeatDrivers())
            {
                laps = Math.Max(laps, d.NumLaps);
            }
            handlers_.NotifyRaceLapsChanged(laps);
        }

        public void NofityHeatChanged()
        {
            // The heat number is told 1-based.
            handlers_.NofityHeatChanged(data_.heatNumber_ + 1, Config.Heats.Count, Heat != null ? Heat.Group : 0);
            if (tcpServer_ != null)
            {
                tcpServer_.SendHeatChanged(data_.heatNumber_ + 1, Config.Heats.Count, Heat);
            }
        }

        public void NotifyRaceStateChanged()
        {
            // Red is the flag for every state not racing and not over, such as not started, paused
            // or counting down.
            string image = Config.RedFlagImage;
            if (IsRacing)
            {
                image = data_.state_ == RaceState.RacingYellow ? (Config.SafetyCar.AutoStartEnabled ? Config.AutoRestartFlagImage : Config.YellowFlagImage) : Config.GreenFlagImage;
                // The heat leader on the last lap of a lap heat
                DriverHeatData leader = Standings.GetDriverByHeatPosition(0);
                // Example: with MaxLaps 20 the white flag shows once the heat leader has 19 laps.
                if (data_.state_ == RaceState.Racing && Config.MaxLaps > 0 && leader != null && leader.NumLaps >= Config.MaxLaps - 1)
                {
                    image = Config.WhiteFlagImage;
                }
            }
            else if (IsRaceOver || IsHeatOver)
            {
                image = Config.CheckeredFlagImage;
            }
            handlers_.NotifyRaceStateChanged(image);
        }
    }
}
