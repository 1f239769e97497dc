/*
 * Finds the serial port the wireless receiver is attached to, sets the receiver up, and turns its
 * byte stream into per-car events for the race logic, while keeping per-lane race and throttle
 * timers. The constructor builds an ordered list of candidate ports. Open tries the port at
 * lastPortIndex_ and sends an identify query; if the identify timer fires before a reply arrives,
 * the timeout handler moves the index on and calls Open again. Serial data, identify timeouts and
 * heartbeat ticks are all queued through the dispatcher into
 * MainThreadScorpiusConnectionDataReceived, so packet assembly in data_ and dataIndex_ and every
 * EventCB_ call run on the dispatcher thread. Once the identify reply is seen, the receiver gets
 * its setup commands and the heartbeat timer starts.
 */
using System;
using System.IO.Ports;
using Microsoft.Win32;

namespace RaceCoordinator
{
  /// <summary>
  /// Interface to a Scorpius transponder reader.
  /// </summary>
  public class ScorpiusConnection : IScorpiusConnection
  {
    /// <summary>
    /// Signature used to BeginInvoke MainThreadScorpiusConnectionDataReceived on the dispatcher;
    /// every serial and timer callback goes through it.
    /// </summary>
    private delegate void ScorpiusConnectionThreadDelegate(ProtocolEventArgs args);

    #region Callback Handling
    /// <summary>
    /// Receives open, car-data, heartbeat and no-port events. While it is null, HandlePacket drops
    /// packets and heartbeats are logged and discarded.
    /// </summary>
    public event ProtocolEventHandler EventCB_;
    #endregion  // Callback Handling

    Logger log_;

    #region Constructors and Destructors

    /// <summary>
    /// Public constructor.
    /// </summary>
    /// <param name="startDir"> The directory containing the configuration files. </param>
    /// <param name="uiDispatcher"> Dispatcher thread for doing callbacks. </param>
    /// <param name="channel"> Scorpius Channel Id </param>
    /// <param name="portsToIgnore"> List of port names that should not be selected as the Scorpius port. </param>
    public ScorpiusConnection(string startDir, System.Windows.Threading.Dispatcher uiDispatcher, byte channel, System.Collections.Generic.List<string> portsToIgnore)
    {
      startDir_ = startDir;
      settings_ = Settings.GetInstance();
      log_ = Logger.GetInstance();
      uiDispatcher_ = uiDispatcher;

      channel_ = channel;

      // All three per-lane arrays have MAX_LANES entries, so a car id taken from a packet can
      // index them once HandlePacket has checked its range.
      raceTimer_ = new RaceTimer[MAX_LANES];
      throttleTimer_ = new RaceTimer[MAX_LANES];
      heartBeatLapCounts_ = new int[MAX_LANES];
      for (int i = 0; i < raceTimer_.Length; ++i)
      {
        raceTimer_[i] = new RaceTimer();
        throttleTimer_[i] = new RaceTimer();
        heartBeatLapCounts_[i] = 0;
      }

      heartbeatTimer_ = new System.Windows.Forms.Timer();
      heartbeatTimer_.Tick += new EventHandler(HeartbeatCB);
      // Started only after the receiver has identified itself; each tick queues a type 2 event.
      heartbeatTimer_.Interval = 50;  // Tech sheet says we get higher responsiveness with 50-75ms

      identifyTimer_ = new System.Windows.Forms.Timer();
      identifyTimer_.Tick += new EventHandler(IdentifyCB);
      // Open starts this timer. If it fires before the identify reply is parsed, the current port
      // is abandoned and the next candidate is tried, so each port gets 2000 ms to answer.
      identifyTimer_.Interval = 2000;
      identifyTimer_.Stop();

      dataIndex_ = 0;
      // Holds the bytes of the packet being assembled; dataIndex_ counts how many are held.
      data_ = new byte[MAX_DATA_PACKET_SIZE_];

      portsToIgnore_ = portsToIgnore;

      // Check to see if the port parameters are set in the registry for this instance.
      int instance = portsToIgnore_.Count + 1;
      string name = "ScorpiusCOMPort" + instance;
      string portName = settings_.GetString(name);

      // Now that we've checked, clear the registry setting so that it won't be
      // used by mistake next time.
      BuildPortList(portName);
      settings_.Set(name, "");
      settings_.Save();
    }

