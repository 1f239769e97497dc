/*
 * Drives a parallel-port track interface. Each sample the connection reports is read for lap, pit
 * and call-button pins, and edges on those pins become race events. The class also switches master
 * and per-lane power relays and the start lamps. Sensor handling runs under a lock on whatever
 * thread raises the connection's event, and every event is posted through the UI dispatcher so the
 * race manager's callback runs there. A 125 ms heartbeat, started only by a successful Open, sends
 * heartbeat events and steps the pit countdowns that start refuel timing. Dispose leaves all track
 * power on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;

namespace RaceCoordinator
{
    public class ParallelProtocol : DefaultCommunicationProtocol
    {
        private const string OWNER = "Parallel";

        #region Member Fields

        Logger log_ = Logger.GetInstance();
        bool isDisposed_;
        string startDir_;
        Dispatcher uiDispatcher_;

        ParallelPortConfig_v2 config_;
        ParallelConnection connection_;

        /// <summary>
        /// firstPower_ stays true until the first unforced master change and lets that first call
        /// switch power whatever masterPower_ says; firstLanePower_ does the same for each lane
        /// relay.
        /// </summary>
        bool firstPower_;
        bool masterPower_;
        bool[] firstLanePower_;
        /// <summary>
        /// Last unforced on/off requested for each lane, so a master power-on can restore only the
        /// lanes that were left on.
        /// </summary>
        bool[] lanePower_;

        List<ParallelPortPinInterface> lapPins_;
        List<ParallelPortPinInterface> pitPins_;

        /// <summary>
        /// Active level of lap and pit sensor pins; false when the config inverts lanes, so a
        /// falling edge then counts as a pass.
        /// </summary>
        bool lapWantHigh_;

        ParallelPortPinInterface callbuttonPin_;
        ParallelPortPinInterface relayPin_;
        List<ParallelPortPinInterface> laneRelayPins_;
        List<ParallelPortPinInterface> offLampPins_;
        List<ParallelPortPinInterface> goLampPins_;

        /// <summary>
        /// One race timer per lap pin, in lapPins_ order; pitTimer_ and pitting_ hold one entry per
        /// pit pin.
        /// </summary>
        RaceTimer[] raceTimer_;
        RaceTimer[] pitTimer_;
        /// <summary>
        /// Per pit pin countdown: reset to PIT_ENTER whenever the pin is not steadily active,
        /// decremented by each heartbeat while positive, and the fuel timer starts when it reaches
        /// NOT_PITTING.
        /// </summary>
        int[] pitting_;

		System.Windows.Forms.Timer heartbeatTimer_;
		#endregion

        #region Constructors/Destructors

        /// <summary>
        /// Pins, timers and lamp levels are set up here, but the heartbeat only runs after Open;
        /// globalInvertLanes_ is read once, so later changes to it are not seen.
        /// </summary>
        public ParallelProtocol(string startDir, Dispatcher uiDispatcher, ParallelPortConfig_v2 config, ParallelConnection connection) : base(8, false, false, new Dictionary<int, int>())
        {
            startDir_ = startDir;
            uiDispatcher_ = uiDispatcher;
            config_ = config;
            connection_ = connection;

            firstPower_ = true;
            masterPower_ = false;
            lapWantHigh_ = true;
            if (config_.globalInvertLanes_ != 0)
                lapWantHigh_ = false;

            connection_.DataReceived_ += DataReceived;

            InitPins();

			heartbeatTimer_ = new System.Windows.Forms.Timer();
			heartbeatTimer_.Tick += new EventHandler(HeartbeatCB);
			heartbeatTimer_.Interval = 125;
        }

        /// <summary>
        /// The finalizer path only stops the heartbeat; relays and the connection are left alone
        /// because other managed objects may already be finalized.
        /// </summary>
        ~ParallelProtocol()
        {
            Dispose(false);
        }

        #endregion

        #region Event Handlers

        public override event ProtocolEventHandler EventCB_;

        #endregion

        #region Public Methods

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The forced master power-on leaves the track live after shutdown without changing
        /// remembered power state; it runs before the connection is disposed because relays are
        /// written through connection_.Port.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed_)
            {
                LogMsg(5, "Closing, setting power on for all lanes");

                heartbeatTimer_.Stop();

                // SHUTDOWN managed resources
                if (disposing == true)
                {
                    PowerOn(-1, true);

                    connection_.Dispose();
                }
            }
            isDisposed_ = true;
        }

        /// <summary>
        /// The heartbeat starts only when the port opens, so a failed open produces no heartbeat
        /// events or pit countdown.
        /// </summary>
        public override bool Open()
        {
            if (connection_.Open())
            {
                heartbeatTimer_.Start();
                return true;
            }

            return false;
        }

        /// <summary>
        /// A master request (negative lane) acts only on the first call, when master is off, or
        /// when forced, so repeated calls don't rewrite relays. Without a dedicated master relay
        /// each lane relay stands in for it, and a lane turned off on its own stays off. Forced
        /// calls switch hardware but leave masterPower_ and firstPower_ unchanged.
        /// </summary>
        public override void PowerOn(int lane, bool force)
        {
            if (lane < 0)
            {
                if (firstPower_ || !masterPower_ || force)
                {
                    LogMsg(5, "Master Power On, force: " + force);

                    if (relayPin_ == null)
                    {
                        for (int i = 0; i < laneRelayPins_.Count; i++)
                            SetLanePower(i, true, true, force);
                    }
                    else
                    {
                        SetRelayHigh(true, relayPin_);
                    }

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

        /// <summary>
        /// Location, ghost and start-behind arguments are not used here. Pit timers resume only for
        /// pits whose countdown already reached NOT_PITTING; the others are started by the
        /// heartbeat when their countdown ends.
        /// </summary>
        public override void StartTimer(List<LocationData> locationData, List<PaceCarData> ghostData, bool startBehind)
        {
            connection_.Start();

            for (int i = 0; i < raceTimer_.Length; i++)
                raceTimer_[i].Start();
            for (int i = 0; i < pitPins_.Count; i++)
            {
                if (pitting_[i] == (int)RaceManager.PitState.NOT_PITTING)
                    pitTimer_[i].Start();
            }
        }

        /// <summary>
        /// Returns two lists indexed by EventClass: Lap holds each lane's current race time in
        /// lap-pin order, and Pit stays empty. Pit timers stop and every countdown resets to
        /// PIT_ENTER, so refuelling must be detected again after a restart.
        /// </summary>
        public override List<double>[] StopTimer()
        {
            connection_.Stop();

            List<double>[] timeList = new List<double>[2];
            timeList[(int)EventClass.Lap] = new List<double>();
            timeList[(int)EventClass.Pit] = new List<double>();
            for (int i = 0; i < raceTimer_.Length; i++)
                timeList[(int)EventClass.Lap].Add(raceTimer_[i].Time);
            for (int i = 0; i < pitPins_.Count; i++)
            {
                pitTimer_[i].Stop();
                pitting_[i] = (int)RaceManager.PitState.PIT_ENTER;
            }

            return timeList;
        }

        /// <summary>
        /// Returns the same lists as StopTimer, but running pit timers are only paused and pit
        /// countdowns keep their state, so StartTimer can resume refuelling.
        /// </summary>
        public override List<double>[] PauseTimer()
        {
            connection_.Pause();

            List<double>[] timeList = new List<double>[2];
            timeList[(int)EventClass.Lap] = new List<double>();
            timeList[(int)EventClass.Pit] = new List<double>();
            for (int i = 0; i < raceTimer_.Length; i++)
                timeList[(int)EventClass.Lap].Add(raceTimer_[i].Time);
            for (int i = 0; i < pitPins_.Count; i++)
            {
                if (pitTimer_[i].IsStarted)
                    pitTimer_[i].Pause();
            }

            return timeList;
        }

        public override bool HasPerLaneRelays()
        {
            return laneRelayPins_.Count > 0;
        }

        /// <summary>
        /// Mirror of PowerOn: the master request acts on the first call, when master is on, or when
        /// forced. Lane relays standing in for the master are all switched off, but their
        /// remembered lane state is kept.
        /// </summary>
        public override void PowerOff(int lane, bool force)
        {
            if (lane < 0)
            {
                if (firstPower_ || masterPower_ || force)
                {
                    LogMsg(5, "Master Power Off, force: " + force);

                    if (relayPin_ == null)
                    {
                        for (int i = 0; i < laneRelayPins_.Count; i++)
                            SetLanePower(i, false, true, force);
                    }
                    else
                    {
                        SetRelayHigh(false, relayPin_);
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

        /// <summary>
        /// A negative index applies to every lamp. Setting an off lamp always clears the go lamp
        /// with the same index, and indexes beyond either list are ignored, so the go and off lists
        /// may differ in length.
        /// </summary>
        public override void SetOffLamp(int index, bool on)
        {
            if (index < 0)
            {
                for (int i = 0; i < goLampPins_.Count; i++)
                    SetLightHigh(false, goLampPins_[i]);
                for (int i = 0; i < offLampPins_.Count; i++)
                    SetLightHigh(on, offLampPins_[i]);
            }
            else
            {
                if (index < goLampPins_.Count)
                    SetLightHigh(false, goLampPins_[index]);
                if (index < offLampPins_.Count)
                    SetLightHigh(on, offLampPins_[index]);
            }
        }

        /// <summary>
        /// Staging drives go and off lamps together to the same state; with a negative index the
        /// loop runs to the longer list so no lamp is skipped.
        /// </summary>
        public override void SetStagingLamp(int index, bool on)
        {
            if (index < 0)
            {
                int max = Math.Max(offLampPins_.Count, goLampPins_.Count);
                for (int i = 0; i < max; i++)
                {
                    if (goLampPins_.Count > i)
                        SetLightHigh(on, goLampPins_[i]);
                    if (offLampPins_.Count > i)
                        SetLightHigh(on, offLampPins_[i]);
                }
            }
            else
            {
                if (index < goLampPins_.Count)
                    SetLightHigh(on, goLampPins_[index]);
                if (index < offLampPins_.Count)
                    SetLightHigh(on, offLampPins_[index]);
            }
        }

        /// <summary>
        /// The go lamp takes the requested state and the matching off lamp is always cleared.
        /// </summary>
        public override void SetGoLamp(int index, bool on)
        {
            if (index < 0)
            {
                for (int i = 0; i < goLampPins_.Count; i++)
                    SetLightHigh(on, goLampPins_[i]);
                for (int i = 0; i < offLampPins_.Count; i++)
                    SetLightHigh(false, offLampPins_[i]);
            }
            else
            {
                if (index < goLampPins_.Count)
                    SetLightHigh(on, goLampPins_[index]);
                if (index < offLampPins_.Count)
                    SetLightHigh(false, offLampPins_[index]);
            }
        }

		#endregion

		#region Private Methods

        private void LogMsg(int level, string msg)
        {
            log_.LogMsg(level, OWNER, msg);
        }

        /// <summary>
        /// Timer and state arrays are sized from the pin lists, so lap, pit and lane indexes line
        /// up with pin positions. Pit countdowns start at PIT_ENTER, so no fuel timer runs until a
        /// pit pin is held. Lanes start as first-time and off, and every lamp is written to its off
        /// level.
        /// </summary>
        private void InitPins()
        {
            lapPins_ = config_.GetLapPins();
            pitPins_ = config_.GetPitPins();
            raceTimer_ = new RaceTimer[lapPins_.Count];
            pitTimer_ = new RaceTimer[pitPins_.Count];
            pitting_ = new int[pitPins_.Count];
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                raceTimer_[i] = new RaceTimer();
            }
            for (int i = 0; i < pitPins_.Count; i++)
            {
                pitTimer_[i] = new RaceTimer();
                pitting_[i] = (int)RaceManager.PitState.PIT_ENTER;
            }

            callbuttonPin_ = config_.GetCallbuttonPin();
            relayPin_ = config_.GetRelayPin();
            laneRelayPins_ = config_.GetLaneRelayPins();
            firstLanePower_ = new bool[laneRelayPins_.Count];
            lanePower_ = new bool[laneRelayPins_.Count];
            for (int i = 0; i < laneRelayPins_.Count; i++)
            {
                firstLanePower_[i] = true;
                lanePower_[i] = false;
            }

            offLampPins_ = config_.GetOffLampPins();
            goLampPins_ = config_.GetGoLampPins();
            for (int i = 0; i < offLampPins_.Count; i++)
                SetLightHigh(false, offLampPins_[i]);
            for (int i = 0; i < goLampPins_.Count; i++)
                SetLightHigh(false, goLampPins_[i]);
        }

        /// <summary>
        /// Expects a non-null pin, which callers check first; with inversion set, true still means
        /// powered whatever the wiring.
        /// </summary>
        private void SetRelayHigh(bool high, ParallelPortPinInterface relay)
        {
            if (config_.globalInvertRelays_ != 0)
                high = !high;

            relay.SetHigh(connection_.Port, high);
        }

        /// <summary>
        /// Missing lamp pins are skipped, and lights use their own inversion flag in the same way
        /// as relays.
        /// </summary>
        private void SetLightHigh(bool high, ParallelPortPinInterface light)
        {
            if (light != null)
            {
                if (config_.globalInvertLights_ != 0)
                    high = !high;

                light.SetHigh(connection_.Port, high);
            }
        }

        private bool UsePerLaneForMaster()
        {
            return relayPin_ == null;
        }

        /// <summary>
        /// Only lanes with a state slot and a configured relay pin are touched; others are ignored.
        /// </summary>
        private void SetLanePower(int lane, bool on, bool master, bool force)
        {
            if ((lane < lanePower_.Length) && (laneRelayPins_.Count > lane) && (laneRelayPins_[lane] != null))
            {
                // Master path, used when lane relays stand in for the master relay. Switching on
                // only energises lanes that are first-time, were left on, or forced, and the
                // method returns before recording state so each lane's own setting survives.
                // Example: PowerOff(1) then PowerOn(-1) leaves both flags false for lane 1, so its
                // relay is driven off.
                if (master == true)
                {
                    if (on == true && (firstLanePower_[lane] || lanePower_[lane] || force))
                    {
                        LogMsg(5, "*Lane Power " + true + ": " + lane);
                        SetRelayHigh(true, laneRelayPins_[lane]);
                    }
                    else
                    {
                        LogMsg(5, "*Lane Power " + false + ": " + lane);
                        SetRelayHigh(false, laneRelayPins_[lane]);
                    }
                    return;
                }
                else
                {
                    // With a dedicated master relay, the lane relay is switched when the lane is
                    // first-time, remembered in the other state, or forced.
                    if (relayPin_ != null)
                    {
                        if ((firstLanePower_[lane] || lanePower_[lane] != on) || force)
                        {
                            LogMsg(5, "Lane Power " + on + ": " + lane);
                            SetRelayHigh(on, laneRelayPins_[lane]);
                        }
                    }
                    else
                    {
                        // Without a master relay, a lane may only be energised while master power
                        // is on, before the first master change, or when forced, since its relay
                        // is also the master switch.
                        if (on == true && (firstPower_ || masterPower_ || force))
                        {
                            LogMsg(5, "**Lane Power (" + on + ") " + true + ": " + lane);
                            SetRelayHigh(true, laneRelayPins_[lane]);
                        }
                        else
                        {
                            LogMsg(5, "**Lane Power (" + on + ") " + false + ": " + lane);
                            SetRelayHigh(false, laneRelayPins_[lane]);
                        }
                    }
                }

                // Forced switches leave first-time and remembered state untouched, so a later
                // unforced master change still follows the lane's own setting.
                if (!force)
                {
                    firstLanePower_[lane] = false;
                    lanePower_[lane] = on;
                }
            }
        }

		private bool Send(byte[] data)
		{
			return connection_.SendData(data);
		}

        private delegate void ParallelProtocolThreadDelegate(ProtocolEventArgs args);
        /// <summary>
        /// Runs through the dispatcher. For a lap, the callback's return value is a fuel time; when
        /// it is positive, a FUEL event for the same car at Main follows at once, so a return of
        /// 2.5 produces a FUEL event carrying 2.5. Other events pass through and their return value
        /// is dropped. With no subscriber, events are discarded.
        /// </summary>
        private void MainThreadParallelProtocolDataReceived(ProtocolEventArgs args)
        {
            if (EventCB_ != null)
            {
                switch (args.type_)
                {
                    case (int)RaceEvents.EventType.LAP:
                        {
                            double fuelTime = EventCB_(this, args);

                            if (fuelTime > 0.0)
                            {
                                LapData ld = (args.context_ as LapData);

                                LogMsg(5, ld.id_ + ") Sending fuel time of: " + fuelTime);

                                CarData cd1 = new CarData(ld.id_, CarLocation.Main, -1, CarLocation.Main, false, fuelTime, 1.0, 1.0, null);
                                EventCB_(this, new ProtocolEventArgs((int)RaceEvents.EventType.FUEL, 0.0, cd1));
                            }
                        }
                        break;
                    default:
                        EventCB_(this, args);
                        break;
                }
            }
        }

        /// <summary>
        /// A positive length marks a new port sample, and every pin is compared with its previous
        /// sample. The lock keeps pitting_ consistent with HeartbeatCB.
        /// </summary>
        private void DataReceived(object sender, DataReceivedEventArgs e)
        {
            bool bHasData = (e.length_ > 0);

            if (bHasData)
            {
                lock (this)
                {
                    // A lap counts only on the edge into the active level: current at
                    // lapWantHigh_, previous not. With no lane inversion, low then high sends a
                    // lap, while high then high sends nothing, so a car held over the sensor
                    // counts once.
                    for (int i = 0; i < lapPins_.Count; i++)
                    {
                        if (lapPins_[i] != null)
                        {
                            if ((lapPins_[i].IsCurHigh(connection_.Port) == lapWantHigh_) &&
                                (lapPins_[i].IsLastHigh(connection_.Port) != lapWantHigh_))
                            {
                                double time = raceTimer_[i].Time;

                                LogMsg(5, (i + 1) + ") Sending lap time of: " + time);

                                // Car ids are one-based, so pin 0 reports car 1. The time is read
                                // now, before the dispatcher runs the callback.
                                LapData ld = new LapData(i + 1, CarLocation.Main, 0, null);
                                uiDispatcher_.BeginInvoke(
                                    new ParallelProtocolThreadDelegate(this.MainThreadParallelProtocolDataReceived),
                                    new object[] { new ProtocolEventArgs((int)RaceEvents.EventType.LAP, time, ld) });


                            }
                        }
                    }

                    for (int i = 0; i < pitPins_.Count; i++)
                    {
                        if (pitPins_[i] != null)
                        {
                            // A pit pin still at its active level keeps its countdown running so
                            // the heartbeat can reach NOT_PITTING; any inactive sample resets it
                            // to PIT_ENTER.
                            if (pitPins_[i].IsCurHigh(connection_.Port) == lapWantHigh_)
                            {
                                if (pitPins_[i].IsLastHigh(connection_.Port) != lapWantHigh_)
                                {
                                    // A pit pin is reported as a lap only when useLapsForPits_ is
                                    // zero and usePitsAsLaps_ is set; the time comes from the race
                                    // timer with the same index.
                                    if (config_.useLapsForPits_ == 0)
                                    {
                                        if (config_.usePitsAsLaps_ != 0)
                                        {
                                            double time = raceTimer_[i].Time;

                                            LogMsg(5, (i + 1) + ") Pit Pin Sending lap time of: " + time);

                                            LapData ld = new LapData(i + 1, CarLocation.Main, 0, null);
                                            uiDispatcher_.BeginInvoke(
                                                new ParallelProtocolThreadDelegate(this.MainThreadParallelProtocolDataReceived),
                                                new object[] { new ProtocolEventArgs((int)RaceEvents.EventType.LAP, time, ld) });
                                        }
                                    }

                                    // Each new pit entry stops the previous fuel timer and
                                    // restarts the countdown.
                                    pitTimer_[i].Stop();
                                    pitting_[i] = (int)RaceManager.PitState.PIT_ENTER;
                                }
                            }
                            else
                            {
                                pitting_[i] = (int)RaceManager.PitState.PIT_ENTER;
                            }
                        }
                        else
                        {
                            pitting_[i] = (int)RaceManager.PitState.PIT_ENTER;
                        }
                    }

                    // The call button fires on release, a high-to-low edge, with no inversion
                    // applied.
                    if (callbuttonPin_ != null)
                    {
                        if (callbuttonPin_.IsLastHigh(connection_.Port))
                        {
                            if (!callbuttonPin_.IsCurHigh(connection_.Port))
                            {
                                LogMsg(5, "Callbutton");
                                uiDispatcher_.BeginInvoke(
                                    new ParallelProtocolThreadDelegate(this.MainThreadParallelProtocolDataReceived),
                                    new object[] { new ProtocolEventArgs((int)RaceEvents.EventType.CALL, 0.0, null) });
                            }
                        }
                    }
                }
            }
            else
            {
                // A sample without data still resets any pit countdown whose pin is missing or not
                // active in both the current and the previous sample.
                lock (this)
                {
                    for (int i = 0; i < pitPins_.Count; i++)
                    {
                        if (pitPins_[i] == null || pitPins_[i].IsCurHigh(connection_.Port) != lapWantHigh_ ||
                            pitPins_[i].IsLastHigh(connection_.Port) != lapWantHigh_)
                        {
                            pitting_[i] = (int)RaceManager.PitState.PIT_ENTER;
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Every 125 ms tick posts a heartbeat event first, then steps each pit countdown by one.
		/// The tick that reaches NOT_PITTING starts that pit's fuel timer and reports nothing. On
		/// later ticks at NOT_PITTING, a FUEL event at PitBayBase carries the accumulated refuel
		/// time, so the race manager sees the total grow about every 125 ms.
		/// </summary>
		private void HeartbeatCB(object source, System.EventArgs e)
		{
            uiDispatcher_.BeginInvoke(
                new ParallelProtocolThreadDelegate(this.MainThreadParallelProtocolDataReceived),
                new object[] { new ProtocolEventArgs((int)RaceEvents.EventType.HEARTBEAT, 0.0, null) });

            lock (this)
            {
                for (int i = 0; i < pitting_.Length; i++)
                {
                    if (pitting_[i] > 0)
                    {
                        pitting_[i]--;
                        if (pitting_[i] == (int)RaceManager.PitState.NOT_PITTING)
                            pitTimer_[i].Start(); // start fuel timer if count is 0
                        continue;
                    }

                    if (pitting_[i] == (int)RaceManager.PitState.NOT_PITTING)
                    {
                        double time = pitTimer_[i].Time;
                        if (time > 0.0)
                        {
                            // need to signal fuel time
                            LogMsg(5, (i + 1) + ") Sending refuel time of: " + time);
                            CarData cd = new CarData(i + 1, CarLocation.PitBayBase, -1, CarLocation.PitBayBase, true, time, 0.0, 0.0, null);
                            uiDispatcher_.BeginInvoke(
                                new ParallelProtocolThreadDelegate(this.MainThreadParallelProtocolDataReceived),
                                new object[] { new ProtocolEventArgs((int)RaceEvents.EventType.FUEL, 0.0, cd) });
                        }
                    }
                }
            }
		}

        #endregion
    }
}
