/*
 * Drives a lap-counting board over an IConnection: Open sends the setup commands, and the
 * connection's DataReceived_ callback passes every incoming byte to a per-byte handler in
 * dataHandlers_. Lane letters score laps or mark pit entries. Digit bytes build up a time value
 * that a carriage return adds to every lane's hardware timer. Each line feed acts as a heartbeat
 * that settles pending pit reports and restarts the loss watchdog. All results reach the race
 * screen as ProtocolEventArgs queued with BeginInvoke onto the UI dispatcher. The hwRaceTimer_
 * array is the lock that guards the hardware timers, the useHwTimer_ flags and the digit buffer,
 * which both the receive path and StartTimer touch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RaceCoordinator
{
    /// <summary>
    /// One instance per board connection. Open must succeed before the power, timer or
    /// received-data paths do anything on the board.
    /// </summary>
    public class TrakmateProtocol : DefaultCommunicationProtocol
    {
        #region Defines
        private const string DEBUG_FILE = "Trakmate";
        #endregion

        private bool isDisposed_ = false;

        /// <summary>
        /// Call-button byte from the board; it is raised as a FLAG event.
        /// </summary>
        private const byte CALL_BUTTON_COMMAND_ = 0x57; // W

        /// <summary>
        /// The lane letters serve twice: incoming they identify the lane that saw a car, and
        /// outgoing they open setup commands (A for lane count, C for sensor, D for debounce).
        /// </summary>
        private const byte LANE1_SUB_COMMAND_ = 0x41; // A
        private const byte LANE2_SUB_COMMAND_ = 0x42; // B
        private const byte LANE3_SUB_COMMAND_ = 0x43; // C
        private const byte LANE4_SUB_COMMAND_ = 0x44; // D
        private const byte LANE5_SUB_COMMAND_ = 0x45; // E
        private const byte LANE6_SUB_COMMAND_ = 0x46; // F
        private const byte LANE7_SUB_COMMAND_ = 0x47; // G
        private const byte LANE8_SUB_COMMAND_ = 0x48; // H

        /// <summary>
        /// Line feed ends every outgoing command, and incoming it is the periodic heartbeat handled
        /// by DebounceHandler.
        /// </summary>
        private const byte LINE_FEED_COMMAND_ = 0xa;
        /// <summary>
        /// Incoming carriage return tells the board's digit run is complete and should be added to
        /// the hardware timers.
        /// </summary>
        private const byte CARRIAGE_RETURN_COMMAND_ = 0xd;

        /// <summary>
        /// Setup commands are letter, ASCII digit, line feed; InitializeBoard sends exactly one of
        /// these lane-count arrays.
        /// </summary>
        private byte[] NUM_LANES_1_COMMAND_ = { LANE1_SUB_COMMAND_, (Byte)'1', LINE_FEED_COMMAND_ };
        private byte[] NUM_LANES_2_COMMAND_ = { LANE1_SUB_COMMAND_, (Byte)'2', LINE_FEED_COMMAND_ };
        private byte[] NUM_LANES_3_COMMAND_ = { LANE1_SUB_COMMAND_, (Byte)'3', LINE_FEED_COMMAND_ };
        private byte[] NUM_LANES_4_COMMAND_ = { LANE1_SUB_COMMAND_, (Byte)'4', LINE_FEED_COMMAND_ };
        private byte[] NUM_LANES_5_COMMAND_ = { LANE1_SUB_COMMAND_, (Byte)'5', LINE_FEED_COMMAND_ };
        private byte[] NUM_LANES_6_COMMAND_ = { LANE1_SUB_COMMAND_, (Byte)'6', LINE_FEED_COMMAND_ };
        private byte[] NUM_LANES_7_COMMAND_ = { LANE1_SUB_COMMAND_, (Byte)'7', LINE_FEED_COMMAND_ };
        private byte[] NUM_LANES_8_COMMAND_ = { LANE1_SUB_COMMAND_, (Byte)'8', LINE_FEED_COMMAND_ };
        /// <summary>
        /// Sensor selection: C1 for IR, C0 otherwise.
        /// </summary>
        private byte[] IR_COMMAND_ = { LANE3_SUB_COMMAND_, (Byte)'1', LINE_FEED_COMMAND_ };
        private byte[] REED_DEAD_COMMAND_ = { LANE3_SUB_COMMAND_, (Byte)'0', LINE_FEED_COMMAND_ };
        /// <summary>
        /// The digit is overwritten in the constructor with the configured debounce value.
        /// </summary>
        private byte[] DEBOUNCE_COMMAND_ = { LANE4_SUB_COMMAND_, (Byte)'1', LINE_FEED_COMMAND_ };
        private byte[] UNKNOWN2_COMMAND_ = { (Byte)'I', (Byte)'0', LINE_FEED_COMMAND_ };

        private byte[] PAUSE_COMMAND = { (Byte)'P', LINE_FEED_COMMAND_ };
        private byte[] START_COMMAND_ = { (Byte)'S', LINE_FEED_COMMAND_ };
        /// <summary>
        /// E and R are the two relay states; PowerOn and PowerOff swap them when invertRelay_ is
        /// set.
        /// </summary>
        private byte[] ON_COMMAND_ = { (Byte)'E', LINE_FEED_COMMAND_ };
        private byte[] OFF_COMMAND_ = { (Byte)'R', LINE_FEED_COMMAND_ };

        /// <summary>
        /// Invoked on the UI thread only. For LAP events its double return is read as a fuel time.
        /// </summary>
        public override event ProtocolEventHandler EventCB_;

        private string startDir_;
        private Dispatcher uiDispatcher_;
        private IConnection connection_;
        /// <summary>
        /// Maps an incoming byte to its handler. Keys are boxed bytes, so lookups must also use
        /// byte values; an int key would never match.
        /// </summary>
        private Hashtable dataHandlers_ = new Hashtable();
        /// <summary>
        /// Per-lane time built from the board's committed digit runs. The array object itself is
        /// also the lock used across threads.
        /// </summary>
        private HwTime[] hwRaceTimer_;
        /// <summary>
        /// False until a lane's first lap after a start, stop or pause, so that first lap uses the
        /// software timer.
        /// </summary>
        private bool[] useHwTimer_;
        private RaceTimer[] raceTimer_;
        private RaceTimer[] pitTimer_;
        /// <summary>
        /// Pit state per lane: -1 never triggered, 0 after a counted lap, 1 a pit entry waiting for
        /// the next heartbeat to report its time.
        /// </summary>
        private int[] pitting_;
        /// <summary>
        /// Remaining lockout window after a detection, compared against RaceTimer readings; a
        /// detection inside the window counts as a pit entry, not a lap.
        /// </summary>
        private double[] debounceTime_;
        private RaceTimer[] debounceTimer_;
        /// <summary>
        /// firstPower_ lets the first PowerOn or PowerOff send even when masterPower_ already
        /// matches.
        /// </summary>
        private bool firstPower_;
        private bool masterPower_;
        private Logger log_ = Logger.GetInstance();
        private bool invertRelay_ = false;
        private bool useIR_ = false;
        private int numLanes_;
        private TimeHandler timeHandler_;
        private RaceTimer debugHeartbeat_;
        /// <summary>
        /// Heartbeat watchdog: each line feed restarts it, and if a whole period passes without
        /// one, HeartBeatLostCB fires.
        /// </summary>
        private Multimedia.Timer timer_;

        public TrakmateProtocol(string startDir, Dispatcher uiDispatcher, bool invertRelay, bool useIR, int debounce, int numLanes, IConnection connection) : base(numLanes, false, false, new Dictionary<int, int>())
        {
            // Hack
            if (numLanes < 1)
            {
                // Non-positive lane counts are sized as eight lanes, which also makes
                // InitializeBoard send the eight-lane command.
                numLanes = 8;
            }
            // Puts the debounce setting into the command as one ASCII digit, for example 3 becomes
            // '3'. Only 0 to 9 map onto a single digit character.
            DEBOUNCE_COMMAND_[1] = (byte)((int)'0' + debounce);

            startDir_ = startDir;
            uiDispatcher_ = uiDispatcher;
            connection_ = connection;

            // One TimeHandler is shared by all ten digit keys and is kept in a field so
            // CommitTimeHandler can read and clear its buffer.
            timeHandler_ = new TimeHandler(this);
            dataHandlers_.Add(LANE1_SUB_COMMAND_, new LapHandler(this));
            dataHandlers_.Add(LANE2_SUB_COMMAND_, new LapHandler(this));
            dataHandlers_.Add(LANE3_SUB_COMMAND_, new LapHandler(this));
            dataHandlers_.Add(LANE4_SUB_COMMAND_, new LapHandler(this));
            dataHandlers_.Add(LANE5_SUB_COMMAND_, new LapHandler(this));
            dataHandlers_.Add(LANE6_SUB_COMMAND_, new LapHandler(this));
            dataHandlers_.Add(LANE7_SUB_COMMAND_, new LapHandler(this));
            dataHandlers_.Add(LANE8_SUB_COMMAND_, new LapHandler(this));
            dataHandlers_.Add(CALL_BUTTON_COMMAND_, new CallbuttonHandler(this));
            // Line feed is routed to the heartbeat and pit-settling handler.
            dataHandlers_.Add(LINE_FEED_COMMAND_, new DebounceHandler(this));
            dataHandlers_.Add(CARRIAGE_RETURN_COMMAND_, new CommitTimeHandler(this));
            // Registers '0' through '9', each mapping to the same digit accumulator.
            for (int i = 0; i < 10; i++)
            {
                LogMsg("INFO: Adding " + ((Byte)i + '0') + " time handler");
                dataHandlers_.Add((Byte)('0' + i), timeHandler_);
            }

            // Power is assumed on at start, with firstPower_ forcing the first command through.
            firstPower_ = true;
            masterPower_ = true;
            // Subscribed before the per-lane arrays below exist. A byte delivered during
            // construction would reach handlers that index arrays that are still null.
            connection_.DataReceived_ += DataReceived;

            invertRelay_ = invertRelay;
            useIR_ = useIR;

            numLanes_ = numLanes;
            raceTimer_ = new RaceTimer[numLanes_];
            pitTimer_ = new RaceTimer[numLanes_];
            pitting_ = new int[numLanes_];
            hwRaceTimer_ = new HwTime[numLanes_];
            useHwTimer_ = new bool[numLanes_];
            debounceTimer_ = new RaceTimer[numLanes_];
            debounceTime_ = new double[numLanes_];
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                hwRaceTimer_[i] = new HwTime();
                useHwTimer_[i] = false;
                raceTimer_[i] = new RaceTimer();
                pitTimer_[i] = new RaceTimer();
                // -1 keeps the lane out of DebounceHandler's pit countdown until the lane first
                // sees a detection.
                pitting_[i] = -1;
                debounceTimer_[i] = new RaceTimer();
                debounceTime_[i] = 0.0;
                // Started once here and read by LapHandler to measure time between detections on
                // this lane.
                debounceTimer_[i].Start();
            }

            timer_ = new Multimedia.Timer();
            timer_.Resolution = 0;
            timer_.Mode = Multimedia.TimerMode.Periodic;
            // Periodic mode, but HeartBeatLostCB stops the timer, so a loss is reported once until
            // a line feed restarts it.
            timer_.Period = 5000;
            timer_.Tick += HeartBeatLostCB;

            debugHeartbeat_ = new RaceTimer();
        }

        ~TrakmateProtocol()
        {
            Dispose(false);
        }

        public override void Dispose()
        {
            Dispose(true);
        // This object will be cleaned up by the Dispose method.
        // Therefore, you should call GC.SupressFinalize to
        // take this object off the finalization queue 
        // and prevent finalization code for this object
        // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose, not the finalizer, talks to the board. The power command is
        /// sent before the connection is disposed so the track is left powered. The flag is set on
        /// either path, so a later call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if(!isDisposed_)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if(disposing)
                {
                    LogMsg("INFO: Disposing, setting power on for all lanes");
                    // force skips the masterPower_ check and leaves the power state flags
                    // unchanged.
                    PowerOn(-1, true);
                    timer_.Stop();
                    // Dispose managed resources.
                    connection_.Dispose();
                }
            }
            isDisposed_ = true;
        }

        private void LogMsg(string msg)
        {
            log_.LogMsg(DEBUG_FILE, msg);
        }

        // Starts the Tracmate protocol, must be called before anything else is done
        // with this protocol
        public override bool Open()
        {
            LogMsg("Opening Trakmate Communication");
            // The watchdog starts before the connection opens, so it must be stopped again if
            // opening fails.
            timer_.Start();
            debugHeartbeat_.Start();
            if (connection_.Open())
            {
                InitializeBoard();
                return true;
            }
            else
            {
                timer_.Stop();
                return false;
            }
        }

        /// <summary>
        /// Only negative lane numbers, meaning all lanes, are acted on; other values are ignored.
        /// Without force, the command is sent only when power is off or no power command has been
        /// sent yet.
        /// </summary>
        public override void PowerOn(int lane, bool force)
        {
            if (lane < 0)
            {
                if ((!masterPower_ || firstPower_) || force)
                {
                    if (invertRelay_)
                    {
                        Send(OFF_COMMAND_);
                    }
                    else
                    {
                        Send(ON_COMMAND_);
                    }
                    // Forced sends leave the state flags alone, so a forced command does not
                    // change what the next unforced call decides.
                    if (!force)
                    {
                        masterPower_ = true;
                        firstPower_ = false;
                    }
                }
            }
        }

        /// <summary>
        /// Each start clears the hardware timers under the shared lock, so the first lap afterwards
        /// is timed by raceTimer_. Pit timers resume only if they were paused, which keeps pit time
        /// running across a pause.
        /// </summary>
        public override void StartTimer(List<LocationData> locationData, List<PaceCarData> ghostData, bool startBehind)
        {
            connection_.Start();

            for (int i = 0; i < raceTimer_.Length; i++)
            {
                lock (hwRaceTimer_)
                {
                    hwRaceTimer_[i].Reset();
                    useHwTimer_[i] = false;
                }
                LogMsg(i + ") StartTimer");
                raceTimer_[i].Start();
                // Pit timers that were stopped by StopTimer stay stopped until the lane's next
                // counted lap restarts them.
                if (pitTimer_[i].IsPaused)
                {
                    pitTimer_[i].Start();
                }
            }
        }

        // Stops the race timers on each lane, records all data for the lap,
        // and buffers the data
        public override List<double>[] StopTimer()
        {
            connection_.Stop();

            // Element 0 gets each lane's race-timer reading in lane order; element 1 is left
            // empty.
            List<double>[] ret = new List<double>[2];
            ret[0] = new List<double>();
            ret[1] = new List<double>();
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                double rawLapTime = raceTimer_[i].Time;
                ret[0].Add(rawLapTime);
                // Clearing the flag makes the next lap on this lane use the software time.
                useHwTimer_[i] = false;
                LogMsg(i + ") StopTimer " + rawLapTime);

                pitTimer_[i].Stop();
            }

            return ret;
        }

        // Pauses the race timers on each lane, records all data for the lap,
        // and buffers the data
        public override List<double>[] PauseTimer()
        {
            // Same result as StopTimer, but pit timers are paused rather than stopped, so
            // StartTimer can resume them.
            connection_.Pause();

            List<double>[] ret = new List<double>[2];
            ret[0] = new List<double>();
            ret[1] = new List<double>();
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                double rawLapTime = raceTimer_[i].Time;
                ret[0].Add(rawLapTime);
                useHwTimer_[i] = false;
                LogMsg(i + ") PauseTimer " + rawLapTime);

                if (pitTimer_[i].IsStarted)
                {
                    pitTimer_[i].Pause();
                }
            }

            return ret;
        }

        /// <summary>
        /// Mirror of PowerOn: without force, sends only while power is on or before any power
        /// command; only negative lanes are handled.
        /// </summary>
        public override void PowerOff(int lane, bool force)
        {
            if (lane < 0)
            {
                if ((masterPower_ || firstPower_) || force)
                {
                    if (invertRelay_)
                    {
                        Send(ON_COMMAND_);
                    }
                    else
                    {
                        Send(OFF_COMMAND_);
                    }
                    if (!force)
                    {
                        masterPower_ = false;
                        firstPower_ = false;
                    }
                }
            }
        }

        // Sends data to the tracmate interface board
        // Arguements:
        //  1) Data: Contains the data to be sent
        // Returns true if the data succeeds to Send, false otherwise
        private bool Send(byte[] data)
        {
            return connection_.SendData(data);
        }

        #region Thread Methods
        // Thread related structures
        private delegate void TrakmateProtocolThreadDelegate(ProtocolEventArgs args);

        /// <summary>
        /// Runs on the UI thread. For a LAP, the handler's return value is a fuel time, and a
        /// positive one is sent straight back as a REFUEL event for that lane on the main track.
        /// For example, 2.5 gives a REFUEL with a CarData fuel time of 2.5.
        /// </summary>
        private void MainThreadTrakmateProtocolDataReceived(ProtocolEventArgs args)
        {
            if (EventCB_ != null)
            {
                switch(args.type_)
                {
                case (int)ProtocolEventArgs.TYPE.LAP:
                    double fuelTime = EventCB_(this, args);
                    if (fuelTime > 0.0)
                    {
                        // LAP events are only built by LapHandler, which always supplies a LapData
                        // context.
                        LapData ld = args.context_ as LapData;
                        LogMsg(ld.id_ + ") Sending fuel time of: " + fuelTime);
                        CarData cd = new CarData(ld.id_, CarLocation.Main, -1, CarLocation.Main, false, fuelTime, 1.0, 1.0, null);
                        EventCB_(this, new ProtocolEventArgs((int)ProtocolEventArgs.TYPE.REFUEL, 0.0, cd));
                    }
                    break;
                default:
                    EventCB_(this, args);
                    break;
                }
            }
        }
        #endregion

        #region Private classes

        /// <summary>
        /// Order of the setup sequence: lane count, sensor type, debounce, the I0 command, then S.
        /// </summary>
        private void InitializeBoard()
        {
            switch (numLanes_)
            {
                case 1:
                    Send(NUM_LANES_1_COMMAND_);
                    break;
                    case 2:
                    Send(NUM_LANES_2_COMMAND_);
                    break;
                    case 3:
                    Send(NUM_LANES_3_COMMAND_);
                    break;
                    case 4:
                    Send(NUM_LANES_4_COMMAND_);
                    break;
                    case 5:
                    Send(NUM_LANES_5_COMMAND_);
                    break;
                    case 6:
                    Send(NUM_LANES_6_COMMAND_);
                    break;
                    case 7:
                    Send(NUM_LANES_7_COMMAND_);
                    break;
                    // Any lane count above seven uses the eight-lane command.
                    default:
                    Send(NUM_LANES_8_COMMAND_);
                    break;
            }

                    if (useIR_)
                    {
                        Send(IR_COMMAND_);
                    }
                    else
                    {
                        Send(REED_DEAD_COMMAND_);
                    }

            Send(DEBOUNCE_COMMAND_);
            Send(UNKNOWN2_COMMAND_);
            Send(START_COMMAND_);
        }

        /// <summary>
        /// Raised by the watchdog on its own thread. It stops itself so the loss is reported once,
        /// and DebounceHandler restarts it when line feeds return.
        /// </summary>
        private void HeartBeatLostCB(Object sender, EventArgs e)
        {
            timer_.Stop();
            debugHeartbeat_.Stop();
            uiDispatcher_.BeginInvoke(new TrakmateProtocolThreadDelegate(MainThreadTrakmateProtocolDataReceived), new Object[] { new ProtocolEventArgs((int)ProtocolEventArgs.TYPE.HEART_BEAT_LOST, 0.0, null) });
        }

        /// <summary>
        /// Every byte is dispatched on its own, so a time value or command split across two receive
        /// calls still parses, because the handlers keep their state between calls. Bytes with no
        /// handler are logged and dropped.
        /// </summary>
        private void DataReceived(Object sender, DataReceivedEventArgs e)
        {
            string buff = "";
            for (int i = 0; i < e.length_; i++)
            {
                buff += e.dataBuffer_[i].ToString("X2")+ " ";
            }
            LogMsg("DEBUG: Message Buffer: " + buff);

            for (int i = 0; i < e.length_; i++)
            {
                if (dataHandlers_.ContainsKey(e.dataBuffer_[i]))
                {
                    DataHandler dh = (DataHandler)dataHandlers_[e.dataBuffer_[i]];
                    dh.DataReceived(e.dataBuffer_[i]);
                }
                else
                {
                    LogMsg("ERROR: No handler for " + e.dataBuffer_[i] + ", skipping data");
                }
            }
        }

        private interface DataHandler
        {
            void DataReceived(byte data);
        }

        /// <summary>
        /// Scores a lane detection: the first detection after the lockout window expires is a lap,
        /// and a repeat inside the window marks a pit entry.
        /// </summary>
        private class LapHandler : DataHandler
        {
            private TrakmateProtocol protocol_;
            private Logger log_;

            public LapHandler(TrakmateProtocol protocol)
            {
                protocol_ = protocol;
                log_ = Logger.GetInstance();
            }

            public void DataReceived(byte data)
            {
                // Converts the lane letter to a 1-based lane, for example 'C' (0x43) minus 'A'
                // (0x41) plus 1 gives 3.
                int lane = data - LANE1_SUB_COMMAND_ + 1;

                // Subtracts the lane's debounce timer reading from what is left of the window. The
                // initial window of 0 means a lane's first detection always counts.
                protocol_.debounceTime_[lane - 1] -= protocol_.debounceTimer_[lane - 1].Time;
                log_.LogMsg(5, "TM-LapHandler", "Pre Lap on : " + lane + ", debounce time: " + protocol_.debounceTime_[lane - 1]);
                // Example: window 0.5 and a reading of 0.2 leave 0.3, which is positive, so the
                // detection is treated as a pit entry.
                if (protocol_.debounceTime_[lane - 1] <= 0)
                {
                    double swTime = protocol_.raceTimer_[lane - 1].Time;
                    double time = swTime;
                    lock (protocol_.hwRaceTimer_)
                    {
                        double hwTime = protocol_.hwRaceTimer_[lane - 1].Time();
                        log_.LogMsg(5, "TM-LapHandler", "HWTime: " + hwTime + ", should use = " + protocol_.useHwTimer_[lane - 1]);
                        // Hardware time is used only once a lap on this lane has already happened
                        // since the last start, stop or pause; the first lap reports swTime.
                        if (protocol_.useHwTimer_[lane - 1])
                        {
                            time = hwTime;
                        }
                        protocol_.useHwTimer_[lane - 1] = true;
                    }
                    log_.LogMsg(5, "TM-LapHandler", "Sending lap time of: " + time + " (sw time: " + swTime + ")");
                    LapData ld = new LapData(lane, CarLocation.Main, 0, null);
                    protocol_.uiDispatcher_.BeginInvoke(new TrakmateProtocolThreadDelegate(protocol_.MainThreadTrakmateProtocolDataReceived), new Object[] { new ProtocolEventArgs((int)ProtocolEventArgs.TYPE.LAP, time, ld) });

                    // Restarting the pit timer at each counted lap means a later pit report
                    // measures time since this lap.
                    protocol_.pitTimer_[lane - 1].Stop();
                    protocol_.pitTimer_[lane - 1].Start();
                    protocol_.pitting_[lane - 1] = 0;
                }
                else
                {
                    log_.LogMsg(5, "TM-LapHandler", "Pitting " + lane);
                    // The next line feed counts this down to 0 and sends the pit refuel event.
                    protocol_.pitting_[lane - 1] = 1;
                }

                // Reopens the lockout window after every detection, whether it counted as a lap or
                // a pit entry.
                protocol_.debounceTime_[lane - 1] = 0.5;
                log_.LogMsg(5, "TM-LapHandler", "Post Op Lap on : " + lane + ", debounce time: " + protocol_.debounceTime_[lane - 1]);
            }
        }

        private class CallbuttonHandler : DataHandler
        {
            private TrakmateProtocol protocol_;

            public CallbuttonHandler(TrakmateProtocol protocol)
            {
                protocol_ = protocol;
            }

            /// <summary>
            /// Every call-button byte raises a FLAG event with no lane information.
            /// </summary>
            public void DataReceived(byte data)
            {
                protocol_.uiDispatcher_.BeginInvoke(new TrakmateProtocolThreadDelegate(protocol_.MainThreadTrakmateProtocolDataReceived), new Object[] { new ProtocolEventArgs((int)ProtocolEventArgs.TYPE.FLAG, 0.0, null) });
            }
        }

        /// <summary>
        /// On a carriage return, turns the accumulated digits into a value and adds it to every
        /// lane's hardware timer. For example, the digits 1, 2, 5 give 125, so 125000 is added to
        /// each lane.
        /// </summary>
        private class CommitTimeHandler : DataHandler
        {
            private TrakmateProtocol protocol_;
            private Logger log_;
            private RaceTimer dbgTimer_;

            public CommitTimeHandler(TrakmateProtocol protocol)
            {
                protocol_ = protocol;
                log_ = Logger.GetInstance();
                dbgTimer_ = new RaceTimer();
                dbgTimer_.Start();
            }

            public void DataReceived(byte data)
            {
                lock (protocol_.hwRaceTimer_)
                {
                    // GetTime also clears the digit buffer. Holding the lock keeps new digits out
                    // until the value has been applied to all lanes.
                    ulong time = protocol_.timeHandler_.GetTime() * 1000;
                    for (int i = 0; i < protocol_.hwRaceTimer_.Length; i++)
                    {
                        protocol_.hwRaceTimer_[i].Add(time);
                        if (i == 0)
                        {
                            log_.LogMsg(1, "TM-Timer", dbgTimer_.Time + "s) Adding time " + time + " for a total time of " + protocol_.hwRaceTimer_[i].ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles each line feed heartbeat: settles pending pit reports, restarts the watchdog and
        /// raises a TIMER event.
        /// </summary>
        private class DebounceHandler : DataHandler
        {
            private TrakmateProtocol protocol_;
            private Logger log_;

            public DebounceHandler(TrakmateProtocol protocol)
            {
                protocol_ = protocol;
                log_ = Logger.GetInstance();
            }

            public void DataReceived(byte data)
            {
                log_.LogMsg(5, "TM-HeartBeat", "HeartBeat time: " + protocol_.debugHeartbeat_.Time);
                for (int i = 0; i < protocol_.debounceTime_.Length; i++)
                {
                    log_.LogMsg(5, "TM-HeartBeat", "Checking Pits for " + (i + 1) + ": " + protocol_.pitting_[i]);
                    // Only lanes marked 1 by LapHandler count down; -1 and 0 are skipped.
                    if (protocol_.pitting_[i] > 0)
                    {
                        protocol_.pitting_[i]--;
                        if (protocol_.pitting_[i] == 0)
                        {
                            double pitTime = protocol_.pitTimer_[i].Time;
                            log_.LogMsg(5, "TM-HeartBeat", "Pit Time " + (i + 1) + ": " + pitTime);
                            // A pit timer that reads zero, for example one stopped by StopTimer
                            // with no lap since, sends no refuel.
                            if (pitTime > 0.0)
                            {
                                log_.LogMsg(5, "TM-HeartBeat", (i + 1) + ") Sending refuel time of: " + pitTime);
                                CarData cd = new CarData(i + 1, CarLocation.PitBayBase, -1, CarLocation.PitBayBase, true, pitTime, 0.0, 0.0, null);
                                protocol_.uiDispatcher_.BeginInvoke(new TrakmateProtocolThreadDelegate(protocol_.MainThreadTrakmateProtocolDataReceived), new Object[] { new ProtocolEventArgs((int)ProtocolEventArgs.TYPE.REFUEL, 0.0, cd) });
                            }
                        }
                    }
                }

                // A stopped watchdog means HeartBeatLostCB already fired, so the first line feed
                // after that also reports the heartbeat as resumed.
                if (!protocol_.timer_.IsRunning)
                {
                    protocol_.timer_.Start();
                    protocol_.uiDispatcher_.BeginInvoke(new TrakmateProtocolThreadDelegate(protocol_.MainThreadTrakmateProtocolDataReceived), new Object[] { new ProtocolEventArgs((int)ProtocolEventArgs.TYPE.HEART_BEAT_RESUMED, 0.0, null) });
                }
                else
                {
                    // Stop and start together restart the full watchdog period from this
                    // heartbeat.
                    protocol_.timer_.Stop();
                    protocol_.timer_.Start();
                }

                // A TIMER event is raised for every line feed, including the one that reports the
                // heartbeat resumed.
                protocol_.uiDispatcher_.BeginInvoke(new TrakmateProtocolThreadDelegate(protocol_.MainThreadTrakmateProtocolDataReceived), new Object[] { new ProtocolEventArgs((int)ProtocolEventArgs.TYPE.TIMER, 0.0, null) });
            }
        }

        /// <summary>
        /// Collects up to three ASCII digits in arrival order until CommitTimeHandler reads and
        /// clears them.
        /// </summary>
        private class TimeHandler : DataHandler
        {
            private TrakmateProtocol protocol_;
            private Logger log_;
            private int timeLength_;
            private byte[] timeStream_ = new byte[3];

            public TimeHandler(TrakmateProtocol protocol)
            {
                protocol_ = protocol;
                log_ = Logger.GetInstance();
                timeLength_ = 0;
            }

            public void DataReceived(byte data)
            {
                // Digits beyond the third before a carriage return are logged and discarded.
                if (timeLength_ >= timeStream_.Length)
                {
                    log_.LogMsg(7, "TM-Time", "Too many values for time field");
                    return;
                }
                lock (protocol_.hwRaceTimer_)
                {
                    log_.LogMsg(1, "TM-Time", "Adding " + (data - '0') + " at position " + timeLength_);
                    timeStream_[timeLength_] = data;
                    timeLength_++;
                }

            }

            /// <summary>
            /// Reads the digits as a decimal number, walking from the last digit with a multiplier
            /// that grows tenfold. '4','0' gives 0*1 + 4*10 = 40, and an empty buffer gives 0. The
            /// buffer is then cleared for the next run.
            /// </summary>
            public ulong GetTime()
            {
                ulong time = 0;
                ulong mult = 1;
                log_.LogMsg(1, "TM-Time", "GetTime: tl=" + timeLength_);
                for (int i = timeLength_ - 1; i >= 0; i--)
                {
                    log_.LogMsg(1, "TM-Time", "Adding " + (timeStream_[i] - '0') + " to " + time);
                    time += (ulong)(timeStream_[i] - '0') * mult;
                    mult *= 10;
                }
                timeLength_ = 0;
                return time;
            }
        }
        #endregion
    }
}