    /// <summary>
    /// The finalizer passes false, but Dispose(bool) does the same work either way: it stops both
    /// timers and disposes the serial connection.
    /// </summary>
    ~ScorpiusConnection()
    {
      Dispose(false);
    }
    #endregion  // Constructors and Destructors

    #region IDisposable

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      LogMsg(5, portName_, channel_, "Dispose: " + disposing.ToString());
      // Because of the isDisposed_ guard, a repeated Dispose only logs; the timers and connection
      // are released once.
      if (!isDisposed_)
      {
        identifyTimer_.Stop();
        heartbeatTimer_.Stop();

        LogMsg(5, portName_, channel_, "Disposing");
        if (connection_ != null)
        {
          connection_.Dispose();
          connection_ = null;
        }
      }

      isDisposed_ = true;
    }
    #endregion  // IDisposable

    #region Logging

    private void LogMsg(int level, string portName, byte channel, string msg)
    {
      // Each message is prefixed with the port and channel, so log lines from several connections
      // can be told apart.
      log_.LogMsg(level, "SRMS CON [" + portName + ", " + channel + "]", msg);
    }
    #endregion  // Logging

    #region Private Methods

    public string PortName
    {
      get
      {
        return portName_;
      }
    }

    /// <summary>
    /// Builds the candidates in order. A forced port that is not ignored comes first, then each
    /// port named in the registry in registry order, skipping the forced one and any in
    /// portsToIgnore_. Example: forced "COM5", registry COM3, COM5 and COM7, with COM7 ignored,
    /// gives COM5 then COM3.
    /// </summary>
    private void BuildPortList(string forcedPort)
    {
      portNames_ = new System.Collections.Generic.List<string>();

      // If the key is absent, portNames_ stays empty and Open returns false.
      RegistryKey rk = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
      if (rk == null)
      {
        // No ports connected.
        return;
      }

      LogMsg(5, "COMM OPEN", 0, "***Sorting comm port names");
      string[] commPortNames = rk.GetValueNames();
      if (forcedPort != null && forcedPort.Length > 0)
      {
        bool ignore = false;

        foreach (string portToIgnore in portsToIgnore_)
        {
          if (portToIgnore.Equals(forcedPort, StringComparison.Ordinal))
          {
            ignore = true;
            break;
          }
        }

        if (!ignore)
        {
          LogMsg(5, "COMM OPEN", 0, "Forcing port " + forcedPort);
          portNames_.Add(forcedPort);
        }
      }

      LogMsg(5, "COMM OPEN", 0, "Adding full list");
      foreach (string valueName in commPortNames)
      {
        if (valueName == null)
        {
          continue;
        }
        // The value names are device names; the port name is the string value stored under each
        // one.
        object value = rk.GetValue(valueName);
        string portName = value as string;
        if (forcedPort != null && portName.Equals(forcedPort, StringComparison.Ordinal))
        {
          // Skip forced ports since they're already at the front of the list
          continue;
        }

        bool ignore = false;
        foreach (string portToIgnore in portsToIgnore_)
        {
          if (portToIgnore.Equals(portName, StringComparison.Ordinal))
          {
            ignore = true;
            break;
          }
        }

        if (!ignore)
        {
          portNames_.Add(portName);
        }
      }
      rk.Close();
    }

