/*
 * Runs one drag race across all lanes of a track. Each lane has its own loop of states: not
 * started, prestage, stage, starting, racing and heat over. Hardware events from the track link
 * are routed to the current state of the lane they name. Those states call back into the Handle
 * methods to record reaction, segment and finish times, disqualifications and false starts in the
 * current heat, and EndHeat then ranks the drivers, marks the winner and hands the matchup back to
 * the heat manager. A forms timer passes the race clock to every lane's state, and ChangeState can
 * hold lane transitions until every lane has asked for one so that all lanes move together.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.ComponentModel;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Speech.Synthesis;
using System.Windows.Threading;
using System.Windows.Input;

using System.Linq;

using RaceCoordinator.Converters;
using RaceCoordinator.RaceStates;
using RaceCoordinator.Protocols;
using RaceCoordinator.Commands;

using System.Threading;

using JsonNet = Newtonsoft.Json;

namespace RaceCoordinator
{
    [Serializable]
    public class DragRace : ModelBase, IRace, INotifyPropertyChanged
    {
        /// <summary>
        /// Only the empty per-lane lists are created here; no track, timer, heat manager or lane
        /// state exists until the full constructor runs.
        /// </summary>
        public DragRace()
        {
            log_ = Logger.GetInstance();
            states_ = new List<DriverState>();
            deferredStates_ = new List<IRaceState>();
            countdown_ = new List<List<bool>>();
        }
        /// <summary>
        /// The order of steps matters here. track_ and raceModel_ must be set before DriverState is
        /// built, because Racing takes the track and both Racing and Starting read the start type.
        /// The per-lane arrays must exist before NextMatchup resets them. The matchup must be set
        /// before ChangeState runs, because ChangeState walks Heat.Drivers.
        /// </summary>
        public DragRace(
            string startDir,
            WindowPlacementManager windowPlacementManager,
            OpenWindowManager openWindowManager,
            RaceModel       raceModel,
            bool            demoMode,
            List<RaceParticpant> drivers
        )
        {
            log_ = Logger.GetInstance();
            raceModel_ = raceModel;
            drivers_ = drivers;

            // The three speed converters are static, so every view using them shares this race's
            // track model.
            SecondsToMphConverter.TrackModel = Track;
            SecondsToKphConverter.TrackModel = Track;
            SecondsToFpsConverter.TrackModel = Track;

            // The dispatcher of whichever thread constructs the race is handed to the Track.
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            comLost_                = false;
            track_                  = new Track(dispatcher, raceModel_.TrackModel, demoMode);
            // Every hardware event reaches this class through TrackInterfaceEventCB.
            track_.Comm.EventCB_ += new RaceCoordinator.Protocols.ProtocolEventHandler(TrackInterfaceEventCB);

            heatManager_ = HeatManager.Create(raceModel, drivers);

            secondTimer_            = new System.Windows.Forms.Timer();
            secondTimer_.Tick      += new EventHandler(RaceTimerCB);
            // StartTimers replaces this interval before the timer is ever started.
            secondTimer_.Interval   = 10;
            raceTimer_              = new RaceTimer();

            openWindowCommand_      = new OpenWindow(startDir, "DRAGRACE_CS", windowPlacementManager, openWindowManager, this);
            callbuttonCommand_      = new Callbutton(this);
            shiftLanesCommand_      = new ShiftLanes(this);
            restartMatchupCommand_  = new RestartMatchup(this);
            aboutCommand_           = new About();
            breakoutTimeCommand_    = new BreakoutTime(openWindowCommand_, this);
            printCommand_           = new Print();
            debugInterfaceCommand_  = new DebugInterface(this);
            
            states_                 = new List<DriverState>();
            deferredStates_         = new List<IRaceState>();
            countdown_              = new List<List<bool>>();
            
            // Both arrays are sized by lane count and filled by NextMatchup below.
            timeCarryover_          = new double[Track.Lanes.Count];
            segmentsVisited_        = new HashSet<int>[Track.Lanes.Count];

            for (int i = 0; i < Track.Lanes.Count; i++)
            {
                // Each lane gets four countdown lights, all off.
                countdown_.Add(Enumerable.Repeat(false, 4).ToList());
                states_.Add(new DriverState(demoMode, this, i));
                // One empty deferral slot per lane; ChangeState needs this list to have exactly
                // one entry per lane.
                deferredStates_.Add(null);
            }
            
            NextMatchup(GetNextMatchup());
            
            for (int i = 0; i < Track.Lanes.Count; i++)
            {
                // With sync set to false, each lane enters NotStarted at once instead of waiting
                // for the other lanes.
                ChangeState(states_[i].notStartedState_, i, false);
            }
        }

        public void Open()
        {
            openWindowCommand_.OpenAll();
        }
        public void Close()
        {
            // Timers stop first, then the link is disposed and track_ is cleared; with track_
            // null, TrackInterfaceEventCB drops any event that still arrives.
            StopTimers();
            track_.Comm.Dispose();
            track_ = null;
            openWindowCommand_.CloseAll();
        }

        [JsonNet.JsonIgnore]
        public bool IsPreRaceState
        {
            // This is true as soon as any single lane is still in NotStarted, not only when all
            // lanes are.
            get
            {
                for (int i = 0; i < Track.Lanes.Count; i++)
                {
                    if (states_[i].curState_ == states_[i].notStartedState_)
                        return true;
                }
                return false;
            }
        }
        /// <summary>
        /// With sync false, the lane switches at once and bound views are told to re-read State,
        /// CanShiftLanes and CanRestartMatchup. With sync true, the request is parked until every
        /// lane has one. With four lanes, requests from lanes 0, 1 and 2 only fill slots and raise
        /// the count to 3; the request from lane 3 makes it 4, and then all four lanes switch in
        /// lane order and the slots are cleared. A second request from a lane whose slot is already
        /// filled is dropped, so the first one wins.
        /// </summary>
        public void ChangeState(IRaceState newState, int lane, bool sync)
        {
            if (sync)
            {
                if (deferredStates_[lane] == null)
                {
                    deferredStates_[lane] = newState;
                    deferredStateCount_ += 1;

                    if (deferredStateCount_ == deferredStates_.Count)
                    {
                        for (int i = 0; i < deferredStates_.Count; i++)
                        {
                            ChangeState(deferredStates_[i], i, false);
                            deferredStates_[i] = null;
                        }
                        deferredStateCount_ = 0;
                    }
                }
            }
            else
            {
                states_[lane].ChangeState(newState);

                NotifyPropertyChanged("State");
                NotifyPropertyChanged("CanShiftLanes");
                NotifyPropertyChanged("CanRestartMatchup");
                foreach (var driver in Heat.Drivers)
                {
                    driver.NotifyStateChangeEvent();
                }
            }
        }

        /// <summary>
        /// The values are listed in the order a lane passes through its states.
        /// </summary>
        public enum StateNumbers
        {
            NotStarted, Prestaging, Staging, Starting, Racing, HeatOver
        }

        /// <summary>
        /// Holds one lane's state objects plus the one currently active; states_ keeps one of these
        /// per lane, indexed by zero-based lane.
        /// </summary>
        private class DriverState
        {
            public IRaceState curState_;
            public IRaceState notStartedState_;
            public IRaceState prestageState_;
            public IRaceState stageState_;
            public IRaceState startingState_;
            public IRaceState racingState_;
            public HeatOver heatOverState_;
            
            /// <summary>
            /// The chain is built from the end backwards because each state's constructor takes the
            /// state that follows it. HeatOver is created first, and its NextState is wired to
            /// NotStarted afterwards. This closes the loop, so a finished lane can return to
            /// NotStarted.
            /// </summary>
            public DriverState(bool demoMode, DragRace outter, int lane)
            {
                curState_ = null;
                
                heatOverState_          = new HeatOver(outter, lane);
                racingState_            = new Racing(outter, heatOverState_, lane, outter.track_, outter.raceModel_.StartType);
                startingState_          = new Starting(outter, racingState_, lane, outter.raceModel_.StartType);
                stageState_             = new Stage(outter, startingState_, lane);
                prestageState_          = new Prestage(outter, stageState_, lane);
                notStartedState_        = new NotStarted(outter, prestageState_, lane);
                    
                heatOverState_.NextState = notStartedState_;
            }
            
            /// <summary>
            /// Asking for the state that is already current does nothing, so Enter never runs twice
            /// in a row. Otherwise the old state's Exit runs before the new state's Enter; on the
            /// first change there is no old state to exit.
            /// </summary>
            public void ChangeState(IRaceState newState)
            {
                if (newState != curState_)
                {
                    if (curState_ != null) curState_.Exit();
                    curState_ = newState;
                    curState_.Enter();
                }
            }
        }

        public RaceModel Model
        {
            get { return raceModel_; }
            set 
            { 
                raceModel_ = value;
                NotifyPropertyChanged("Model");
            }
        }

        public List<RaceParticpant> Drivers
        {
            get { return drivers_; }
            set
            {
                drivers_ = value;
            }
        }

        [JsonNet.JsonIgnore]
        public Track TrackImpl
        {
            get { return track_; }
        }
        public MatchupModel Matchup
        {
            get { return matchup_; }
            set 
            { 
                matchup_ = value;


                NotifyPropertyChanged("Matchup");
                NotifyPropertyChanged("Heat");
            }
        }
        /// <summary>
        /// The forms timer calls RaceTimerCB every intervalMs; raceTimer_ supplies the elapsed time
        /// handed to the lane states on each tick.
        /// </summary>
        public void StartTimers(int intervalMs)
        {
            secondTimer_.Interval = intervalMs;
            secondTimer_.Start();
            raceTimer_.Start();
        }
        public void StopTimers()
        {
            secondTimer_.Stop();
            raceTimer_.Stop();
        }
        public override System.Collections.Hashtable ToHashtable()
        {
            return null; 
        }

        /// <summary>
        /// The current matchup is passed in; on the first call from the constructor it is still
        /// null.
        /// </summary>
        public MatchupModel GetNextMatchup()
        {
            return heatManager_.NextMatchup(matchup_);
        }
        /// <summary>
        /// Sets the matchup, which notifies Matchup and Heat, and clears every lane's carryover
        /// time and set of seen segment ids, so values from the previous run cannot leak into this
        /// one.
        /// </summary>
        public void NextMatchup(MatchupModel next)
        {
            Matchup = next;
            
            for (int i = 0; i < Track.Lanes.Count; i++)
            {
                timeCarryover_[i] = 0;
                segmentsVisited_[i] = new HashSet<int>();
            }
        }
        
        /// <summary>
        /// On each tick, the same clock value goes to every lane's current state.
        /// </summary>
        private void RaceTimerCB(object source, EventArgs e)
        {
            double t = raceTimer_.Time;
            foreach (var state in states_)
            {
                state.curState_.RaceTimerCB(t);
            }
        }

        public double Time
        {
            get { return raceTime_; }
            set
            {
                raceTime_ = value;
                NotifyPropertyChanged("Time");
            }
        }
        
        [JsonNet.JsonIgnore]
        public string State
        {
            // Only lane 0's state is reported; other lanes may be in a different state.
            get { return states_[0].curState_.GetInfo(); }
        }
        public List<List<bool>> Countdown
        {
            get { return countdown_; }
        }
        /// <summary>
        /// i selects one of the lane's countdown lights. Values at or past the light count change
        /// nothing and notify nothing. Otherwise both the bound view and the track's start LED are
        /// updated.
        /// </summary>
        public void SetCountdown(int i, bool value, int lane)
        {
            if (i < countdown_[lane].Count)
            {
                countdown_[lane][i] = value;
                NotifyPropertyChanged("Countdown");
                track_.Comm.SetStartLed(lane, i, value);
            }
        }

        /// <summary>
        /// A lane counts as finished once it has a positive finish time, is disqualified, or holds
        /// a driver that is not valid. The last case makes such lanes finished from the start, so
        /// they never hold up IsHeatOver.
        /// </summary>
        private bool IsDriverFinished(int lane)
        {
            if (Heat.Drivers[lane].FinishTime > 0 || Heat.Drivers[lane].IsDQ || !Heat.Drivers[lane].Driver.Driver.IsValid)
                return true;
                
            return false;
        }
        /// <summary>
        /// Null entries in Heat.Standings are filled with the invalid drivers. The driver in first
        /// place is marked as winner, a heat record is added for each valid driver, and the heat
        /// manager is told the matchup is over.
        /// </summary>
        public void EndHeat()
        {
            
            // Setup the standings for all drivers, include invalids last
            for (int i = Heat.Drivers.Count - 1; i >= 0; i--)
            {
                // Drivers are walked from the last lane down, and each invalid driver takes the
                // last empty slot, so invalid drivers end up at the tail in lane order. Example:
                // with standings [A, B, null, null] and invalid drivers in lanes 1 and 3, lane 3
                // goes to slot 3 and then lane 1 goes to slot 2.
                if (!Heat.Drivers[i].Driver.Driver.IsValid)
                {
                    for (int j = Heat.Standings.Count - 1; j >= 0; j--)
                    {
                        if (Heat.Standings[j] == null)
                        {
                            Heat.Standings[j] = Heat.Drivers[i];
                            break;
                        }
                    }
                }
            }

            // Setup the winner
            int winnerCarryoverNo = -1;
            for (int i = 0; i < Heat.Standings.Count; i++)
            {
                // Only first place can win, and only if that driver is valid; otherwise nobody is
                // marked and winnerCarryoverNo stays -1. Every other place has IsWinner cleared.
                if (i == 0)
                {
                    if (Heat.Standings[i].Driver.Driver.IsValid)
                    {
                        // The number returned by the matchup's Winner is passed unchanged to every
                        // valid driver's AddHeat below.
                        winnerCarryoverNo = matchup_.Winner(Heat.Standings[i].Lane);
                        Heat.Standings[i].IsWinner = true;
                        track_.Comm.SetWinnerLed(Heat.Standings[i].Lane, true);
                    }
                }
                else
                {
                    Heat.Standings[i].IsWinner = false;
                }
            }
            
            // Update all the drivers
            for (int i = 0; i < Heat.Drivers.Count; i++)
            {
                // Invalid drivers get no heat record.
                if (Heat.Drivers[i].Driver.Driver.IsValid)
                {
                    Heat.Drivers[i].Driver.AddHeat(Heat.Drivers[i], winnerCarryoverNo);
                }
            }

            // Tell the matchup the heat is over
            heatManager_.EndMatchup(matchup_);

            // Rankings and the winner feed the bracket, so views of it are refreshed.
            NotifyPropertyChanged("Bracket");
        }

        /// <summary>
        /// This is true only when IsDriverFinished holds for every lane; a heat with no drivers
        /// counts as over.
        /// </summary>
        public bool IsHeatOver()
        {
            for (int i = 0; i < Heat.Drivers.Count; i++)
            {
                if (!IsDriverFinished(i))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Acts only when every lane holding a valid driver is in a state that allows the call
        /// button; lanes with invalid drivers are skipped in that check. The event then goes to
        /// every lane's state, not only to the lane pressed.
        /// </summary>
        public void HandleCallbuttonCommand(int lane)
        {
            for (int i = 0; i < states_.Count; i++)
            {
                // If any driver is not in NotStarted state, then disable callbuttons
                if (!states_[i].curState_.IsCallbuttonEnabled() && Heat.Drivers[i].Driver.Driver.IsValid)
                    return;
            }

            var pe = new ProtocolLaneEvent(lane);
            foreach (var state in states_)
            {
                state.curState_.Callbutton(pe);
            }
        }

        /// <summary>
        /// Lanes may be shifted only while every lane is still in NotStarted.
        /// </summary>
        [JsonNet.JsonIgnore]
        public bool CanShiftLanes
        {
            get {
                for (int i = 0; i < Track.Lanes.Count; i++)
                {
                    if (states_[i].curState_ != states_[i].notStartedState_)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Restart is allowed while any lane is short of HeatOver; once all lanes reach HeatOver it
        /// is refused.
        /// </summary>
        [JsonNet.JsonIgnore]
        public bool CanRestartMatchup
        {
            get {
                for (int i = 0; i < Track.Lanes.Count; i++)
                {
                    if (states_[i].curState_ != states_[i].heatOverState_)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Goes through the same handler as hardware events, so the CanShiftLanes check there also
        /// applies to this command.
        /// </summary>
        public void HandleShiftLanesCommand(int shift)
        {
            var pe = new ProtocolShiftLanesEvent(shift);
            var pea = new RaceCoordinator.Protocols.ProtocolEventArgs(Protocols.ProtocolEvent.SHIFT_LANES_EVENT, pe);
            TrackInterfaceEventCB(null, pea);
        }

        /// <summary>
        /// Restarts the current matchup in place. Timers stop, and NextMatchup is called with the
        /// same matchup to clear carryover and seen segments. Each lane then goes straight back to
        /// NotStarted without waiting for the other lanes.
        /// </summary>
        public void HandleRestartMatchupCommand()
        {
            StopTimers();
            NextMatchup(Matchup);
            for (int i = 0; i < Track.Lanes.Count; i++)
            {
                // The lane's record is replaced by a new one built from the same driver, lane
                // index and trap count, which discards the times from the aborted run.
                Heat.Drivers[i] = new DriverHeatModel(Heat.Drivers[i].Driver, i, Track.Traps.Count);
                NotifyPropertyChanged("Heat");

                ChangeState(states_[i].notStartedState_, i, false);
            }
        }

        /// <summary>
        /// The first reaction time for a lane is stored and gaps to the other drivers are computed;
        /// a stored value of zero counts as none yet. A later reaction report for the lane is not
        /// stored but added to the carryover, to be folded into the next segment time. Example: 0.5
        /// is stored, then 0.1 arrives and is carried, and the next segment reported as 1.2 is
        /// recorded as 1.3.
        /// </summary>
        public void HandleReactionTime(int lane, double time)
        {
            // Ignored when the heat has no driver at this index or the lane is already finished.
            if (Heat.Drivers.Count > lane &&
                !IsDriverFinished(lane))
            {
                if (Heat.Drivers[lane].ReactionTime != 0)
                {
                    timeCarryover_[lane] += time;
                }
                else
                {
                    Heat.Drivers[lane].ReactionTime = time;
                    Heat.Drivers[lane].CalculateReactionGaps(Heat.Drivers);
                }
            }
        }

        /// <summary>
        /// Each segment id is recorded at most once per lane per matchup. A repeat of an id already
        /// seen is treated as extra time: it goes into the carryover and the method returns. The
        /// next new segment absorbs the carryover, which is then reset. Example: segment 2 reports
        /// 1.0 and then 0.2; the 0.2 is carried, and segment 3, reported as 0.9, is recorded as
        /// 1.1.
        /// </summary>
        public void HandleSegmentTime(int lane, double time, int segmentId)
        {
            log_.LogMsg(LogLevel.TRACE, LOG_NAME, String.Format("HandleSegmentTime for lane: {0}, time: {1}, id: {2}", lane, time, segmentId));
            
            if (Heat.Drivers.Count > lane &&
                !IsDriverFinished(lane))
            {
                if (segmentsVisited_[lane].Contains(segmentId))
                {
                    log_.LogMsg(LogLevel.WARN, LOG_NAME, String.Format("Already received time for segment {0} on lane {1}", segmentId, lane));
                    timeCarryover_[lane] += time;
                    return;
                }
                segmentsVisited_[lane].Add(segmentId);

                time += timeCarryover_[lane];
                timeCarryover_[lane] = 0;

                // The index returned for the new time is what the segment and trap gap
                // calculations compare across drivers.
                int ts = Heat.Drivers[lane].AddSegmentTime(time);

                Heat.Drivers[lane].SetSegmentGap(Heat.Drivers, ts);
                Heat.Drivers[lane].SetTrapGap(Heat.Drivers, ts);
            }
        }
        /// <summary>
        /// The finish is first recorded as segment id -1, so a second finish report for the same
        /// lane becomes carryover instead of another segment. The finish time, finish gaps, the
        /// heat's finish handling and the track's elapsed-time display follow only if the lane is
        /// still unfinished after that.
        /// </summary>
        public void HandleFinishTime(int lane, double time)
        {
            HandleSegmentTime(lane, time, -1);
            if (Heat.Drivers.Count > lane &&
                !IsDriverFinished(lane))
            {
                Heat.Drivers[lane].SetFinishTime();
                Heat.Drivers[lane].CalculateFinishGaps(Heat.Drivers);
                Heat.DriverFinished(Heat.Drivers[lane]);
                track_.Comm.SetDriverET(lane, Heat.Drivers[lane].FinishTime);
            }
        }
        /// <summary>
        /// A disqualified lane counts as finished, so later times, DQs and false starts for it are
        /// ignored.
        /// </summary>
        public void HandleDQ(int lane)
        {
            if (Heat.Drivers.Count > lane &&
                !IsDriverFinished(lane))
            {
                Heat.Drivers[lane].IsDQ = true;
                Heat.DriverFinished(Heat.Drivers[lane]);
                Heat.Drivers[lane].NotifyStateChangeEvent();
                track_.Comm.SetDQLed(lane, true);
            }
        }
        /// <summary>
        /// Flags the false start, passes the driver to Heat.DriverFinished and lights the lane's
        /// false-start LED; nothing happens for a lane out of range or already finished.
        /// </summary>
        public void HandleFalseStart(int lane)
        {
            if (Heat.Drivers.Count > lane &&
                !IsDriverFinished(lane))
            {
                Heat.Drivers[lane].IsFalseStart = true;
                Heat.DriverFinished(Heat.Drivers[lane]);
                track_.Comm.SetFalseStartLed(lane, true);
            }
        }

        /// <summary>
        /// Sets the link's flag directly, without any hardware event.
        /// </summary>
        public void DbgHasPrestage(bool value)
        {
            TrackImpl.Comm.HasPrestaged = value;
        }
        public void DbgHasStage(bool value)
        {
            TrackImpl.Comm.HasStaged = value;
        }
        /// <summary>
        /// Builds the event the hardware would send and feeds it through TrackInterfaceEventCB, so
        /// it reaches the lane's current state. The lane is a 1-based number, because the handler
        /// subtracts one.
        /// </summary>
        public void DbgPrestage(int lane)
        {
            var pe = new ProtocolLaneEvent(lane);
            var pea = new RaceCoordinator.Protocols.ProtocolEventArgs(Protocols.ProtocolEvent.PRESTAGED_EVENT, pe);
            TrackInterfaceEventCB(null, pea);
        }
        public void DbgStage(int lane)
        {
            var pe = new ProtocolLaneEvent(lane);
            var pea = new RaceCoordinator.Protocols.ProtocolEventArgs(Protocols.ProtocolEvent.STAGED_EVENT, pe);
            TrackInterfaceEventCB(null, pea);
        }
        public void DbgCallbutton(int lane)
        {
            var pe = new ProtocolLaneEvent(lane);
            var pea = new RaceCoordinator.Protocols.ProtocolEventArgs(Protocols.ProtocolEvent.CALLBUTTON_EVENT, pe);
            TrackInterfaceEventCB(null, pea);
        }

        /// <summary>
        /// Entry point for every track event, real or injected; events are dropped once Close has
        /// cleared track_. Event lane numbers are 1-based and become list indexes by subtracting
        /// one.
        /// </summary>
        private void TrackInterfaceEventCB(object o, RaceCoordinator.Protocols.ProtocolEventArgs e)
        {
            if (TrackImpl == null)
            {
                return;
            }

            switch (e.type_)
            {
                case Protocols.ProtocolEvent.COMM_VERSION:
                    CommVersion();
                    break;

                case Protocols.ProtocolEvent.COMM_LOST:
                    CommLost();
                    break;

                case Protocols.ProtocolEvent.COMM_REGAINED:
                    CommRegained();
                    break;

                case Protocols.ProtocolEvent.PRESTAGED_EVENT:
                    {
                        var pe = e.event_ as ProtocolLaneEvent;
                        // On four lanes, lane 3 goes to states_[2], while lane 5 is rejected
                        // because 4 is less than 5.
                        if (states_.Count < pe.lane_) return;
                        states_[pe.lane_-1].curState_.Prestaged(pe);
                    }
                    break;

                case Protocols.ProtocolEvent.STAGED_EVENT:
                    {
                        var pe = e.event_ as ProtocolLaneEvent;
                        if (states_.Count < pe.lane_) return;
                        states_[pe.lane_-1].curState_.Staged(pe);
                    }
                    break;

                case Protocols.ProtocolEvent.REACTION_EVENT:
                    {
                        var pe = e.event_ as ProtocolTimeEvent;
                        if (states_.Count < pe.lane_) return;
                        states_[pe.lane_-1].curState_.ReactionTime(pe);
                    }
                    break;

                case Protocols.ProtocolEvent.SEGMENT_EVENT:
                    {
                        var pe = e.event_ as ProtocolTimeEvent;
                        if (states_.Count < pe.lane_) return;
                        states_[pe.lane_-1].curState_.SegmentTime(pe);
                    }
                    break;

                case Protocols.ProtocolEvent.FINISH_EVENT:
                    {
                        var pe = e.event_ as ProtocolTimeEvent;
                        if (states_.Count < pe.lane_) return;
                        states_[pe.lane_-1].curState_.FinishTime(pe);
                    }
                    break;
                    
                case Protocols.ProtocolEvent.CALLBUTTON_EVENT:
                    {
                        var pe = e.event_ as ProtocolLaneEvent;
                        // A lane of -1 sends the call button event to every lane's state; any
                        // other lane goes only to that lane's state.
                        if (pe.lane_ == -1)
                        {
                            foreach (var state in states_)
                            {
                                state.curState_.Callbutton(e.event_ as ProtocolLaneEvent);
                            }
                        }
                        else
                        {
                            int i = pe.lane_ - 1;
                            
                            if (i >= states_.Count) return;
                            
                            states_[i].curState_.Callbutton(pe);
                        }
                        break;
                    }
                    
                case Protocols.ProtocolEvent.SHIFT_LANES_EVENT:
                    // The shift is applied only while every lane is in NotStarted; otherwise the
                    // request is dropped without notice.
                    if (CanShiftLanes)
                    {
                        var pe = e.event_ as ProtocolShiftLanesEvent;
                        matchup_.ShiftLanes(pe.shift_);
                        NotifyPropertyChanged("Matchup");
                        NotifyPropertyChanged("Heat");
                    }
                    break;
            }
        }

        /// <summary>
        /// Reached when no first connection could be made. It sets the same comLost_ flag as
        /// CommLost, tells every lane's state, and shows one warning. While the flag is set, later
        /// version or lost events do nothing until CommRegained clears it.
        /// </summary>
        private void CommVersion()
        {
            if (!comLost_)
            {
                comLost_ = true;

                foreach (var state in states_)
                {
                    state.curState_.CommLost();
                }

                System.Windows.Forms.MessageBox.Show(
                    "Unable to establish initial connection to your interface.  Please ensure your hardware is setup and configured properly",
                    "Hardware Connection Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning
                );
            }
        }

        /// <summary>
        /// The byte is passed unchanged to the track link for the given lane.
        /// </summary>
        public void SendDriverState(int lane, byte state)
        {
            track_.Comm.SetDriverState(lane, state);
        }

        /// <summary>
        /// Lane states are told once per outage; the message box is modal and blocks this thread
        /// until it is dismissed.
        /// </summary>
        private void CommLost()
        {
            if (!comLost_)
            {
                comLost_ = true;

                foreach (var state in states_)
                {
                    state.curState_.CommLost();
                }

                System.Windows.Forms.MessageBox.Show(
                    "Lost Communication with the PC!!!",
                    "Communication Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning
                );
            }
        }
        /// <summary>
        /// Only the flag is cleared and a notice shown; lane states are not told that the link is
        /// back.
        /// </summary>
        private void CommRegained()
        {
            if (comLost_)
            {
                comLost_ = false;

                System.Windows.Forms.MessageBox.Show(
                    "Regained Communication with the track!!!!",
                    "Track Communication Update",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning
                );
            }
        }

        /// <summary>
        /// Null when the heat manager is not a Bracket.
        /// </summary>
        [JsonNet.JsonIgnore]
        public Bracket Bracket
        {
            get
            {
                return heatManager_ as Bracket;
            }
        }
        [JsonNet.JsonIgnore]
        public bool IsBracketRace
        {
            get
            {
                return heatManager_ is Bracket;
            }
        }

        [JsonNet.JsonIgnore]
        public TrackModel Track
        {
            get 
            {
                return raceModel_.TrackModel; 
            }
        }
        /// <summary>
        /// Every Handle method and EndHeat reads the current matchup's heat through this property.
        /// </summary>
        [JsonNet.JsonIgnore]
        public HeatModel Heat
        {
            get { return matchup_.Heat; }
        }

        [JsonNet.JsonIgnore]
        public ICommand BreakoutTimeCommand { get { return breakoutTimeCommand_; } }
        [JsonNet.JsonIgnore]
        public ICommand AboutCommand { get { return aboutCommand_; } }
        [JsonNet.JsonIgnore]
        public ICommand OpenWindowCommand { get { return openWindowCommand_; } }
        [JsonNet.JsonIgnore]
        public ICommand CallbuttonCommand { get { return callbuttonCommand_; } }
        [JsonNet.JsonIgnore]
        public ICommand ShiftLanesCommand { get { return shiftLanesCommand_; } }
        [JsonNet.JsonIgnore]
        public ICommand RestartMatchupCommand { get { return restartMatchupCommand_; } }
        [JsonNet.JsonIgnore]
        public ICommand PrintCommand { get { return printCommand_; } }
        [JsonNet.JsonIgnore]
        public ICommand DebugInterfaceCommand { get { return debugInterfaceCommand_; } }
        
        readonly string LOG_NAME = "DragRace";
        
        private Logger                          log_;
        private RaceModel                       raceModel_;
        private List<RaceParticpant>            drivers_;
        private Track                           track_;
        private bool                            comLost_;               // Whether or not we have lost communication

        private IHeatManager                    heatManager_;
        private MatchupModel                    matchup_;
        
        private System.Windows.Forms.Timer      secondTimer_;
        private RaceTimer                       raceTimer_;
        private double                          raceTime_;
        /// <summary>
        /// Per lane, time from repeated segment or reaction reports that waits to be added to that
        /// lane's next new segment.
        /// </summary>
        private double[]                        timeCarryover_;
        /// <summary>
        /// Per lane, the segment ids already recorded in this matchup; -1 stands for the finish.
        /// </summary>
        private HashSet<int>[]                  segmentsVisited_;

        /// <summary>
        /// One entry per lane, indexed by zero-based lane.
        /// </summary>
        private List<DriverState>               states_;
        
        /// <summary>
        /// One slot per lane for a synchronized state change not yet applied; deferredStateCount_
        /// counts the filled slots.
        /// </summary>
        private List<IRaceState>                deferredStates_;
        private int                             deferredStateCount_;
        private List<List<bool>>                countdown_ = null;      // Used to drive the LED pre-race timer

        // Commands
        private OpenWindow                      openWindowCommand_;
        private ICommand                        callbuttonCommand_;
        private ICommand                        shiftLanesCommand_;
        private ICommand                        restartMatchupCommand_;
        private ICommand                        aboutCommand_;
        private ICommand                        breakoutTimeCommand_;
        private ICommand                        printCommand_;
        private ICommand                        debugInterfaceCommand_;
    }
}
