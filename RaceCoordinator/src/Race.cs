/*
 * Builds a race from an event, season and configuration, then hooks it to the race day window. The
 * window's 100 ms dispatcher timer drives Tick and, for events with auto advance, closes the
 * window once the finished race has stood idle long enough. Operator and call button actions pass
 * the state checks here before a start countdown, run by RaceStartManager, is opened; the
 * countdown reports its outcome back through Start and FinishStart. Driver and car changes made in
 * modal dialogs are written into the heat data, and NotifyAllDriversChanged then pushes the heat,
 * overall, group, season, next heat and on deck views to handlers_ in one pass. The shared race
 * state lives in data_.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RaceCoordinator
{
    // The running race: heats in order, laps from the track interfaces, standings and the race day commands.
    // This part holds the window side (timer, dialogs, start window, driver notifications).
    public partial class Race
    {
        /// <summary>
        /// Heat and race lifecycle. ShowStartWindow moves a race that has not started to Starting
        /// and any other race to Restarting, except under RacingYellow, which it keeps. FinishStart
        /// sends an aborted Starting back to NotStarted and an aborted Restarting to Paused.
        /// </summary>
        public enum RaceState
        {
            Unknown,
            NotStarted,
            NotRestarted,
            Starting,
            Restarting,
            Racing,
            RacingYellow,
            Paused,
            HeatOver,
            RaceOver,
            Closing
        }

        public class RotationTypes
        {
            public const int SPEED_TEST = 0;
            public const int TIMED_RACE = 10;
        }

        /// <summary>
        /// TRACK is CarLocation.Main, the same location a new RaceParticpant starts in as its
        /// LastLocation.
        /// </summary>
        public class Location
        {
            public const CarLocation TRACK = CarLocation.Main;
        }

        /// <summary>
        /// Receives every driver, standings, season, next heat and on deck notification that
        /// NotifyAllDriversChanged sends.
        /// </summary>
        public RaceHandlers handlers_;

        /// <summary>
        /// Null when the race runs without a window, and then Attach starts no timer.
        /// </summary>
        private Window window_;
        private WindowPlacementManager placementManager_;
        private TCPServer tcpServer_;
        private DispatcherTimer timer_;
        /// <summary>
        /// Non-null and not closed while a countdown is open; ShowStartWindow and RestartCountdown
        /// read it so that only one countdown runs at a time.
        /// </summary>
        private RaceStartManager startManager_;
        /// <summary>
        /// The latest countdown window, kept so that RestartCountdown can close it.
        /// </summary>
        private GenericWindow startWindow_;
        /// <summary>
        /// Indicator animation frames. They are null until the first NotifyAllDriversChanged that
        /// finds a heat, and are shared by every notification after that.
        /// </summary>
        private List<BitmapFrame> fuelFrames_;
        private List<BitmapFrame> tireWearFrames_;
        private List<BitmapFrame> blackFlagFrames_;

        /// <summary>
        /// Fills data_ before Init and BeginRace run, and attaches the window last, so the timer
        /// only starts ticking once the race has begun.
        /// </summary>
        public Race(Window window, WindowPlacementManager placementManager, TCPServer tcpServer, RaceEventModel model, long seasonId,
                    RaceConfig config, Standings_v2 standings, List<ICommunicationProtocol> protocols, string startDir, Database db, bool quickRace)
        {
            data_ = new RaceData();
            data_.eventModel_ = model;
            // Without an event model the race counts as index 0, and data_.standings_ gets fresh
            // standings if none are given.
            data_.eventIndex_ = model != null ? model.CurRace : 0;
            data_.seasonId_ = seasonId;
            data_.config_ = config;
            data_.standings_ = standings != null ? standings : new Standings_v2();
            data_.quickRace_ = quickRace;
            // The race date is the event's date or, for a stand-alone race, the current time in
            // the sortable "s" format.
            data_.raceDate_ = model != null ? model.Date : DateTime.Now.ToString("s");
            // Colons are replaced with dots so the date can form a file name under the RaceName
            // folder; a date ending in T19:30:05 gives a file ending in T19.30.05.json.
            data_.statFile_ = config.RaceName + "/" + data_.raceDate_.Replace(':', '.') + ".json";
            data_.deferred_ = new List<int>();
            Init(db, startDir, protocols);
            BeginRace();
            Attach(window, placementManager, tcpServer);
        }

        private void Attach(Window window, WindowPlacementManager placementManager, TCPServer tcpServer)
        {
            window_ = window;
            placementManager_ = placementManager;
            tcpServer_ = tcpServer;
            // A missing TCP server is allowed; when one is given, the server is told about this
            // race.
            if (tcpServer_ != null)
            {
                tcpServer_.SetRace(this);
            }
            if (window_ != null)
            {
                StartTimer();
            }
        }

        // The race day window's clock: Tick every 100 ms
        private void StartTimer()
        {
            // A DispatcherTimer raises Tick on the thread that created it, so TimerCB runs on the
            // window's UI thread, the same thread as the dialogs.
            timer_ = new DispatcherTimer();
            timer_.Interval = TimeSpan.FromMilliseconds(100);
            timer_.Tick += new EventHandler(TimerCB);
            timer_.Start();
        }

        // An event's next race follows once the race has stood over for the event's AutoAdvance seconds
        private void TimerCB(object sender, EventArgs e)
        {
            Tick();
            // Auto advance needs all of these: the race is over, there is an event model,
            // AutoAdvance is above zero, a later race exists (EventIndex below NumRaces - 1), and
            // idleTime_ has reached AutoAdvance. With NumRaces 3, the race at index 2 never closes
            // on its own.
            if (IsRaceOver && EventModel != null && EventModel.AutoAdvance > 0 && EventIndex < EventModel.NumRaces - 1 && idleTime_ >= EventModel.AutoAdvance)
            {
                // The timer stops before the close, so later ticks cannot run the check against a
                // closing window.
                timer_.Stop();
                window_.Close();
            }
        }

        public bool CanManualStart
        {
            // Start is allowed when CanManual(0) agrees and the race is paused, not yet started,
            // or between heats with more heats to run.
            get { return CanManual(0) && (IsPaused || NotStarted || (IsHeatOver && !IsRaceOver)); }
        }

        public bool CanManualPause
        {
            // Pause is allowed when CanManual(1) agrees and the race is racing or a countdown is
            // running.
            get { return CanManual(1) && (IsRacing || data_.state_ == RaceState.Starting || data_.state_ == RaceState.Restarting); }
        }

        public bool CanManualRestart
        {
            // Restart is allowed when CanManual(2) agrees and the race is paused, racing, or
            // between heats with more heats to run.
            get { return CanManual(2) && (IsPaused || IsRacing || (IsHeatOver && !IsRaceOver)); }
        }

        // Opens the start countdown (RaceStartXAML / RestartXAML); the countdown calls Start and FinishStart
        public void ShowStartWindow()
        {
            // A request made while a countdown is already open does nothing.
            if (startManager_ != null && !startManager_.IsClosed)
            {
                return;
            }
            // Between heats the next heat is loaded first; once the race is over, nothing opens.
            if (IsHeatOver)
            {
                if (IsRaceOver)
                {
                    return;
                }
                NextHeat();
            }
            // NotStarted chooses the start or the restart XAML, delay and random delay.
            bool starting = NotStarted;
            string xaml = starting ? Config.RaceStartXAML : Config.RestartXAML;
            GenericWindow startWindow = new GenericWindow();
            startWindow_ = startWindow;
            // With no XAML, or with one that fails to load, the race starts at once without a
            // countdown. FinishStart(true) then leaves the state as it is.
            if (xaml == null || !startWindow.Load(startDir_, xaml))
            {
                Start(starting);
                FinishStart(true);
                return;
            }
            // Under the safety car the countdown runs in RacingYellow, as the start manager reads it at its end
            if (data_.state_ != RaceState.RacingYellow)
            {
                ChangeState(starting ? RaceState.Starting : RaceState.Restarting);
            }
            // When StartCurrent is set, the power manager's Master is switched on before the
            // countdown begins.
            if (Config.StartCurrent)
            {
                powerManager_.Master(true);
            }
            // The manager receives the delay and random delay that match the start kind, together
            // with this race, so it can call back when the countdown ends.
            startManager_ = new RaceStartManager(startWindow.Win, startWindow, Config, comm_,
                starting ? Config.StartDelay : Config.RestartDelay,
                starting ? Config.StartRandomDelay : Config.RestartRandomDelay, this, startDir_, starting);
            // The window is registered as "RaceStart" so its placement is handled along with the
            // other windows.
            if (placementManager_ != null)
            {
                placementManager_.AddWindow(startWindow.Win, "RaceStart", false);
            }
            // Owning the countdown by the race window keeps it in front of that window.
            startWindow.Win.Owner = window_;
            startWindow.Show();
        }

        // A false start with FalseStartRestart: the countdown closes and opens again
        private void RestartCountdown()
        {
            // Does nothing unless a countdown is open. falseStarts_ is cleared so the reopened
            // countdown begins with no recorded false starts.
            if (startManager_ != null && !startManager_.IsClosed)
            {
                startWindow_.Win.Close();
                falseStarts_.Clear();
                ShowStartWindow();
            }
        }

        // The countdown window closed: without a start the heat goes back to waiting
        public void FinishStart(bool started)
        {
            // Only a countdown that ends without a start while in Starting or Restarting is
            // undone; a countdown under RacingYellow leaves the state unchanged.
            if (!started && (data_.state_ == RaceState.Starting || data_.state_ == RaceState.Restarting))
            {
                ChangeState(data_.state_ == RaceState.Starting ? RaceState.NotStarted : RaceState.Paused);
            }
        }

        // A call button (lane, -1 for the track's) stops a running heat, or with a safety car puts it under its yellow;
        // the race day's toggle also starts a stopped one, and under the safety car opens the restart countdown
        public void CallbuttonCB(int lane, bool toggle, double yellowFlagDelay)
        {
            if (data_.state_ == RaceState.RacingYellow)
            {
                if (toggle)
                {
                    ShowStartWindow();
                }
            }
            else if (IsRacing)
            {
                // The yellow flag sound is played with the given delay before the deslot is
                // recorded.
                if (Config.YellowFlagSound != null)
                {
                    Config.YellowFlagSound.Play(null, yellowFlagDelay, 0, "none");
                }
                // The deslot for the lane is recorded before the heat is paused or put under
                // yellow.
                Deslot(lane, true, true);
                if (safetyCar_ != null)
                {
                    RacingYellow();
                }
                else
                {
                    // Pause gets !toggle: true for a plain call button press and false for the
                    // race day toggle.
                    Pause(lane, !toggle);
                }
            }
            else if (toggle && (IsPaused || NotStarted) && CanManualStart)
            {
                // A stopped race also has to pass CanManualStart, so the toggle follows the same
                // rules as the start command.
                ShowStartWindow();
            }
        }

        public void IDCar()
        {
            Window dlg = new ProgramCarID(this);
            dlg.ShowDialog();
        }

        public void ModifyHeats()
        {
            // The late joiner dialog is passed 0 between heats and -1 while a heat is in progress.
            Window dlg = new ManageLateJoiner(db_, startDir_, placementManager_, this, Config, Standings, IsHeatOver ? 0 : -1);
            dlg.ShowDialog();
        }

        public void AddLapSectionsByLane(int lane)
        {
            // Nothing opens for a lane that has no driver.
            DriverHeatData driver = GetDriverByLane(lane);
            if (driver != null)
            {
                Window dlg = new ManageAddLaps(db_, this, Config.Track, Config.Heats, HeatNumber, driver, lane, Heat.Group);
                dlg.ShowDialog();
            }
        }

        public void AddLapSectionsByHeatPosition(int position)
        {
            // The heat position is turned into its lane, and the lane based method does the rest.
            AddLapSectionsByLane(GetLaneByHeatPosition(position));
        }

        public void ChangeDriverByLane(int lane)
        {
            DriverHeatData driver = GetDriverByLane(lane);
            // A driver can only be swapped before the start or while paused.
            if (driver == null || !(NotStarted || IsPaused))
            {
                return;
            }
            // The current driver's id is cast to int and passed to the dialog.
            AvailableDriverWindow dlg = new AvailableDriverWindow(db_, startDir_, (int)driver.Driver.Driver.DriverId);
            if (dlg.ShowDialog() == true && dlg.SelectedDriver != null)
            {
                // Only the DriverModel is replaced, so the participant's heats and laps stay with
                // the new driver; every display is then refreshed.
                driver.Driver.Driver = dlg.SelectedDriver.Driver;
                NotifyAllDriversChanged();
            }
        }

        public void ChangeDriverByHeatPosition(int position)
        {
            ChangeDriverByLane(GetLaneByHeatPosition(position));
        }

        public void ChangeCarByLane(int lane)
        {
            DriverHeatData driver = GetDriverByLane(lane);
            if (driver == null)
            {
                return;
            }
            // A driver with no car passes 0 as the current car id.
            int carId = driver.Driver.Car != null ? (int)driver.Driver.Car.CarId : 0;
            // The offered cars depend on the configured rotation type and race filter.
            AvailableCarWindow dlg = new AvailableCarWindow(db_, startDir_, Config.RotationType, Config.RaceFilter, carId);
            if (dlg.ShowDialog() == true && dlg.SelectedCar != null)
            {
                driver.Driver.Car = dlg.SelectedCar;
                NotifyAllDriversChanged();
            }
        }

        public void ChangeCarByHeatPosition(int position)
        {
            ChangeCarByLane(GetLaneByHeatPosition(position));
        }

        public void Export()
        {
            Window dlg = new RaceExportWindow(startDir_, Config.Track, this);
            dlg.ShowDialog();
        }

        public void NotifyAllDriversChanged()
        {
            // With no current heat, nothing is sent.
            HeatModel heat = Heat;
            if (heat == null)
            {
                return;
            }
            // The indicator frames are loaded once a race
            if (fuelFrames_ == null)
            {
                fuelFrames_ = LoadFrames(Config.FuelIndicatorPrefixURI);
                // Without TireWear settings the prefix is null, and LoadFrames returns an empty
                // list.
                tireWearFrames_ = LoadFrames(Config.TireWear != null ? Config.TireWear.IndicatorPrefixURI : null);
                blackFlagFrames_ = LoadFrames(Config.BlackFlagIndicatorPrefixURI);
            }
            // The heat's fastest lap is the lowest BestHeatLapTime above zero, and on a tie the
            // lower lane wins. Lanes with 0.0, 5.21 and 5.08 pick the 5.08 lane.
            DriverHeatData fastest = null;
            // The lane number indexes heat.Drivers, Config.Track.Lanes and lapPerf_ alike.
            for (int lane = 0; lane < heat.Drivers.Length; lane++)
            {
                DriverHeatData d = heat.Drivers[lane];
                if (d == null)
                {
                    continue;
                }
                if (d.BestHeatLapTime > 0.0 && (fastest == null || d.BestHeatLapTime < fastest.BestHeatLapTime))
                {
                    fastest = d;
                }
                RaceParticpant p = d.Driver;
                int position = Standings.GetHeatPostionByDriver(d);
                // The out of order image is used only under yellow, with a safety car that reports
                // this driver out of order.
                string state = data_.state_ == RaceState.RacingYellow && safetyCar_ != null && safetyCar_.IsOutOfOrder(d) ? p.Driver.OutOfOrderStateImageURI : null;
                LaneModel laneModel = Config.Track.Lanes[lane];
                // Performance and drift images need at least one lap, because the drift flag is
                // read at index RawNumLaps - 1.
                bool lapped = d.RawNumLaps > 0;
                // Columns 0, 1 and 2 of lapPerf_ feed the self, heat and track images. Their sign
                // picks up, down or even.
                string perfSelf = lapped ? PerfImage(lapPerf_[lane, 0], Config.PerfSelfUpURI, Config.PerfSelfEvenURI, Config.PerfSelfDownURI) : null;
                string perfHeat = lapped ? PerfImage(lapPerf_[lane, 1], Config.PerfHeatUpURI, Config.PerfHeatEvenURI, Config.PerfHeatDownURI) : null;
                string perfTrack = lapped ? PerfImage(lapPerf_[lane, 2], Config.PerfTrackUpURI, Config.PerfTrackEvenURI, Config.PerfTrackDownURI) : null;
                string drift = lapped && d.DriftLaps[d.RawNumLaps - 1] ? Config.DriftLapURI : null;
                double total = p.NumLaps;
                // Both notifications get the same values. Laps and time come from the participant,
                // so they cover the whole race and not only this heat.
                handlers_.NotifyDriverChanged(d, heat.Group, Standings.GetHeatValue(d, Config.ScoringMethod), total, p.TotalLapTime, p.TotalLapTime,
                    lane, 0.0, 0.0, position, laneModel, null, perfSelf, perfHeat, perfTrack, drift,
                    null, null, 0.0, null, null, 0.0,
                    d.DeslotCount.ToString(), p.Fuel, fuelManager_ != null ? fuelManager_.GetCapcity() : 0.0, fuelFrames_, p.TireWearPct, p.TireWearRecoveryTime, tireWearFrames_,
                    p.BlackFlagPenaltyTotal, p.BlackFlagTime, p.BlackFlagTolerance, Config.BlackFlagImage, p.BlackFlagMaxTime, blackFlagFrames_, state);
                handlers_.NotifyDriverPositionChanged(d, heat.Group, Standings.GetHeatValue(d, Config.ScoringMethod), total, p.TotalLapTime, p.TotalLapTime,
                    lane, 0.0, 0.0, position, laneModel, null, perfSelf, perfHeat, perfTrack, drift,
                    null, null, 0.0, null, null, 0.0,
                    d.DeslotCount.ToString(), p.Fuel, fuelManager_ != null ? fuelManager_.GetCapcity() : 0.0, fuelFrames_, p.TireWearPct, p.TireWearRecoveryTime, tireWearFrames_,
                    p.BlackFlagPenaltyTotal, p.BlackFlagTime, p.BlackFlagTolerance, Config.BlackFlagImage, p.BlackFlagMaxTime, blackFlagFrames_, state);
            }
            // A missing record sends null names and 0.0.
            handlers_.NotifyRaceStatsChanged(RecordLap?.Name, RecordLap?.Nickname, RecordLap?.Value ?? 0.0,
                RecordScore?.Name, RecordScore?.Nickname, RecordScore?.Value ?? 0.0, BestLap?.Name, BestLap?.Nickname, BestLap?.Value ?? 0.0,
                fastest?.Driver.Driver.Name, fastest?.Driver.Driver.Nickname, fastest?.BestHeatLapTime ?? 0.0);
            // Overall places are asked for one at a time, up to the driver count, and the loop
            // stops at the first null.
            for (int i = 0; i < Config.Drivers.Count; i++)
            {
                int group;
                double value;
                RaceParticpant o = Standings.GetFinalStandingsDriver(i, Config.ScoringMethod, Config.OverallAccumulate, Config.GroupMinAdvancing, Config.StepUp, out group, out value);
                if (o == null)
                {
                    break;
                }
                // The overall place has no lane; its heat data is the driver's latest heat
                handlers_.NotifyDriverOverallPositionChanged(LatestHeat(o), group, value, o.NumLaps, o.TotalLapTime, o.TotalLapTime,
                    -1, 0.0, 0.0, i, null, null, null, null, null, null,
                    null, null, 0.0, null, null, 0.0,
                    o.DeslotCount.ToString(), o.Fuel, fuelManager_ != null ? fuelManager_.GetCapcity() : 0.0, fuelFrames_, o.TireWearPct, o.TireWearRecoveryTime, tireWearFrames_,
                    o.BlackFlagPenaltyTotal, o.BlackFlagTime, o.BlackFlagTolerance, Config.BlackFlagImage, o.BlackFlagMaxTime, blackFlagFrames_, null);
            }
            // The standings of the heat's group
            int heatGroup = Math.Max(heat.Group, 0);
            // A negative heat group is shown as group 0. Each place is looked up twice: once to
            // end the loop at the first null and once to fetch the driver.
            for (int i = 0; Standings.GetDriverByOverallPosition(i, heatGroup) != null; i++)
            {
                RaceParticpant g = Standings.GetDriverByOverallPosition(i, heatGroup);
                double time;
                handlers_.NotifyDriverGroupPositionChanged(LatestHeat(g), heatGroup, Standings.GetOverallValueByPosition(i, heatGroup, Config.ScoringMethod, Config.OverallAccumulate, out time), g.NumLaps, g.TotalLapTime, g.TotalLapTime,
                    -1, 0.0, 0.0, i, null, null, null, null, null, null,
                    null, null, 0.0, null, null, 0.0,
                    g.DeslotCount.ToString(), g.Fuel, fuelManager_ != null ? fuelManager_.GetCapcity() : 0.0, fuelFrames_, g.TireWearPct, g.TireWearRecoveryTime, tireWearFrames_,
                    g.BlackFlagPenaltyTotal, g.BlackFlagTime, g.BlackFlagTolerance, Config.BlackFlagImage, g.BlackFlagMaxTime, blackFlagFrames_, null);
            }
            // The season's standings over its races, and the season points of this race's drivers by place
            DriverModel m;
            double points, dropped;
            int races;
            // Both season loops run only when season_ is set.
            for (int i = 0; season_ != null && i < season_.NumDrivers; i++)
            {
                season_.GetInfoByPosition(i, out m, out points, out dropped, out races);
                handlers_.NotifySeasonPositionChanged(season_.NumRaces, m.Name, m.Nickname, points, i);
            }
            // Race scores are read by place until GetRaceScore returns false. A scored driver who
            // is not in Config.Drivers is skipped but still uses up a place index.
            for (int i = 0; season_ != null && season_.GetRaceScore(i, RaceDate, EventIndex, out m, out points); i++)
            {
                RaceParticpant s = Config.Drivers.Find(r => r.Driver.DriverId == m.DriverId);
                if (s != null)
                {
                    handlers_.NotifyRaceSeasonPositionChanged(LatestHeat(s), heatGroup, points, s.NumLaps, s.TotalLapTime, s.TotalLapTime,
                        -1, 0.0, 0.0, i, null, null, null, null, null, null,
                        null, null, 0.0, null, null, 0.0,
                        s.DeslotCount.ToString(), s.Fuel, fuelManager_ != null ? fuelManager_.GetCapcity() : 0.0, fuelFrames_, s.TireWearPct, s.TireWearRecoveryTime, tireWearFrames_,
                        s.BlackFlagPenaltyTotal, s.BlackFlagTime, s.BlackFlagTolerance, Config.BlackFlagImage, s.BlackFlagMaxTime, blackFlagFrames_, null);
                }
            }
            // Counts the on deck slots filled so far.
            int sitOut = 0;
            // A next heat exists only when HeatNumber + 1 is a valid index; otherwise every next
            // heat lane is cleared.
            if (HeatNumber + 1 < Config.Heats.Count)
            {
                HeatModel next = Config.Heats[HeatNumber + 1];
                for (int lane = 0; lane < next.Drivers.Length; lane++)
                {
                    handlers_.NotifyNextHeatDriverChanged(next.Drivers[lane] != null ? next.Drivers[lane].Driver : null, lane, Config.Track.Lanes[lane]);
                }
                // On deck: this heat's drivers who sit the next one out, in lane order with the lane they leave
                for (int lane = 0; lane < heat.Drivers.Length; lane++)
                {
                    DriverHeatData d = heat.Drivers[lane];
                    // A driver sits out when no lane of the next heat holds the same participant.
                    if (IsDriver(d) && !Array.Exists((DriverHeatData[])next.Drivers, n => n != null && n.Driver == d.Driver))
                    {
                        handlers_.NotifyOnDeckDriverChanged(d.Driver, sitOut++, Config.Track.Lanes[lane], lane);
                    }
                }
            }
            else
            {
                for (int lane = 0; lane < heat.Drivers.Length; lane++)
                {
                    handlers_.NotifyNextHeatDriverChanged(null, lane, Config.Track.Lanes[lane]);
                }
            }
            // The remaining on deck slots up to the lane count are cleared. With 4 lanes and one
            // driver sitting out, slots 1 to 3 are cleared.
            for (; sitOut < heat.Drivers.Length; sitOut++)
            {
                handlers_.NotifyOnDeckDriverChanged(null, sitOut, null, -1);
            }
        }

        private static string PerfImage(int perf, string up, string even, string down)
        {
            // A positive value gives the up image, a negative value the down image, and zero the
            // even image.
            return perf > 0 ? up : (perf < 0 ? down : even);
        }

        // An indicator's frames: prefix + 0, 1, ... .png while the file exists (from the start folder)
        private List<BitmapFrame> LoadFrames(string prefix)
        {
            List<BitmapFrame> frames = new List<BitmapFrame>();
            // Loading stops at the first missing number, so files 0, 1 and 3 load only two frames.
            // A null or empty prefix gives an empty list.
            for (int i = 0; !string.IsNullOrEmpty(prefix) && File.Exists(Path.Combine(startDir_, prefix + i + ".png")); i++)
            {
                // new Uri needs an absolute path here, so the combined path goes through
                // GetFullPath first.
                frames.Add(BitmapFrame.Create(new Uri(Path.GetFullPath(Path.Combine(startDir_, prefix + i + ".png")))));
            }
            return frames;
        }

        // A driver's latest heat, which stands for the driver in the race wide standings
        private static DriverHeatData LatestHeat(RaceParticpant p)
        {
            // A participant with no heats gets a new DriverHeatData with 0 as its second argument,
            // so handlers always receive a heat.
            return p.Heats.Count > 0 ? p.Heats[p.Heats.Count - 1] : new DriverHeatData(p, 0);
        }
    }
}
