/*
 * Turns a byte stream from a serial connection into race events for the UI. DataReceived collects
 * bytes into one row of a two-row buffer until incomingSize_ bytes are in. It then hands the row
 * to HandlePacket for 21-byte packets, or to HandlePacketDS30 for 1- or 3-byte packets, chosen by
 * config_.Type. Those methods decode function codes and BCD lap times and post ProtocolEventArgs
 * through the UI Dispatcher, where MainThreadDSxxxProtocolDataReceived raises EventCB_. Open must
 * come before the timer calls, and Dispose puts the connection back into SerialPortCache for
 * reuse.
 */
using System;
using System.Windows.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO.Ports;
using Multimedia;

namespace RaceCoordinator
{
    public class DSxxxProtocol : DefaultCommunicationProtocol
    {
        private const string DEBUG_FILE = "DSxx";
        /// <summary>
        /// Passed to the base class and used as the length of the zero list returned by StopTimer
        /// and PauseTimer; DS30 packets only name lanes 1 to 4.
        /// </summary>
        private const int MAX_LANES = 8;
        /// <summary>
        /// Length of every non-DS30 packet: HandlePacket expects byte 2 to echo it and byte 20 to
        /// be the end byte 0xEB.
        /// </summary>
        private const int INCOMING_SIZE_ = 21;
        /// <summary>
        /// Width of a DS30 buffer row, larger than the 1- or 3-byte packets read, so incomingSize_
        /// never outgrows the row.
        /// </summary>
        private const int INCOMING_SIZE_DS30_ = 4;

        private bool isDisposed_;
        private Dispatcher uiDispatcher_;
        private DSxxxConfig config_;
        private SerialConnection connection_;
        private Logger log_ = Logger.GetInstance();
        /// <summary>
        /// Two rows of one packet each: the row at frontBuffer_ is being filled, and the other
        /// keeps the last handled packet so HandlePacket can drop repeats.
        /// </summary>
        private byte[,] inDataBuffer_;
        /// <summary>
        /// Always 0 or 1; toggled after a packet is handled (in HandlePacket only when the packet
        /// differs from the previous one).
        /// </summary>
        private int frontBuffer_;
        /// <summary>
        /// Bytes stored so far in the current packet; DataReceived resets it to 0 after each
        /// complete packet.
        /// </summary>
        int dataCount_;
        /// <summary>
        /// Set when a 21-byte packet did not end on 0xEB: a byte was lost or added, so DataReceived
        /// skips to the next end byte.
        /// </summary>
        private bool seekEndByte_;
        int incomingSize_; //Generic data packet to make it work with the 30 and now able to do 20/200
        /// <summary>
        /// -1 while a DS30 waits for a lane or function byte; 1 to 4 after a lane byte, meaning the
        /// next 3-byte packet is that lane's time.
        /// </summary>
        private int ds30LaneNumber_;
        private Timer timer_;

        public override event ProtocolEventHandler EventCB_;

        /// <summary>
        /// Packet size and row width are chosen once from config_.Type; the DS30 starts in its
        /// one-byte waiting state.
        /// </summary>
        public DSxxxProtocol(Dispatcher uiDispatcher, DSxxxConfig config) : base(MAX_LANES, false, false, new Dictionary<int, int>())
        {
            uiDispatcher_ = uiDispatcher;
            config_ = config;
            if (config_.Type == DSxxxConfig.DSType.DS030)
            {
                incomingSize_ = 1;
                ds30LaneNumber_ = -1;
                inDataBuffer_ = new byte[2, INCOMING_SIZE_DS30_];
            }
            else
            {
                incomingSize_ = INCOMING_SIZE_;
                inDataBuffer_ = new byte[2, INCOMING_SIZE_];
            }

            // Reuses a connection that an earlier instance's Dispose left in SerialPortCache for
            // this COM port; otherwise opens a new 8N1 connection at the configured baud rate.
            connection_ = SerialPortCache.GetInstance().GetConnection(config_.COMPort);

            if (connection_ == null)
            {
                LogMsg(Logger.BACKEND_DEBUG, "[" + config_.COMPort + "] not found cached, creating a new one.");
                connection_ = new SerialConnection(config_.COMPort, config_.BaudRate, Parity.None, 8, StopBits.One, null);
            }
            else
            {
                LogMsg(Logger.BACKEND_DEBUG, "[" + config_.COMPort + "] found in cache, using existing connection");
            }
            // Bytes are only handled after this subscription; Dispose removes it with a new
            // delegate, which matches because delegates compare by target and method.
            connection_.DataReceived_ += new DataReceivedEventHandler(DataReceived);
            LogMsg(Logger.BACKEND_DEBUG, "**** Connection Obtained ****");
            LogMsg(Logger.BACKEND_DEBUG, "     Config: " + config_.ToJSON(6));

            // Periodic 5000 ms timer calling HeartBeatLostCB; Open starts it and Dispose stops it.
            timer_ = new Timer();
            timer_.Resolution = 0;
            timer_.Mode = TimerMode.Periodic;
            timer_.Period = 5000; // 5000 milliseconds
            timer_.Tick += new EventHandler(this.HeartBeatLostCB);
        }

