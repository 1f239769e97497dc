/*
 * Turns Phidget interface events into race-screen protocol events, and drives the interface's
 * outputs for track power and start lights. Digital input changes, and analog readings turned into
 * on/off by a sensitivity threshold, go through one input handler. That handler maps each input,
 * per interface type, to a lap lane, a pit lane or a help button, and posts the result to the UI
 * dispatcher, where it reaches EventCB_. Lap and pit timing is kept in RaceTimer arrays shaped
 * like the index tables loaded from config in Init. A heartbeat timer started by Open sends pings,
 * running refuel times and a delayed detach notice, while power calls keep master and per-lane
 * flags so repeated requests can be skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;      // To get "Dispatcher"
using System.Threading;              // To get Mutex


using Phidgets;
using Phidgets.Events;

using PhidgetConfig = RaceCoordinator.PhidgetConfig;

namespace RaceCoordinator
{
    public class PhidgetProtocol : DefaultCommunicationProtocol
    {
        const string OWNER = "Phidget";

        /** Interface types */
        public const int ANALOG  = 0;
        public const int DIGITAL = 1;

        /** Event types, as the race reads them (see DataType) */
        const int DATA = (int)DataType.LAP;
        const int PING = (int)DataType.HEARTBEAT;
        const int CALLBUTTON = (int)DataType.CALL;
        const int DETACHED = (int)DataType.COM_LOST;
        const int ATTACHED = (int)DataType.COM_REGAINED;

        /** Heartbeat period, and how long the board must have been away before its return is reported, in seconds */
        const double HEARTBEAT_S = 0.5;
        const double ATTACHED_MSG_DELAY = 2.0;

        /** Log levels */
        static class L
        {
            public const int COMM_PROTOCOL = 5;
        }

        /// <summary>
        /// Signature used with Dispatcher.BeginInvoke to run MainThreadPhidgetProtocolDataReceived
        /// on the UI thread.
        /// </summary>
        private delegate void PhidgetProtocolThreadDelegate(ProtocolEventArgs args);

        private Logger log_ = Logger.GetInstance();
        
        private bool isDisposed_;
        private string startDir_;

        private Dispatcher uiDispatcher_;

        private PhidgetConfig config_;

        private PhidgetConnection connection_;

        /// <summary>
        /// True until the first non-forced master power call; while true, master on and off
        /// requests are never skipped.
        /// </summary>
        private bool firstPower_;
        private bool masterPower_;
        /// <summary>
        /// Per-lane counterparts of firstPower_ and masterPower_, sized to the lane relay list and
        /// updated only by non-forced SetLanePower calls.
        /// </summary>
        private bool[] firstLanePower_;
        private bool[] lanePower_;

        /// <summary>
        /// Per interface type and input index: the zero-based lane the input reports for, or a
        /// negative value when the input is not used for that purpose.
        /// </summary>
        private List<int>[] lapIndices_;
        private List<int>[] pitIndices_;
        /// <summary>
        /// Input level that counts as a car crossing a lap sensor or entering a pit; false when
        /// lane inputs are inverted in config.
        /// </summary>
        private bool lapWantHigh_;
        private List<int>[] callbuttonIndices_;
        private List<int> relayIndices_;
        private List<int> laneRelayIndices_;
        private List<int> offLampIndices_;
        private List<int> goLampIndices_;

        /// <summary>
        /// Timers shaped exactly like lapIndices_ and pitIndices_, so [interfaceType][inputIndex]
        /// finds the timer for an input.
        /// </summary>
        private RaceTimer[][] raceTimer_;
        private RaceTimer[][] pitTimer_;
        /// <summary>
        /// True while a pit input is held at its active level; read by StartTimer and HeartbeatCB.
        /// </summary>
        private bool[][] pitting_;

        private bool attached_;
        /// <summary>
        /// Seconds counted by HeartbeatCB while detached, compared against ATTACHED_MSG_DELAY to
        /// decide whether attach and detach notices are sent.
        /// </summary>
        private double attachedTime_;

        private System.Windows.Forms.Timer heartbeatTimer_;

        public override event ProtocolEventHandler EventCB_;

        public PhidgetProtocol(string startDir, Dispatcher uiDispatcher, PhidgetConfig config) : base(8, false, false, new Dictionary<int, int>())
        {
            startDir_ = startDir;
            uiDispatcher_ = uiDispatcher;
            config_ = config;

            // Every device event is routed through these handlers; DOUTChanged ignores its event.
            connection_ = new PhidgetConnection(config);
            connection_.AttachedChanged_ += new AttachEventHandler(AttachedChanged);
            connection_.DetachedChanged_ += new DetachEventHandler(DetachedChanged);
            connection_.InputChanged_ += new InputChangeEventHandler(DINChanged);
            connection_.OutputChanged_ += new OutputChangeEventHandler(DOUTChanged);
            connection_.SensorChanged_ += new SensorChangeEventHandler(AINChanged);

            Init();

            attached_ = false;
            attachedTime_ = 0.0;

            // Interval is HEARTBEAT_S converted to milliseconds; the timer stays stopped until
            // Open succeeds, so no pings or refuel updates are sent before then.
            heartbeatTimer_ = new System.Windows.Forms.Timer();
            heartbeatTimer_.Tick += new System.EventHandler(HeartbeatCB);
            heartbeatTimer_.Interval = (int)(HEARTBEAT_S * 1000.0);
        }

        ~PhidgetProtocol()
        {
            // Finalizer path only stops the heartbeat timer and marks the object disposed, without
            // touching power or the connection.
            Dispose(false);
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed_)
            {
                LogMsg(L.COMM_PROTOCOL, "Closing, setting power on for all lanes");
                heartbeatTimer_.Stop();

                if (disposing)
                {
                    // Forced master power on leaves the track powered after shutdown; because it
                    // is forced, the relays are written even if master power is already recorded
                    // as on.
                    PowerOn(-1, true);

                    // Cease all managed references here.
                    connection_.Dispose();
                }
            }
            // Set on both paths, so a second Dispose call, or the finalizer after Dispose, does
            // nothing.
            isDisposed_ = true;
        }

        private void LogMsg(int level, string msg)
        {
            log_.LogMsg(level, OWNER, msg);
        }

        private void Init()
        {
            firstPower_ = true;
            masterPower_ = false;

            // Any nonzero globalInvertLanes_ makes lap and pit inputs active when low.
            lapWantHigh_ = true;
            if (config_.globalInvertLanes_ != 0)
            {
                lapWantHigh_ = false;
            }

            lapIndices_ = config_.GetLapIndices();
            pitIndices_ = config_.GetPitIndices();

            // A timer is allocated for every index entry, even entries with a negative lane, so
            // timer and index arrays always have the same shape.
            raceTimer_ = new RaceTimer[lapIndices_.Length][];
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                raceTimer_[i] = new RaceTimer[lapIndices_[i].Count];
                for (int j = 0; j < raceTimer_[i].Length; j++)
                {
                    raceTimer_[i][j] = new RaceTimer();
                }
            }

            pitTimer_ = new RaceTimer[pitIndices_.Length][];
            pitting_ = new bool[pitIndices_.Length][];
            for (int i = 0; i < pitTimer_.Length; i++)
            {
                pitTimer_[i] = new RaceTimer[pitIndices_[i].Count];
                pitting_[i] = new bool[pitIndices_[i].Count];
                for (int j = 0; j < pitTimer_[i].Length; j++)
                {
                    pitTimer_[i][j] = new RaceTimer();
                    pitting_[i][j] = false;
                }
            }

            callbuttonIndices_ = config_.GetCallbuttonIndices();
            relayIndices_ = config_.GetRelayIndices();
            laneRelayIndices_ = config_.GetLaneRelayIndices();

            firstLanePower_ = new bool[laneRelayIndices_.Count];
            lanePower_ = new bool[laneRelayIndices_.Count];
            for (int i = 0; i < laneRelayIndices_.Count; i++)
            {
                firstLanePower_[i] = true;
                lanePower_[i] = false;
            }

            offLampIndices_ = config_.GetOffLampIndices();
            goLampIndices_ = config_.GetGoLampIndices();

            // All off and go lamps start dark; SetLightHigh applies the light inversion setting.
            for (int i = 0; i < offLampIndices_.Count; i++)
            {
                SetLightHigh(false, offLampIndices_[i]);
            }
            for (int i = 0; i < goLampIndices_.Count; i++)
            {
                SetLightHigh(false, goLampIndices_[i]);
            }
        }

        /**
         * Depending on the relay invert value set relay.
         */
        private void SetRelayHigh(bool high, int relayIdx)
        {
            // Negative relay indexes are treated as unassigned and ignored. With
            // globalInvertRelays_ nonzero, asking for high writes false to the output and asking
            // for low writes true.
            if (relayIdx >= 0)
            {
                if (config_.globalInvertRelays_ != 0)
                {
                    high = !high;
                }

                connection_.SetDOUT(relayIdx, high);
            }
        }

        /**
         * Depending on the light invert value set light.
         */
        private void SetLightHigh(bool high, int lightIdx)
        {
            // Same rules as SetRelayHigh, using the light inversion setting instead.
            if (lightIdx >= 0)
            {
                if (config_.globalInvertLights_ != 0)
                {
                    high = !high;
                }

                connection_.SetDOUT(lightIdx, high);
            }
        }

        public override bool Open()
        {
            // The heartbeat starts only when the connection opens; on failure nothing runs and
            // false is returned.
            if (connection_.Open())
            {
                heartbeatTimer_.Start();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Drives one lane relay. The lane needs an entry in laneRelayIndices_ with a nonnegative
        /// relay index, otherwise the call does nothing and records no state. master is true only
        /// when PowerOn or PowerOff loops over lanes because no master relay is configured.
        /// </summary>
        private void SetLanePower(int lane, bool on, bool master, bool force)
        {
            if ((lane < lanePower_.Length) &&
                (laneRelayIndices_.Count > lane) &&
                (laneRelayIndices_[lane] >= 0))
            {
                if (master)
                {
                    // Master on restores a lane only if it was never set, was last recorded on, or
                    // force is given, so a lane switched off on its own stays off when master
                    // power returns; any master off turns it off.
                    if (on && (firstLanePower_[lane] || lanePower_[lane] || force))
                    {
                        LogMsg(L.COMM_PROTOCOL, "*Lane Power " + true.ToString() + ": " + lane.ToString());
                        SetRelayHigh(true, laneRelayIndices_[lane]);
                    }
                    else
                    {
                        LogMsg(L.COMM_PROTOCOL, "*Lane Power " + false.ToString() + ": " + lane.ToString());
                        SetRelayHigh(false, laneRelayIndices_[lane]);
                    }
                }
                else
                {
                    // Without a master relay, a lane can only be turned on while master power is
                    // recorded on, before the first master call, or when forced.
                    if (relayIndices_.Count == 0)
                    {
                        if (on && (firstPower_ || masterPower_ || force))
                        {
                            LogMsg(L.COMM_PROTOCOL, "**Lane Power (" + on.ToString() + ") " + true.ToString() + ": " + lane.ToString());
                            SetRelayHigh(true, laneRelayIndices_[lane]);
                        }
                        else
                        {
                            LogMsg(L.COMM_PROTOCOL, "**Lane Power (" + on.ToString() + ") " + false.ToString() + ": " + lane.ToString());
                            SetRelayHigh(false, laneRelayIndices_[lane]);
                        }
                    }
                    else if (firstLanePower_[lane] || (lanePower_[lane] != on) || force)
                    {
                        LogMsg(L.COMM_PROTOCOL, "Lane Power " + on.ToString() + ": " + lane.ToString());
                        SetRelayHigh(on, laneRelayIndices_[lane]);
                    }
                }

                // Forced writes leave the remembered lane state alone, so later non-forced calls
                // decide from the state before the force; for example, a forced lane on after a
                // lane off still leaves lanePower_ false.
                if (!force)
                {
                    firstLanePower_[lane] = false;
                    lanePower_[lane] = on;
                }
            }
        }

        public override void PowerOn(int lane, bool force)
        {
            // A negative lane means master power.
            if (lane < 0)
            {
                LogMsg(L.COMM_PROTOCOL, "Setting Master power: " + firstPower_.ToString() + " and " + masterPower_.ToString());

                // A repeated master on is skipped unless it is the first call or forced.
                if (firstPower_ || !masterPower_ || force)
                {
                    LogMsg(L.COMM_PROTOCOL, "Master Power On, force: " + force.ToString());

                    // With no master relay configured, every lane relay is switched as master
                    // power; otherwise only the first master relay entry is driven.
                    if (relayIndices_.Count == 0)
                    {
                        for (int i = 0; i < laneRelayIndices_.Count; i++)
                        {
                            SetLanePower(i, true, true, force);
                        }
                    }
                    else
                    {
                        SetRelayHigh(true, relayIndices_[0]);
                    }

                    // As with lanes, forced calls do not update the master flags.
                    if (!force)
                    {
                        masterPower_ = true;
                        firstPower_ = false;
                    }
                }
            }
            else
            {
                SetLanePower(lane, true, false, force);
            }
        }

        public override void StartTimer(List<LocationData> locationData,
                                        List<PaceCarData> ghostData,
                                        bool startBehind)
        {
            // Every lap timer starts, including timers for inputs not mapped to a lane.
            LogMsg(L.COMM_PROTOCOL, "StartTimer");
            
            // Start race laps timers
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                for (int j = 0; j < raceTimer_[i].Length; j++)
                {
                    raceTimer_[i][j].Start();
                }
            }

            for (int i = 0; i < pitIndices_.Length; i++)
            {
                for (int j = 0; j < pitIndices_[i].Count; j++)
                {
                    // Only start race pit refuel lane timers if pitting is true (must have pitted first), in case power turned on later
                    if (pitting_[i][j])
                    {
                        pitTimer_[i][j].Start();
                    }
                }
            }
        }

        public override List<double>[] StopTimer()
        {
            LogMsg(L.COMM_PROTOCOL, "StopTimer");
            // Returns two lists: only the first is filled, indexed by zero-based lane, and the
            // second is always empty. Inputs mapped to the same lane add their times, and lanes
            // with no mapped input read 0.0; for example, inputs mapped to lanes 0 and 2 give [t0,
            // 0.0, t2].
            List<double>[] laneTimes = new List<double>[2];
            
            laneTimes[0] = new List<double>();        
            laneTimes[1] = new List<double>();

            for (int i = 0; i < raceTimer_.Length; i++)
            {
                for (int j = 0; j < raceTimer_[i].Length; j++)
                {
                    if (lapIndices_[i][j] >= 0)
                    {
                        int index = lapIndices_[i][j];
                        // Pads with zeros so index is in range before the time is added.
                        while (laneTimes[0].Count <= index)
                        {
                            laneTimes[0].Add(0.0);
                        }
                        laneTimes[0][index] += raceTimer_[i][j].Time;
                        LogMsg(L.COMM_PROTOCOL, "Lane " + index.ToString() + " has time of " + laneTimes[0][index].ToString());
                    }
                }
            }
            
            // Only pit timers are stopped here; lap timers are read but not stopped.
            for (int i = 0; i < pitIndices_.Length; i++)
            {
                for (int j = 0; j < pitIndices_[i].Count; j++)
                {
                    pitTimer_[i][j].Stop();
                }
            }
            return laneTimes;
        }

        public override List<double>[] PauseTimer()
        {
            LogMsg(L.COMM_PROTOCOL, "PauseTimer");
            // Builds the same per-lane sums as StopTimer.
            List<double>[] laneTimes = new List<double>[2];

            laneTimes[0] = new List<double>();
            laneTimes[1] = new List<double>();

            // Pause race laps timers
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                for (int j = 0; j < raceTimer_[i].Length; j++)
                {
                    if (lapIndices_[i][j] >= 0)
                    {
                        int index = lapIndices_[i][j];
                        while (laneTimes[0].Count <= index)
                        {
                            laneTimes[0].Add(0.0);
                        }
                        laneTimes[0][index] += raceTimer_[i][j].Time;
                        LogMsg(L.COMM_PROTOCOL, "lane " + index.ToString() + " pause time now " + laneTimes[0][index].ToString() + ", from [" + i.ToString() + ", " + j.ToString() + "]");
                    }
                }
            }

            // Pause race pit refuel lane timers that are running
            for (int i = 0; i < pitIndices_.Length; i++)
            {
                for (int j = 0; j < pitIndices_[i].Count; j++)
                {
                    // Only timers already started are paused, so pit timers not in use are left
                    // untouched.
                    if (pitTimer_[i][j].IsStarted)
                    {
                        pitTimer_[i][j].Pause();
                    }
                }
            }
            return laneTimes;
        }

        public override bool HasPerLaneRelays()
        {
            return (laneRelayIndices_.Count > 0);
        }

        public override void PowerOff(int lane, bool force)
        {
            if (lane < 0)
            {
                // Master off is skipped when already recorded off, unless it is the first call or
                // forced; relay choice is the same as in PowerOn.
                if (firstPower_ || masterPower_ || force)
                {
                    LogMsg(L.COMM_PROTOCOL, "Master Power Off, force: " + force.ToString());

                    if (relayIndices_.Count == 0)
                    {
                        for (int i = 0; i < laneRelayIndices_.Count; i++)
                        {
                            SetLanePower(i, false, true, force);
                        }
                    }
                    else
                    {
                        SetRelayHigh(false, relayIndices_[0]);
                    }

                    if (!force)
                    {
                        masterPower_ = false;
                        firstPower_ = false;
                    }
                }
            }
            else
            {
                SetLanePower(lane, false, false, force);
            }
        }

        public override void SetOffLamp(int index, bool on)
        {
            // Off and go lamp lists are matched by position, so index selects one lamp pair. A
            // negative index affects all lamps: every go lamp goes dark and every off lamp is set
            // to on.
            if (index < 0)
            {
                for (int i = 0; i < goLampIndices_.Count; i++)
                {
                    SetLightHigh(false, goLampIndices_[i]);
                }
                for (int i = 0; i < offLampIndices_.Count; i++)
                {
                    SetLightHigh(on, offLampIndices_[i]);
                }
            }
            else
            {
                // Each list is bounds-checked on its own, so a lane with only one of the two lamps
                // still works.
                if (index < offLampIndices_.Count)
                {
                    SetLightHigh(on, offLampIndices_[index]);
                }
                if (index < goLampIndices_.Count)
                {
                    SetLightHigh(false, goLampIndices_[index]);
                }
            }
        }

        public override void SetStagingLamp(int index, bool on)
        {
            // Staging lights both lamps of a pair together, or all lamps for a negative index.
            if (index < 0)
            {
                for (int i = 0; i < offLampIndices_.Count; i++)
                {
                    SetLightHigh(on, offLampIndices_[i]);
                }
                for (int i = 0; i < goLampIndices_.Count; i++)
                {
                    SetLightHigh(on, goLampIndices_[i]);
                }
            }
            else
            {
                if (index < offLampIndices_.Count)
                {
                    SetLightHigh(on, offLampIndices_[index]);
                }
                if (index < goLampIndices_.Count)
                {
                    SetLightHigh(on, goLampIndices_[index]);
                }
            }
        }

        public override void SetGoLamp(int index, bool on)
        {
            // Mirror of SetOffLamp: go lamps take on and off lamps go dark.
            if (index < 0)
            {
                for (int i = 0; i < goLampIndices_.Count; i++)
                {
                    SetLightHigh(on, goLampIndices_[i]);
                }
                for (int i = 0; i < offLampIndices_.Count; i++)
                {
                    SetLightHigh(false, offLampIndices_[i]);
                }
            }
            else
            {
                if (index < goLampIndices_.Count)
                {
                    SetLightHigh(on, goLampIndices_[index]);
                }
                if (index < offLampIndices_.Count)
                {
                    SetLightHigh(false, offLampIndices_[index]);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through the dispatcher, so EventCB_ handlers are never called from
        /// device threads; with no subscriber, events are dropped.
        /// </summary>
        private void MainThreadPhidgetProtocolDataReceived(ProtocolEventArgs args)
        {
            if (EventCB_ != null)
            {
                switch (args.type_)
                {
                case DATA:
                    // For lap data, the handler's return value is read as a fuel time; a positive
                    // value is sent back through EventCB_ as FUEL_CARDATA for the same car at the
                    // main location.
                    double time = EventCB_(this, args);
                    if (time > 0)
                    {
                        LapData data = args.context_ as LapData;
                        LogMsg(L.COMM_PROTOCOL, data.id_ + ") Sending fuel time of: " + time);

                        CarData cdata =  new CarData(data.id_, CarLocation.Main, -1, CarLocation.Main, false, time, 1.0, 1.0, null);
                        EventCB_(this, new ProtocolEventArgs(ProtocolEventArgs.FUEL_CARDATA, 0.0, cdata));
                    }
                    break;
                default:
                    EventCB_(this, args);
                    break;
                }
            }
        }

        /// <summary>
        /// index is the input number on the interface and interfaceType picks the table; one input
        /// may act as lap sensor, pit sensor and help button at once because the three checks are
        /// independent.
        /// </summary>
        private void InputChanged(int index, bool value, int interfaceType)
        {
            /** Lap lanes */
            if ((lapIndices_[interfaceType].Count > index) &&
                (lapIndices_[interfaceType][index] >= 0) &&
                (value == lapWantHigh_))
            {
                // Lanes are zero-based in config and sent one-based, so lap index 0 is reported as
                // car 1.
                int lap = lapIndices_[interfaceType][index];

                // The timer is read, not reset, so the reported value is that input's timer
                // reading at the crossing.
                double time = raceTimer_[interfaceType][index].Time;
                LogMsg(L.COMM_PROTOCOL, (lap + 1) + ") DIN Sending lap time of: " + time + " from [" + interfaceType + ", " + index + "]");

                LapData data = new LapData((lap + 1), CarLocation.Main, 0, null);

                // BeginInvoke queues the event for the UI thread and returns at once, so the
                // device event thread does not wait on UI work.
                uiDispatcher_.BeginInvoke(new PhidgetProtocolThreadDelegate(MainThreadPhidgetProtocolDataReceived), new ProtocolEventArgs(DATA, time, data));
            }

            /** Pit lanes */
            if ((pitIndices_[interfaceType].Count > index) && 
                (pitIndices_[interfaceType][index] >= 0))
            {
                // The active level starts pit timing and marks the lane as pitting; the other
                // level stops it and clears the flag.
                if (value == lapWantHigh_)
                {
                    int pit = pitIndices_[interfaceType][index];
                    LogMsg(L.COMM_PROTOCOL, (pit + 1) + ") DIN Starting pit timer");
                    pitting_[interfaceType][index] = true;
                    pitTimer_[interfaceType][index].Start();
                }
                else
                {
                    int pit = pitIndices_[interfaceType][index];
                    LogMsg(L.COMM_PROTOCOL, (pit + 1) + ") DIN Ending pit timer");
                    pitting_[interfaceType][index] = false;
                    pitTimer_[interfaceType][index].Stop();
                }
            }
            
            /** Call for help button */
            if ((callbuttonIndices_[interfaceType].Count > index) &&
                (callbuttonIndices_[interfaceType][index] >= 0))
            {
                // The help button reacts to a true input whatever the lane inversion setting.
                if (value == true)
                {
                    LogMsg(L.COMM_PROTOCOL, "DIN Callbutton");
                    uiDispatcher_.BeginInvoke(new PhidgetProtocolThreadDelegate(MainThreadPhidgetProtocolDataReceived), new ProtocolEventArgs(CALLBUTTON, 0.0, null));
                }
            }
        }

        void AttachedChanged(object sender, AttachEventArgs e)
        {
            // attachedTime_ passes the delay only after HeartbeatCB has counted a long enough
            // detach, so a quick reconnect, or the first attach at startup, sends no ATTACHED
            // event.
            if (attachedTime_ > ATTACHED_MSG_DELAY)
            {
                uiDispatcher_.BeginInvoke(new PhidgetProtocolThreadDelegate(MainThreadPhidgetProtocolDataReceived), new ProtocolEventArgs(ATTACHED, 0.0, null));      // Send attached signal only if over the delay, so we don't send it before Main wnd has loaded 
            }
                
            attached_ = true;
            // Resets the count so a later detach starts again from zero.
            attachedTime_ = 0.0;
        }

        void DetachedChanged(object sender, DetachEventArgs e)
        {
            attached_ = false;
        }

        void DINChanged(object sender, InputChangeEventArgs e)
        {
            InputChanged(e.Index, e.Value, DIGITAL);
        }

        void AINChanged(object sender, SensorChangeEventArgs e)
        {
            // Analog readings become on/off with AINSensitivity_ as threshold, and a reading equal
            // to it counts as off; for example, with 500, a reading of 500 gives false and 501
            // gives true.
            if (e.Value <= config_.AINSensitivity_)
            {
                InputChanged(e.Index, false, ANALOG);
            }
            else
            {
                InputChanged(e.Index, true, ANALOG);
            }
        }

        void DOUTChanged(object sender, OutputChangeEventArgs e)
        {
            
        }

        private void HeartbeatCB(object source, EventArgs e)
        {
            // A PING is sent every tick, whether or not the device is attached.
            uiDispatcher_.BeginInvoke(new PhidgetProtocolThreadDelegate(MainThreadPhidgetProtocolDataReceived), new ProtocolEventArgs(PING, 0.0, null));

            lock (this)
            {
                for (int i = 0; i < pitIndices_.Length; i++)
                {
                    for (int j = 0; j < pitIndices_[i].Count; j++)
                    {
                        // Each tick, every pit in use with a positive time sends its running
                        // refuel time as FUEL_CARDATA for car pit + 1 at PitBayBase.
                        if (pitting_[i][j])
                        {
                            int pit = pitIndices_[i][j];
                            double time = pitTimer_[i][j].Time;
                            if (time > 0.0)
                            {
                                LogMsg(L.COMM_PROTOCOL, (pit + 1) + ") Sending refuel time of: " + time);

                                CarData cdata = new CarData(pit + 1, CarLocation.PitBayBase, -1, CarLocation.PitBayBase, true, time, 0.0, 0.0, null);

                                uiDispatcher_.BeginInvoke(new PhidgetProtocolThreadDelegate(MainThreadPhidgetProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.FUEL_CARDATA, 0.0, cdata));
                            }
                        }
                    }
                }

                // While detached, time is added each tick until it passes ATTACHED_MSG_DELAY.
                // DETACHED is sent once at that crossing, and counting then stops until
                // AttachedChanged resets it; for example, with a 0.5 s heartbeat and a 2 s delay,
                // DETACHED goes out on the fifth detached tick.
                if (!attached_)
                {
                    if (attachedTime_ <= ATTACHED_MSG_DELAY)
                    {
                        attachedTime_ += HEARTBEAT_S;
                        if (attachedTime_ > ATTACHED_MSG_DELAY)
                        {
                            uiDispatcher_.BeginInvoke(new PhidgetProtocolThreadDelegate(MainThreadPhidgetProtocolDataReceived), new ProtocolEventArgs(DETACHED, 0.0, null));
                        }
                    }
                }
            }
        }

    }
}
