/*
 * Drives a USB HID track interface. It finds and opens the device, reads its input reports on a
 * background thread, and turns them into lap, pit, voltage, track-call, attach and detach events.
 * These events are posted to the UI dispatcher and handed to EventCB_ there. Outgoing state
 * (start-light LED mode and mask, and per-lane relay bits) is built in one shared send buffer by
 * the power, race-state and leader methods and by a flashing timer, each of which sets needSend_.
 * The buffer is written to the device only from OnReport, after the next input report arrives.
 * Dispose ends the read loop by clearing device_ under the same lock the loop takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using HidLibrary;

namespace RaceCoordinator
{
    /// <summary>
    /// Lanes are numbered from zero inside this class, as array indexes and bit positions, and from
    /// one in the lap and car events it raises.
    /// </summary>
    public class SlotmasterProtocol : DefaultCommunicationProtocol
    {
        /// <summary>
        /// Source tag passed with every log line written through LogMsg.
        /// </summary>
        private const string OWNER = "SlotmasterProto";

        /// <summary>
        /// Sizes every per-lane array and bounds the lap-bit loop, which uses one bit of the lap
        /// byte per lane. Also sets the valid range of voltage lane IDs, 1 to MAX_LANES.
        /// </summary>
        private static readonly int MAX_LANES   = 8;    // Max lane count supported - keep this even to ease comm overhead
        /// <summary>
        /// Written to byte 0 of the outgoing report when Open builds the send buffer.
        /// </summary>
        private static readonly byte HID_REPORT_ID = 0; // Report ID used by slotmaster for HID reports
        /// <summary>
        /// Open picks the first enumerated device that matches this vendor ID and one of
        /// PRODUCT_IDS, trying the product IDs in array order.
        /// </summary>
        private static readonly int  VENDOR_ID     = 0x0925;     // Device vendor ID
        private static readonly int[]  PRODUCT_IDS = new int[] { 0x7001 }; // Device product IDs
        
        Logger  log_ = Logger.GetInstance();                    // Logging management
        /// <summary>
        /// Started when the device opens; its time only appears in the failed-read log message.
        /// </summary>
        RaceTimer reportTimer_ = new RaceTimer();   // HID report timing
        
        // Thread safety and dispatch
        private bool                isDisposed_;                // True after Dispose has been called
        /// <summary>
        /// Every event raised from the read thread, the HID attach/remove callbacks and the
        /// heartbeat is posted through this dispatcher, so EventCB_ subscribers run on the UI
        /// thread.
        /// </summary>
        private Dispatcher          uiDispatcher_;              // UI dispatcher, used for thread synchronization
        /// <summary>
        /// Matches MainThreadSlotmasterProtocolDataReceived so it can be posted with BeginInvoke.
        /// </summary>
        private delegate void SlotmasterProtocolThreadDelegate(ProtocolEventArgs args);   // Thread delegate
        
        // Configuration settings
        SlotmasterConfig            config_;                    // Full configuration
        
        // Timing
        RaceTimer []                raceTimer_;                 // Overall race timer
        /// <summary>
        /// Started by a lap trigger to open a pit window; stopped when the window is debounced, and
        /// paused or resumed with the race.
        /// </summary>
        RaceTimer []                pitTimer_;                  // Pit time per car
        /// <summary>
        /// Sum of the pit timer's times, added on every report. A value above zero means a pit
        /// window is open for the lane, so the next trigger counts as pit-bay entry instead of a
        /// lap.
        /// </summary>
        double []                   pitTime_;                   // Pit time accumulator
        /// <summary>
        /// Started and stopped with the race; its time is sent with each voltage sample for the
        /// lane.
        /// </summary>
        RaceTimer []                throttleTimer_;             // Throttle timer per car

        // Track telemetry features
        bool voltageSupported_;
        /// <summary>
        /// Latched true the first time a report has bit 0x10 of byte 2 clear, and never reset;
        /// HasPerLaneRelays returns it.
        /// </summary>
        bool relaySupported_;

        // Device communication
        HidDevice   device_;             // HID device per Slotmaster
        /// <summary>
        /// Set by Open and the attach handler, cleared by Dispose and the remove handler; OnReport
        /// drops reports while it is false.
        /// </summary>
        bool        attached_;           // True if device is attached
        /// <summary>
        /// Outgoing report layout: byte 0 report ID, byte 1 set to 0xff, byte 2 LED lane mask, byte
        /// 3 LED mode, byte 7 lane relay bits. The array is also the lock every writer takes. Open
        /// allocates it, sized from the device's output report length, or 128 bytes when no device
        /// is found.
        /// </summary>
        byte[]      sendBuffer_;         // Buffer to send data to LEDs/Relays
        /// <summary>
        /// Set by every method that changes sendBuffer_ and by lap triggers; OnReport clears it
        /// when it writes the buffer.
        /// </summary>
        bool        needSend_;           // True if we need to send a packet to the device
        /// <summary>
        /// Lane last shown as leader (0-based, -1 for none). It is restored when the race resumes,
        /// starts or ends.
        /// </summary>
        int         lastHeatLeader_;     // Saved race leader lane when race is paused

        // Remote events
        bool        callDown_;           // Call down button pressed
        
        // Power state
        bool        firstPower_;         // True if power isn't set yet
        /// <summary>
        /// Changed only by unforced PowerOn/PowerOff calls with a negative lane. firstPower_ stays
        /// true until one of them runs, and while it is true any single lane may switch on.
        /// </summary>
        bool        masterPower_;        // Master power state
        /// <summary>
        /// Per-lane counterparts of firstPower_ and masterPower_, updated only by unforced
        /// single-lane calls. A master power-on switches a lane on only if the lane was never set
        /// or its own state is on.
        /// </summary>
        bool[]      firstLanePower_;     // True if lane power isn't set yet
        bool[]      lanePower_;          // Per lane power state
        
        // Report timing
        System.Windows.Forms.Timer heartbeatTimer_; // Heartbeat timer
        /// <summary>
        /// Thread-pool timer that alternates the five start lights every 500 ms while it runs. It
        /// is enabled as soon as the object is built, then stopped and restarted by SetRaceState.
        /// </summary>
        System.Timers.Timer yellowTimer_;       // Flashing yellow timer
        /// <summary>
        /// Either 0 or 1; picks whether the even or the odd light bits are lit on the next tick.
        /// </summary>
        byte        yellowParity_;       // Flip flop for yellow LEDs
        
        ///////////////////////////////////////////////////////////////////////////////////////
        // Constructor
        ///////////////////////////////////////////////////////////////////////////////////////

        public SlotmasterProtocol (Dispatcher uiDispatcher, string startDir, SlotmasterConfig config)
            :base (MAX_LANES, false, false, new Dictionary<int, int>())
        {
            uiDispatcher_ = uiDispatcher;
            config_ = config;
            
            // Every per-lane array has MAX_LANES entries, indexed by the 0-based lane.
            raceTimer_ = new RaceTimer[MAX_LANES];
            pitTimer_ = new RaceTimer[MAX_LANES];
            pitTime_ = new double[MAX_LANES];
            throttleTimer_ = new RaceTimer[MAX_LANES];

            // Init power state
            callDown_ = false;
            // Master and lane states both start as never-set, which lets the first power-on of
            // either kind go through.
            firstPower_ = true;
            masterPower_ = false;
            firstLanePower_ = new bool[MAX_LANES];
            lanePower_ = new bool[MAX_LANES];

            for (int i = 0; i < raceTimer_.Length; ++i)
            {
                throttleTimer_[i] = new RaceTimer();
                raceTimer_[i] = new RaceTimer();
                pitTimer_[i] = new RaceTimer();
                pitTime_[i] = 0;
                
                firstLanePower_[i] = true;
                lanePower_[i] = false;
            }
            
            // Init the yellow flash timer
            yellowParity_ = 0;
            // AutoReset keeps it firing every 500 ms until SetRaceState stops it.
            yellowTimer_ = new System.Timers.Timer(500);
            yellowTimer_.Elapsed += new System.Timers.ElapsedEventHandler(OnYellowTimerEvent);
            yellowTimer_.AutoReset = true;
            yellowTimer_.Enabled = true;
            
            // Forms timer that starts only in Open; each 125 ms tick posts a PET_ADC_TIMER event.
            heartbeatTimer_ = new System.Windows.Forms.Timer();
            heartbeatTimer_.Tick += new EventHandler(HeartbeatCB);
            heartbeatTimer_.Interval = 125; // heartbeat frequency
        }
        
        ///////////////////////////////////////////////////////////////////////////////////////
        // Destructor
        ///////////////////////////////////////////////////////////////////////////////////////
        ~SlotmasterProtocol ()
        {
            // Finalizer path: stops the heartbeat and marks the object disposed, but leaves the
            // HID device open because disposing is false.
            Dispose(false);
        }
        
        /*********************************************************
         * Dispose Pattern
         * ******************************************************/
      
        public override event ProtocolEventHandler EventCB_;

        ///////////////////////////////////////////////////////////////////////////////////////
        // Dispose
        ///////////////////////////////////////////////////////////////////////////////////////
        public override void Dispose()
        {
            Dispose(true);
            // After a full dispose the finalizer no longer runs.
            GC.SuppressFinalize(this);
        }

        ///////////////////////////////////////////////////////////////////////////////////////
        // Dispose
        ///////////////////////////////////////////////////////////////////////////////////////
        protected virtual void Dispose(bool disposing)
        {
            // Takes the same lock as ReadThread, so disposal waits for any read or report in
            // progress. Setting device_ to null is what makes ReadThread leave its loop on its
            // next pass.
            lock (this)
            {
                // Cleared on every call, even a repeated one, so OnReport stops handling data at
                // once.
                attached_ = false;
                if (!isDisposed_)
                {
                    heartbeatTimer_.Stop();
                    yellowTimer_.Stop();
                    if (disposing)
                    {
                        if (device_ != null)
                        {
                            LogMsg(5, "Closing HID Device");
                            device_.CloseDevice();
                            device_.Dispose();
                            device_ = null;
                        }
                    }
                }
                isDisposed_ = true;
            }
        }

        private void LogMsg(int level, string msg)
        {
            log_.LogMsg(level, OWNER, msg);   
        }

        ///////////////////////////////////////////////////////////////////////////////////////
        // Open
        ///////////////////////////////////////////////////////////////////////////////////////
        public override bool Open()
        {
            // Returns on the first device found, so only one interface is ever opened.
            foreach (var productID in PRODUCT_IDS)
            {
                device_ = HidDevices.Enumerate(VENDOR_ID, productID).FirstOrDefault();
                if (device_ != null)
                {
                    // Open device for reading and writing
                    HidDevice.SetupOverlappedRead();
                    device_.OpenDevice(HidDevice.DeviceMode.Overlapped, HidDevice.DeviceMode.Overlapped);
                    
                    // Init the send buffer
                    sendBuffer_ = new byte[device_.Capabilities.OutputReportByteLength];
                    // Byte 0 carries the report ID. Bytes 2 and up start at zero (relays cleared,
                    // LED mask empty) before SetRaceLeader sets the leader LED mode with no
                    // leader.
                    sendBuffer_[0] = HID_REPORT_ID;
                    sendBuffer_[1] = 0xff;
                    for (int i = 2; i < sendBuffer_.Length; ++i)
                    {
                        sendBuffer_[i] = 0;
                    }
                    SetRaceLeader(-1);
                    // Makes the first input report push the initial buffer to the device.
                    needSend_ = true;

                    // Init device comm events
                    device_.Inserted += DeviceAttachedHandler;
                    device_.Removed += DeviceRemovedHandler;
                    device_.MonitorDeviceEvents = true;
                    
                    // Log success
                    LogMsg(5, "--- HID DEVICE FOUND ---");
                    LogMsg(5, "    " + device_);
                    LogMsg(5, "    Send buffer size: " + sendBuffer_.Length);
                    attached_ = true;

                    // Prepare to process HID packets
                    reportTimer_.Start();
                    heartbeatTimer_.Start();
                    // The read thread gets this instance as its parameter and runs until Dispose
                    // nulls device_.
                    System.Threading.Thread threadProc = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(ReadThread));
                    threadProc.Start(this); 

                    // Done - return success
                    return true;
                }
            }
            // Without a device, a 128-byte buffer still lets the LED and relay methods lock and
            // index sendBuffer_; nothing is sent, because no read thread runs.
            sendBuffer_ = new byte[128];
            LogMsg(5, "--- HID DEVICE NOT FOUND ---");
            return false;
        }
        
        ///////////////////////////////////////////////////////////////////////////////////////
        // WriteCallback
        ///////////////////////////////////////////////////////////////////////////////////////
        private void WriteCallback (bool success)
        {
            // Completion callback for the asynchronous writes in OnReport; a failure is only
            // logged.
            if (!success)
            {
                LogMsg(7, "Write failed...");
            }
        }

        ///////////////////////////////////////////////////////////////////////////////////////
        // ReadThread
        ///////////////////////////////////////////////////////////////////////////////////////
        private void ReadThread (object parameters)
        {
            // The parameter is always this instance, passed by Open.
            SlotmasterProtocol protocol = parameters as SlotmasterProtocol;
            
            while (true)
            {
                // Holding the instance lock across the read and OnReport serializes report
                // handling with Dispose.
                lock (protocol)
                {
                    if (protocol.device_ == null)
                    {
                        // Device was closed...
                        break;
                    }

                    // Waits up to 600 ms for an input report. A timeout or error is logged and the
                    // loop tries again, re-checking device_ first.
                    HidDeviceData data = protocol.device_.Read(600);
                    if (data.Status != HidDeviceData.ReadStatus.Success)
                    {
                        LogMsg(7, "Device read failed: " + data + ", extended: " + data.ExtendedStatus + " and took " + reportTimer_.Time);
                        continue;
                    }

                    OnReport(data.Data);
                }
            }
        }

        ///////////////////////////////////////////////////////////////////////////////////////
        // OnReport
        ///////////////////////////////////////////////////////////////////////////////////////
        private void OnReport(byte[] data)
        {
            if (!attached_)
            {
                LogMsg(7, "OnReport called but we're not attached");
                return;
            }
            
            // Check that we have a non-zero buffer
            bool nonZeroBuffer = false;
            // A report made only of zero bytes carries no event, so it is logged and ignored.
            for (int i = 0; i < data.Length; ++i)
            {
                if (data[i] != 0)
                {
                    nonZeroBuffer = true;
                }
            }
            if (!nonZeroBuffer)
            {
                LogMsg(6, "Invalid data read: " + Utils.ByteArrayToString(data, data.Length));
                return;
            }
            
            if (log_.LogLevel(1))
            {
                LogMsg(1, "OnReport: " + Utils.ByteArrayToString(data, data.Length));
            }
            
            // Handle Track Call
            bool prevCallDown = callDown_;
            // Byte 2 bit 0x40 is the track-call button. The request is raised on release, not on
            // press. A report with the bit set followed by one with it clear posts exactly one
            // PET_REQ_TRACK_CALL, and holding the button across many reports raises nothing more.
            if (data.Length > 2 && 
                    ((data[2] & (0x40)) != 0))
            {
                LogMsg(5, "Track call down");
                callDown_ = true;
            }
            else
            {
                callDown_ = false;
            }
            if (prevCallDown && !callDown_)
            {
                LogMsg(5, "Track call released");
                uiDispatcher_.BeginInvoke(
                            new SlotmasterProtocolThreadDelegate(MainThreadSlotmasterProtocolDataReceived),
                            new ProtocolEventArgs(ProtocolEventArgs.ProtocolEventType.PET_REQ_TRACK_CALL, 0, null));
            }

            if (data.Length > 2)
            {
                // Byte 2 bit 0x10 clear marks an interface with relays; once latched it stays
                // true.
                if ((data[2] & (0x10)) == 0 && 
                    !relaySupported_)
                {
                    LogMsg(5, "Relays Supported");
                    relaySupported_ = true;
                }

                // Byte 2 bit 0x20 clear means this report carries a voltage sample. The low four
                // bits of byte 2 hold the 1-based lane and byte 3 holds the raw level.
                if ((data[2] & (0x20)) == 0)
                {
                    if (!voltageSupported_)
                    {
                        LogMsg(5, "Voltage Supported");
                        voltageSupported_ = true;
                    }
                    ///////////////////////////////////////////////////////////////////////////
                    // Voltage data received
                    ///////////////////////////////////////////////////////////////////////////
                    int laneID = (data[2] & (0xf));
                    // Lane IDs outside 1 to MAX_LANES, including 0, are logged and the sample is
                    // dropped.
                    if (laneID <= 0 || laneID > MAX_LANES)
                    {
                        LogMsg(7, "Bad lane id for voltage data: " + laneID);
                    }
                    else
                    {
                        // Scales the 0-255 reading: maxV is 25 divided by the configured voltage_.
                        // With voltage_ 1, a reading of 204 gives 204 * 25 / 255 = 20. With
                        // voltage_ 2, the same reading gives 10.
                        double maxV = 25d / config_.voltage_;
                        double Voltage = (((double)data[3] * maxV) / 255.0);
                        LogMsg(1, "Voltage level is " + data[3] + "[" + maxV + ", " + Voltage + "]");

                        // 5 is the minimum valid voltage
                        if (data[3] >= 5)
                        {
                            // Passes the lane's throttle-timer time, then the scaled voltage
                            // twice, and posts it as PET_CAR_CHANGED for the 1-based lane.
                            CarData car = new CarData(laneID,
                                                      CarLocation.Main,
                                                      -1,
                                                      CarLocation.Main,
                                                      false,
                                                      throttleTimer_[laneID-1].Time,
                                                      Voltage,
                                                      Voltage,
                                                      null);
                            uiDispatcher_.BeginInvoke(
                                        new SlotmasterProtocolThreadDelegate(MainThreadSlotmasterProtocolDataReceived),
                                        new ProtocolEventArgs(ProtocolEventArgs.ProtocolEventType.PET_CAR_CHANGED, 0, car));
                        }
                    }
                }
            }

            ///////////////////////////////////////////////////////////////////////////////////
            // Lap Data
            ///////////////////////////////////////////////////////////////////////////////////
            byte lapData = data[1];
            // Byte 1 holds one lap bit per lane: bit i is lane i, reported as lane i + 1. For each
            // lane the pit timer's time is first added to pitTime_. A set bit is then a lap when
            // no pit window is open, or a pit-bay entry when one is.
            for (byte i = 0; i < SlotmasterProtocol.MAX_LANES; ++i)
            {
                pitTime_[i] += pitTimer_[i].Time;
                
                // For lane 3 the mask is 0x08; with MAX_LANES at 8 the shifted bit always fits the
                // byte.
                byte lane = (byte)(0x1 << i);
                if ((lapData & lane) != 0)
                {
                    double lapTime = raceTimer_[i].Time;
                    // Any lap trigger also flushes the send buffer at the end of this report.
                    needSend_ = true;
                   
                    // No open pit window: the lap is posted with the race timer time, and the pit
                    // timer starts a window. If the same lane triggers again before the window is
                    // debounced, the else branch reports pit entry instead.
                    if (pitTime_[i] <= 0)
                    {
                        LogMsg(5, "Lap Triggered on " + i  + " with time: " + lapTime);
                        LapData ld = new LapData(i + 1,
                                       CarLocation.Main,
                                       0,
                                       null);
                        uiDispatcher_.BeginInvoke(
                                    new SlotmasterProtocolThreadDelegate(MainThreadSlotmasterProtocolDataReceived),
                                    new ProtocolEventArgs(ProtocolEventArgs.ProtocolEventType.PET_LAP_RECEIVED, lapTime, ld));
                        
                        // Start pit timer
                        pitTimer_[i].Start(); 
                    }
                    else
                    {
                        // Second trigger inside the window: the window sum is cleared, and the
                        // lane is reported in the pit bay with the race time instead of a lap.
                        pitTime_[i] = 0;
                        CarData ld = new CarData((byte)(i + 1),
                                       CarLocation.PitBayBase,
                                       -1,
                                       CarLocation.PitBayBase,
                                       true,
                                       lapTime,
                                       0,
                                       0,
                                       null);
                        uiDispatcher_.BeginInvoke(
                                    new SlotmasterProtocolThreadDelegate(MainThreadSlotmasterProtocolDataReceived),
                                    new ProtocolEventArgs(ProtocolEventArgs.ProtocolEventType.PET_CAR_CHANGED, 0, ld));
                        
                    }
                }
                else if (pitTime_[i] > 0.5)
                {
                    // No trigger and more than 0.5 summed since the window opened: the window
                    // expires, and the next trigger counts as a lap again.
                    LogMsg(5, i + ") pit debounced.");
                    pitTimer_[i].Stop();
                    pitTime_[i] = 0;
                }
            }

            ///////////////////////////////////////////////////////////////////////////////////
            // Send outgoing data if necessary
            ///////////////////////////////////////////////////////////////////////////////////
            if (needSend_)
            {
                // All device writes happen here, so changes made by the power, LED and race-state
                // methods reach the device only after the next input report. The flag is cleared
                // under the buffer lock, so a writer waiting on that lock sets it again for the
                // next report.
                lock (sendBuffer_)
                {
                    needSend_ = false;
                    if (log_.LogLevel(1))
                    {
                        string outstring = Utils.ByteArrayToString(sendBuffer_, sendBuffer_.Length);
                        LogMsg(1, "Sending: " + outstring);
                    }
                    device_.Write(sendBuffer_, WriteCallback);
                }
            }
        }
        
        ///////////////////////////////////////////////////////////////////////////////////////
        // DeviceAttachedHandler
        ///////////////////////////////////////////////////////////////////////////////////////
        private void DeviceAttachedHandler()
        {
            // Posts PET_ATTACHED only on the change from detached, so a repeated insert notice
            // raises nothing new.
            LogMsg(5, "Device Attached");
            if (!attached_)
            {
                attached_ = true;
                uiDispatcher_.BeginInvoke(
                        new SlotmasterProtocolThreadDelegate(MainThreadSlotmasterProtocolDataReceived),
                        new ProtocolEventArgs(ProtocolEventArgs.ProtocolEventType.PET_ATTACHED, 0, null));
            }
        }

        ///////////////////////////////////////////////////////////////////////////////////////
        // DeviceRemovedHandler
        ///////////////////////////////////////////////////////////////////////////////////////
        private void DeviceRemovedHandler()
        {
            // Posts PET_DETACHED on every removal notice; OnReport ignores data until the attach
            // handler sets attached_ again.
            attached_ = false;
            LogMsg(6, "Device removed.");
            uiDispatcher_.BeginInvoke(
                        new SlotmasterProtocolThreadDelegate(MainThreadSlotmasterProtocolDataReceived),
                        new ProtocolEventArgs(ProtocolEventArgs.ProtocolEventType.PET_DETACHED, 0, null));
        }

        /// <summary>
        /// False until a report with relay support has arrived.
        /// </summary>
        public override bool HasPerLaneRelays()
        {
            return relaySupported_;
        }
        
        /// <summary>
        /// Index of the relay byte in sendBuffer_; bit n drives lane n.
        /// </summary>
        private const int LANE_RELAY_ON_BYTE = 7;
        /// <summary>
        /// With invertRelay_ 0, an unforced request is inverted and handed to SetLanePowerOff with
        /// force set, which stops it bouncing back. Otherwise, or when forced, the lane's bit is
        /// set. Example with invertRelay_ 0: switching lane 2 on clears bit 0x04 of byte 7; with
        /// invertRelay_ 1 it sets that bit.
        /// </summary>
        private void SetLanePowerOn(int lane, bool force)
        {
            if (!force && config_.invertRelay_ == 0)
            {
                SetLanePowerOff(lane, true);
                return;
            }
            LogMsg(5, lane + ") Sending lane power on: " + force);

            lock (sendBuffer_)
            {
                needSend_ = true;
                sendBuffer_[LANE_RELAY_ON_BYTE] |= (byte)(1 << lane);
            }
        }
        
        /// <summary>
        /// Mirror of SetLanePowerOn. With invertRelay_ 0 an unforced call sets the lane bit;
        /// otherwise the bit is cleared with the inverted mask, so lane 2 ANDs byte 7 with 0xFB.
        /// </summary>
        private void SetLanePowerOff(int lane, bool force)
        {
            if (!force && config_.invertRelay_ == 0)
            {
                SetLanePowerOn(lane, true);
                return;
            }
            byte noShiftMask= (byte)(1 << lane);
            byte bitMask = (byte)~(noShiftMask);

            LogMsg(5, lane + ") Sending lane power off: " + force);
            lock (sendBuffer_)
            {
                needSend_ = true;
                sendBuffer_[LANE_RELAY_ON_BYTE] &= bitMask;
            }
        }
        
        /// <summary>
        /// Decides whether a lane is actually switched on. A master change switches the lane on
        /// only if the lane was never set singly, its own state is on, or force is set, and it
        /// leaves the lane state alone. A single-lane change switches it on only if master power
        /// was never set, is on, or force is set, and records the requested state unless forced.
        /// Lanes at or past MAX_LANES are ignored.
        /// </summary>
        private void SetLanePower(int lane, bool on, bool master, bool force)
        {
            if (lane < lanePower_.Length)
            {
                if (master)
                {
                    // Example: after PowerOff(3, false), a later PowerOn(-1, false) leaves lane 3
                    // off, because firstLanePower_[3] and lanePower_[3] are both false.
                    if (on && ((firstLanePower_[lane] || lanePower_[lane]) || force))
                    {
                        LogMsg(5, "*Lane Power " + true + ": " +  lane);
                        SetLanePowerOn(lane, false);
                    }
                    else
                    {
                        LogMsg(5, "*Lane Power " + false + ": " + lane);
                        SetLanePowerOff(lane, false);
                    }
                }
                else
                {
                    if (on && ((firstPower_ || masterPower_) || force))
                    {
                        LogMsg(5, "**Lane Power (" + on + ") "+  true + ": " +  lane);
                        SetLanePowerOn(lane, false);
                    }
                    else
                    {
                        LogMsg(5, "**Lane Power (" + on + ") " + false + ": " + lane);
                        SetLanePowerOff(lane, false);
                    }
                    
                    // Update state
                    if (!force)
                    {
                        // Recording on even while master power holds the lane off lets the next
                        // master power-on switch it on.
                        firstLanePower_[lane] = false;
                        lanePower_[lane] = on;
                    }
                }
            }
        }

        ///////////////////////////////////////////////////////////////////////////////////////
        // PowerOn
        ///////////////////////////////////////////////////////////////////////////////////////
        public override void PowerOn(int lane, bool force)
        {
            // A negative lane means master power for every lane; anything else is a single 0-based
            // lane.
            if (lane < 0)
            {
                LogMsg(5, "Setting Master power: " + firstPower_ + " and " + masterPower_);
                // Skipped when master power is already on, unless it is the first call or force is
                // set.
                if ((firstPower_ || !masterPower_) || force)
                {
                    LogMsg(5, "Master Power On, force: " + force);
                
                    // Power on all lanes
                    for (int i = 0; i < lanePower_.Length; ++i)
                    {
                        SetLanePower(i, true, true, force);
                    }
                    
                    // Update state
                    if (!force)
                    {
                        // A forced call switches the relays without changing the recorded master
                        // state.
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

        ///////////////////////////////////////////////////////////////////////////////////////
        // PowerOff
        ///////////////////////////////////////////////////////////////////////////////////////
        public override void PowerOff(int lane, bool force)
        {
            if (lane < 0)
            {
                // Runs when master power is on or was never set, or when forced; a second unforced
                // master-off does nothing.
                if ((firstPower_ || masterPower_)|| force)
                {
                    LogMsg(5, "Master Power Off, force: " + force);
                
                    // Power off all lanes
                    for (int i = 0; i < lanePower_.Length; ++i)
                    {
                        SetLanePower(i, false, true, force);
                    }
                    
                    // Update state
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

        ///////////////////////////////////////////////////////////////////////////////////////
        // StartTimer
        ///////////////////////////////////////////////////////////////////////////////////////
        public override void StartTimer(List<LocationData> locationData, List<PaceCarData> ghostData, bool startBehind)
        {
            LogMsg(5, "Starting timer...");
            // Starts or resumes the race and throttle timers of every lane. A lane's pit timer is
            // resumed only when its pit window was open, so a window paused mid-race carries on.
            for (int i = 0; i < raceTimer_.Length; ++i)
            {
                raceTimer_[i].Start();
                if (pitTime_[i] > 0) { pitTimer_[i].Start(); }
                throttleTimer_[i].Start();
            }
        }
       
        ///////////////////////////////////////////////////////////////////////////////////////
        // StopTimer
        ///////////////////////////////////////////////////////////////////////////////////////
        public override List<double>[] StopTimer()
        {
            LogMsg(5, "Stopping timer...");
            // Returns two lists: index 0 holds each lane's race timer time in lane order, and
            // index 1 is returned empty.
            List<double>[] lapTimes = new List<double>[2];
            lapTimes[0] = new List<double>();
            lapTimes[1] = new List<double>();
            for (byte i = 0; i < raceTimer_.Length; ++i)
            {
                lapTimes[0].Add(raceTimer_[i].Time);
               
                // Stop lane timers
                pitTimer_[i].Stop();
                throttleTimer_[i].Stop();
            }
            
            return lapTimes;
        }

        ///////////////////////////////////////////////////////////////////////////////////////
        // PauseTimer
        ///////////////////////////////////////////////////////////////////////////////////////
        public override List<double>[] PauseTimer()
        { 
            LogMsg(5, "Pausing timer...");
            List<double>[] lapTimes = new List<double>[2];
            lapTimes[0] = new List<double>();
            lapTimes[1] = new List<double>();
            for (byte i = 0; i < raceTimer_.Length; ++i)
            {
                lapTimes[0].Add(raceTimer_[i].Time);
                // Only a running pit timer is paused, so StartTimer can resume an open window.
                if (pitTimer_[i].IsStarted)
                {
                    pitTimer_[i].Pause();
                }

                throttleTimer_[i].Stop();
            }
            
            return lapTimes;
        }

        /********************************************************************
         * LED / Relay Management
         * *****************************************************************/
        private void OnYellowTimerEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            // Lights the five start lights whose index parity matches yellowParity_. Parity 0
            // gives bits 0, 2 and 4 (0x15), and parity 1 gives bits 1 and 3 (0x0A), so the pattern
            // alternates on each 500 ms tick.
            byte yellowMask = 0x0;

            for (int i = 0; i < 5; ++i)
            {
                if ((i & 0x01) == yellowParity_)
                {
                    yellowMask |= (byte)(1 << i);
                }
            }
            yellowParity_ ^= 0x01;
            
            // Mode 1 with that mask is written over whatever mode the buffer held, so while the
            // timer runs it replaces the leader display.
            lock (sendBuffer_)
            {
                sendBuffer_[3] = (byte)0x1;
                sendBuffer_[2] = yellowMask;
                needSend_ = true;
            }

        }
        
        // Byte 3 LED Mode, Byte 2 Mask for Lane(s)
        // 0x0 = LED Off
        // 0x1 = Yellow Flashing Start Light
        // 0x2 = LED Race Leaders, Red Finish Light
        // 0x3 = View Race LED Buffer
        // 0x4 = Update Race LED Buffer
        public override void SetRaceState(Race.RaceState state, int index, RaceStateData rsd)
        {
            LogMsg(5, "SetRaceState: " + state + ", index: " + index);
            switch (state)
            {
                case Race.RaceState.Closing:
                    {
                        lock (sendBuffer_)
                        {
                            sendBuffer_[3] = (byte)0x3;
                            sendBuffer_[2] = 0;
                            needSend_ = true;
                        }
                        break;
                    }

                case Race.RaceState.Restarting:
                case Race.RaceState.Starting:
                    {
                        // Stopping the flasher keeps its ticks from overwriting the countdown
                        // lights written below.
                        yellowTimer_.Stop();
                        byte yellowMask = 0x0;

                        // A negative index (-2 or any other) restores the leader display and
                        // leaves index negative, so no countdown lights are written.
                        if (index == -2)
                        {
                            SetRaceLeader(lastHeatLeader_);
                        }
                        else if (index < 0)
                        {
                            SetRaceLeader(lastHeatLeader_);

                        }
                        else
                        {
                            // This assumes every track has 5 lanes
                            index = 5 - index;
                        }
                        // Otherwise index counts down the lit lights. Index 0 becomes 5 and lights
                        // bits 0 to 4 (0x1F). Index 2 becomes 3 and lights 0x07. Index 5 becomes 0
                        // and writes mode 1 with no lights. An index above 5 turns negative and
                        // writes nothing.
                        if (index >= 0)
                        {
                            for (int i = 0; i < index; ++i)
                            {
                                yellowMask |= (byte)(1 << i);
                            }

                            lock (sendBuffer_)
                            {
                                sendBuffer_[3] = (byte)0x1;
                                sendBuffer_[2] = yellowMask;
                                needSend_ = true;
                            }
                        }

                        break;
                    }
                
                case Race.RaceState.NotRestarted:
                case Race.RaceState.NotStarted:
                    {
                        yellowTimer_.Stop();

                        // Set LED state
                        lock (sendBuffer_)
                        {
                            // Mode 3 with an empty mask, the same as when closing.
                            sendBuffer_[3] = (byte)0x3;
                            sendBuffer_[2] = 0;
                            needSend_ = true;
                        }

                        break;

                    }

                case Race.RaceState.Paused:
                case Race.RaceState.RacingYellow:
                    {
                        // Flashing starts at once and keeps rewriting the mode and mask until
                        // another state stops it.
                        yellowTimer_.Start();
                        break;
                    }

                case Race.RaceState.Racing:
                    {
                        // Brings back the leader remembered from the last SetRaceLeader call.
                        SetRaceLeader(lastHeatLeader_);

                        yellowTimer_.Stop();

                        break;
                    }
                

                case Race.RaceState.HeatOver:
                case Race.RaceState.RaceOver:
                    {
                        yellowTimer_.Stop(); 
                        SetRaceLeader(lastHeatLeader_);

                        break;
                    }

                default:
                    {
                        break;
                    }
            }
        }

        /// <summary>
        /// Mode 2 lights the leader's 0-based lane bit, so lane 3 gives mask 0x08, and a negative
        /// lane clears the mask. The lane is remembered so later states can restore it. Lane 8
        /// shifts to 0x100, which the byte cast cuts to 0.
        /// </summary>
        public override void SetRaceLeader(int lane)
        {
            LogMsg(5, lane + ") Sending race leader: " + lane);
            lock (sendBuffer_)
            {
                sendBuffer_[3] = (byte)0x2;
                if (lane >= 0)
                {
                    sendBuffer_[2] = (byte)(1 << lane);
                }
                else
                {
                    sendBuffer_[2] = 0;
                }
                lastHeatLeader_ = lane;
                needSend_ = true;
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // CommunicationProtocol implementation
        /////////////////////////////////////////////////////////////////////////

        // Process on main application thread
        private void MainThreadSlotmasterProtocolDataReceived(ProtocolEventArgs args)
        {
            if (EventCB_ != null)
            {
                switch (args.type_)
                {
                    case ProtocolEventArgs.ProtocolEventType.PET_LAP_RECEIVED:
                        {
                            // For a lap, the subscriber's return value is used as a fuel time and
                            // sent back for the same lane with 1.0 in the two following arguments.
                            double fueltime = EventCB_(this, args);

                            // If the tracks are reporting voltage, we don't need to update the lap based
                            if (fueltime > 0 && !voltageSupported_) 
                            {
                                // The context of a lap event is always the LapData built in
                                // OnReport, so the cast holds.
                                LapData ld = args.context_ as LapData;
                                LogMsg(5, ld.id_ + ") Sending lap based fuel time of: " + fueltime);
                                CarData resetMileage = new CarData(ld.id_,
                                                                   CarLocation.Main,
                                                                   -1,
                                                                   CarLocation.Main,
                                                                   false,
                                                                   fueltime, // Fuel Mileage
                                                                   1.0, // PowerUp
                                                                   1.0, // PowerDown
                                                                   null);
                                EventCB_(this, new ProtocolEventArgs(ProtocolEventArgs.ProtocolEventType.PET_CAR_CHANGED, 0, resetMileage));
                            }
                        }
                        break;
                    default:
                        {
                            // Every other event goes straight to the subscriber, and its return
                            // value is ignored.
                            EventCB_(this, args);
                        }
                    break;
                }
            }
        }

        /// <summary>
        /// Runs every 125 ms once Open has started it, and posts PET_ADC_TIMER through the
        /// dispatcher like the device events.
        /// </summary>
        private void HeartbeatCB(object source, EventArgs e)
        {
            uiDispatcher_.BeginInvoke(
                        new SlotmasterProtocolThreadDelegate(MainThreadSlotmasterProtocolDataReceived),
                        new ProtocolEventArgs(ProtocolEventArgs.ProtocolEventType.PET_ADC_TIMER, 0, null));
        }
    }
}