    /// <summary>
    /// Start (or Resume) serial communication with the Scorpius.
    /// </summary>
    public bool Open()
    {
      // Returns false when there is nothing left to try: either the list is empty or the timeout
      // handler has moved lastPortIndex_ past its end. True means only that a port was attempted,
      // not that the receiver answered.
      if (portNames_.Count == 0)
      {
        return false;
      }

      if (lastPortIndex_ >= portNames_.Count)
      {
        return false;
      }

      LogMsg(5, "COMM OPEN", 0, "Searching for Scorpius Port");

      portName_ = portNames_[lastPortIndex_];

      LogMsg(5, "COMM OPEN", 0, "Checking " + portName_);

      // Releases the previous candidate's connection before building one for the next port.
      if (connection_ != null)
      {
        connection_.Dispose();
      }
      dataIndex_ = 0;

      LogMsg(5, portName_, channel_, "Initializing Scorpius connection.");

      connection_ = new SerialConnection(portName_,
                                         512000,
                                         System.IO.Ports.Parity.None,
                                         1,
                                         System.IO.Ports.StopBits.Two,
                                         null);
      connection_.DataReceived_ += new DataReceivedEventHandler(this.DataReceived);

      // Restarting gives this port a full interval. The timer runs even if Open on the connection
      // fails, so a port that cannot be opened is also left behind on timeout.
      identifyTimer_.Stop();
      identifyTimer_.Start();

      if (connection_.Open())
      {
        IdentifyDongle();
      }

      InitDebugTimer();

      return true;
    }

    /// <summary>
    /// Begin sending lap count information to the parent.
    /// </summary>
    public void StartTimer()
    {
      // connection_ stays null until Open has built one, so the timers can be started without a
      // port.
      if (connection_ != null)
      {
        connection_.Start();
      }

      LogMsg(5, portName_, channel_, "***Starting race timers for " + raceTimer_.Length + " cars");
      for (int i = 0; i < raceTimer_.Length; ++i)
      {
        raceTimer_[i].Start();
        // Only paused throttle timers are resumed here. A throttle timer that has never run is
        // started by HandlePacket on that car's first non-zero throttle reading.
        if (throttleTimer_[i].IsPaused)
        {
          throttleTimer_[i].Start();
        }
      }
    }

    /// <summary>
    /// Complete accumulating lap counts and return the most recent totals.
    /// </summary>
    /// <returns> List of accumulated lap counts. </returns>
    public System.Collections.Generic.List<double> StopTimer()
    {
      if (connection_ != null)
      {
        connection_.Stop();
      }

      LogMsg(5, portName_, channel_, "***Stopping race timers for " + raceTimer_.Length + " cars");
      // One entry per lane slot, in lane index order, whether or not a car ran in that lane.
      System.Collections.Generic.List<double> laneTimes = new System.Collections.Generic.List<double>();
      for (int i = 0; i < raceTimer_.Length; ++i)
      {
        laneTimes.Add(raceTimer_[i].Time);
        throttleTimer_[i].Stop();
      }

      return laneTimes;
    }


    /// <summary>
    /// Mirrors StopTimer but pauses the throttle timers, so StartTimer can resume them through its
    /// IsPaused check.
    /// </summary>
    public System.Collections.Generic.List<double> PauseTimer()
    {
      if (connection_ != null)
      {
        connection_.Pause();
      }

      LogMsg(5, portName_, channel_, "***Pausing race timers for " + raceTimer_.Length + " cars");
      System.Collections.Generic.List<double> laneTimes = new System.Collections.Generic.List<double>();
      for (int i = 0; i < raceTimer_.Length; ++i)
      {
        laneTimes.Add(raceTimer_[i].Time);
        throttleTimer_[i].Pause();
      }

      return laneTimes;
    }

    /// <summary>
    /// Turns true once the identify reply has been handled and the setup commands sent; nothing
    /// here sets it back to false.
    /// </summary>
    public bool Heartbeat()
    {
      return initialized_;
    }

    private bool Send(byte[] data)
    {
      return (connection_ == null)? false : connection_.SendData(data);
    }

    private string byteArrayToString(byte[] data, int count)
    {
      return "DEBUG NOT DEFINED";
    }