        /// <summary>
        /// The finalizer path only marks the instance disposed; the connection and timer are
        /// touched only through Dispose().
        /// </summary>
        ~DSxxxProtocol()
        {
            Dispose(false);
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// The body runs once. With disposing true it stops the timer, unhooks DataReceived and
        /// returns the connection to the cache rather than closing it, leaving connection_ null, so
        /// Open and the timer calls must not follow.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed_)
            {
                if (disposing)
                {
                    // Dispose managed objects owned by this instance.
                    if (connection_ != null)
                    {
                        LogMsg(Logger.BACKEND_DEBUG, "Disposing DSxx Communication");
                        //Disable the timer_
                        timer_.Stop();
                        connection_.DataReceived_ -= new DataReceivedEventHandler(DataReceived);
                        // Handing the connection back lets the next instance for this port find it
                        // in the constructor's cache lookup.
                        SerialPortCache.GetInstance().SetConnection(connection_.PortName, connection_);
                        connection_ = null;
                    }
                }
                //we are done.
                isDisposed_ = true;
            }
        }

        private void LogMsg(int level, string msg)
        {
            log_.LogMsg(level, DEBUG_FILE, msg);
        }

        /// <summary>
        /// Starts the timer before opening the port and stops it again if the open fails, so it
        /// runs only after a successful Open.
        /// </summary>
        public override bool Open()
        {
            LogMsg(Logger.BACKEND_DEBUG, "Opening DSxx Communication");
            timer_.Start();
            if (!connection_.Open())
            {
                timer_.Stop();
                return false;
            }
            return true;
        }

        /// <summary>
        /// All three manual controls report false; race start, pause and end come only from timer
        /// function packets.
        /// </summary>
        public override bool CanManualStart()
        {
            return false;
        }

        public override bool CanManualPause()
        {
            return false;
        }

        public override bool CanManualRestart()
        {
            return false;
        }

        /// <summary>
        /// The arguments are ignored; only the connection is started.
        /// </summary>
        public override void StartTimer(List<LocationData> locationData, List<PaceCarData> ghostData, bool startBehind)
        {
            LogMsg(Logger.BACKEND_DEBUG, "StartTimer");
            connection_.Start();
        }

        /// <summary>
        /// Stops the connection and returns two lists: the first holds MAX_LANES zeros, the second
        /// is empty.
        /// </summary>
        public override List<double>[] StopTimer()
        {
            LogMsg(Logger.BACKEND_DEBUG, "StopTimer");
            connection_.Stop();
            List<double>[] retVal = new List<double>[2];
            retVal[0] = new List<double>();
            retVal[1] = new List<double>();
            for (int x = 0; x < MAX_LANES; ++x)
            {
                retVal[0].Add(0);
            }
            return retVal;
        }

        /// <summary>
        /// Same return shape as StopTimer, after pausing the connection.
        /// </summary>
        public override List<double>[] PauseTimer()
        {
            LogMsg(Logger.BACKEND_DEBUG, "PauseTimer");
            connection_.Pause();
            List<double>[] retVal = new List<double>[2];
            retVal[0] = new List<double>();
            retVal[1] = new List<double>();
            for (int x = 0; x < MAX_LANES; ++x)
            {
                retVal[0].Add(0);
            }
            return retVal;
        }


