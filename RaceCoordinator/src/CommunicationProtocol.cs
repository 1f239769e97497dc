/*
 * The base of every track interface. It answers the race's optional requests (car ids, throttle
 * and brake limits, lamps and displays a plain lap counter does not have) with "not supported" or
 * by doing nothing, so a protocol overrides only what its hardware has.
 *
 * It also drives pace (ghost) cars and records drivers for later playback on interfaces that can
 * set a car's throttle: StartPaceCars loads each ghost, a playback thread started by
 * StartPaceCarPlaybackThread sends every ghost its throttle through SetPaceCarThrottleData or
 * SetPaceCarConstantThrottleData every PLAYBACK_PERIOD_MS, and the protocol reports where cars are
 * through HandleCarData, HandleLap, HandleMissedLap and HandleDeslot so recordings and playback
 * follow the track. Car ids here are zero-based.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace RaceCoordinator
{
    /// <summary>
    /// A page of a driver display (Titus), handed to a protocol by SetPageUi.
    /// </summary>
    public interface PageUi
    {
        void ShowPage(int page);
    }

    public abstract class CommunicationProtocol
    {
        private const int PLAYBACK_PERIOD_MS = 20;

        protected readonly int maxLanes_;
        protected readonly bool allowGhosts_;
        protected readonly bool recording_;
        protected readonly Dictionary<int, int> locationToType_;

        private readonly PaceCarData[] paceCars_;
        private readonly RecordedPaceCar[] paceCarPlayback_;
        private readonly PaceCarPitData[] paceCarPitData_;
        private readonly RecordedPaceCar[] recorders_;
        private readonly int[] lastLocation_;
        private Thread playbackThread_;
        private volatile bool playbackRunning_;
        private volatile bool paceCarsRacing_;

        protected CommunicationProtocol() : this(0, false, false, new Dictionary<int, int>())
        {
        }

        protected CommunicationProtocol(int maxLanes, bool allowGhosts, bool recording, Dictionary<int, int> locationToType)
        {
            maxLanes_ = Math.Max(maxLanes, 0);
            allowGhosts_ = allowGhosts;
            recording_ = recording;
            locationToType_ = locationToType;
            paceCars_ = new PaceCarData[maxLanes_];
            paceCarPlayback_ = new RecordedPaceCar[maxLanes_];
            paceCarPitData_ = new PaceCarPitData[maxLanes_];
            recorders_ = new RecordedPaceCar[maxLanes_];
            lastLocation_ = new int[maxLanes_];
            for (int i = 0; i < maxLanes_; i++)
            {
                lastLocation_[i] = PaceCarLocation.UNKNOWN_ID;
                if (recording_)
                {
                    recorders_[i] = new RecordedPaceCar(GhostCarData.GHOST_CAR_TYPE_RECORDED_LEFT);
                    recorders_[i].SetDebugId(i);
                }
            }
        }

        #region Optional features
        public virtual bool CanManualStart() { return true; }
        public virtual bool CanManualPause() { return true; }
        public virtual bool CanManualRestart() { return true; }
        public virtual bool CanIDCar() { return false; }
        public virtual void SetCarID(int id) { }
        public virtual bool HasPitBay() { return false; }
        public virtual bool HasDynamicThrottle() { return false; }
        public virtual void SetControllers(bool[] scorpiusControllers) { }
        public virtual void SetThrottlePCT(double[] pcts) { }
        public virtual void SetThrottlePCT(int lane, double pct) { }
        public virtual void ForceThrottlePCT(int lane, double pct, int laneChange) { }
        public virtual void SetBrakePCT(int lane, double pct) { }
        public virtual void SetIndicator(int lane, double pct, int flashType) { }
        public virtual void SetLapSensor(int lane, LapSensorState state) { }
        public virtual int GetPaceCarPrevPitSegmentId() { return -1; }
        public virtual int GetPaceCarPitRowSegmentId() { return -1; }
        public virtual void SetRaceLeader(int lane) { }
        public virtual void SetRaceState(Race.RaceState state, int seconds, RaceStateData rsd) { }
        public virtual void SetHeatTime(int time, int endTime) { }
        public virtual void SetRefueling(int lane, bool isRefueling) { }
        public virtual void SetFuelLevel(int lane, double level, double capacity, bool refueling) { }
        public virtual void SetHeatStandings(List<Nullable<int>> standings, List<Nullable<int>> lapCounts) { }
        public virtual void SetDeslotCount(int lane, int deslots, int maxDeslots) { }
        public virtual void SetLapPerformance(int lane, int recordPerf, int heatPerf, int selfPerf, bool bestLap, bool bestHeatLap) { }
        #endregion

        #region Pace cars and recording
        /// <summary>
        /// Lanes are one-based; the data is read by the playback thread on its next pass.
        /// </summary>
        public virtual void SetPaceCarPitData(int lane, PaceCarPitData data)
        {
            if (lane >= 1 && lane <= maxLanes_)
            {
                lock (paceCarPitData_)
                {
                    paceCarPitData_[lane - 1] = data;
                }
            }
        }

        public bool IsRecording()
        {
            return recording_;
        }

        /// <summary>
        /// Sends one recorded frame to a pace car; only interfaces that can drive a car override it.
        /// </summary>
        protected virtual void SetPaceCarThrottleData(int carId, PaceCarRecordedData data, PaceCarPitData pitData)
        {
        }

        protected virtual void SetPaceCarConstantThrottleData(int carId, double throttlePct, double brakePct, bool laneChange, PaceCarPitData pitData)
        {
        }

        /// <summary>
        /// A controller frame of a driver being recorded; lane is the zero-based car id.
        /// </summary>
        public bool HandleRecordingThrottleData(int lane, PaceCarRecordedData recordedData)
        {
            if (!recording_ || lane < 0 || lane >= maxLanes_)
            {
                return false;
            }
            recorders_[lane].RecordThrottle(recordedData, 0.0, -1);
            return true;
        }

        /// <summary>
        /// Saves each lane's recording that has enough laps as path_laneN.json and returns the last
        /// file written, or null when none could be saved.
        /// </summary>
        public virtual string SaveDynamicGhostData(string path)
        {
            string saved = null;
            for (int i = 0; i < maxLanes_; i++)
            {
                if (recorders_[i] != null && recorders_[i].CanSave())
                {
                    string file = Path.Combine(path, "lane" + (i + 1) + ".json");
                    recorders_[i].Save(file, false);
                    saved = file;
                }
            }
            return saved;
        }

        /// <summary>
        /// Loads the ghosts of a heat (one-based lanes); a recorded ghost whose recording cannot be
        /// read is left standing.
        /// </summary>
        protected void StartPaceCars(List<PaceCarData> ghostData)
        {
            if (allowGhosts_ && ghostData != null)
            {
                lock (paceCars_)
                {
                    foreach (PaceCarData ghost in ghostData)
                    {
                        int carId = ghost.lane_ - 1;
                        if (carId < 0 || carId >= maxLanes_)
                        {
                            continue;
                        }
                        if (paceCars_[carId] != ghost)
                        {
                            paceCars_[carId] = ghost;
                            paceCarPlayback_[carId] = null;
                            if (PaceCarData.IsRecordedGhost(ghost.type_) && ghost.recording_ != null)
                            {
                                paceCarPlayback_[carId] = RecordedPaceCar.FromJSON(ghost.recording_, ghost.throttlePCT_, ghost.type_);
                                if (paceCarPlayback_[carId] != null)
                                {
                                    paceCarPlayback_[carId].SetDebugId(carId);
                                    paceCarPlayback_[carId].StartPlayback();
                                }
                            }
                        }
                        if (ghost.lcTime_ == null)
                        {
                            ghost.lcTime_ = new RaceTimer();
                        }
                        ghost.lcTime_.Start();
                    }
                }
            }
            paceCarsRacing_ = true;
        }

        protected void StopPaceCars(bool dispose)
        {
            paceCarsRacing_ = false;
            if (dispose)
            {
                playbackRunning_ = false;
            }
        }

        protected void StartPaceCarPlaybackThread()
        {
            if (!allowGhosts_ || playbackThread_ != null)
            {
                return;
            }
            playbackRunning_ = true;
            playbackThread_ = new Thread(PaceCarPlayback);
            playbackThread_.IsBackground = true;
            playbackThread_.Name = "PaceCarPlayback";
            playbackThread_.Start();
        }

        private void PaceCarPlayback()
        {
            while (playbackRunning_)
            {
                for (int carId = 0; carId < maxLanes_; carId++)
                {
                    PaceCarData ghost;
                    RecordedPaceCar playback;
                    PaceCarPitData pitData;
                    lock (paceCars_)
                    {
                        ghost = paceCars_[carId];
                        playback = paceCarPlayback_[carId];
                    }
                    lock (paceCarPitData_)
                    {
                        pitData = paceCarPitData_[carId];
                    }
                    if (ghost == null)
                    {
                        continue;
                    }

                    try
                    {
                        if (!paceCarsRacing_)
                        {
                            SetPaceCarConstantThrottleData(carId, 0.0, 1.0, false, pitData);
                        }
                        else if (playback != null)
                        {
                            PaceCarThrottleData td = playback.GetThrottleData(RecordedPaceCar.LANE_CHANGE_PLAYBACK);
                            if (td != null)
                            {
                                SetPaceCarThrottleData(carId, td.recordedData_, pitData);
                            }
                        }
                        else if (!PaceCarData.IsRecordedGhost(ghost.type_))
                        {
                            SetPaceCarConstantThrottleData(carId, ghost.throttlePCT_, 0.0, SmartGhostLaneChange(ghost), pitData);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance().LogMsg(7, "PaceCar", carId + ") Playback failed: " + e.Message);
                    }
                }
                Thread.Sleep(PLAYBACK_PERIOD_MS);
            }
        }

        /// <summary>
        /// A smart ghost presses lane change from lcLCMoment_ to the end of each lcTimeS_ cycle,
        /// e.g. from 0.5 s to 2 s of every 2 s.
        /// </summary>
        private static bool SmartGhostLaneChange(PaceCarData ghost)
        {
            if (!PaceCarData.IsSmartGhost(ghost.type_) || ghost.lcTimeS_ <= 0.0)
            {
                return false;
            }
            ghost.lcCurTime_ = ghost.lcTime_.Time % ghost.lcTimeS_;
            return ghost.lcCurTime_ >= ghost.lcLCMoment_;
        }

        private IEnumerable<RecordedPaceCar> Tracked(int carId)
        {
            if (carId >= 0 && carId < maxLanes_)
            {
                if (recorders_[carId] != null)
                {
                    yield return recorders_[carId];
                }
                RecordedPaceCar playback;
                lock (paceCars_)
                {
                    playback = paceCarPlayback_[carId];
                }
                if (playback != null)
                {
                    yield return playback;
                }
            }
        }

        protected void HandleCarData(PaceCarLaneData carData)
        {
            if (carData.location_ == PaceCarLocation.UNKNOWN_ID)
            {
                return;
            }
            foreach (RecordedPaceCar rpc in Tracked(carData.lane_))
            {
                rpc.FixRecordedStart(carData.location_, carData.leftLane_);
                rpc.RecordLocation(carData.location_, carData.leftLane_, false);
            }
        }

        /// <summary>
        /// True when the car reports a lane brain other than the one it last reported.
        /// </summary>
        protected bool LocationChanged(PaceCarLaneData carData)
        {
            if (carData.lane_ < 0 || carData.lane_ >= maxLanes_ || lastLocation_[carData.lane_] == carData.location_)
            {
                return false;
            }
            lastLocation_[carData.lane_] = carData.location_;
            return true;
        }

        /// <summary>
        /// A lap is the start/finish lane brain (0).
        /// </summary>
        protected void HandleLap(int carId)
        {
            foreach (RecordedPaceCar rpc in Tracked(carId))
            {
                rpc.RecordLocation(0, rpc.GetLeftLane(), false);
            }
            if (carId >= 0 && carId < maxLanes_)
            {
                PaceCarData ghost = paceCars_[carId];
                if (ghost != null && ghost.resetLC_ && ghost.lcTime_ != null)
                {
                    ghost.lcTime_.Stop();
                    ghost.lcTime_.Start();
                }
            }
        }

        protected void HandleMissedLap(int carId)
        {
            if (carId >= 0 && carId < maxLanes_ && recorders_[carId] != null)
            {
                recorders_[carId].RecordMissedLap();
            }
        }

        protected void HandleDeslot(int carId)
        {
            if (carId >= 0 && carId < maxLanes_)
            {
                RecordedPaceCar playback = paceCarPlayback_[carId];
                if (playback != null)
                {
                    playback.Deslot();
                }
            }
        }
        #endregion
    }
}