    /// <summary>
    /// Matches only when the buffered packet has exactly the given length and bytes. The end byte
    /// is never stored, so it is never compared.
    /// </summary>
    private bool ComparePacket(byte[] packet)
    {
      if (packet.Length != dataIndex_)
      {
        return false;
      }

      for (int i = 0; i < dataIndex_; ++i)
      {
        if (data_[i] != packet[i])
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// carId is used directly as an index, so it must be below MAX_LANES.
    /// </summary>
    public double GetLapTime(byte carId)
    {
      return raceTimer_[carId].Time;
    }

    [System.Diagnostics.Conditional("WITH_SCORPIUS")]
    private void HandleLapData(byte carId)
    {
    }

    /// <summary>
    /// Called internally after each byte is received.
    /// </summary>
    private void HandlePacket()
    {
      // Called each time an end byte arrives, with data_[0..dataIndex_) holding the packet. Every
      // path resets dataIndex_, so the next byte starts a new packet.
      if (EventCB_ == null)
      {
        /// We may spew a few packets when the race ends...  no biggie, just ignore them.
        LogMsg(6, portName_, channel_, "Dropping data...  Nobody home");
        dataIndex_ = 0;
        return;
      }

      if (ComparePacket(DATA_SCORPIUS_ID))
      {
        identifyTimer_.Stop();

        LogMsg(5, portName_, channel_, "Scorpius Dongle found.  Sending init commands.");
        // Setup order: reset first, then retries, auto-ack, message size and channel, each sent by
        // SendWithValue as a command prefix followed by one value byte.
        Send(RESET);
        SendWithValue(RETRIES, 0);
        SendWithValue(AUTO_ACK, 0);
        SendWithValue(MSG_SIZE, DATA_SIZE);
        // The channel sent is BASE_CHANNEL_ plus the constructor's channel; for example, channel 2
        // gives 27 + 2 = 29.
        SendWithValue(CHANNEL, (byte)(BASE_CHANNEL_ + channel_));

        ProtocolEventArgs args = new ProtocolEventArgs(SCORPIUS_OPEN_DATA_, 0, this);
        EventCB_(this, args);

        heartbeatTimer_.Start();
        initialized_ = true;
        dataIndex_ = 0;
      }
      else if (dataIndex_ > 6 && data_[0] == DATA_RECEIVER_ID && data_[1] == DATA_CAR_DATA)
      {
        if (channel_ == 1)
        {
          // Skip second channel, this is unused.
        }
        else
        {
          // Car numbers in the packet start at 1, and subtracting 1 gives the lane index. A byte
          // of 0 wraps to 255 and fails the range check below.
          byte carId = (byte)(data_[2] - 1);
          if (carId < throttleTimer_.Length)
          {
            double time = throttleTimer_[carId].Time;
            byte rawThrottleValue = data_[3];
            bool trimEnabled = false;
            bool trimFault = false;
            bool rawThrottleInRange = false;
            bool brake = true;
            // A raw value of 111 is reported as out of range, with brake left set and the value
            // unchanged. Any other value has 128 taken off if it is 128 or more, which sets
            // trimFault, and then 32 taken off once if it is over 31, which clears brake. Example:
            // 200 becomes 72 with trimFault set, then 40 with brake false.
            if (rawThrottleValue != 111)
            {
              rawThrottleInRange = true;
              if (rawThrottleValue >= 128)
              {
                rawThrottleValue -= 128;
                trimFault = true;
              }
              if (rawThrottleValue > 31)
              {
                rawThrottleValue -= 32;
                brake = false;
              }
            }
            byte throttleValue = data_[4];
            // The first non-zero throttle from a car whose throttle timer is neither running nor
            // paused starts that timer, and that reading is reported as 0.
            if (!throttleTimer_[carId].IsStarted && !throttleTimer_[carId].IsPaused && throttleValue != 0)
            {
              throttleTimer_[carId].Start();
              throttleValue = 0;
            }
            if (data_[5] != 0)
            {
              trimEnabled = true;
            }

            // trimFault can be set by the top bit of the raw throttle or by byte 6.
            if (data_[6] != 0)
            {
              trimFault = true;
            }

            ScorpiusLaneData scorpiusData = new ScorpiusLaneData(carId,
                                                                 rawThrottleInRange,
                                                                 rawThrottleValue,
                                                                 brake,
                                                                 throttleValue,
                                                                 data_[4],
                                                                 trimFault,
                                                                 time,
                                                                 trimEnabled);
            // The time in the event was read before any start above, so the reading that starts a
            // timer carries the timer's value from before the start.
            EventCB_(this, new ProtocolEventArgs(SCORPIUS_CAR_DATA_, time, scorpiusData));
          }
          else
          {
            LogMsg(7, portName_, channel_, "Throttle data for CarId is out of range (" + carId + " > " + throttleTimer_.Length + ")");
          }
        }
      }
      else
      {
        string pkt = byteArrayToString(data_, dataIndex_);
        LogMsg(7, portName_, channel_, "Unknown packet (" + pkt + ")");
      }

      dataIndex_ = 0;
    }

    /// <summary>
    /// Checkpoint all crossing and car events into the main thread.
    /// </summary>
    /// <param name="args"> Arguments from the parent thread. </param>
    private void MainThreadScorpiusConnectionDataReceived(ProtocolEventArgs args)
    {
      // Type 1000 is a raw serial chunk queued by DataReceived. Bytes are buffered until an end
      // byte triggers HandlePacket; bytes that arrive once data_ is full are logged and not
      // stored.
      if (args.type_ == 1000)
      {
        // From serial connection on other thread...
        byte[] data = (byte[])args.context_;
        string pkt = byteArrayToString(data, data.Length);

        for (int i = 0; i < data.Length; ++i)
        {
          if (data[i] == DATA_PACKET_END_)
          {
            HandlePacket();
          }
          else if (dataIndex_ == data_.Length)
          {
            LogMsg(7, portName_, channel_, i + ") Packet Data too large (len:" + data.Length + ") (dataIndex:" + dataIndex_ + ")");
          }
          else
          {
            data_[dataIndex_] = data[i];
            dataIndex_ += 1;
          }
        }

        // A packet may be split across chunks: any bytes after the last end byte are kept and
        // completed by the next chunk.
        if (dataIndex_ != 0)
        {
          LogMsg(7, portName_, channel_, "Got data packet with no end byte, waiting for the rest...");
        }
      }
      else if (args.type_ == SCORPIUS_INIT_TIMEOUT_)
      {
        // Timeout: the current port never sent the identify reply, so the next candidate is
        // opened. When none remain, a type 5 event goes to EventCB_.
        identifyTimer_.Stop();

        LogMsg(6, "PROTOCOL", 255, portName_ + " is not a Scorpius port, looking for another port");
        ++lastPortIndex_;
        if (!Open())
        {
          // Cried wolf too many times and may have messed up someone else's attempt to find a port.
          EventCB_(this, new ProtocolEventArgs(5, 0, null));
        }
      }
      else if (EventCB_ != null)
      {
        // On a heartbeat, each lane's outstanding lap count is decremented toward zero, never
        // below it; the event is then forwarded like every other type.
        if (args.type_ == 2)
        {
          // Heartbeat from serial connection on other thread...
          for (int i = 0; i < MAX_LANES; ++i)
          {
            if (heartBeatLapCounts_[i] > 0)
            {
              heartBeatLapCounts_[i] -= 1;
            }
          }
        }

        EventCB_(this, args);
      }
      else
      {
        LogMsg(6, portName_, channel_, "Dropping heartbeat, nobody cares");
      }
    }

    /// <summary>
    /// Copies the command and appends the value, so a two-byte prefix becomes a three-byte message.
    /// </summary>
    private bool SendWithValue(byte[] command, byte value)
    {
      byte[] cmd = new byte[command.Length + 1];
      for (int i = 0; i < command.Length; ++i)
      {
        cmd[i] = command[i];
      }
      cmd[command.Length] = value;

      return Send(cmd);
    }

    /// <summary>
    /// Send the query for the dongle's identifying string.
    /// </summary>
    private void IdentifyDongle()
    {
      Send(IDENTIFY);
    }
    #endregion // Private Methods

    #region Serial Port Callback wrappers
    /// <summary>
    /// Runs on the serial connection's thread. The chunk is queued to the dispatcher, so buffering
    /// never runs at the same time as the timer-driven handling.
    /// </summary>
    private void DataReceived(object sender, DataReceivedEventArgs e)
    {
      byte[] data = (byte[])e.data_;
      uiDispatcher_.BeginInvoke(new ScorpiusConnectionThreadDelegate(MainThreadScorpiusConnectionDataReceived),
                                new object[] { new ProtocolEventArgs(1000, 0, data) });
    }
    #endregion  // Serial Port Callback wrappers

    #region System Timer Callback wrappers
    /// <summary>
    /// Timer ticks also go through the dispatcher queue, so a timeout is handled in order behind
    /// any serial data already queued.
    /// </summary>
    private void IdentifyCB(object source, System.EventArgs e)
    {
      uiDispatcher_.BeginInvoke(new ScorpiusConnectionThreadDelegate(MainThreadScorpiusConnectionDataReceived),
                                new object[] { new ProtocolEventArgs(SCORPIUS_INIT_TIMEOUT_, 0, null) });
    }

    private void HeartbeatCB(object source, System.EventArgs e)
    {
      uiDispatcher_.BeginInvoke(new ScorpiusConnectionThreadDelegate(MainThreadScorpiusConnectionDataReceived),
                                new object[] { new ProtocolEventArgs(2, 0, null) });
    }
    #endregion  // System Timer Callback wrappers

    #region Debug
    private void InitDebugTimer()
    {
    }

    private void DebugTimerCB(object source, System.EventArgs e)
    {
      this.ProcessDebugTimer();
    }

    private void ProcessDebugTimer()
    {
    }
    #endregion  // Debug

    #region Connection definitions
    // State tracking
    private bool isDisposed_ = false;
    /// <summary>
    /// Event type codes carried in ProtocolEventArgs; types 1000, 2 and 5 are also used as literals
    /// in this class.
    /// </summary>
    public const int SCORPIUS_INIT_TIMEOUT_ = 1001;
    public const int SCORPIUS_OPEN_DATA_ = 1002;
    public const int SCORPIUS_CAR_DATA_ = 1003;

    // Scorpius connection state and data
    System.Windows.Threading.Dispatcher uiDispatcher_;
    private System.Windows.Forms.Timer identifyTimer_;
    private System.Windows.Forms.Timer heartbeatTimer_;
    private string startDir_;
    private Settings settings_;
    private RaceTimer[] raceTimer_;
    private RaceTimer[] throttleTimer_;

    // Heartbeat Lap Counts outstanding (from Hw)
    int[] heartBeatLapCounts_;

    private SerialConnection connection_;
    private byte channel_;
    private string portName_;

    private int dataIndex_ = 0;
    private byte[] data_;

    // Scorpius Control Packets
    private byte[] IDENTIFY = new byte[] { 0x4E };
    private byte[] RESET = new byte[] { 0x5A };
    private byte[] RETRIES = new byte[] { 0x53, 0x23 };
    private byte[] AUTO_ACK = new byte[] { 0x45, 0x23 };
    private byte[] MSG_SIZE = new byte[] { 0x50, 0x23 };
    private byte[] CHANNEL = new byte[] { 0x43, 0x23 };

    private const byte BASE_CHANNEL_ = 27;         // +1 for every increase in Channel ID(the library user interface)
    private bool initialized_ = false;
    private int lastPortIndex_ = 0;
    private System.Collections.Generic.List<string> portNames_;
    private System.Collections.Generic.List<string> portsToIgnore_;

    // Protocol data packet info
    private int MAX_DATA_PACKET_SIZE_ = 128;
    private byte DATA_PACKET_END_ = 0x0D;       // <CR>
    private byte[] DATA_SCORPIUS_ID = new byte[] { 0x49, 0x57, 0x52, 0x58 };    // "IWRX"
    private byte DATA_RECEIVER_ID = 0x53;       // 'S'
    private byte DATA_CAR_DATA = 0x54;          // 'T'

    public const int MAX_LANES = 24;
    /// <summary>
    /// The value sent with MSG_SIZE during setup.
    /// </summary>
    private const int DATA_SIZE = 10;
    #endregion  // Connection definitions
  }
}