        /// <summary>
        /// Signature used with Dispatcher.BeginInvoke to run MainThreadDSxxxProtocolDataReceived on
        /// the UI thread.
        /// </summary>
        private delegate void DSxxxProtocolThreadDelegate(ProtocolEventArgs args);
        /// <summary>
        /// Runs on the dispatcher's thread. Every event type, lap or not, is passed to EventCB_
        /// unchanged, and nothing happens when no handler is attached.
        /// </summary>
        private void MainThreadDSxxxProtocolDataReceived(ProtocolEventArgs args)
        {
            if (EventCB_ == null)
                return;

            switch (args.type_)
            {
                case ProtocolEventArgs.LAP_TRIGGERED:
                    EventCB_(this, args);
                    break;
                default:
                    EventCB_(this, args);
                    break;
            }
        }

        /// <summary>
        /// Called by timer_ every 5000 ms between Open and Dispose.
        /// </summary>
        private void HeartBeatLostCB(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Reads the lap time from bytes 13 to 17 of the front row as packed two-digit BCD: hours,
        /// minutes, seconds, then four fractional digits. Example: 00 00 12 34 56 gives 0 h, 0 min,
        /// 12 s and 0.3+0.04+0.005+0.0006, so 12.3456 s.
        /// </summary>
        private double GetDSTime()
        {
            // This fixed byte pattern is sent as 0.0001 instead of a decoded time.
            if (inDataBuffer_[frontBuffer_, 13] == 0
                &&
                inDataBuffer_[frontBuffer_, 14] == 0xaa
                &&
                inDataBuffer_[frontBuffer_, 15] == 0xab
                &&
                inDataBuffer_[frontBuffer_, 16] == 0xaa
                &&
                inDataBuffer_[frontBuffer_, 17] == 0xaa
                )
            {
                LogMsg(Logger.BACKEND_DEBUG,"Reaction time detected (I hope)");
                return 0.0001;
            }

            //We do the time in human readable form
            int hr = (inDataBuffer_[frontBuffer_, 13] >> 4) * 10 + (inDataBuffer_[frontBuffer_, 13] & 0x0f);
            int min = (inDataBuffer_[frontBuffer_, 14] >> 4) * 10 + (inDataBuffer_[frontBuffer_, 14] & 0x0f);
            int sec = (inDataBuffer_[frontBuffer_, 15] >> 4) * 10 + (inDataBuffer_[frontBuffer_, 15] & 0x0f);
            double ms = (inDataBuffer_[frontBuffer_, 16] >> 4) * 0.1 + (inDataBuffer_[frontBuffer_, 16] & 0x0f) * 0.01
                + (inDataBuffer_[frontBuffer_, 17] >> 4) * 0.001 + (inDataBuffer_[frontBuffer_, 17] & 0x0f) * 0.0001;

            // Hours and minutes are converted so the result is in seconds; for example 01 02 03 00
            // 00 gives 3600+120+3 = 3723.
            double retVal = (((((hr * 60) * 60) + (min * 60) + sec) + ms));
            // Any decoded value over 6000 s (100 minutes) is also replaced by 0.0001, the same
            // value as the marker pattern above.
            if (retVal > 6000)
            {
                LogMsg(Logger.BACKEND_DEBUG,"Reaction time detected (I hope), but not from 0xaaabaaaa");
                return 0.0001;
            }
            return retVal;
        }

        /// <summary>
        /// Maps byte 10, which must have exactly one bit set, to a lane: 0x80 is lane 1, down to
        /// 0x01 as lane 8. Any other value, including 0 or two set bits, is logged and the lap is
        /// dropped.
        /// </summary>
        private void HandleLap()
        {
            int carLocation = -1;

            switch (inDataBuffer_[frontBuffer_, 10])
            {
                case 0x80:
                    carLocation = 1;
                    break;
                case 0x40:
                    carLocation = 2;
                    break;
                case 0x20:
                    carLocation = 3;
                    break;
                case 0x10:
                    carLocation = 4;
                    break;
                case 0x08:
                    carLocation = 5;
                    break;
                case 0x04:
                    carLocation = 6;
                    break;
                case 0x02:
                    carLocation = 7;
                    break;
                case 0x01:
                    carLocation = 8;
                    break;          //Note!! this gets mutated if we are operating the DS-200
                default:
                    LogMsg(Logger.BACKEND_ERROR, "Unknown lane number: " + inDataBuffer_[frontBuffer_, 10].ToString());
                    return;
            }

            // After this remap both 0x80 and 0x01 give lane 1, and both 0x40 and 0x02 give lane 2;
            // lanes 7 and 8 are never reported.
            if (config_.IsDS200 == true)
            {
               ///DS200 results got shuffled lane wise. 7 is really 2 and 8 is really 1. Shitty laptop/arduino that doesn't fully support RS-232 combined with misuse of RS-485. 
                if (carLocation == 7)
                    carLocation = 2;
                else if (carLocation == 8)
                    carLocation = 1;
            }

            // Posted with BeginInvoke so the receiving thread never waits on the UI; the event
            // carries the time in seconds and the lane in LapData.
            double time = GetDSTime();
            LogMsg(Logger.BACKEND_DEBUG, "Sending lap time of: " + time + " on lane " + carLocation);
            LapData toSend = new LapData(carLocation, CarLocation.Main, 0, null);
            uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.LAP_TRIGGERED, time, toSend));
        }

