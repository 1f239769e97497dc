/*
 * Connects a race-management protocol to three serial dongle connections and turns their raw car
 * reports into location, lap, segment, deslot and heartbeat events. Open starts a chain that opens
 * the dynamic throttle, controller and car-data connections one at a time. Each COM_FOUND reply
 * opens the next connection, and the last step starts pace-car playback and the heartbeat.
 * Car-data callbacks update lastLocations_ and lastLBs_, run missed-lap detection and post every
 * outgoing event through the UI dispatcher to EventCB_. In the other direction,
 * GetModifiedThrottleData reshapes each driver's throttle, brake and lane-change bytes from
 * modifier arrays that race code sets under lockModifier_. Pace cars get throttle data built from
 * recorded or constant values adjusted by pit timing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace RaceCoordinator
{
    /// <summary>
    /// Per-car state is held in parallel arrays of length maxLanes_, indexed by the zero-based car
    /// id. Lane arguments from race code are one-based and are reduced by one before indexing.
    /// </summary>
    public class ScorpiusProtocol : DefaultCommunicationProtocol, IScorpiusThrottleHandler
    {
        /// <summary>
        /// Pairs a car id with a raw throttle byte (0 to 255).
        /// </summary>
        public class ThrottleData
        {
            public byte id_;
            public byte throttle_;

            public ThrottleData(byte id, byte throttle)
            {
                this.id_ = id;
                this.throttle_ = throttle;
            }
        }

        const String DEBUG_FILE = "ScorpiusDebug.txt";

        /// <summary>
        /// Event type reported by the car data connection for per-car lane data
        /// </summary>
        const int CAR_LANE_DATA_TYPE = 2000;

        Logger log_;
        /// <summary>
        /// All events for EventCB_ are posted through this dispatcher with BeginInvoke, so
        /// listeners run on its thread and the posting code does not wait for them.
        /// </summary>
        Dispatcher uiDispatcher_;

        /// <summary>
        /// Configuration information
        /// </summary>
        ScorpiusConfig config_;

        /// <summary>
        /// Controller connection handling RFID lanebrian and modifying throttle
        /// </summary>
        ScorpiusDynamicThrottle dynamicThrottleConnection_;

        /// <summary>
        /// Car data connection handling RPMs, fuel levels, and whether the cars are on track or not
        /// </summary>
        ScorpiusCarDataConnection carDataConnection_;

        /// <summary>
        /// Controller connection handling R-pearl commands
        /// </summary>
        ScorpiusController controllerConnection_;

        /// <summary>
        /// Maximum number of cars supported
        /// </summary>
        int maxLanes_;

        /// <summary>
        /// Last reported locations for cars
        /// </summary>
        CarLocation[] lastLocations_;

        /// <summary>
        /// Last reported LaneBrains for the cars
        /// </summary>
        int[] lastLBs_;

        /// <summary>
        /// Speaks short cues: each new lane brain id, "U" plus the id for an unconfigured lane
        /// brain, and "M" for a missed lap.
        /// </summary>
        TextToSpeech speech_ = TextToSpeech.GetInstance();

        /// <summary>
        /// Periodic timer whose every tick posts a HEARTBEAT event. It is started only when
        /// OpenNextConnection finds every needed connection present, and Dispose stops it first.
        /// </summary>
        Multimedia.Timer heartbeatTimer_;

        /// <summary>
        /// Whether the current lane configuration has a pit exit or not
        /// </summary>
        bool hasPitExit_;

        /// <summary>
        /// Pit bay(s) configuration state for the current track
        /// </summary>
        bool hasPitBay_;

        /// <summary>
        /// How pit bays should be interpreted
        /// </summary>
        bool pitAnywhere_;

        /// <summary>
        /// Which lane brian id is the beginning of the pit row (PRB)
        /// </summary>
        int pitRowEntranceSegment_;

        /// <summary>
        /// Which lane brian id is the segment leading into the pit row (PRB - 1)
        /// </summary>
        int prevPitRowEntranceSegment_;

        /// <summary>
        /// Guards masterPowerModifier_ and the per-car throttle, forced-throttle, lane-change and
        /// brake arrays. The setters write them, and GetModifiedThrottleData reads them as one
        /// snapshot.
        /// </summary>
        object lockModifier_ = new object();

        /// <summary>
        /// Master multiplier for all throttles: 0.0 after a master PowerOff and 1.0 after PowerOn.
        /// It starts at 0.0, so unforced throttles are zero and brakes are full until PowerOn(-1)
        /// is called.
        /// </summary>
        double masterPowerModifier_;
        /// <summary>
        /// Per-car throttle multiplier set by SetThrottlePCT, 1.0 by default. An unforced throttle
        /// is the driver's value times this and the master modifier.
        /// </summary>
        double[] throttleAppModifier_;
        /// <summary>
        /// Per-car forced throttle as a fraction of full. Any negative value, such as the default
        /// -1.0, means no forcing.
        /// </summary>
        double[] throttleForced_;
        /// <summary>
        /// Per-car forced lane change: -1 keeps the driver's choice, 0 sends 0, and any positive
        /// value sends 255. It is only used while that car's throttle is forced.
        /// </summary>
        int[] laneChangeForced_;
        /// <summary>
        /// Per-car brake multiplier set by SetBrakePCT, 1.0 by default.
        /// </summary>
        double[] brakeAppModifier_;
        /// <summary>
        /// Per-car pace-car pit state. The pace-car setters swap the pitData_ reference inside each
        /// entry under a lock on this array, and HandlePaceCarPitData updates the timers and
        /// countdowns.
        /// </summary>
        ScorpiusPaceCarPitData[] paceCarPitData_;

        /// <summary>
        /// Debug window opened by the constructor and closed in Dispose.
        /// </summary>
        ScorpiusDebugPanel debugPanel_;

        public override event ProtocolEventHandler EventCB_;

        /// <summary>
        /// allowGhosts, recording and the location-to-type map go to the base class. allowGhosts_
        /// and IsRecording() later decide which connections NeedsDynamicThrottleConnection and
        /// NeedsControllerConection ask for.
        /// </summary>
        public ScorpiusProtocol(Dispatcher uiDispatcher, ScorpiusConfig config, int maxLanes, bool allowGhosts, bool recording, bool pitAnywhere)
            : base(maxLanes, allowGhosts, recording, config.LocationToType)
        {
            log_ = Logger.GetInstance();

            uiDispatcher_ = uiDispatcher;
            config_ = config;
            maxLanes_ = maxLanes;
            pitAnywhere_ = pitAnywhere;
            carDataConnection_ = null;
            controllerConnection_ = null;

            lastLocations_ = new CarLocation[maxLanes_];
            // lastLBs_ holds the last lane brain id seen per car. A value of 0 means a lap was
            // just reported, and the starting value comes from SetDefaultLastLb.
            lastLBs_ = new int[maxLanes_];

            masterPowerModifier_ = 0.0;
            throttleAppModifier_ = new double[maxLanes_];
            throttleForced_ = new double[maxLanes_];
            laneChangeForced_ = new int[maxLanes_];
            brakeAppModifier_ = new double[maxLanes_];
            paceCarPitData_ = new ScorpiusPaceCarPitData[maxLanes_];

            for (int idx = 0; idx < maxLanes_; idx++)
            {
                // Every car starts on the main track with neutral modifiers (1.0), no forced
                // throttle or lane change, empty pace-car pit data and the default last lane
                // brain.
                lastLocations_[idx] = CarLocation.Main;
                throttleAppModifier_[idx] = 1.0;
                throttleForced_[idx] = -1.0;
                laneChangeForced_[idx] = -1;
                brakeAppModifier_[idx] = 1.0;
                paceCarPitData_[idx] = new ScorpiusPaceCarPitData(null);

                SetDefaultLastLb(idx);
            }

            heartbeatTimer_ = new Multimedia.Timer();
            heartbeatTimer_.Tick += new EventHandler(HeartbeatCB);
            heartbeatTimer_.Period = 10;
            heartbeatTimer_.Resolution = 1;
            heartbeatTimer_.Mode = Multimedia.TimerMode.Periodic;

            hasPitExit_ = false;
            hasPitBay_ = false;

            // prevLb holds the last configured (not UNUSED) key seen so far, so when the
            // PIT_ROW_ENTER key is reached it is the lane brain just before the pit row. The
            // result depends on the order in which LocationToType is enumerated. Example: keys 3,
            // 4 (UNUSED), 5 (PIT_ROW_ENTER) give pitRowEntranceSegment_ 5 and
            // prevPitRowEntranceSegment_ 3. If the pit entrance is the first key, the previous id
            // stays -1.
            int prevLb = -1;
            pitRowEntranceSegment_ = -1;
            prevPitRowEntranceSegment_ = -1;

            foreach (KeyValuePair<int, int> item in config.LocationToType)
            {
                String segmentTimeText = "";
                // GetSegmentTimeLBs is indexed by the lane brain id, so it needs an entry for
                // every key in LocationToType or this lookup fails.
                if (config_.GetSegmentTimeLBs[item.Key])
                {
                    segmentTimeText = " (segment LB)";
                }

                // Besides logging each configured lane brain, this pass records whether any
                // PIT_ROW_EXIT or pit bay exists. hasPitExit_ later decides whether a lap or a
                // start/finish report may reset a car to Main.
                if (item.Value == PaceCarLocation.PIT_ROW_ENTER)
                {
                    prevPitRowEntranceSegment_ = prevLb;
                    pitRowEntranceSegment_ = item.Key;
                    LogMsg(5, "   " + item.Key.ToString() + ") " + item.Value.ToString() + " ***PRB***" + segmentTimeText);
                }
                else if (item.Value == PaceCarLocation.PIT_ROW_EXIT)
                {
                    LogMsg(5, "   " + item.Key.ToString() + ") " + item.Value.ToString() + " ***PRE***" + segmentTimeText);
                    hasPitExit_ = true;
                }
                else if (item.Value == PaceCarLocation.LANE_CHANGER_NONE)
                {
                    LogMsg(5, "   " + item.Key.ToString() + ") " + item.Value.ToString() + " ***LC NONE***" + segmentTimeText);
                }
                else if (item.Value == PaceCarLocation.LANE_CHANGER_L2R)
                {
                    LogMsg(5, "   " + item.Key.ToString() + ") " + item.Value.ToString() + " ***LC Left to Right***" + segmentTimeText);
                }
                else if (item.Value == PaceCarLocation.LANE_CHANGER_R2L)
                {
                    LogMsg(5, "   " + item.Key.ToString() + ") " + item.Value.ToString() + " ***LC Right to Left***" + segmentTimeText);
                }
                else if (item.Value == PaceCarLocation.LANE_CHANGER_L2R_R2L)
                {
                    LogMsg(5, "   " + item.Key.ToString() + ") " + item.Value.ToString() + " ***LC Both Directions***" + segmentTimeText);
                }
                else if (item.Value >= PaceCarLocation.PIT_BAY_1 && item.Value <= PaceCarLocation.PIT_BAY_MAX)
                {
                    LogMsg(5, "   " + item.Key.ToString() + ") " + item.Value.ToString() + " ***PB***" + segmentTimeText);
                    hasPitBay_ = true;
                }
                else
                {
                    LogMsg(5, "   " + item.Key.ToString() + ") " + item.Value.ToString() + segmentTimeText);
                }

                if (item.Value != PaceCarLocation.UNUSED)
                {
                    prevLb = item.Key;
                }
            }

            LogMsg(5, "LB before PRE is " + prevPitRowEntranceSegment_.ToString());

            debugPanel_ = new ScorpiusDebugPanel();
            debugPanel_.Show();
        }

        ~ScorpiusProtocol()
        {
            Dispose(false);
        }

        /// <summary>
        /// Lets the base class clean up first, then stops the heartbeat and releases this class's
        /// connections and panel. SuppressFinalize keeps the finalizer from running the teardown
        /// again.
        /// </summary>
        override public void Dispose()
        {
            base.Dispose();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Each step nulls its field after disposing it, so a second call skips the connections and
        /// the panel. Only the timer Stop runs again.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            LogMsg(5, "Stopping heartbeat timer (Dispose)");
            // The heartbeat is stopped before the connections go away, so no further HEARTBEAT
            // events are queued during teardown.
            heartbeatTimer_.Stop();

            if (controllerConnection_ != null)
            {
                controllerConnection_.Dispose();
                controllerConnection_ = null;
            }
            if (carDataConnection_ != null)
            {
                carDataConnection_.Dispose();
                carDataConnection_ = null;
            }
            if (dynamicThrottleConnection_ != null)
            {
                dynamicThrottleConnection_.Dispose();
                dynamicThrottleConnection_ = null;
            }
            if (debugPanel_ != null)
            {
                debugPanel_.Close();
                debugPanel_ = null;
            }
        }

        void LogMsg(int level, String msg)
        {
            log_.LogMsg(level, "SRMS Proto", msg);
        }

        /// <summary>
        /// Only starts the first step of the connection chain and always returns true. Whether
        /// every dongle was found is reported later through COM_FOUND and COM_LOST events and
        /// through Heartbeat.
        /// </summary>
        public override bool Open()
        {
            OpenNextConnection();
            return true;
        }

        /// <summary>
        /// Collects the ports already claimed by the connections opened so far, so each new
        /// connection is handed them to ignore while it looks for its dongle. With no connection
        /// open, the list is empty.
        /// </summary>
        List<String> GetPortsToIgnore()
        {
            List<String> ignorePorts = new List<String>();

            if (dynamicThrottleConnection_ != null)
            {
                ignorePorts.Add(dynamicThrottleConnection_.PortName);
            }
            if (controllerConnection_ != null)
            {
                ignorePorts.Add(controllerConnection_.PortName);
            }
            if (carDataConnection_ != null)
            {
                ignorePorts.Add(carDataConnection_.PortName);
            }

            return ignorePorts;
        }

        /// <summary>
        /// Builds the car-data connection, subscribes CarDataConnectionEventCB before Open, and
        /// returns Open's result. OpenNextConnection does not use that result.
        /// </summary>
        bool OpenCarDataConnection()
        {
            List<String> ignorePorts = GetPortsToIgnore();

            carDataConnection_ = new ScorpiusCarDataConnection(
                maxLanes_,
                25,                                 // BAUDRATE
                new ScorpiusCarDataConnectionFactory(),
                this,                               // Throttle Handler
                ignorePorts,
                config_.DeslotTimeDelay);  // time in seconds before a car is considered paused if it doesn't make it to the finish line, or out on the track.

            // Ugh, need to get this into the protocol class
            carDataConnection_.EventCB_ += new ProtocolEventHandler(CarDataConnectionEventCB);

            return carDataConnection_.Open();
        }

        /// <summary>
        /// In recording mode the controller runs in CURRENT_SENSOR_MODE, and otherwise in
        /// FORWARD_THROTTLE. The factory, ignore list, handler and lane count are the same either
        /// way.
        /// </summary>
        bool OpenControllerConnection()
        {
            List<String> ignorePorts = GetPortsToIgnore();

            if (IsRecording())
            {
                controllerConnection_ = new ScorpiusController(
                    (byte)ScorpiusController.DirectionCodes.CURRENT_SENSOR_MODE,
                    new ScorpiusControllerConnectionFactory(),
                    ignorePorts,
                    this,
                    maxLanes_);
            }
            else
            {
                controllerConnection_ = new ScorpiusController(
                    (byte)ScorpiusController.DirectionCodes.FORWARD_THROTTLE,
                    new ScorpiusControllerConnectionFactory(),
                    ignorePorts,
                    this,
                    maxLanes_);
            }

            controllerConnection_.EventCB_ += new ProtocolEventHandler(ControllerConnectionEventCB);

            return controllerConnection_.Open();
        }

        /// <summary>
        /// Opened first in the chain whenever dynamic throttle is configured or ghost cars are
        /// allowed. SetPaceCarThrottleData and SetPaceCarConstantThrottleData send their bytes
        /// through this connection.
        /// </summary>
        bool OpenDynamicThrottlConnection()
        {
            List<String> ignorePorts = GetPortsToIgnore();

            dynamicThrottleConnection_ = new ScorpiusDynamicThrottle(
                new ScorpiusControllerConnectionFactory(),
                ignorePorts,
                this,
                maxLanes_);

            // Ugh, need to get this into the protocol class
            dynamicThrottleConnection_.EventCB_ += new ProtocolEventHandler(DynamicThrottleConnectionCB);

            return dynamicThrottleConnection_.Open();
        }

        /// <summary>
        /// Returns null until the chain has created this connection, and again after Dispose.
        /// </summary>
        public ScorpiusDynamicThrottle GetDynamicThrottleConnection()
        {
            return dynamicThrottleConnection_;
        }

        /// <summary>
        /// The starting value is the reference point for the first lane brain comparison in
        /// HandleMissedLap. In forward mode, last 255 and a first report of 2 give 2 - 255 = -253,
        /// which is negative. In reverse mode, last 1 and a report of 4 give 1 - 4 = -3, also
        /// negative. A stored 0 would skip the comparison entirely.
        /// </summary>
        void SetDefaultLastLb(int carId)
        {
            if (config_.ReverseMissedLapDetection)
            {
                // On the finish line!
                lastLBs_[carId] = 1;
            }
            else
            {
                // Not on the finish line yet
                lastLBs_[carId] = 255;
            }
        }

        /// <summary>
        /// Restores each car's location and last lane brain from the saved locationData before the
        /// connections start, so the first report after a resume is compared with where the car
        /// was. Cars beyond locationData.Count fall back to Main and the default lane brain. Timers
        /// then start in the order car data, dynamic throttle, controller, and finally the base
        /// timer.
        /// </summary>
        public override void StartTimer(List<LocationData> locationData, List<PaceCarData> ghostData, bool startBehind)
        {
            LogMsg(5, "Starting timers BEGIN");

            // First, fake out the lane Brian based locations for each car
            for (int idx = 0; idx < maxLanes_; idx++)
            {
                if (locationData.Count <= idx)
                {
                    LogMsg(5, "Forcing Main for " + idx.ToString());
                    lastLocations_[idx] = CarLocation.Main;
                    SetDefaultLastLb(idx);
                }
                else
                {
                    lastLocations_[idx] = locationData[idx].location_;
                    if (locationData[idx].protocolContext_ != null)
                    {
                        // A non-null context is cast directly, so anything other than a
                        // ScorpiusLocationContext here throws InvalidCastException.
                        ScorpiusLocationContext context = (ScorpiusLocationContext)locationData[idx].protocolContext_;
                        lastLBs_[idx] = context.lastLb_;
                    }
                    else
                    {
                        SetDefaultLastLb(idx);
                    }

                    LogMsg(5, "Restoring location to " + lastLocations_[idx].ToString() + "[" + lastLBs_[idx].ToString() + "] for " + idx.ToString());
                }
            }

            if (carDataConnection_ != null)
            {
                carDataConnection_.StartTimer();
            }
            if (dynamicThrottleConnection_ != null)
            {
                dynamicThrottleConnection_.StartTimer();
            }
            if (controllerConnection_ != null)
            {
                controllerConnection_.StartTimer();
            }

            base.StartTimer(locationData, ghostData, startBehind);
            LogMsg(5, "Starting timers END");
        }

        /// <summary>
        /// The base timer stops first, then the controller, and the car-data connection supplies
        /// the returned time lists. Without that connection, two empty lists are returned, so
        /// callers always get an array of length 2.
        /// </summary>
        public override List<double>[] StopTimer()
        {
            LogMsg(5, "Stopping timer <stop>");

            base.StopTimer();

            if (controllerConnection_ != null)
            {
                controllerConnection_.StopTimer();
            }
            if (carDataConnection_ != null)
            {
                return carDataConnection_.StopTimer();
            }
            else
            {
                List<double>[] lapAndSegmentTimes = new List<double>[2];
                lapAndSegmentTimes[0] = new List<double>();
                lapAndSegmentTimes[1] = new List<double>();
                return lapAndSegmentTimes;
            }
        }

        /// <summary>
        /// Follows the same order as StopTimer, pausing each part instead of stopping it.
        /// </summary>
        public override List<double>[] PauseTimer()
        {
            LogMsg(5, "Pausing timer <pause>");

            base.PauseTimer();

            if (controllerConnection_ != null)
            {
                controllerConnection_.PauseTimer();
            }
            if (carDataConnection_ != null)
            {
                return carDataConnection_.PauseTimer();
            }
            else
            {
                List<double>[] lapAndSegmentTimes = new List<double>[2];
                lapAndSegmentTimes[0] = new List<double>();
                lapAndSegmentTimes[1] = new List<double>();
                return lapAndSegmentTimes;
            }
        }

        /// <summary>
        /// Only the master switch (lane &lt; 0) is honoured. A per-lane request is logged and
        /// ignored, and force only appears in the log. A master modifier of 0.0 makes
        /// GetModifiedThrottleData zero every unforced throttle and send full brake for every car.
        /// </summary>
        public override void PowerOff(int lane, bool force)
        {
            lock (lockModifier_)
            {
                if (lane < 0)
                {
                    LogMsg(5, "Master Power Off, force: " + force.ToString());
                    masterPowerModifier_ = 0.0;
                }
                else
                {
                    LogMsg(5, "IGNORING Power Off for " + lane.ToString() + ", force: " + force.ToString());
                }
            }
        }

        /// <summary>
        /// Restores the master modifier to 1.0, so unforced throttles are scaled only by their
        /// per-car modifiers. Per-lane requests are ignored, as in PowerOff.
        /// </summary>
        public override void PowerOn(int lane, bool force)
        {
            lock (lockModifier_)
            {
                if (lane < 0)
                {
                    LogMsg(5, "Master Power On, force: " + force.ToString());
                    masterPowerModifier_ = 1.0;
                }
                else
                {
                    LogMsg(5, "IGNORING Power On for " + lane.ToString() + ", force: " + force.ToString());
                }
            }
        }

        bool HasPitExit
        {
            get { return hasPitExit_; }
        }

        /// <summary>
        /// Maps one lane brain report to a location change. A result of CarLocation.Unused means no
        /// change: the caller keeps lastLocations_ as it is. Pit entrance and pit bay ids count
        /// only when the car is changing lane or its pace-car pit data asks to pit, so a car
        /// passing those sensors on the main line keeps its location. A pit exit id always gives
        /// Main, and on tracks without a pit exit the start/finish id also gives Main.
        /// </summary>
        CarLocation ConvertLaneBrainToLocation(int carId, int laneBrain, bool leftLane, bool laneChange)
        {
            if (laneBrain != PaceCarLocation.UNKNOWN_ID)
            {
                int lbType = PaceCarLocation.UNUSED;
                config_.LocationToType.TryGetValue(laneBrain, out lbType);
                if (lbType == PaceCarLocation.PIT_ROW_ENTER)
                {
                    LogMsg(5, "ConvertLBToLocation: PR ENTER?");
                    if (laneChange || IsPaceCarEnteringPit(carId))
                    {
                        LogMsg(5, "ConvertLBToLocation: PR ENTER YES: " + carId.ToString());
                        return CarLocation.PitRow;
                    }
                }
                else if (lbType == PaceCarLocation.PIT_ROW_EXIT)
                {
                    LogMsg(5, "ConvertLBToLocation: PR EXIT YES: " + carId.ToString());
                    return CarLocation.Main;
                }
                else if (lbType >= PaceCarLocation.PIT_BAY_1 && lbType <= PaceCarLocation.PIT_BAY_MAX)
                {
                    LogMsg(5, "ConvertLBToLocation: PB ENTER?");
                    if (laneChange || IsPaceCarEnteringPit(carId))
                    {
                        LogMsg(5, "ConvertLBToLocation: PB ENTER YES: " + carId.ToString());
                        // Pit bays are numbered from PitBay: a lane brain of type PIT_BAY_1 + 2
                        // maps to CarLocation.PitBay + 2.
                        return (CarLocation)(CarLocation.PitBay + (lbType - PaceCarLocation.PIT_BAY_1));
                    }
                }
                else if (!HasPitExit)
                {
                    if (lbType == PaceCarLocation.START_FINISH_LINE)
                    {
                        LogMsg(5, "ConvertLBToLocation: S/F LINE REPORTED AS MAIN: " + carId.ToString());
                        return CarLocation.Main;
                    }
                }
            }
            return CarLocation.Unused;
        }

        /// <summary>
        /// Posts a SEGMENT_LAP event when the reported lane brain is marked for segment timing. The
        /// Count check keeps ids past the end of GetSegmentTimeLBs from being indexed. Segment
        /// events always carry CarLocation.Main, and the time comes from the car-data connection
        /// for this car.
        /// </summary>
        void HandleSegmentTiming(PaceCarLaneData carData)
        {
            if (config_.GetSegmentTimeLBs.Count > carData.location_ && config_.GetSegmentTimeLBs[carData.location_])
            {
                // This is a lap brian that we use to base segment timing from
                double segmentTime = carDataConnection_.GetSegmentTime(carData.lane_);
                // LapData ids are one-based, so lane_ 0 is sent as car 1.
                LapData segmentSendData = new LapData(carData.lane_ + 1, CarLocation.Main, carData.location_, new ScorpiusLocationContext(carData.location_, carData.leftLane_));
                uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), new ProtocolEventArgs((int)DataType.SEGMENT_LAP, segmentTime, segmentSendData));
            }
        }

        /// <summary>
        /// Announces "M", forces the location to Main when there is no pit exit, and posts a
        /// SEGMENT_LAP and then a LAP before calling the HandleMissedLap overload that takes the
        /// lane. This is the same segment-then-lap order that the pit-lap broadcast in
        /// CarDataConnectionEventCB uses. Returns the possibly updated location.
        /// </summary>
        CarLocation SendMissedLap(CarLocation curLocation, PaceCarLaneData carData, int lb)
        {
            speech_.ToSpeech("M", 2);

            LogMsg(6, "MISSED LAP detected by lb ids: " + carData.lane_.ToString() + " From LB " + lastLBs_[carData.lane_].ToString() + " To LB " + lb.ToString());

            // Missed lap detected!
            // We'll set the location to Main and send the missed lap event to keep pacecar locations correct
            if (!HasPitExit)
            {
                curLocation = CarLocation.Main;
            }

            double segmentTime = carDataConnection_.GetSegmentTime(carData.lane_);
            LapData segmentSendData = new LapData(carData.lane_ + 1, CarLocation.Main, carData.location_, new ScorpiusLocationContext(carData.location_, carData.leftLane_));
            uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), new ProtocolEventArgs((int)DataType.SEGMENT_LAP, segmentTime, segmentSendData));

            double lapTime = carDataConnection_.GetLapTime(carData.lane_);
            LapData lapSendData = new LapData(carData.lane_ + 1, curLocation, carData.location_, new ScorpiusLocationContext(carData.location_, carData.leftLane_));
            uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), new ProtocolEventArgs((int)DataType.LAP, lapTime, lapSendData));
            HandleMissedLap(carData.lane_);
            return curLocation;
        }

        /// <summary>
        /// Decides whether the move from the stored lane brain to lb skipped the finish line. Ids
        /// are treated as rising along the track in forward mode and falling in reverse mode, so a
        /// negative difference means the car wrapped around without a lap report. Forward example:
        /// last 7 and now 2 give 2 - 7 = -5, so a missed lap is sent. Last 2 and now 7 give +5, and
        /// nothing happens. A 0 on either side skips the check.
        /// </summary>
        CarLocation HandleMissedLap(CarLocation curLocation, PaceCarLaneData carData, int lb)
        {
            if (config_.MissedLapDetection)
            {
                // we assume the reverse is true if !GetLocationChangedEvent
                // Detect LB change, detect if new lap was missed and send it along.
                LogMsg(5, "Location Changed from " + lastLBs_[carData.lane_].ToString() + " to " + lb.ToString() + " for carID " + carData.lane_.ToString());
                if (lastLBs_[carData.lane_] != 0 && lb != 0)
                {
                    int difference;
                    if (config_.ReverseMissedLapDetection)
                    {
                        difference = lastLBs_[carData.lane_] - lb;
                    }
                    else
                    {
                        difference = lb - lastLBs_[carData.lane_];
                    }

                    if (difference < 0)
                    {
                        curLocation = SendMissedLap(curLocation, carData, lb);
                    }
                }
            }
            return curLocation;
        }

        /// <summary>
        /// Runs for car reports that carry a known lane brain. Reports for out-of-range cars,
        /// reports before EventCB_ is attached, and lane brains missing from LocationToType leave
        /// both the location and lastLBs_ untouched. On a change, segment timing and missed-lap
        /// detection run first and the new id is stored last, because HandleMissedLap compares
        /// against the old value.
        /// </summary>
        CarLocation HandleLBChanged(CarLocation curLocation, PaceCarLaneData carData)
        {
            if (carData.location_ != PaceCarLocation.UNKNOWN_ID)
            {
                if (carData.lane_ >= lastLBs_.Length)
                {
                    LogMsg(7, "Got LB too large for missed lap detection (" + carData.lane_.ToString() + " >= " + lastLBs_.Length.ToString());
                    return curLocation;
                }

                if (config_ == null || EventCB_ == null)
                {
                    LogMsg(7, "Something was null that shouldn't have been: " + config_?.ToString() + " and " + EventCB_?.ToString());
                    return curLocation;
                }

                int lb = carData.location_;
                int lbType = PaceCarLocation.UNUSED;
                config_.LocationToType.TryGetValue(lb, out lbType);

                if (lbType == PaceCarLocation.UNUSED)
                {
                    // An unconfigured lane brain is announced again on every report, because
                    // lastLBs_ is never updated for it.
                    speech_.ToSpeech("U" + lb.ToString(), 2);
                    LogMsg(7, "lane brain not set for use for missed lap detection: " + lb.ToString());
                    return curLocation;
                }

                if (lastLBs_[carData.lane_] != lb)
                {
                    // Speaks the new lane brain id once per change; repeated reports of the same
                    // id stay silent.
                    speech_.ToSpeech("" + lb.ToString(), 2);

                    HandleSegmentTiming(carData);

                    curLocation = HandleMissedLap(curLocation, carData, lb);

                    LogMsg(5, "Setting LB " + lb.ToString() + " for carID " + carData.lane_.ToString());
                    lastLBs_[carData.lane_] = carData.location_;
                }
            }

            return curLocation;
        }

        public bool IsDynamicThrottle()
        {
            return config_.DynamicThrottle;
        }

        /// <summary>
        /// Combines the two bytes on a base of 100, not 256: high 12 and low 34 give 12 * 100 + 34
        /// = 1234.
        /// </summary>
        public static int GetPin(byte pinLow, byte pinHigh)
        {
            int pin = (pinHigh * 100) + pinLow;

            return pin;
        }

        /// <summary>
        /// Turns one car's raw controller bytes into the bytes that are sent. Modifiers are copied
        /// under lockModifier_, and the arithmetic runs outside the lock. Brake is scaled by
        /// brakeAppModifier_ and rounded, then set to 255 whenever master power is off. A forced
        /// throttle (&gt;= 0) replaces the driver's throttle unless the driver is at full brake.
        /// Otherwise the throttle is the driver's value times the master and per-car modifiers, for
        /// example 200 * 1.0 * 0.5 + 0.5 = 100.5, sent as 100.
        /// </summary>
        public void GetModifiedThrottleData(ScorpiusThrottleData originalData, out byte modifiedThrottle, out byte modifiedBrake, out byte modifiedLaneChange)
        {
            int id = originalData.carId_;
            double powerModifier;
            double powerOffModifier;
            double throttleForced;
            int laneChangeForced;
            double brakeModifier;
            lock (lockModifier_)
            {
                powerOffModifier = masterPowerModifier_;
                powerModifier = powerOffModifier * throttleAppModifier_[id];
                throttleForced = throttleForced_[id];
                laneChangeForced = laneChangeForced_[id];
                brakeModifier = brakeAppModifier_[id];
            }

            // Adding 0.5 before the byte cast rounds to the nearest value: brake 101 with modifier
            // 0.5 gives 50.5 + 0.5 = 51.0, so 51.
            modifiedBrake = (byte)((byte)((double)(originalData.brake_ * brakeModifier) + 0.5) & 0xFF);

            if (powerOffModifier == 0.0)
            {
                LogMsg(6, id.ToString() + ") Going full brakes due to 0 powerOffModifier");
                modifiedBrake = 255; // full brakes
            }

            // Handle forced throttle settings (pitbay, pacecar limiting, etc...)
            if (throttleForced >= 0.0)
            {
                // Can't force throttle if we're braking
                if (originalData.brake_ == 255)
                {
                    LogMsg(6, id.ToString() + ") Modified throttle -- full brake, setting to 0");
                    modifiedThrottle = 0;
                }
                else
                {
                    LogMsg(6, id.ToString() + ") Modified throttle -- Using forced throttle");
                    // A forced throttle ignores the master and per-car modifiers: 0.4 gives 102.0
                    // + 0.5 = 102.5, sent as 102. A master power off still sends full brake
                    // alongside it.
                    modifiedThrottle = (byte)((byte)((double)(throttleForced * 255.0) + 0.5) & 0xFF);
                }
                // Only force lane change if it's configured
                if (laneChangeForced >= 0)
                {
                    // Any positive forced value sends 255 and 0 sends 0. A value of -1 falls
                    // through to the driver's own lane-change byte.
                    modifiedLaneChange = (byte)(laneChangeForced == 0 ? 0 : 255);
                }
                else
                {
                    modifiedLaneChange = originalData.changeLane_;
                }

                LogMsg(5, id.ToString() + ") Sending Dynamic Data (FT) [mt: " + modifiedThrottle.ToString() +
                                                                    ", mb: " + modifiedBrake.ToString() +
                                                                    ", mcb: " + modifiedLaneChange.ToString() + "]");
            }
            else
            {
                // With master power off, powerModifier is 0, so this yields 0 whatever the
                // driver's throttle is.
                modifiedThrottle = (byte)((byte)((double)(originalData.throttle_ * powerModifier) + 0.5) & 0xFF);

                // nobody touchy the lane change logic
                modifiedLaneChange = originalData.changeLane_;

                LogMsg(5, id.ToString() + ") Sending Dynamic Data [t: " + originalData.throttle_.ToString() + ", poffMod: " + powerOffModifier.ToString() +
                                                                   ", tAppMod: " + throttleAppModifier_[id].ToString() +
                                                                   ", mt: " + modifiedThrottle.ToString() +
                                                                   ", cl: " + originalData.changeLane_.ToString() +
                                                                   ", mb: " + modifiedBrake.ToString() +
                                                                   "]");
            }

            LogMsg(1, "Handling dynamic throttle: [" +
                "cid: " + id.ToString() +
                ", origThrottle: " + originalData.throttle_.ToString() +
                ", tm: " + powerModifier.ToString() +
                ", origBrake: " + originalData.brake_.ToString() +
                ", bm: " + brakeModifier.ToString() +
                "]");
        }

        // Whether or not we need the dynamic throttle connection
        bool NeedsDynamicThrottleConnection()
        {
            // Dynamic throttle mode and ghost cars both need this connection, because pace-car
            // throttle data is sent through it.
            return config_.DynamicThrottle || allowGhosts_;
        }

        // Whether or not we should send head lights and pearl controls
        // Note: If we allow ghosting, that requires dynamic throttle
        bool NeedsControllerConection()
        {
            // The controller connection is opened in dynamic throttle mode or when recording.
            // Recording also selects its current-sensor mode in OpenControllerConnection.
            return config_.DynamicThrottle || IsRecording();
        }

        /// <summary>
        /// Opens at most one missing connection per call, in a fixed order. The next call comes
        /// from HandleConnectionData when that connection reports COM_FOUND. Once every needed
        /// connection exists, the call starts pace-car playback and the heartbeat timer instead. A
        /// connection that never reports COM_FOUND stops the chain at that step. Always returns
        /// true.
        /// </summary>
        bool OpenNextConnection()
        {
            if (dynamicThrottleConnection_ == null && NeedsDynamicThrottleConnection())
            {
                LogMsg(5, "Opening DynamicThrottleConnection");
                OpenDynamicThrottlConnection();
            }
            else if (controllerConnection_ == null && NeedsControllerConection())
            {
                LogMsg(5, "Opening ControllerConection");
                OpenControllerConnection();
            }
            else if (carDataConnection_ == null)
            {
                LogMsg(5, "Opening CarDataConnection");
                OpenCarDataConnection();
            }
            else
            {
                StartPaceCarPlaybackThread();

                LogMsg(5, "Starting Heartbeat");
                heartbeatTimer_.Start();
            }

            return true;
        }

        /// <summary>
        /// Shared handling for connection status. COM_FOUND advances the opening chain, and
        /// COM_LOST is passed on to EventCB_ on the UI thread. Other event types are ignored here,
        /// and the result is always 0.0.
        /// </summary>
        double HandleConnectionData(ScorpiusConnectionBase connection, ProtocolEventArgs e)
        {
            if (e.type_ == (int)DataType.COM_FOUND)
            {
                LogMsg(5, "Scorpius Dongle found on " + connection.PortName);
                OpenNextConnection();
            }
            else if (e.type_ == (int)DataType.COM_LOST)
            {
                LogMsg(5, "Got COM_LOST looking for throttle dongle");
                uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), e);
            }
            return 0.0;
        }

        double DynamicThrottleConnectionCB(object o, ProtocolEventArgs e)
        {
            return HandleConnectionData(dynamicThrottleConnection_, e);
        }

        double ControllerConnectionEventCB(object o, ProtocolEventArgs e)
        {
            return HandleConnectionData(controllerConnection_, e);
        }

        /// <summary>
        /// Entry point for everything the car-data connection reports. Connection status goes to
        /// HandleConnectionData with the connection taken from the event context. All other events
        /// are dropped until EventCB_ is attached, then dispatched by type: laps, segment laps,
        /// per-car lane data, deslots and re-slots. Any exception is logged, passed to
        /// App.HandleCrash, and the callback returns 0.0.
        /// </summary>
        double CarDataConnectionEventCB(object o, ProtocolEventArgs e)
        {
            try
            {
                if (e.type_ == (int)DataType.COM_FOUND)
                {
                    ScorpiusCarDataConnection conn = (ScorpiusCarDataConnection)e.context_;
                    return HandleConnectionData(conn, e);
                }
                else if (e.type_ == (int)DataType.COM_LOST)
                {
                    ScorpiusCarDataConnection conn = (ScorpiusCarDataConnection)e.context_;
                    return HandleConnectionData(conn, e);
                }
                else if (EventCB_ != null)
                {
                    if (e.type_ == (int)DataType.LAP)
                    {
                        LapData data = (LapData)e.context_;
                        // Ids are one-based, and the subtraction is cast to byte, so an id of 0
                        // wraps to 255 and is rejected by the range check below.
                        byte lane = (byte)(data.id_ - 1);
                        LogMsg(5, "LapData received [" + lane.ToString() + ", " + data.location_.ToString() + "]");
                        if (lane >= maxLanes_)
                        {
                            LogMsg(6, "Received lap for unexpected id: " + lane.ToString());
                            return 0.0;
                        }

                        LogMsg(5, "Handling lap... (Lap) Setting LB 0 for carID " + lane.ToString());
                        // A 0 marks the car as just past the finish line. HandleMissedLap skips
                        // comparisons against 0, and SEGMENT_LAP events for this car are dropped
                        // until the next lane brain arrives.
                        lastLBs_[lane] = 0;

                        // Without a pit exit, a lap is what returns the car to Main. If the car
                        // was elsewhere, a CAR event for the move is posted ahead of the LAP
                        // event, so listeners see the new location first.
                        if (!HasPitExit)
                        {
                            CarLocation curLocation = CarLocation.Main;
                            if (curLocation != lastLocations_[lane])
                            {
                                LogMsg(5, lane.ToString() + ") ****Lap caused Location Changed from " + lastLocations_[lane].ToString() + " to " + curLocation.ToString() + " (" + lane.ToString() + ") Forcing cardata message");
                                CarData sendData = new CarData(lane + 1, curLocation, 0, lastLocations_[lane], false, 0.0, 0.0, 0.0, new ScorpiusLocationContext(0, false));
                                uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), new ProtocolEventArgs((int)DataType.CAR, 0.0, sendData));
                                lastLocations_[lane] = curLocation;
                            }
                        }

                        // The lap is re-issued with the car's current location and lane brain 0,
                        // and keeps the time reported by the connection.
                        data = new LapData(lane + 1, lastLocations_[lane], 0, new ScorpiusLocationContext(0, false));
                        ProtocolEventArgs newE = new ProtocolEventArgs((int)DataType.LAP, e.time_, data);
                        uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), newE);
                    }
                    else if (e.type_ == (int)DataType.SEGMENT_LAP)
                    {
                        LapData data = (LapData)e.context_;
                        byte lane = (byte)(data.id_ - 1);
                        // Segment times that arrive while the car is marked at lane brain 0 (just
                        // after a lap) are dropped.
                        if (lastLBs_[lane] == 0)
                        {
                            LogMsg(5, "Ignoring segment data, already at LB0: " + lane.ToString());
                            return 0.0;
                        }
                        uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), new ProtocolEventArgs((int)DataType.SEGMENT_LAP, e.time_, e.context_));
                    }
                    else if (e.type_ == CAR_LANE_DATA_TYPE)
                    {
                        PaceCarLaneData carData = e.context_ as PaceCarLaneData;
                        if (carData.lane_ >= maxLanes_ || carData.lane_ < 0)
                        {
                            LogMsg(6, "Received car data for unexpected id: " + carData.lane_.ToString());
                            return 0.0;
                        }

                        HandleCarData(carData);

                        // Both throttles are scaled to the range 0.0 to 1.0: 255 gives 1.0 and 51
                        // gives 0.2.
                        double controllerThrottle = (double)(carData.controllerThrottle_ / 255.0);
                        double carThrottle = (double)(carData.carThrottle_ / 255.0);
                        CarLocation prevLocation = lastLocations_[carData.lane_];
                        // The location is first derived from the lane brain and may then be
                        // replaced by missed-lap handling, which can force Main. Unused means the
                        // stored location is kept.
                        CarLocation newLocation = ConvertLaneBrainToLocation(carData.lane_, carData.location_, carData.leftLane_, carData.changeLane_);
                        newLocation = HandleLBChanged(newLocation, carData);
                        bool segmentTimeAfterLapTime = false;
                        if (newLocation != lastLocations_[carData.lane_])
                        {
                            LogMsg(5, carData.lane_.ToString() + ") Location Changed from " + lastLocations_[carData.lane_].ToString() + " to " + newLocation.ToString() + " (" + carData.lane_.ToString() + ")");

                            if (newLocation != CarLocation.Unused)
                            {
                                // We broadcast lap data to allow for "new" pace car system to work even without a full pit-row (and the
                                // new laneChanger/pit data)
                                if ((newLocation == CarLocation.PitRow && config_.LapsPitEnter) ||
                                    (lastLocations_[carData.lane_] == CarLocation.PitRow && newLocation < CarLocation.PitBay && config_.LapsPitExit) ||
                                    (newLocation >= CarLocation.PitBay && config_.LapsPitBayEnter))
                                {
                                    // A lap is produced on pit row entry, on leaving the pit row
                                    // for a location below PitBay, or on entering a bay, each only
                                    // when its config flag is set. The pit-exit test reads
                                    // lastLocations_ before it is overwritten below, so it still
                                    // sees PitRow. The segment time is posted before the lap time.
                                    // segmentTimeAfterLapTime stops the end-of-report check from
                                    // posting a second segment for this same report.
                                    double segmentTime = carDataConnection_.GetSegmentTime(carData.lane_);
                                    LogMsg(5, "Generating Segment time due to config/car location: " + newLocation.ToString() + ", lastLoc: " + lastLocations_[carData.lane_].ToString());
                                    LapData segmentSendData = new LapData(carData.lane_ + 1, CarLocation.Main, carData.location_, new ScorpiusLocationContext(carData.location_, carData.leftLane_));
                                    uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), new ProtocolEventArgs((int)DataType.SEGMENT_LAP, segmentTime, segmentSendData));
                                    segmentTimeAfterLapTime = true;

                                    double lapTime = carDataConnection_.GetLapTime(carData.lane_);
                                    LogMsg(5, "Generating lap time due to config/car location: " + newLocation.ToString() + ", lastLoc: " + lastLocations_[carData.lane_].ToString());
                                    LapData lapSendData = new LapData(carData.lane_ + 1, newLocation, carData.location_, new ScorpiusLocationContext(carData.location_, carData.leftLane_));
                                    uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), new ProtocolEventArgs((int)DataType.LAP, lapTime, lapSendData));
                                }
                                // Only real changes are stored, so an Unused result never
                                // overwrites the last known location.
                                lastLocations_[carData.lane_] = newLocation;
                            }
                        }

                        // Check for can-pit
                        bool canPit = false;
                        // A car may pit when its own throttle is 0 and one of these holds: it is
                        // in a bay; it is in the pit row on a track without bays or with
                        // pitAnywhere_ set; or its pace-car pit data allows refuelling where it
                        // is. Example: pitAnywhere_ true, car in PitRow and car throttle 0 give
                        // canPit true even when bays exist.
                        bool pitBay = lastLocations_[carData.lane_] >= CarLocation.PitBay ||
                            ((!HasPitBay() || pitAnywhere_) && lastLocations_[carData.lane_] == CarLocation.PitRow) ||
                            PaceCarCanRefuel(carData.lane_);

                        if (carThrottle == 0.0)
                        {
                            if (pitBay)
                            {
                                canPit = true;
                            }
                        }
                        LogMsg(1, "canRefuel: " + canPit.ToString() + " -- throttlePct: " + carThrottle.ToString() + ", location: " + lastLocations_[carData.lane_].ToString() + ", hasPitBay: " + HasPitBay().ToString());

                        // The CAR event carries the stored location after any change above, the
                        // raw lane brain and the previous location. Its context is built from the
                        // stored last lane brain and the left-lane flag.
                        CarData sendData = new CarData(carData.lane_ + 1, lastLocations_[carData.lane_], carData.location_, prevLocation, canPit, carData.time_, controllerThrottle, carThrottle, new ScorpiusLocationContext(lastLBs_[carData.lane_], carData.leftLane_));
                        uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), new ProtocolEventArgs((int)DataType.CAR, carData.time_, sendData));

                        // And, send along segment times we may need...
                        if (carData.location_ != PaceCarLocation.UNKNOWN_ID && LocationChanged(carData))
                        {
                            // A segment time is posted here only when LocationChanged reports a
                            // change, this report has not already posted one with a pit lap, and
                            // the lane brain is marked for segment timing.
                            if (!segmentTimeAfterLapTime && config_.GetSegmentTimeLBs.Count > carData.location_ && config_.GetSegmentTimeLBs[carData.location_])
                            {
                                double segmentTime = carDataConnection_.GetSegmentTime(carData.lane_);
                                LapData segmentSendData = new LapData(carData.lane_ + 1, CarLocation.Main, carData.location_, new ScorpiusLocationContext(carData.location_, carData.leftLane_));
                                uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), new ProtocolEventArgs((int)DataType.SEGMENT_LAP, segmentTime, segmentSendData));
                            }
                        }

                    }
                    else if (e.type_ == (int)DataType.DESLOT)
                    {
                        // Deslot and re-slot contexts hold the zero-based car id as a boxed byte.
                        // Any other type makes the unboxing throw, and the catch below handles it.
                        // HandleDeslot runs before the DESLOT event, with its one-based id, is
                        // posted.
                        byte lane = ((byte)e.context_);
                        if (lane >= maxLanes_)
                        {
                            LogMsg(6, "Received deslot for unexpected id: " + lane.ToString());
                            return 0.0;
                        }

                        HandleDeslot(lane);

                        LogMsg(5, "Deslot detected for: " + lane.ToString());
                        DeslotData dd = new DeslotData(lane + 1);
                        uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), new ProtocolEventArgs((int)DataType.DESLOT, 0.0, dd));
                    }
                    else if (e.type_ == (int)DataType.REESLOT)
                    {
                        // Re-slots are only forwarded: unlike deslots, no handler runs first.
                        byte lane = ((byte)e.context_);
                        if (lane >= maxLanes_)
                        {
                            LogMsg(6, "Received reeslot for unexpected id: " + lane.ToString());
                            return 0.0;
                        }
                        DeslotData dd = new DeslotData(lane + 1);
                        uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), new ProtocolEventArgs((int)DataType.REESLOT, 0.0, dd));
                    }
                }
            }
            catch (Exception ex)
            {
                LogMsg(8, "Unexpected exception: " + ex.ToString());
                App.HandleCrash(ex);
            }

            return 0.0;
        }

        /// <summary>
        /// Signature of the work items posted to the UI dispatcher; each one carries a single
        /// ProtocolEventArgs.
        /// </summary>
        delegate void ScorpiusProtocolThreadDelegate(ProtocolEventArgs args);

        /// <summary>
        /// Runs on the dispatcher thread and passes each event to EventCB_ with sender 0. For a
        /// LAP, a positive return value from the listener triggers HandleLap for that car, so that
        /// bookkeeping depends on the listener accepting the lap. Events that arrive while EventCB_
        /// is null are dropped.
        /// </summary>
        void MainThreadScorpiusProtocolDataReceived(ProtocolEventArgs args)
        {
            if (EventCB_ != null)
            {
                double resp = EventCB_(0, args);
                if (args.type_ == (int)DataType.LAP && resp > 0.0)
                {
                    LapData data = (LapData)args.context_;
                    int lane = data.id_ - 1;
                    HandleLap(lane);
                }
            }
        }

        /// <summary>
        /// Runs on each timer tick and only queues a HEARTBEAT event with no context for the
        /// dispatcher.
        /// </summary>
        void HeartbeatCB(object source, EventArgs e)
        {
            uiDispatcher_.BeginInvoke(new ScorpiusProtocolThreadDelegate(MainThreadScorpiusProtocolDataReceived), new ProtocolEventArgs((int)DataType.HEARTBEAT, 0.0, null));
        }

        public override bool HasDynamicThrottle()
        {
            return config_.DynamicThrottle;
        }

        public override bool HasPitBay()
        {
            return hasPitBay_;
        }

        /// <summary>
        /// Reports healthy only when the car-data connection is up and each connection that is
        /// currently needed is up too. A connection that is not needed counts as healthy. Each
        /// failing part is logged separately before false is returned.
        /// </summary>
        public override bool Heartbeat()
        {
            bool carSensor_ok = ScorpiusConnectionBase.SafeIsConnected(carDataConnection_);
            bool controller_ok = NeedsControllerConection() ? ScorpiusConnectionBase.SafeIsConnected(controllerConnection_) : true;
            bool throttle_ok = NeedsDynamicThrottleConnection() ? ScorpiusConnectionBase.SafeIsConnected(dynamicThrottleConnection_) : true;
            if (carSensor_ok && controller_ok && throttle_ok)
            {
                return true;
            }
            else
            {
                if (!carSensor_ok)
                {
                    LogMsg(5, "Heartbeat False: CDC !Connected");
                }
                if (NeedsControllerConection() && !controller_ok)
                {
                    LogMsg(5, "Heartbeat False: TC !Connected");
                }
                if (NeedsDynamicThrottleConnection() && !throttle_ok)
                {
                    LogMsg(5, "Heartbeat False: DTC !Connected");
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the pit data reference under the array lock, because SetPaceCarThrottleData and
        /// SetPaceCarConstantThrottleData replace it. The flags are then read from that snapshot. A
        /// car with no pit data is never treated as entering the pits.
        /// </summary>
        bool IsPaceCarEnteringPit(int carId)
        {
            PaceCarPitData pitData;
            lock (paceCarPitData_)
            {
                pitData = paceCarPitData_[carId].pitData_; // async access
            }
            if (pitData == null)
            {
                return false;
            }
            return pitData.shouldPit_ || pitData.forcePit_ || pitData.shouldDriveThrough_;
        }

        /// <summary>
        /// A pace car may refuel only while it is in the pit row or a bay and its pit data asks for
        /// a stop (shouldPit_ or forcePit_). A drive-through alone does not qualify.
        /// </summary>
        bool PaceCarCanRefuel(int carId)
        {
            PaceCarPitData pitData = null;
            lock (paceCarPitData_)
            {
                if (paceCarPitData_[carId] != null)
                {
                    pitData = paceCarPitData_[carId].pitData_; // async access
                }
            }
            if (pitData == null)
            {
                return false;
            }

            return 
                (lastLocations_[carId] == CarLocation.PitRow || lastLocations_[carId] >= CarLocation.PitBay) &&
                (pitData.shouldPit_ || pitData.forcePit_);
        }

        bool PaceCarShouldEnterPits(PaceCarPitData pitData)
        {
            return pitData.shouldPit_ || pitData.forcePit_ || pitData.shouldDriveThrough_;
        }

        /// <summary>
        /// Overrides a pace car's outgoing bytes from its pit data, in priority order: force stop,
        /// start delay, forced-start countdown, approach and pit lane throttle, then the pit pearl
        /// and stop timing. The timers live in paceCarPitData_[carId], and elapsed comes from that
        /// car's timer, which is started on first use. pitData itself is changed, because
        /// startDelaySeconds_ is reduced in place.
        /// </summary>
        void HandlePaceCarPitData(PaceCarPitData pitData, int carId, ref byte pearl, ref byte lc, ref byte throttle, ref byte brake)
        {
            if (pitData == null)
            {
                LogMsg(1, carId.ToString() + ") has no pitData");
                return;
            }

            if (!paceCarPitData_[carId].timer_.IsStarted)
            {
                paceCarPitData_[carId].timer_.Start();
            }
            double elapsed = paceCarPitData_[carId].timer_.Time;

            // A force stop brakes fully and reloads the forced-start countdown, so a later forced
            // start waits the full forceStartDelaySeconds_. Nothing else is evaluated on this
            // call.
            if (pitData.forceStop_)
            {
                LogMsg(1, carId.ToString() + ") force stop");
                throttle = 0;
                brake = 255;
                paceCarPitData_[carId].startTime_ = pitData.forceStartDelaySeconds_;
                return;
            }

            // First handle our general "startDelaySeconds_" functionality
            pitData.startDelaySeconds_ -= elapsed;
            // The start delay shrinks by elapsed on every call, and while it is positive the car
            // is held at full brake. Unlike the other holds, this step does not return, so the pit
            // lane steps below can still replace the throttle.
            if (pitData.startDelaySeconds_ > 0)
            {
                LogMsg(1, carId.ToString() + ") Forcing stop waiting for start delay to end: " + pitData.startDelaySeconds_.ToString());
                throttle = 0;
                brake = 255;
            }
            // Then handle our forced stop functionality
            if (pitData.forceStart_)
            {
                // The forced-start countdown runs down from forceStartDelaySeconds_, and while it
                // is above 0 the car is held and the rest is skipped. Example: 3.0 reduced by
                // elapsed values of 1.0 on three calls reaches 0.0 on the third call, and the car
                // is released.
                paceCarPitData_[carId].startTime_ -= elapsed;
                LogMsg(1, carId.ToString() + ") force start: " + paceCarPitData_[carId].startTime_.ToString());
                if (paceCarPitData_[carId].startTime_ > 0.0)
                {
                    throttle = 0;
                    brake = 255;
                    return;
                }
            }
            else
            {
                // While forceStart_ is off, the countdown is kept at its full value, so each
                // forced start begins from forceStartDelaySeconds_.
                paceCarPitData_[carId].startTime_ = pitData.forceStartDelaySeconds_; // Reset time when not forcing stop
            }

            // Next, handle approach throttles if we're not in the pit...
            bool shouldApplyPitLaneBrake = false;
            // While the car should pit and a pit segment time is known, elapsed time accumulates.
            // Within 1.0 second of pitSegmentTime_, the approach speed becomes due. Example:
            // pitSegmentTime_ 4.0 with 3.2 accumulated leaves 0.8, so the approach throttle
            // applies. Otherwise the accumulator resets to 0.
            if (PaceCarShouldEnterPits(pitData) && pitData.pitSegmentTime_ > 0.0)
            {
                paceCarPitData_[carId].pitStopPrevSegmentTime_ += elapsed;
                if ((pitData.pitSegmentTime_ - paceCarPitData_[carId].pitStopPrevSegmentTime_) <= 1.0)
                {
                    shouldApplyPitLaneBrake = true;
                }
            }
            else
            {
                paceCarPitData_[carId].pitStopPrevSegmentTime_ = 0.0;
            }

            // In the pit row or a bay the pit lane throttle applies, but the lower approach
            // throttle is used instead when it is set and the track has bays. Example: lane 0.5
            // and approach 0.3 with bays give 0.3 * 255 + 0.5 = 77.0, so 77. Without bays it is
            // 0.5 * 255 + 0.5 = 128.0, so 128.
            if (pitData.pitLaneThrottleLevel_ > 0.0 && (lastLocations_[carId] == CarLocation.PitRow || lastLocations_[carId] >= CarLocation.PitBay))
            {
                // Decide what throttle level to use when in the pit
                if (pitData.pitApproachThrottlLevel_ > 0.0 &&
                    pitData.pitApproachThrottlLevel_ < pitData.pitLaneThrottleLevel_ &&
                    hasPitBay_)
                {
                    throttle = (byte)((pitData.pitApproachThrottlLevel_ * 255.0) + 0.5);
                }
                else
                {
                    throttle = (byte)((pitData.pitLaneThrottleLevel_ * 255.0) + 0.5);
                }
                LogMsg(1, carId.ToString() + ") Pace car setting pit lane speed to " + throttle.ToString() + " at loc: " + lastLocations_[carId].ToString());
            }
            else if (pitData.pitApproachThrottlLevel_ > 0.0 && shouldApplyPitLaneBrake)
            {
                throttle = (byte)((pitData.pitApproachThrottlLevel_ * 255.0) + 0.5);
                LogMsg(1, carId.ToString() + ") Pace car setting pit approach speed to " + throttle.ToString() + " at loc: " + lastLocations_[carId].ToString());
            }
            else
            {
                LogMsg(1, carId.ToString() + ") Pace car not in pit lane... at loc: " + lastLocations_[carId].ToString());
            }

            // Any pit request sends the PIT pearl and clears the lane-change byte, so the pearl
            // and not the lane change routes the car into the pits.
            if (PaceCarShouldEnterPits(pitData))
            {
                lc = 0; // No pit lane change
                pearl = (byte)ScorpiusController.PearlCodes.PIT;
                LogMsg(1, carId.ToString() + ") Using pearl for lane changes: [sp: " + pitData.shouldPit_.ToString() + ", fp: " + pitData.forcePit_.ToString() + ", sdt: " + pitData.shouldDriveThrough_.ToString() + ", startDelay: " + pitData.startDelaySeconds_.ToString() + "]");
                if (lastLocations_[carId] == CarLocation.PitRow || lastLocations_[carId] >= CarLocation.PitBay)
                {
                    // Two stop timers alternate. In the pit row pitStopTime_ counts down while the
                    // bay timer is reloaded, and in a bay it is the other way round, so moving
                    // between them restarts the other countdown. A drive-through switches the
                    // pearl back to FORWARD_THROTTLE and never stops.
                    bool stop = false;
                    if (lastLocations_[carId] == CarLocation.PitRow)
                    {
                        paceCarPitData_[carId].pitStopTime_ -= elapsed;
                        paceCarPitData_[carId].pitBayStopTime_ = pitData.pitBayStopDelaySeconds_;
                        stop = (paceCarPitData_[carId].pitStopTime_ <= 0.0);
                    }
                    else
                    {
                        paceCarPitData_[carId].pitBayStopTime_ -= elapsed;
                        paceCarPitData_[carId].pitStopTime_ = pitData.pitStopDelaySeconds_;
                        stop = (paceCarPitData_[carId].pitBayStopTime_ <= 0.0);
                    }

                    if (pitData.shouldDriveThrough_)
                    {
                        pearl = (byte)ScorpiusController.PearlCodes.FORWARD_THROTTLE;
                        stop = false;
                    }

                    if (stop)
                    {
                        LogMsg(1, carId.ToString() + ") Pace Car should stop: " + paceCarPitData_[carId].pitStopTime_.ToString() + " / " + paceCarPitData_[carId].pitBayStopTime_.ToString());
                        throttle = 0;
                        brake = 255;
                        // After a forced pit stop, the forced-start countdown is reloaded, so a
                        // forced start then holds the car for the full delay again.
                        if (pitData.forcePit_)
                        {
                            paceCarPitData_[carId].startTime_ = pitData.forceStartDelaySeconds_;
                        }
                    }
                    else
                    {
                        LogMsg(1, carId.ToString() + ") Pace Car should not stop, time: " + paceCarPitData_[carId].pitStopTime_.ToString() + " / " + paceCarPitData_[carId].pitBayStopTime_.ToString());
                    }
                }
                else
                {
                    // Outside the pits, both stop timers are reloaded, so the next visit waits the
                    // full pitStopDelaySeconds_ or pitBayStopDelaySeconds_.
                    LogMsg(1, carId.ToString() + ") resetting stop timers");
                    paceCarPitData_[carId].pitStopTime_ = pitData.pitStopDelaySeconds_;
                    paceCarPitData_[carId].pitBayStopTime_ = pitData.pitBayStopDelaySeconds_;
                }
            }
            else
            {
                LogMsg(1, carId.ToString() + ") resetting stop timers");
                paceCarPitData_[carId].pitStopTime_ = pitData.pitStopDelaySeconds_;
                paceCarPitData_[carId].pitBayStopTime_ = pitData.pitBayStopDelaySeconds_;
            }
        }

        /// <summary>
        /// The lane brain before the pit row entrance, or -1 when the entrance is the first
        /// configured key or is absent.
        /// </summary>
        public override int GetPaceCarPrevPitSegmentId()
        {
            return prevPitRowEntranceSegment_;
        }

        /// <summary>
        /// -1 when no lane brain is configured as PIT_ROW_ENTER.
        /// </summary>
        public override int GetPaceCarPitRowSegmentId()
        {
            return pitRowEntranceSegment_;
        }

        /// <summary>
        /// Sends one recorded pace-car frame. The pit data reference is published first, for
        /// IsPaceCarEnteringPit. The recorded pearl, lane change, throttle and brake may then be
        /// overridden by HandlePaceCarPitData before they go out through the dynamic throttle
        /// connection.
        /// </summary>
        override protected void SetPaceCarThrottleData(int carId, PaceCarRecordedData data, PaceCarPitData pitData)
        {
            lock (paceCarPitData_)
            {
                paceCarPitData_[carId].pitData_ = pitData; // async access
            }

            ScorpiusPaceCarRecordedData data_ = data as ScorpiusPaceCarRecordedData;

            // These can be overwritten in HandlePaceCarPitData below...
            byte pearl = data_.pearl_;
            // The recorded lane-change flag becomes 1 or 0 here, whereas forced lane changes for
            // drivers use 255.
            byte lc = (data_.laneChange_ ? (byte)1 : (byte)0);
            byte throttle = (byte)data_.throttle_;
            byte brake = (byte)data_.brake_;

            HandlePaceCarPitData(pitData, carId, ref pearl, ref lc, ref throttle, ref brake);

            dynamicThrottleConnection_.SetThrottleData(carId, throttle, lc, brake, data_.lights_, data_.firmware_, pearl);
        }

        /// <summary>
        /// Works like SetPaceCarThrottleData but starts from fractions, with pearl 0 and lights and
        /// firmware 0. The conversion truncates instead of rounding: 0.5 gives 127.5, sent as 127.
        /// </summary>
        override protected void SetPaceCarConstantThrottleData(int carId, double throttlePct, double brakePct, bool laneChange, PaceCarPitData pitData)
        {
            lock (paceCarPitData_)
            {
                paceCarPitData_[carId].pitData_ = pitData; // async access
            }

            byte pearl = 0; // forward
            byte lc = (laneChange ? (byte)1 : (byte)0);
            byte throttle = (byte)((double)(throttlePct * 255.0));
            byte brake = (byte)((double)(brakePct * 255.0));

            HandlePaceCarPitData(pitData, carId, ref pearl, ref lc, ref throttle, ref brake);

            dynamicThrottleConnection_.SetThrottleData(carId, throttle, lc, brake, 0, 0, pearl);
        }

        /// <summary>
        /// Lanes here are one-based, so lane 1 sets index 0. Out-of-range lanes are ignored without
        /// a log entry.
        /// </summary>
        override public void SetThrottlePCT(int lane, double pct)
        {
            lane--;
            if (lane >= 0 && lane < throttleAppModifier_.Length)
            {
                LogMsg(5, lane.ToString() + ") SetThrottlePCT: " + pct.ToString());
                lock (lockModifier_)
                {
                    throttleAppModifier_[lane] = pct;
                }
            }
        }

        /// <summary>
        /// pcts[0] applies to lane 1, pcts[1] to lane 2, and so on. Entries past maxLanes_ are
        /// ignored by the single-lane overload.
        /// </summary>
        override public void SetThrottlePCT(double[] pcts)
        {
            for (int idx = 0; idx < pcts.Length; idx++)
            {
                SetThrottlePCT(idx + 1, pcts[idx]);
            }
        }

        /// <summary>
        /// A negative pct turns forcing off again, because GetModifiedThrottleData forces only
        /// values &gt;= 0. laneChanged is stored as given: -1 keeps the driver's lane change, while
        /// 0 and positive values force it off or on.
        /// </summary>
        override public void ForceThrottlePCT(int lane, double pct, int laneChanged)
        {
            lane--;
            if (lane >= 0 && lane < throttleForced_.Length)
            {
                LogMsg(5, lane.ToString() + ") ForceThrottlePCT: " + pct.ToString() + ", CB: " + laneChanged.ToString());
                lock (lockModifier_)
                {
                    throttleForced_[lane] = pct;
                    laneChangeForced_[lane] = laneChanged;
                }
            }
            else
            {
                LogMsg(7, "Invalid ForceThrottlePCT call [" + lane.ToString() + ", " + throttleForced_.Length.ToString() + "]");
            }
        }

        /// <summary>
        /// Logs before the range check, so an out-of-range lane is still logged, as its zero-based
        /// value, and then ignored.
        /// </summary>
        override public void SetBrakePCT(int lane, double pct)
        {
            lane--;
            LogMsg(5, lane.ToString() + ") SetBrakePCT: " + pct.ToString());
            if (lane < 0 || lane >= brakeAppModifier_.Length)
            {
                return;
            }
            lock (lockModifier_)
            {
                brakeAppModifier_[lane] = pct;
            }
        }
    }
}
