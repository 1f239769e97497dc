/*
 * Drives an eight-lane serial board. It sends semicolon-terminated ASCII commands for lane relays
 * and LEDs, and turns the board's replies into protocol events for the UI. Incoming bytes are
 * dropped until a heartbeat opcode appears, then buffered up to each terminator and dispatched on
 * their first byte to a Handle method, which returns how many bytes it consumed. Handlers and
 * timer callbacks run off the UI thread, so they post ProtocolEventArgs through the dispatcher to
 * MainThreadTitusProtocolDataReceived, which raises EventCB_. Power calls remember master and
 * per-lane state so that lane relays follow the master switch, and InvertRelay swaps the on and
 * off commands.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace RaceCoordinator
{
    public class TitusProtocol : DefaultCommunicationProtocol
    {
        /// <summary>
        /// Tag passed to the logger with every message from this class.
        /// </summary>
        const string DEBUG_FILE = "TitusProto";
        /// <summary>
        /// Sizes every per-lane array and is passed to the base class as its device count.
        /// </summary>
        const int MAX_LANES = 8;
        const int MAX_RECEIVE_SIZE = 256;

        private Logger log_ = Logger.GetInstance();
        private bool isDisposed_ = false;

        private Dispatcher uiDispatcher_;
        private TitusConfig config_;
        private SerialConnection connection_;

        /// <summary>
        /// Open sends these two commands, in this order, after the port opens.
        /// </summary>
        private byte[] RESET_COMMAND = { (byte)'R', (byte)'E', (byte)'S', (byte)'E', (byte)'T', (byte)';' };
        private byte[] GET_INFO_COMMAND = { (byte)'G', (byte)'I', (byte)';' };

        /// <summary>
        /// A relay command is 'B', the lane digit, '1' for on or '0' for off, then the terminator.
        /// </summary>
        private byte[] RELAY_1_ON = { (byte)'B', (byte)'1', (byte)'1', (byte)';' };
        private byte[] RELAY_2_ON = { (byte)'B', (byte)'2', (byte)'1', (byte)';' };
        private byte[] RELAY_3_ON = { (byte)'B', (byte)'3', (byte)'1', (byte)';' };
        private byte[] RELAY_4_ON = { (byte)'B', (byte)'4', (byte)'1', (byte)';' };
        private byte[] RELAY_5_ON = { (byte)'B', (byte)'5', (byte)'1', (byte)';' };
        private byte[] RELAY_6_ON = { (byte)'B', (byte)'6', (byte)'1', (byte)';' };
        private byte[] RELAY_7_ON = { (byte)'B', (byte)'7', (byte)'1', (byte)';' };
        private byte[] RELAY_8_ON = { (byte)'B', (byte)'8', (byte)'1', (byte)';' };

        private byte[] RELAY_1_OFF = { (byte)'B', (byte)'1', (byte)'0', (byte)';' };
        private byte[] RELAY_2_OFF = { (byte)'B', (byte)'2', (byte)'0', (byte)';' };
        private byte[] RELAY_3_OFF = { (byte)'B', (byte)'3', (byte)'0', (byte)';' };
        private byte[] RELAY_4_OFF = { (byte)'B', (byte)'4', (byte)'0', (byte)';' };
        private byte[] RELAY_5_OFF = { (byte)'B', (byte)'5', (byte)'0', (byte)';' };
        private byte[] RELAY_6_OFF = { (byte)'B', (byte)'6', (byte)'0', (byte)';' };
        private byte[] RELAY_7_OFF = { (byte)'B', (byte)'7', (byte)'0', (byte)';' };
        private byte[] RELAY_8_OFF = { (byte)'B', (byte)'8', (byte)'0', (byte)';' };

        /// <summary>
        /// A light command uses the same layout as the relay commands but starts with 'A'.
        /// </summary>
        private byte[] LIGHT_1_ON = { (byte)'A', (byte)'1', (byte)'1', (byte)';' };
        private byte[] LIGHT_2_ON = { (byte)'A', (byte)'2', (byte)'1', (byte)';' };
        private byte[] LIGHT_3_ON = { (byte)'A', (byte)'3', (byte)'1', (byte)';' };
        private byte[] LIGHT_4_ON = { (byte)'A', (byte)'4', (byte)'1', (byte)';' };
        private byte[] LIGHT_5_ON = { (byte)'A', (byte)'5', (byte)'1', (byte)';' };
        private byte[] LIGHT_6_ON = { (byte)'A', (byte)'6', (byte)'1', (byte)';' };
        private byte[] LIGHT_7_ON = { (byte)'A', (byte)'7', (byte)'1', (byte)';' };
        private byte[] LIGHT_8_ON = { (byte)'A', (byte)'8', (byte)'1', (byte)';' };

        private byte[] LIGHT_1_OFF = { (byte)'A', (byte)'1', (byte)'0', (byte)';' };
        private byte[] LIGHT_2_OFF = { (byte)'A', (byte)'2', (byte)'0', (byte)';' };
        private byte[] LIGHT_3_OFF = { (byte)'A', (byte)'3', (byte)'0', (byte)';' };
        private byte[] LIGHT_4_OFF = { (byte)'A', (byte)'4', (byte)'0', (byte)';' };
        private byte[] LIGHT_5_OFF = { (byte)'A', (byte)'5', (byte)'0', (byte)';' };
        private byte[] LIGHT_6_OFF = { (byte)'A', (byte)'6', (byte)'0', (byte)';' };
        private byte[] LIGHT_7_OFF = { (byte)'A', (byte)'7', (byte)'0', (byte)';' };
        private byte[] LIGHT_8_OFF = { (byte)'A', (byte)'8', (byte)'0', (byte)';' };

        /// <summary>
        /// Each incoming message ends with TERMINATOR, and its first byte is one of the opcodes
        /// below, which HandleData matches.
        /// </summary>
        private byte TERMINATOR = (byte)';';
        private byte HEARTBEAT = (byte)'H';
        private byte OKAY = (byte)'O';
        private byte CALLSWITCH = (byte)'C';
        private byte ARDUINO_CALLBUTTON = (byte)'B';
        private byte LAP = (byte)'S';
        private byte ARDUINO_LAP = (byte)'L';

        /// <summary>
        /// Both are bases for ASCII digits: a state digit minus PIN_STATE gives 0 or 1, and a lane
        /// digit minus LAP_LANE1 gives the zero-based lane ('3' gives 2).
        /// </summary>
        private byte PIN_STATE = (byte)'0';
        private byte LAP_LANE1 = (byte)'1';

        /// <summary>
        /// Holds the message being assembled from the first byte up to its terminator;
        /// bytesReceived_ is its current length.
        /// </summary>
        private byte[] receiveBuffer_;
        private int bytesReceived_;
        /// <summary>
        /// False until a heartbeat opcode has been seen, and reset to false on a framing error;
        /// while it is false, DataReceived drops incoming bytes.
        /// </summary>
        private bool heartBeatReceived_;
        /// <summary>
        /// Serialises DataReceived, which may be entered from different threads.
        /// </summary>
        private readonly Object receiveLock_ = new Object();

        /// <summary>
        /// raceTimer_ gives the lap times that are reported; lastLapTimes_ keeps each lane's last
        /// board timestamp, which is used only for logging.
        /// </summary>
        private RaceTimer[] raceTimer_;
        private int[] lastLapTimes_;

        /// <summary>
        /// lapHigh_ and pitTimer_ are shared between HandleArduinoLap and RefuelCB, and both are
        /// touched only under refuelLock_.
        /// </summary>
        private Multimedia.Timer refuelTimer_;
        private readonly Object refuelLock_ = new Object();
        private bool[] lapHigh_;
        private RaceTimer[] pitTimer_;

        /// <summary>
        /// Watchdog that fires HeartBeatLostCB if no heartbeat restarts it within its period.
        /// </summary>
        private Multimedia.Timer heartbeatTimer_;

        /// <summary>
        /// Matches MainThreadTitusProtocolDataReceived so that events can be posted to the UI
        /// dispatcher.
        /// </summary>
        private delegate void TitusProtocolThreadDelegate(ProtocolEventArgs args);

        /// <summary>
        /// firstPower_ and firstLanePower_ stay true until the first unforced master or lane
        /// command, which lets the first command act whatever the other switch says; masterPower_
        /// and lanePower_ hold the last requested state.
        /// </summary>
        private bool firstPower_;
        private bool masterPower_;
        private bool[] firstLanePower_;
        private bool[] lanePower_;

        /// <summary>
        /// This declares a separate event from the base one, and it is the event this class raises.
        /// </summary>
        public override event ProtocolEventHandler EventCB_;

        public TitusProtocol(
            string startDir,
            Dispatcher uiDispatcher,
            TitusConfig config)
            : base(MAX_LANES, false, false, /* no flipping */
                   new Dictionary<int, int>() /* no offsets */)
        {
            uiDispatcher_ = uiDispatcher;
            config_ = config;

            raceTimer_ = new RaceTimer[MAX_LANES];
            lastLapTimes_ = new int[MAX_LANES];
            lapHigh_ = new bool[MAX_LANES];
            pitTimer_ = new RaceTimer[MAX_LANES];
            for (int index = 0; index < raceTimer_.Length; index++)
            {
                raceTimer_[index] = new RaceTimer();
                pitTimer_[index] = new RaceTimer();
                lastLapTimes_[index] = 0;
                lapHigh_[index] = false;
            }

            // Periodic timer that calls RefuelCB every 125 ms while it runs.
            refuelTimer_ = new Multimedia.Timer();
            refuelTimer_.Resolution = 0;
            refuelTimer_.Mode = Multimedia.TimerMode.Periodic;
            refuelTimer_.Period = 125;
            refuelTimer_.Tick += new System.EventHandler(this.RefuelCB);

            receiveBuffer_ = new byte[MAX_RECEIVE_SIZE];
            bytesReceived_ = 0;
            heartBeatReceived_ = false;

            firstPower_ = true;
            masterPower_ = false;
            firstLanePower_ = new bool[MAX_LANES];
            lanePower_ = new bool[MAX_LANES];
            for (int index = 0; index < firstLanePower_.Length; index++)
            {
                firstLanePower_[index] = true;
                lanePower_[index] = false;
            }

            // A 5000 ms period means the connection counts as lost when 5 seconds pass with no
            // heartbeat.
            heartbeatTimer_ = new Multimedia.Timer();
            heartbeatTimer_.Resolution = 0;
            heartbeatTimer_.Mode = Multimedia.TimerMode.Periodic;
            heartbeatTimer_.Period = 5000;
            heartbeatTimer_.Tick += new System.EventHandler(this.HeartBeatLostCB);

            // Only the port and baud rate come from config; the framing is fixed at 8 data bits,
            // no parity and one stop bit.
            connection_ = new SerialConnection(
                                    config_.COMPort,
                                    config_.BaudRate,
                                    Parity.None,
                                    8,
                                    StopBits.One,
                                    null);
            connection_.DataReceived_ += new DataReceivedEventHandler(this.DataReceived);
        }

        #region Clean up members

        ~TitusProtocol()
        {
            // A finalizer must not touch other managed objects, so it passes false and leaves
            // connection_ alone.
            Dispose(false);
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the first call with disposing true disposes and clears connection_. isDisposed_ is
        /// set either way, so later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed_)
            {
                heartbeatTimer_.Stop();
                refuelTimer_.Stop();
                if (disposing)
                {
                    connection_.Dispose();
                    connection_ = null;
                }
            }
            isDisposed_ = true;
        }

        #endregion Clean up members

        public override bool Heartbeat()
        {
            // True while the watchdog is still running. The watchdog stops when HeartBeatLostCB
            // fires.
            return heartbeatTimer_.IsRunning;
        }

        #region Helper functions

        private void LogMsg(int level, String msg)
        {
            log_.LogMsg(level, DEBUG_FILE, msg);
        }

        #endregion Helper functions

        #region public API

        /// <summary>
        /// Returns false without sending anything if the port fails to open.
        /// </summary>
        public override bool Open()
        {
            LogMsg(5 /* Info */, "Opening Titus Communication");

            if (connection_.Open())
            {
                LogMsg(5 /* Info */, "Sending RESET and GI");

                connection_.SendData(RESET_COMMAND);
                connection_.SendData(GET_INFO_COMMAND);
                refuelTimer_.Start();

                return true;
            }

            return false;
        }

        public override bool HasPerLaneRelays()
        {
            return true;
        }

        /// <summary>
        /// lane is a CarLocation lane value (Lane1 to Lane8), so callers add a 0-based lane to Lane1.
        /// </summary>
        private void SetLaneLedOff(int lane)
        {
            switch (lane)
            {
                case (int)CarLocation.Lane1:
                    connection_.SendData(LIGHT_1_OFF);
                    break;

                case (int)CarLocation.Lane2:
                    connection_.SendData(LIGHT_2_OFF);
                    break;

                case (int)CarLocation.Lane3:
                    connection_.SendData(LIGHT_3_OFF);
                    break;

                case (int)CarLocation.Lane4:
                    connection_.SendData(LIGHT_4_OFF);
                    break;

                case (int)CarLocation.Lane5:
                    connection_.SendData(LIGHT_5_OFF);
                    break;

                case (int)CarLocation.Lane6:
                    connection_.SendData(LIGHT_6_OFF);
                    break;

                case (int)CarLocation.Lane7:
                    connection_.SendData(LIGHT_7_OFF);
                    break;

                case (int)CarLocation.Lane8:
                    connection_.SendData(LIGHT_8_OFF);
                    break;
            }
        }

        private void SetLaneLedOn(int lane)
        {
            switch (lane)
            {
                case (int)CarLocation.Lane1:
                    connection_.SendData(LIGHT_1_ON);
                    break;

                case (int)CarLocation.Lane2:
                    connection_.SendData(LIGHT_2_ON);
                    break;

                case (int)CarLocation.Lane3:
                    connection_.SendData(LIGHT_3_ON);
                    break;

                case (int)CarLocation.Lane4:
                    connection_.SendData(LIGHT_4_ON);
                    break;

                case (int)CarLocation.Lane5:
                    connection_.SendData(LIGHT_5_ON);
                    break;

                case (int)CarLocation.Lane6:
                    connection_.SendData(LIGHT_6_ON);
                    break;

                case (int)CarLocation.Lane7:
                    connection_.SendData(LIGHT_7_ON);
                    break;

                case (int)CarLocation.Lane8:
                    connection_.SendData(LIGHT_8_ON);
                    break;
            }
        }

        /// <summary>
        /// If the call is not forced and InvertRelay is set, it hands off to SetLanePowerOn with
        /// force true, so the inversion happens once and does not bounce back. For example, with
        /// InvertRelay 1, SetLanePowerOff(lane, false) sends the lane's RELAY_ON command.
        /// </summary>
        private void SetLanePowerOff(int lane, bool force)
        {
            if (!force && config_.InvertRelay != 0)
            {
                SetLanePowerOn(lane, true);
                return;
            }

            switch (lane)
            {
                case (int)CarLocation.Lane1:
                    connection_.SendData(RELAY_1_OFF);
                    break;

                case (int)CarLocation.Lane2:
                    connection_.SendData(RELAY_2_OFF);
                    break;

                case (int)CarLocation.Lane3:
                    connection_.SendData(RELAY_3_OFF);
                    break;

                case (int)CarLocation.Lane4:
                    connection_.SendData(RELAY_4_OFF);
                    break;

                case (int)CarLocation.Lane5:
                    connection_.SendData(RELAY_5_OFF);
                    break;

                case (int)CarLocation.Lane6:
                    connection_.SendData(RELAY_6_OFF);
                    break;

                case (int)CarLocation.Lane7:
                    connection_.SendData(RELAY_7_OFF);
                    break;

                case (int)CarLocation.Lane8:
                    connection_.SendData(RELAY_8_OFF);
                    break;
            }
        }

        /// <summary>
        /// This mirrors SetLanePowerOff. With InvertRelay set and force false, it sends the lane's
        /// RELAY_OFF command.
        /// </summary>
        private void SetLanePowerOn(int lane, bool force)
        {
            if (!force && config_.InvertRelay != 0)
            {
                SetLanePowerOff(lane, true);
                return;
            }

            switch (lane)
            {
                case (int)CarLocation.Lane1:
                    connection_.SendData(RELAY_1_ON);
                    break;

                case (int)CarLocation.Lane2:
                    connection_.SendData(RELAY_2_ON);
                    break;

                case (int)CarLocation.Lane3:
                    connection_.SendData(RELAY_3_ON);
                    break;

                case (int)CarLocation.Lane4:
                    connection_.SendData(RELAY_4_ON);
                    break;

                case (int)CarLocation.Lane5:
                    connection_.SendData(RELAY_5_ON);
                    break;

                case (int)CarLocation.Lane6:
                    connection_.SendData(RELAY_6_ON);
                    break;

                case (int)CarLocation.Lane7:
                    connection_.SendData(RELAY_7_ON);
                    break;

                case (int)CarLocation.Lane8:
                    connection_.SendData(RELAY_8_ON);
                    break;
            }
        }

        /// <summary>
        /// master is true when the request comes from a master PowerOn or PowerOff. force here
        /// means bypass the remembered state; it is not passed on, so the relay helpers always get
        /// false and InvertRelay always applies.
        /// </summary>
        private void SetLanePower(int lane, bool on, bool master, bool force)
        {
            if (lane < lanePower_.Length)
            {
                // A master request powers the lane only if the lane has never been set on its own,
                // or its own switch is on, or force is set, so a lane switched off stays off when
                // the master comes on. It does not change the lane flags.
                if (master)
                {
                    if (on && ((firstLanePower_[lane] || lanePower_[lane]) || force))
                    {
                        LogMsg(5 /* Info */, "*Lane Power " + true + ": " + lane);
                        SetLanePowerOn((int)CarLocation.Lane1 + lane, false);
                    }
                    else
                    {
                        LogMsg(5 /* Info */, "*Lane Power " + false + ": " + lane);
                        SetLanePowerOff((int)CarLocation.Lane1 + lane, false);
                    }
                }
                else
                {
                    // A lane request powers the lane only if the master has never been set, or the
                    // master is on, or force is set. For example, with the master off, PowerOn(2,
                    // false) sends off but records lanePower_[2] = true, so a later master on
                    // powers lane 2.
                    if (on && ((firstPower_ || masterPower_) || force))
                    {
                        LogMsg(5 /* Info */, "**Lane Power (" + on + ") " + true + ": " + lane);
                        SetLanePowerOn((int)CarLocation.Lane1 + lane, false);
                    }
                    else
                    {
                        LogMsg(5 /* Info */, "**Lane Power (" + on + ") " + false + ": " + lane);
                        SetLanePowerOff((int)CarLocation.Lane1 + lane, false);
                    }

                    // Forced requests change the relay without changing the remembered lane state.
                    if (!force)
                    {
                        firstLanePower_[lane] = false;
                        lanePower_[lane] = on;
                    }
                }
            }
        }

        public override void PowerOn(int lane, bool force)
        {
            // A negative lane means the master switch. It acts on the first call, when the master
            // is off, or when forced; repeated unforced master-on calls do nothing.
            if (lane < 0)
            {
                LogMsg(5 /* Info */, "Setting Master power: " + firstPower_ + " and " + masterPower_);
                if ((firstPower_ || !masterPower_) || force)
                {
                    LogMsg(5 /* Info */, "Master Power On, force: " + force);
                    for (int index = 0; index < lanePower_.Length; index++)
                    {
                        SetLanePower(index, true, true, force);
                    }

                    // Only unforced calls update the master state, so a forced call changes relays
                    // but leaves the next unforced decision as it was.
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

        public override void PowerOff(int lane, bool force)
        {
            if (lane < 0)
            {
                // It acts on the first call, when the master is on, or when forced; an unforced
                // off while the master is already off does nothing.
                if ((firstPower_ || masterPower_) || force)
                {
                    LogMsg(5 /* Info */, "Master Power Off, force: " + force);
                    for (int index = 0; index < lanePower_.Length; index++)
                    {
                        SetLanePower(index, false, true, force);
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
        /// The arguments are not used. It starts the connection and then all eight lane timers,
        /// whose elapsed time becomes each lap's reported time.
        /// </summary>
        public override void StartTimer(
            List<LocationData> locationData,
            List<PaceCarData> ghostData,
            bool startBehind)
        {
            connection_.Start();
            for (int index = 0; index < raceTimer_.Length; index++)
            {
                raceTimer_[index].Start();
            }
        }

        /// <summary>
        /// Turns on the LEDs for lanes 1, 3 and 5 and off those for 2 and 4, then reads every lane
        /// timer. times[0] gets eight elapsed times and times[1] stays empty.
        /// </summary>
        public override List<double>[] StopTimer()
        {
            SetLaneLedOn((int)CarLocation.Lane1);
            SetLaneLedOff((int)CarLocation.Lane2);
            SetLaneLedOn((int)CarLocation.Lane3);
            SetLaneLedOff((int)CarLocation.Lane4);
            SetLaneLedOn((int)CarLocation.Lane5);

            List<double>[] times = new List<double>[2];
            times[0] = new List<double>();
            times[1] = new List<double>();

            for (int index = 0; index < raceTimer_.Length; index++)
            {
                times[0].Add(raceTimer_[index].Time);
            }

            return times;
        }

        /// <summary>
        /// Does the same LED pattern and timer readout as StopTimer.
        /// </summary>
        public override List<double>[] PauseTimer()
        {
            SetLaneLedOn((int)CarLocation.Lane1);
            SetLaneLedOff((int)CarLocation.Lane2);
            SetLaneLedOn((int)CarLocation.Lane3);
            SetLaneLedOff((int)CarLocation.Lane4);
            SetLaneLedOn((int)CarLocation.Lane5);

            List<double>[] times = new List<double>[2];
            times[0] = new List<double>();
            times[1] = new List<double>();

            for (int index = 0; index < raceTimer_.Length; index++)
            {
                times[0].Add(raceTimer_[index].Time);
            }

            return times;
        }

        /// <summary>
        /// Only index -1 has an effect: it turns off the LEDs for lanes 1 to 5, whatever on is.
        /// </summary>
        public override void SetOffLamp(int index, bool on)
        {
            if (index == -1)
            {
                for (int lane = 0; lane < 5; lane++)
                {
                    SetLaneLedOff((int)CarLocation.Lane1 + lane);
                }
            }
        }

        /// <summary>
        /// Indices 0 to 4 light the LED in reverse order, so index 0 lights lane 5 and index 4
        /// lights lane 1. Off requests and other indices are ignored.
        /// </summary>
        public override void SetStagingLamp(int index, bool on)
        {
            if (index >= 0 && index <= 4)
            {
                if (on)
                {
                    SetLaneLedOn((int)CarLocation.Lane5 - index);
                }
            }
        }

        /// <summary>
        /// Only an on request with index -1 acts, and it turns off the same five LEDs that
        /// SetOffLamp clears.
        /// </summary>
        public override void SetGoLamp(int index, bool on)
        {
            if (on && index == -1)
            {
                for (int lane = 0; lane < 5; lane++)
                {
                    SetLaneLedOff((int)CarLocation.Lane1 + lane);
                }
            }
        }

        #endregion public API

        #region Incoming Data handler thread

        /// <summary>
        /// This runs on the UI thread. With no subscriber, the event is dropped.
        /// </summary>
        private void MainThreadTitusProtocolDataReceived(ProtocolEventArgs args)
        {
            if (EventCB_ != null)
            {
                switch (args.type_)
                {
                    case ProtocolEventArgs.EventType.LAP:
                        {
                            // For a lap, the subscriber's return value is a refuel time. A
                            // positive value is sent straight back as a REFUEL event for the same
                            // car id at CarLocation.Main.
                            double refuelTime = EventCB_(this, args);

                            if (refuelTime > 0)
                            {
                                LapData lapData = args.context_ as LapData;
                                CarData refuelData = new CarData(
                                                            lapData.id_,
                                                            CarLocation.Main, -1,
                                                            CarLocation.Main, false,
                                                            refuelTime, 1, 1,
                                                            null);

                                EventCB_(this, new ProtocolEventArgs(ProtocolEventArgs.EventType.REFUEL, 0, refuelData));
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
        /// Converts one uppercase hex digit to its value: '7' gives 7 and 'C' gives 12. Only '0' to
        /// '9' and 'A' to 'F' give values from 0 to 15.
        /// </summary>
        private byte ConvertAscciToByte(byte asccii)
        {
            if (asccii > (byte)'9')
            {
                return (byte)(10 + (asccii - (byte)'A'));
            }
            return (byte)(asccii - (byte)'0');
        }

        /// <summary>
        /// Runs on the timer thread. For each lane whose lap sensor is high with a positive pit
        /// time, it posts that elapsed pit time as a REFUEL event for car lane + 1 at PitBayBase.
        /// </summary>
        private void RefuelCB(object sender, EventArgs e)
        {
            lock (refuelLock_)
            {
                for (int lane = 0; lane < lapHigh_.Length; lane++)
                {
                    if (lapHigh_[lane])
                    {
                        double currTime = pitTimer_[lane].Time;

                        if (currTime > 0)
                        {
                            CarData refuelData = new CarData(
                                                            lane + 1,
                                                            CarLocation.PitBayBase, -1,
                                                            CarLocation.PitBayBase,
                                                            true,
                                                            currTime, 0, 0,
                                                            null);

                            uiDispatcher_.BeginInvoke(
                                    new TitusProtocolThreadDelegate(MainThreadTitusProtocolDataReceived),
                                    new Object[] { new ProtocolEventArgs(ProtocolEventArgs.EventType.REFUEL, 0, refuelData) });
                        }
                    }
                }
            }
        }

        private void HeartBeatLostCB(object sender, EventArgs e)
        {
            // Stopping the watchdog first means each silence is reported once; the next heartbeat
            // starts it again.
            heartbeatTimer_.Stop();
            uiDispatcher_.BeginInvoke(
                        new TitusProtocolThreadDelegate(MainThreadTitusProtocolDataReceived),
                        new Object[] { new ProtocolEventArgs(ProtocolEventArgs.EventType.CONNECTION_LOST, 0, null) });
        }

        /// <summary>
        /// Needs 11 bytes. Returning 0 when the message is short keeps the bytes buffered, so a
        /// short "H;" stays in the buffer and more bytes are appended to it.
        /// </summary>
        private int HandleHeartbeat(int firstByte, int length)
        {
            if (length < 11)
            {
                LogMsg(6 /* WARN */, "Heartbeat data has too few bytes");
                return 0;
            }

            LogMsg(5 /* Info */, "Sending heartbeat");
            uiDispatcher_.BeginInvoke(
                                new TitusProtocolThreadDelegate(MainThreadTitusProtocolDataReceived),
                                new Object[] { new ProtocolEventArgs(ProtocolEventArgs.EventType.HEARTBEAT, 0, null) });

            // Stop followed by Start restarts the 5-second countdown.
            heartbeatTimer_.Stop();
            heartbeatTimer_.Start();

            return 11;

        }

        /// <summary>
        /// A two-byte message, the opcode and the terminator, sent on as a PAGE_SWITCH event.
        /// </summary>
        private int HandleCallbutton(int firstByte, int length)
        {
            if (length < 2)
            {
                LogMsg(6 /* WARN */, "Callbutton data has too few bytes");
                return 0;
            }

            LogMsg(5 /* Info */, "Handling Callbutton");
            uiDispatcher_.BeginInvoke(
                        new TitusProtocolThreadDelegate(MainThreadTitusProtocolDataReceived),
                        new Object[] { new ProtocolEventArgs(ProtocolEventArgs.EventType.PAGE_SWITCH, 0, null) });
            return 2;
        }

        private int HandleCallSwitch(int firstByte, int length)
        {
            if (length < 3)
            {
                LogMsg(6 /* WARN */, "CallSwitch data has too few bytes");
                return 0;
            }

            // A second byte equal to '0' reports power on; any other byte reports power off.
            if (receiveBuffer_[firstByte + 1] == PIN_STATE)
            {
                LogMsg(5 /* Info */, "Handling CallSwitch -- Power On");
                uiDispatcher_.BeginInvoke(
                            new TitusProtocolThreadDelegate(MainThreadTitusProtocolDataReceived),
                            new Object[] { new ProtocolEventArgs(ProtocolEventArgs.EventType.CALLSWITCH_POWER_ON, 0, null) });
            }
            else
            {
                LogMsg(5 /* Info */, "Handling CallSwitch -- Power Off");
                uiDispatcher_.BeginInvoke(
                            new TitusProtocolThreadDelegate(MainThreadTitusProtocolDataReceived),
                            new Object[] { new ProtocolEventArgs(ProtocolEventArgs.EventType.CALLSWITCH_POWER_OFF, 0, null) });
            }

            return 3;
        }

        /// <summary>
        /// Message layout: the opcode, a lane digit, eight hex digits of board time with the most
        /// significant first, then the terminator, for 11 bytes in all.
        /// </summary>
        private int HandleLap(int firstByte, int length)
        {
            if (length < 11)
            {
                LogMsg(6 /* WARN */, "Lap data has too few bytes");
                return 0;
            }

            int newLane = receiveBuffer_[firstByte + 1] - LAP_LANE1;
            // Each digit fills one 4-bit slot. For example, the digits "00000ABC" give 0xABC,
            // which is 2748.
            int currTime = (
                                ((ConvertAscciToByte(receiveBuffer_[firstByte + 2]) << 28) |
                                (ConvertAscciToByte(receiveBuffer_[firstByte + 3]) << 24) |
                                (ConvertAscciToByte(receiveBuffer_[firstByte + 4]) << 20) |
                                (ConvertAscciToByte(receiveBuffer_[firstByte + 5]) << 16) |
                                (ConvertAscciToByte(receiveBuffer_[firstByte + 6]) << 12) |
                                (ConvertAscciToByte(receiveBuffer_[firstByte + 7]) << 8) |
                                (ConvertAscciToByte(receiveBuffer_[firstByte + 8]) << 4) |
                                (ConvertAscciToByte(receiveBuffer_[firstByte + 9])))
                            );

            // The difference from the lane's previous board timestamp is only logged; the reported
            // time comes from raceTimer_.
            if (newLane >= 0 && newLane < raceTimer_.Length)
            {
                int timeDiff = currTime - lastLapTimes_[newLane];
                lastLapTimes_[newLane] = currTime;

                double myTime = raceTimer_[newLane].Time;

                LapData lapData = new LapData(newLane + 1, CarLocation.Main, 0, null);

                uiDispatcher_.BeginInvoke(
                                    new TitusProtocolThreadDelegate(MainThreadTitusProtocolDataReceived),
                                    new Object[] { new ProtocolEventArgs(ProtocolEventArgs.EventType.LAP, myTime, lapData) });
                LogMsg(5 /* Info */, "Lap on " + (newLane + 1) + " -- my Time: " + myTime + ", their time: " + (timeDiff / 1000.0));
            }
            else
            {
                LogMsg(7 /* Error */, "Bad lane for lap data: " + (newLane + 1));
            }

            return 11;
        }

        /// <summary>
        /// Message layout: the opcode, a lane digit, a state digit ('1' means high), then the
        /// terminator, for 4 bytes.
        /// </summary>
        private int HandleArduinoLap(int firstByte, int length)
        {
            if (length < 4)
            {
                LogMsg(6 /* WARN */, "Arduino Lap data has too few bytes");
                return 0;
            }

            int newLane = receiveBuffer_[firstByte + 1] - LAP_LANE1;
            bool lapHigh = (receiveBuffer_[firstByte + 2] - PIN_STATE) == 1;

            if (newLane >= 0 && newLane < raceTimer_.Length)
            {
                // Takes the lock that RefuelCB holds, so the sensor state and pit timer change
                // together.
                lock (refuelLock_)
                {
                    // Only a change of state acts, so a repeated high reports no second lap. A
                    // rising edge reports a lap and starts the pit timer, and a falling edge stops
                    // it.
                    if (lapHigh_[newLane] != lapHigh)
                    {
                        lapHigh_[newLane] = lapHigh;
                        if (lapHigh_[newLane])
                        {
                            double myTime = raceTimer_[newLane].Time;

                            LapData lapData = new LapData(newLane + 1, CarLocation.Main, 0, null);

                            uiDispatcher_.BeginInvoke(
                                                new TitusProtocolThreadDelegate(MainThreadTitusProtocolDataReceived),
                                                new Object[] { new ProtocolEventArgs(ProtocolEventArgs.EventType.LAP, myTime, lapData) });

                            LogMsg(5 /* Info */, "Lap on " + (newLane + 1) + " -- Time: " + myTime);

                            pitTimer_[newLane].Start();
                        }
                        else
                        {
                            pitTimer_[newLane].Stop();
                        }
                    }
                }
            }
            else
            {
                LogMsg(7 /* Error */, "Bad lane for arduino lap data: " + (newLane + 1));
            }

            return 4;
        }

        /// <summary>
        /// Both a well-formed "OK;" and a malformed reply consume 3 bytes, so either way the buffer
        /// is cleared.
        /// </summary>
        private int HandleOkay(int firstByte, int length)
        {
            if (length < 3)
            {
                LogMsg(6 /* WARN */, "Okay data has too few bytes");
                return 0;
            }

            if (receiveBuffer_[firstByte + 1] == (byte)'K')
            {
                return 3;
            }

            LogMsg(7 /* Error */, "Ingoring malformed Okay message");
            return 3;
        }

        /// <summary>
        /// Messages always start at offset 0. The result is the number of bytes consumed, 0 to wait
        /// for more bytes, or -1 to discard an unknown opcode.
        /// </summary>
        private int HandleData()
        {
            string data = "";
            for (int index = 0; index < bytesReceived_; index++)
            {
                data += receiveBuffer_[index].ToString("X2") + " ";
            }
            LogMsg(1, "Handle Data: '" + data + "'");

            int readBytes = -1;
            if (receiveBuffer_[0] == HEARTBEAT)
            {
                readBytes = HandleHeartbeat(0, bytesReceived_);
            }
            else if (receiveBuffer_[0] == LAP)
            {
                readBytes = HandleLap(0, bytesReceived_);
            }
            else if (receiveBuffer_[0] == ARDUINO_LAP)
            {
                readBytes = HandleArduinoLap(0, bytesReceived_);
            }
            else if (receiveBuffer_[0] == CALLSWITCH)
            {
                readBytes = HandleCallSwitch(0, bytesReceived_);
            }
            else if (receiveBuffer_[0] == ARDUINO_CALLBUTTON)
            {
                readBytes = HandleCallbutton(0, bytesReceived_);
            }
            else if (receiveBuffer_[0] == OKAY)
            {
                readBytes = HandleOkay(0, bytesReceived_);
            }
            else
            {
                LogMsg(7 /* Error */, "Unknown opcode, skipping " + bytesReceived_ + " bytes");
                readBytes = -1;
            }

            return readBytes;
        }

        private void DataReceived(Object sender, DataReceivedEventArgs e)
        {
            // Lock so data doesn't show up from multiple threads.
            lock (receiveLock_)
            {
                String rxData = Utils.ByteArrayToString(e.dataBuffer_, e.length_);
                LogMsg(1 /* Verbose */, "DataReceived: " + rxData);

                for (int index = 0; index < e.length_; index++)
                {
                    // Before synchronisation, every byte up to the first heartbeat opcode is
                    // dropped. That opcode then becomes the first byte of the buffer, and the
                    // watchdog starts.
                    if (!heartBeatReceived_)
                    {
                        if (e.dataBuffer_[index] == HEARTBEAT)
                        {
                            heartbeatTimer_.Stop();
                            heartbeatTimer_.Start();
                            heartBeatReceived_ = true;
                        }
                        else
                        {
                            // Drop the data.
                            continue;
                        }
                    }

                    receiveBuffer_[bytesReceived_] = e.dataBuffer_[index];
                    bytesReceived_++;
                    if (e.dataBuffer_[index] == TERMINATOR)
                    {
                        int readBytes = HandleData();
                        // Both a discard (-1) and a handled message (positive) clear the whole
                        // buffer, because each message ends at the terminator just received. A
                        // result of 0 keeps the bytes so the next terminator retries the same
                        // message.
                        if (readBytes < 0)
                        {
                            bytesReceived_ = 0;
                        }
                        else if (readBytes > 0)
                        {
                            LogMsg(5, "Read " + readBytes + " of " + bytesReceived_ + " at index " + index);
                            bytesReceived_ = 0;
                        }
                    }
                    else if (bytesReceived_ > 11)
                    {
                        LogMsg(7, "Missing terminator after " + bytesReceived_ + " bytes of data, waiting for next heartbeat");
                        string data = "";
                        for (int bytesIndex = 0; bytesIndex < bytesReceived_; bytesIndex++)
                        {
                            data += receiveBuffer_[bytesIndex].ToString("X2") + " ";
                        }
                        LogMsg(7, "Discarding buffered data: '" + data + "'");
                        bytesReceived_ = 0;
                        heartBeatReceived_ = false;
                    }

                }
                LogMsg(1, "*DataReceived Exit: " + Utils.ByteArrayToString(receiveBuffer_, bytesReceived_));
            }
        }

        #endregion Incoming Data handler thread
    }
}