        /// <summary>
        /// Checks, de-duplicates and dispatches one 21-byte packet from the front row. Byte 3 names
        /// the box, byte 7 the packet kind, byte 8 the function code and byte 9 a fast-lap flag;
        /// only function packets and timing data reach the UI.
        /// </summary>
        private void HandlePacket()
        {
            LogMsg(Logger.FE_DEBUG, "Handling packet");
            string packetStr = "";

            // Dump packet for debugging
            
            for (int i = 0; i < incomingSize_; ++i)
            {
                packetStr += inDataBuffer_[frontBuffer_, i].ToString("X1");
                packetStr += " ";
            }

            LogMsg(Logger.FE_DEBUG, "(DR) --> '" + packetStr + "'");
            

            //  Check sum packet - add first 19 bits to get the bottom byte of the sum
            int sum = 0;
            // Sums bytes 1 to 17 plus byte 19, skipping byte 0 and the checksum byte 18; the low 8
            // bits must equal byte 18. Example: a sum of 0x2A7 must match 0xA7.
            for (int i = 1; i < (incomingSize_ - 3); ++i)
            {
                sum += inDataBuffer_[frontBuffer_, i];
            }
            sum += inDataBuffer_[frontBuffer_,(incomingSize_ - 2)];
            // A checksum, length or end-byte mismatch drops the packet; frontBuffer_ stays, so the
            // next packet overwrites it.
            if ((sum & 0xff) != inDataBuffer_[frontBuffer_, (incomingSize_ - 3)])
            {
                LogMsg(7, "Checksum failure.  Was " + sum + " not " + inDataBuffer_[frontBuffer_, (incomingSize_ - 3)]);
                return;
            }

            // check packet length
            if (inDataBuffer_[frontBuffer_, 2] != incomingSize_)
            {
                LogMsg(7, "Word length incorrect.  Was " + inDataBuffer_[frontBuffer_, 2] + " not " + incomingSize_);
                return;
            }

            //check end byte
            if (inDataBuffer_[frontBuffer_, incomingSize_ - 1] != (byte)0xeb)
            {
                LogMsg(7, "End byte incorrect.  Was " + inDataBuffer_[frontBuffer_, incomingSize_ - 1] + " instead of 0xEB");
                return;
            }

            //copy to back buffer and check for redundancy
            bool isDifferent = false;
            int backBuffer = 0;
            // The other row holds the last packet that was handled.
            if (frontBuffer_ == 0)
                backBuffer = 1;
            for (int i = 0; i < incomingSize_; ++i )
            {
                if (inDataBuffer_[frontBuffer_, i] != inDataBuffer_[backBuffer, i])
                {
                    isDifferent = true;
                    break;
                }
            }
            // An exact repeat of the previous handled packet is dropped without toggling
            // frontBuffer_, so the next packet overwrites the same row and the earlier copy stays
            // for comparison. Before any packet, the back row is all zeros.
            if (isDifferent == false)
                return;

            // Here's where it gets complicated.  Strap in.

            // First we need to determine what kind of box we are.

            if (inDataBuffer_[frontBuffer_,3] == 0x02)
            {
                LogMsg(Logger.BACKEND_DEBUG, "DS200:"); // Always corresponds to stock 4-lane timer.  This assumes it's stock and awesome.
            }
            else if (inDataBuffer_[frontBuffer_, 3] == 0x03)
            {
                LogMsg(Logger.BACKEND_DEBUG, "DS300:");
            }
            else
            {
                LogMsg(Logger.BACKEND_DEBUG, "Unknown DSxx type");
            }

            // Then, what kind of packet:

            switch (inDataBuffer_[frontBuffer_, 7])
            {
                // Function packet: byte 8 holds the code.
                case 0x00:
                    LogMsg(Logger.BACKEND_DEBUG, "Function");

                    switch (inDataBuffer_[frontBuffer_, 8])
                    {
                        // All three start phases raise START_RACE, so a full start sequence gives
                        // the screen three START_RACE events.
                        case 0xa1:
                            {
                                LogMsg(Logger.BACKEND_DEBUG, "   Start Race Phase 1");
                                uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.START_RACE, -1, null));
                            }
                            break;
                        case 0xa2:
                            {
                                LogMsg(Logger.BACKEND_DEBUG, "   Start Race Phase 2");
                                uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.START_RACE, -1, null));
                            }
                            break;
                        case 0xa3:
                            {
                               LogMsg(Logger.BACKEND_DEBUG, "   Start Race Phase 3");
                               uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.START_RACE, -1, null));
                            }
                            break;
                        case 0xa4:
                            {
                                LogMsg(Logger.BACKEND_DEBUG, "   End Race");
                                uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.END_RACE, -1, null));
                            }
                            break;
                        case 0xa5:
                            {
                                LogMsg(Logger.BACKEND_DEBUG, "   Start Pause");
                                uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.PAUSE_RACE, -1, null));
                            }
                            break;
                        // End of pause is logged only; no event is raised for it.
                        case 0xa6:
                            {
                                LogMsg(Logger.BACKEND_DEBUG, "   End Pause");
                            }
                            break;
                        case 0xa7:
                            {
                                LogMsg(Logger.BACKEND_DEBUG, "   Abort Race");
                                uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.ABORT_RACE, -1, null));
                            }
                            break;
                        default:
                            {
                                LogMsg(Logger.BACKEND_ERROR, "   Unknown Function type: " + inDataBuffer_[frontBuffer_, 8]);
                                break;
                            }
                    }
                break;
                // Timing data: HandleLap reads the lane from byte 10 and the time from bytes 13 to
                // 17.
                case 0x1b:
                    {
                        LogMsg(Logger.BACKEND_DEBUG, "Timing data ");
                        // time and lane.
                        HandleLap();
                        break;
                    }

                // This kind and the programming kinds below are logged only.
                case 0x1c:
                    {
                        LogMsg(Logger.BACKEND_DEBUG, "Final record data ");
                        // lane, lap
                        break;
                    }

                case 0x3a:
                    {
                        LogMsg(Logger.BACKEND_DEBUG, "Programmed by time ");
                        // 2 bytes on how many ticks of the RS485 line have gone
                        break;
                    }

                case 0x3b:
                    {
                        LogMsg(Logger.BACKEND_DEBUG, "Programmed by laps (total) ");
                        // 1 byte on lap count
                        break;
                    }

                case 0x3c:
                    {
                        LogMsg(Logger.BACKEND_DEBUG, "Programmed by laps (individual) ");
                        // byte for each lane
                        break;
                    }

                case 0x3d:
                    {
                        LogMsg(Logger.BACKEND_DEBUG, "Programmed by F1 ");
                        // Damn near? precision.
                        break;
                    }
                default:
                    {
                        LogMsg(Logger.BACKEND_ERROR, "Unknown type data: " + inDataBuffer_[frontBuffer_, 7]);
                        break;
                    }
            }

            // Byte 9 is checked on every new packet whatever its kind, and is only logged.
            switch (inDataBuffer_[frontBuffer_, 9])
            {
                case 0xa8:
                    {
                        LogMsg(Logger.BACKEND_DEBUG,"Fast lap A8");
                        break;
                    }
                case 0xa9:
                    {
                        LogMsg(Logger.BACKEND_DEBUG, "Fast lap A9");
                        break;
                    }
            }
            // Toggling after handling leaves this packet in what becomes the back row for the next
            // comparison.
            frontBuffer_ = backBuffer;
        }

        // Only called if it's a DS30. Logic is easier this way.
        private void HandlePacketDS30()
        {
            // The DS30 stream is a small state machine on ds30LaneNumber_ and incomingSize_. It
            // waits for 1-byte packets; a lane byte sets a lane and asks for the next 3 bytes,
            // which hold the time, and after those it returns to 1 byte. No checksum or repeat
            // check is done.
            LogMsg(Logger.FE_DEBUG, "Handling packet DS30");
            string packetStr = "";

            // Dump packet for debugging
            for (int i = 0; i < incomingSize_; ++i)
            {
                packetStr += inDataBuffer_[frontBuffer_, i].ToString("X1");
                packetStr += " ";
            }

            LogMsg(Logger.FE_DEBUG,"(DR) --> '" + packetStr + "'");

            //copy to back buffer and check for redundancy
            int backBuffer = 0;
            // Rows alternate on every DS30 packet, repeats included.
            if (frontBuffer_ == 0)
                backBuffer = 1;
            /* Redundencies don't work on this machine */

            // Determine lap packet vs. function packet and handle accordingly.

            // Laps will come one at a time. The laneNumber will be set high and the next packet will be the data.
            // In the future would be better to get the third byte of the packet I'm too lazy to figure out how to call this once.
            if (ds30LaneNumber_ >= 0)
            {
                // Current packet is lap data
                int hr = (inDataBuffer_[frontBuffer_, 0] >> 4) * 10 + (inDataBuffer_[frontBuffer_, 0] & 0x0f);
                // Byte 0 gives two BCD digits of whole seconds (held in hr) and bytes 1 and 2 give
                // four fractional digits. Example: 05 43 21 gives 5 + 0.4 + 0.03 + 0.002 + 0.0001
                // = 5.4321 s.
                double sec = (inDataBuffer_[frontBuffer_, 1] >> 4) * 0.1 + (inDataBuffer_[frontBuffer_, 1] & 0x0f) * 0.01
                    + (inDataBuffer_[frontBuffer_, 2] >> 4) * 0.001 + (inDataBuffer_[frontBuffer_, 2] & 0x0f) * 0.0001;

                double time = ((((hr) + (sec))));

                // Byte 1 equal to 238 (0xEE), or a time over 6000, is sent as 0.0001 on the same
                // lane rather than dropped.
                if (inDataBuffer_[frontBuffer_, 1] == 238 || time > 6000) // Reaction time tends to be 86.21 and the timer goes to 0-5 so 6000 is an unreal good time ~ I'm pretty sure this is radio interference - 1
                {
                    LogMsg(Logger.BACKEND_ERROR,"Reaction time detected (I hope)");
                    LapData toSend = new LapData(ds30LaneNumber_, CarLocation.Main, 0, null);
                    uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.LAP_TRIGGERED, 0.0001, toSend));
                }
                else
                {
                    LogMsg(Logger.BACKEND_DEBUG, "Sending DS30 lap time of: " + time + " on lane " + ds30LaneNumber_);
                    LapData toSend = new LapData(ds30LaneNumber_, CarLocation.Main, 0, null);
                    uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.LAP_TRIGGERED, time, toSend));
                }
                // Reset for next packet
                ds30LaneNumber_ = -1;
                // Back to waiting for a single lane or function byte; DataReceived applies the new
                // size to the next packet.
                incomingSize_ = 1;
            }
            else
            {
                // Current packet is either the lane id for a lap or a function to handle.
                switch (inDataBuffer_[frontBuffer_, 0])
                {
                    // Lap id packet - If it's a lap id just set the lane number high to mark for the next packet 
                    // to be lap data and increment the aray size to 3 (should this switch be a byte?)
                    case 0x80:
                        // Lane bytes 0x80, 0x40, 0x20 and 0x10 name lanes 1 to 4; nothing is sent
                        // yet, because the next 3 bytes complete the lap.
                        incomingSize_ = 3;
                        ds30LaneNumber_ = 1;
                        break;
                    case 0x40:
                        incomingSize_ = 3;
                        ds30LaneNumber_ = 2;
                        break;
                    case 0x20:
                        incomingSize_ = 3;
                        ds30LaneNumber_ = 3;
                        break;
                    case 0x10:
                        incomingSize_ = 3;
                        ds30LaneNumber_ = 4;
                        break;

                    //Function Packets - Handle one at a time
                    case 0xa0:
                        {
                            // Function codes here sit one lower than in HandlePacket: 0xa0 to 0xa2
                            // start, 0xa3 pauses, 0xa4 ends and 0xa5 aborts, and there is no
                            // end-pause code.
                            LogMsg(Logger.BACKEND_DEBUG, "   Start Race Phase 1");
                            uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.START_RACE, -1, null));
                        }
                        break;
                    case 0xa1:
                        {
                            LogMsg(Logger.BACKEND_DEBUG, "   Start Race Phase 2");
                            uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.START_RACE, -1, null));
                        }
                        break;
                    case 0xa2:
                        {
                            LogMsg(Logger.BACKEND_DEBUG, "   Start Race Phase 3");
                            uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.START_RACE, -1, null));
                        }
                        break;
                    case 0xa3:
                        {
                            LogMsg(Logger.BACKEND_DEBUG, "   Start Pause");
                            uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.PAUSE_RACE, -1, null));
                        }
                        break;
                    case 0xa4:
                        {
                            LogMsg(Logger.BACKEND_DEBUG, "   End Race");
                            uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.END_RACE, -1, null));
                        }
                        break;
                    case 0xa5:
                        {
                            LogMsg(Logger.BACKEND_DEBUG, "   Abort Race");
                            uiDispatcher_.BeginInvoke(new DSxxxProtocolThreadDelegate(MainThreadDSxxxProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.ABORT_RACE, -1, null));
                        }
                        break;
                    default:
                        {
                            // An unknown byte leaves the state unchanged, so the next byte is
                            // again read as a lane or function byte.
                            LogMsg(Logger.BACKEND_ERROR, "   Unknown Function type: " + inDataBuffer_[frontBuffer_, 0]);
                            break;
                        }
                }
            }

            frontBuffer_ = backBuffer;
        }

        /// <summary>
        /// Called with each chunk from the serial connection. Packets are framed by counting
        /// bytes, so one chunk may finish one packet and begin the next; after a packet that does
        /// not end on 0xEB, bytes up to the next 0xEB are skipped to get back in step.
        /// </summary>
        private void DataReceived(object sender, DataReceivedEventArgs e)
        {
            for (int i = 0; i < e.length_; ++i)
            {
                if (seekEndByte_)
                {
                    seekEndByte_ = e.dataBuffer_[i] != (byte)0xeb;
                    continue;
                }
                inDataBuffer_[frontBuffer_, dataCount_] = e.dataBuffer_[i];
                ++dataCount_;

                // do something with a full packet
                if (dataCount_ == incomingSize_)
                {
                    // incomingSize_ is read again after every byte, so when HandlePacketDS30
                    // changes it, the new size applies from the next byte on.
                    if (config_.Type == DSxxxConfig.DSType.DS030)
                        HandlePacketDS30();
                    else
                    {
                        seekEndByte_ = inDataBuffer_[frontBuffer_, incomingSize_ - 1] != (byte)0xeb;
                        HandlePacket();
                    }
                    // Reset after the handler has toggled frontBuffer_ (unless a repeat was
                    // dropped), so the next packet fills from index 0 of whichever row is now
                    // front.
                    dataCount_ = 0;
                }
            }
        }

        
    }
}
