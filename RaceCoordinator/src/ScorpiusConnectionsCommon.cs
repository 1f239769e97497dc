/*
 * Finds a wireless lane-timing dongle by trying each serial port in a list: it opens the port,
 * sends an identify command and waits up to two seconds for the reply packet before moving to the
 * next port. When the reply arrives, Connect saves the port name in settings, sends reset and
 * radio option commands for this object's channel, starts the heartbeat and reports to the
 * subclass through HandleOpen. Incoming bytes are gathered into packets that end at byte 13,
 * unescaped, and passed to the subclass's HandlePacket. A 100 ms heartbeat clears the connected
 * flag once the packet timer passes three seconds, and Dispose tears down the timers and the
 * connection under the lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Timers;

namespace RaceCoordinator
{
    //
    // Simple mechanism to wrap the connecting to the Scorpius Dongle
    //    There are two parts, looking for the dongle and once it is found, create a protocol
    //      of communication to the modules on the various lanes
    //
    public partial class ScorpiusDebugPanel : System.Windows.Window
    {
        public ScorpiusDebugPanel()
        {
            InitializeComponent();
        }
    }
    /// <summary>
    /// Base for one lane-channel link. Subclasses supply HandleOpen, which is called with the
    /// search result, and HandlePacket, which is called with each decoded packet. Open must be
    /// called after construction to start the port search.
    /// </summary>
    public abstract class ScorpiusConnectionBase :IDisposable
    {
        public const int MAX_LANES = 24;

        /// <summary>
        /// Reads the saved port for this log prefix and asks the factory to build the list of ports
        /// to try from it, skipping portsToIgnore. The saved value is then blanked, so the port is
        /// remembered again only if Connect writes it back after a successful identify. Timers are
        /// created but not started: Open starts the identify timer and Connect starts the
        /// heartbeat.
        /// </summary>
        public ScorpiusConnectionBase( string logPrefix,IScorpiusConnectionFactory connectionFactory,byte channel,byte dataSize,List<string> portsToIgnore )
        {
            settings_ = Settings.GetInstance();

            logPrefix_ = logPrefix;
            connectionFactory_ = connectionFactory;
            channel_ = channel;
            dataSize_ = dataSize;
            portsToIgnore_ = portsToIgnore;

            string searchKey = "ScorpiusCOMPort_"+logPrefix_;
            string portsToCheck = settings_.GetString(searchKey);
            LogMsg( 5, "Dongle key: " + searchKey + ", value: " + portsToCheck );
            portNames_ = connectionFactory_.GetPortNames( portsToCheck,portsToIgnore_ );
            settings_.Set( searchKey, "" );
            settings_.Save();

            heartbeatTimer_ = new System.Timers.Timer( HEARTBEAT_TIME );
            heartbeatTimer_.Elapsed += new ElapsedEventHandler( HeartbeatCB );
            heartbeatTimer_.AutoReset = true;

            packetTimer_ = new RaceTimer();

            // Set up a timer to have an easy way to cancel searching, two seconds per port check
            identifyTimer_ = new System.Timers.Timer( TIMEOUT_TIME );
            identifyTimer_.Elapsed += new ElapsedEventHandler( IdentifyCB );
            identifyTimer_.AutoReset = false;

            dataIndex_ = 0;
            data_ = new byte[MAX_DATA_PACKET_SIZE_];
            trueData_ = new byte[MAX_DATA_PACKET_SIZE_];
        }
        ~ScorpiusConnectionBase()
        {
            Dispose( false );
        }
        virtual public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }
        /// <summary>
        /// Clears the connected flag first, then stops and drops both timers. The connection is
        /// disposed under lockObject_ so SafeIsConnected never reads it while it is being nulled. A
        /// second call does nothing more, since each member is checked for null first.
        /// </summary>
        virtual protected void Dispose( bool disposing )
        {
            connected_ = false;

            if( heartbeatTimer_ != null )
            {
                heartbeatTimer_.Stop();
                heartbeatTimer_.Dispose();
                heartbeatTimer_ = null;
            }
            if( identifyTimer_ != null )
            {
                identifyTimer_.Stop();
                identifyTimer_.Dispose();
                identifyTimer_ = null;
            }
            if( connection_ != null )
            {
                lock( lockObject_ )
                {
                    LogMsg( 5, "Disposing connection" );
                    connection_.Dispose();
                    LogMsg( 5, "Disposing connection nulling connection" );
                    connection_ = null;
                    LogMsg( 5, "Disposing connection complete" );
                }
            }
        }
        protected Logger log_ = Logger.GetInstance();
        protected object lockObject_ = new object();     // Shared amongst all the connections, since they all use the signaler thread to call back

        private Settings settings_;
        private string logPrefix_;

        protected IConnection connection_;
        private int lastPortIndex_ = 0;

        private List<string> portNames_;
        private List<string> portsToIgnore_;

        private System.Timers.Timer identifyTimer_;

        private IScorpiusConnectionFactory connectionFactory_;
        private string portName_;

        /// <summary>
        /// Prefixes each message with the log prefix, the current port name and the channel, so
        /// prefix A on COM3 channel 2 logs as "A[COM3, 2]".
        /// </summary>
        protected void LogMsg( int level, string msg )
        {
            log_.LogMsg( level, logPrefix_ + "[" + portName_ + ", " + channel_.ToString() + "]", msg );
        }

        public string PortName
        {
            get { return portName_; }
        }
        /// <summary>
        /// Tries the port at lastPortIndex_: it replaces any previous connection, hooks
        /// DataReceived, restarts the two-second identify timer and sends the identify command if
        /// the port opens. Returns true whenever a port was tried, even one that failed to open; in
        /// that case the timer's expiry moves on to the next port. Returns false only when the list
        /// is empty or used up.
        /// </summary>
        public bool Open()
        {
            if( portNames_.Count == 0 )
            {
                LogMsg( 7, "Open failed, no port names to check" );
                return false;
            }
            if( !(lastPortIndex_ < portNames_.Count) )
            {
                LogMsg( 7, "Open failed, no more port names to try" );
                return false;
            }

            portName_ = portNames_[lastPortIndex_];

            LogMsg( 5, "Searching for Scorpius Port on " + portName_ );

            if( connection_ != null )
            {
                connection_.Dispose();
            }
            connection_ = connectionFactory_.Create( portName_ );
            connection_.DataReceived_ += new DataReceivedEventHandler( DataReceived );

            // Start the clock, if it expires, we will go to the next port
            identifyTimer_.Stop();
            identifyTimer_.Start();

            if( connection_.Open() )
            {
                Send( IDENTIFY );
            }
            return true;
        }
        protected abstract void HandleOpen( bool success );
        protected abstract void HandlePacket( byte[] data, int dataLength );

        // Handle the scorpius protocol
        private const int DATA_RECEIVED_EVENT = 1000;
        private const int SCORPIUS_INIT_TIMEOUT_ = 1001;
        public const int SCORPIUS_OPEN_DATA_ = 1002;   	// This has to be the same for all children

        public const int SUBCLASS_BASE = 2000;

        protected const byte BASE_CHANNEL_ = 27;

        /// <summary>
        /// Returns false when there is no connection instead of throwing.
        /// </summary>
        protected bool Send( byte[] data, int dataLength )
        {
            return connection_ != null && connection_.SendData( data, dataLength );
        }
        protected bool Send( byte[] data )
        {
            return Send( data, data.Length );
        }
        protected bool SendWithValue( byte[] command, byte value )
        {
            byte[] commandWithValue = new byte[command.Length + 1];
            for( int i = 0 ; i < command.Length ; i++ )
            {
                commandWithValue[i] = command[i];
            }
            commandWithValue[command.Length - 1] = value;
            return Send( commandWithValue );
        }

        /// <summary>
        /// Command templates sent to the dongle; the ones ending in '#' are sent through
        /// SendWithValue.
        /// </summary>
        private byte[] IDENTIFY = new byte[] { (byte)'N' };
        private byte[] RESET = new byte[] { (byte)'Z' };
        private byte[] RETRIES = new byte[] { (byte)'S', (byte)'#' };
        private byte[] AUTO_ACK = new byte[] { (byte)'E', (byte)'#' };
        private byte[] MSG_SIZE = new byte[] { (byte)'P', (byte)'#' };
        protected byte[] CHANNEL = new byte[] { (byte)'C', (byte)'#' };
        
        private const int MAX_DATA_PACKET_SIZE_ = 128;
        /// <summary>
        /// Reply the dongle sends to the identify command; DataReceived compares each complete
        /// packet against it.
        /// </summary>
        private byte[] DATA_SCORPIUS_ID = new byte[] { (byte)'I', (byte)'W', (byte)'R', (byte)'X' };

        protected byte channel_;
        private byte dataSize_;

        private int dataIndex_;
        private byte[] data_;
        private byte[] trueData_;

        /// <summary>
        /// Terminator byte: DataReceived ends a packet when this value arrives.
        /// </summary>
        public static byte DATA_PACKET_END_ = 13;

        /// <summary>
        /// True only when the bytes gathered so far in data_ match packet exactly, in both length
        /// and content.
        /// </summary>
        private bool ComparePacket( byte[] packet )
        {
            if( packet.Length != dataIndex_ )
            {
                return false;
            }
            for( int i = 0 ; i < dataIndex_ ; i++ )
            {
                if( data_[i] != packet[i] )
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Writes each byte in hex with format X1, which gives at least one digit, so 13 gives "D"
        /// and 78 gives "4E". It then appends the same bytes read as UTF-8, so a single 'N' becomes
        /// "4E  -- 'N'".
        /// </summary>
        protected string byteArrayToString( byte[] data, int count )
        {
            byte[] text_data = new byte[count];

            string out_string = "";
            for( int i = 0 ; i < count ; i++ )
            {
                out_string += data[i].ToString( "X1" );
                out_string += " ";

                text_data[i] = data[i];
            }
            string textPacket = System.Text.Encoding.UTF8.GetString( text_data );
            out_string += " -- '" + textPacket + "'";

            return out_string;
        }

        /// <summary>
        /// Fires once, two seconds after Open, when no identify reply has arrived. Connect disposes
        /// this timer on success, so reaching here means the current port did not answer. Advances
        /// to the next port and, when no ports remain, disposes the timer and reports failure
        /// through HandleOpen(false).
        /// </summary>
        private void IdentifyCB( Object source, ElapsedEventArgs e )
        {
            identifyTimer_.Stop();

            LogMsg( 6, portName_ + " is not a Scorpius port, looking for another port" );

            // Remove the port name as we should skip it
            lastPortIndex_++;

            bool opened = Open();
            if (opened == false)
            {
                identifyTimer_.Dispose();
                identifyTimer_ = null;

                HandleOpen(false);
            }
        }
        /// <summary>
        /// Undoes the escape used in packet bodies: '!' means the next byte was sent inverted, so
        /// '!' followed by 0xF2 yields 0x0D, which lets a body carry the terminator value 13. The
        /// output is never longer than the input, so trueData_, the same size as data_, always
        /// holds it. A '!' as the last byte is dropped.
        /// </summary>
        private void HandleOnesCompliment( byte[] data, int length )
        {
            int trueDataLength = 0;
            int i = 0;
            bool found = false;
            for(; i < length ; i++ )
            {
                if( data[i] == (byte)'!' )
                {
                    if( i + 1 >= length )
                    {
                        break;
                    }
                    found = true;
                    trueData_[trueDataLength] = (byte)( ~(data[i + 1]) );
                    i++;
                }
                else
                {
                    trueData_[trueDataLength] = data[i];
                }
                trueDataLength++;
            }
            if( found )
            {
                LogMsg( 5, "OnesCompliment" );
            }
            HandlePacket( trueData_, trueDataLength );
        }
        /// <summary>
        /// Called from DataReceived when the identify reply arrives while not connected. Stops and
        /// drops the identify timer so the search ends, and saves the found port under the same key
        /// the constructor read. It then configures the radio and sets connected_ before starting
        /// the heartbeat and packet timers and reporting success.
        /// </summary>
        public void Connect()
        {
            if( identifyTimer_ != null )
            {
                identifyTimer_.Stop();
                identifyTimer_.Dispose();
                identifyTimer_ = null;
            }

            string searchKey = "ScorpiusCOMPort_" + logPrefix_;
            LogMsg( 5, "Dongle save key: " + searchKey + ", value: " + portName_ );
            settings_.Set( searchKey, portName_ );
            settings_.Save();

            LogMsg( 5, "Scorpius Dongle found.  Sending init commands for channel " + channel_.ToString() );

            // This does not go thru the connection thread, probably could, if there is issues, do it.
            ResetConnection();

            connected_ = true;

            heartbeatTimer_.Start();
            packetTimer_.Start();

            HandleOpen( true );
        }
        /// <summary>
        /// Appends incoming bytes to data_ until the terminator arrives. It then either treats the
        /// packet as an identify reply or decodes it for the subclass, and resets the index for the
        /// next packet. Bytes that arrive while data_ already holds 128 are dropped and logged, but
        /// the packet still ends at the next terminator. Packets other than the identify reply
        /// reach HandlePacket even before Connect.
        /// </summary>
        private void DataReceived( object sender, DataReceivedEventArgs e )
        {
            for( int i = 0 ; i < e.length_ ; i++ )
            {
                if( e.dataBuffer_[i] == DATA_PACKET_END_ )
                {
                    string packetString = byteArrayToString( data_, dataIndex_ );
                    LogMsg( (int)LogLevel.CommDetail, "   ***Packet data: " + packetString );

                    if( ComparePacket( DATA_SCORPIUS_ID ) )
                    {
                        // Since we are waiting for SCORPIUS_ID, don't care about all the other data

                        // We have already sent the commands to set the connection, let it 
                        // go through the default case until the user sets the state.
                        // -- They should be on the other connection now though.
                        if( !connected_ )
                        {
                            Connect();
                        }
                    }
                    else
                    {
                        HandleOnesCompliment(data_, dataIndex_);
                    }
                    // Resetting at every terminator keeps one packet's bytes from running into the
                    // next.
                    dataIndex_ = 0;
                }
                else
                {
                    if( dataIndex_ == data_.Length )
                    {
                        LogMsg( 7, "Packet Data too large (len:" + e.length_.ToString() + ") (dataIndex:" + dataIndex_.ToString() + ")" );

                    }
                    else
                    {
                        data_[dataIndex_] = e.dataBuffer_[i];
                        dataIndex_++;
                    }
                }
            }
            // Not sure why data is left over, the dataIndex_ gets reset
            if( dataIndex_ != 0 && !connected_ )
            {
                LogMsg( 6, "***Leftover data, would have set the buffer back to 0" );
            }
        }
        /// <summary>
        /// Resets the dongle, turns off retries and auto-acknowledge, and sets the message size. It
        /// then selects radio channel BASE_CHANNEL_ plus this object's channel, so channel 3 sends
        /// 30; the byte sum wraps, so channel 230 would give 1.
        /// </summary>
        public void ResetConnection()
        {
            LogMsg( 5, "Reset connection on channel " + channel_.ToString() );
            Send( RESET );

            SendWithValue( RETRIES, 0 );	// No retries
            SendWithValue( AUTO_ACK, 0 );	// No ACK
            SendWithValue( MSG_SIZE, dataSize_ );
            SendWithValue( CHANNEL, (byte)(BASE_CHANNEL_ + channel_) );	// Send on channel
        }

        private System.Timers.Timer heartbeatTimer_;
        private RaceTimer packetTimer_;

        private const double HEARTBEAT_TIME = 100;	// ms, timer between checks for packet
        private const double TIMEOUT_TIME = 2000;	// ms, total time to check each port for the unit id
        /// <summary>
        /// Runs every 100 ms. Once the packet timer reads more than 3, connected_ is cleared and
        /// the heartbeat stops. A later identify reply that arrives while disconnected calls
        /// Connect, which restarts it.
        /// </summary>
        private void HeartbeatCB( Object source, ElapsedEventArgs e )
        {
            double time = packetTimer_.Time;

            // We are sending this all the time, it should return. If it doesn't, then we are no longer connnected
            if( time > 3 )	// seconds
            {
                LogMsg( 7, "HeartbeatCB -- No longer connected: " + time.ToString() );
                connected_ = false;

                heartbeatTimer_.Stop();
            }
        }

        /// <summary>
        /// Returns false for a null argument. Otherwise it reads the connection and the connected
        /// flag under the same lock that Dispose uses, so the answer never sees a connection
        /// halfway through disposal.
        /// </summary>
        public static bool SafeIsConnected( ScorpiusConnectionBase connectionBase )
        {
            // connection_ may become null suddenly, which can cause a crash. these
            // helper methods allow us to get around that
            bool ret;

            if( connectionBase != null )
            {
                lock( connectionBase.lockObject_ )
                {
                    ret = (connectionBase.connection_ != null) && connectionBase.IsConnected;
                }
            }
            else
            {
                return false;
            }

            return ret;
        }

        /// <summary>
        /// Set by Connect and cleared by the heartbeat timeout and by Dispose.
        /// </summary>
        bool connected_ = false;
        public bool IsConnected
        {
            get { return connected_; }
        }
    }
}
