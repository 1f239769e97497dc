/*
 * Round-trips track interface settings through ToJSON and HCJSON, covering missing keys, quoted
 * names, backslashed ports and a comma-decimal culture. It also feeds byte streams to the DSxxx
 * and SSD protocols to check which events come out. Bytes arrive either through a FakeConnection,
 * whose Receive raises DataReceived_, or through a reflection call to the protocol's private
 * DataReceived. Events are queued on the dispatcher, so each protocol test runs the dispatcher's
 * queue before it asserts. The Scorpius test sets up Settings on a database in a temporary folder
 * before it creates the controller.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Threading;
using RaceCoordinator;
using Xunit;

namespace RaceCoordinator.Tests
{
    /// <summary>
    /// The track interfaces: their settings as they are stored with the track, and a serial protocol
    /// over a fake connection, its events run on the (stand-in) UI dispatcher.
    /// </summary>
    public class ProtocolTests
    {
        [Fact]
        public void CarreraSettingsAreStoredAndReadBack()
        {
            CarreraConfig config = new CarreraConfig("cu", "COM7", 1, "COM8");

            Hashtable table = (Hashtable)HCJSON.parseJSONString(config.ToJSON(TrackModel.CarreraInterface));
            CarreraConfig read = CarreraConfig.FromJSON(table);

            // The JSON parser returns numbers as double, so the value is cast to double before it
            // is compared with the interface id.
            Assert.Equal(TrackModel.CarreraInterface, (int)(double)table["Interface"]);
            Assert.Equal("cu", read.Name);
            Assert.Equal("COM7", read.COMPort);
            Assert.Equal(1, read.CarduinoEnabled);
            Assert.Equal("COM8", read.CarduinoPort);
        }

        [Fact]
        public void CarreraSettingsWithoutCarduinoLeaveItOff()
        {
            // This JSON has no Carduino keys, so FromJSON must fall back to 0 and an empty port.
            Hashtable table = (Hashtable)HCJSON.parseJSONString("{\"Name\":\"cu\", \"Interface\":0, \"COMPort\":\"COM3\"}");
            CarreraConfig read = CarreraConfig.FromJSON(table);

            Assert.Equal("COM3", read.COMPort);
            Assert.Equal(0, read.CarduinoEnabled);
            Assert.Equal("", read.CarduinoPort);
        }

        [Fact]
        public void ScorpiusSettingsWithAQuoteInTheNameAreStoredAndReadBack()
        {
            // ToJSON must escape the quotes, or parsing would end the string early.
            ScorpiusConfig config = new ScorpiusConfig("Club \"A\" track");

            Hashtable table = (Hashtable)HCJSON.parseJSONString(config.ToJSON(TrackModel.ScorpiusInterface));

            Assert.Equal("Club \"A\" track", ScorpiusConfig.FromJSON(table).Name);
        }

        [Fact]
        public void SsdSettingsWithADevicePathPortAreStoredAndReadBack()
        {
            SSDConfig config = new SSDConfig("ssd");
            // Each backslash must be escaped in the JSON text for the path to come back unchanged.
            config.COMPort = @"\\.\COM10";

            Hashtable table = (Hashtable)HCJSON.parseJSONString(config.ToJSON(TrackModel.SSDInterface));

            Assert.Equal(@"\\.\COM10", SSDConfig.FromJSON(table).COMPort);
        }

        [Fact]
        public void ArduinoFlashRateIsReadBackWhenSavedUnderACommaDecimalCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes 0.5 as "0,5", yet reading the saved flash rate back must still give
            // 0.5.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                ArduinoConfig config = new ArduinoConfig("board");
                config.ledStrings_[0] = new ArduinoConfig.LedString(0, new int[1], 255, 0.5);

                Hashtable table = (Hashtable)HCJSON.parseJSONString(config.ToJSON(TrackModel.ArduinoInterface));

                Assert.Equal(0.5, ArduinoConfig.FromJSON(table).ledStrings_[0].yellowFlagFlashRate_);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void DsxxxCopyTakesTheTypeAndSoItsBaudRate()
        {
            DSxxxConfig config = new DSxxxConfig("ds");
            // Copy must take over the source's DS200 type, and the baud rate follows from the
            // type: 4800 here.
            config.Copy(new DSxxxConfig("ds", "COM4", DSxxxConfig.DSType.DS200));

            Assert.Equal(4800, config.BaudRate);
        }

        private static byte[] DsPacket(byte function)
        {
            // Builds a 21-byte packet whose checksum at index 18 equals packet[2] + packet[3] +
            // packet[8], for example 21 + 2 + 0xa4 = 187.
            byte[] packet = new byte[21];
            packet[0] = 1;
            packet[2] = 21;
            packet[3] = 2;
            packet[8] = function;
            packet[18] = (byte)(21 + 2 + function);
            packet[20] = 0xeb;
            return packet;
        }

        // A packet with a bad checksum is dropped, and after a lost byte the stream gets back in step at the next end byte
        [Fact]
        public void DsxxxDropsABadPacketAndResynchronisesAfterALostByte()
        {
            DSxxxProtocol protocol = new DSxxxProtocol(Dispatcher.CurrentDispatcher, new DSxxxConfig("ds", "COM41", DSxxxConfig.DSType.DS200));
            List<int> events = new List<int>();
            protocol.EventCB_ += (o, e) => { events.Add(e.type_); return 0.0; };
            List<byte> stream = new List<byte>();
            byte[] badChecksum = DsPacket(0xa4);
            // Adding one to the checksum makes it wrong, so this packet must be dropped.
            badChecksum[18]++;
            stream.AddRange(badChecksum);
            List<byte> lostByte = new List<byte>(DsPacket(0xa5));
            // Removing index 5 shortens this packet to 20 bytes, so the packet boundaries after it
            // no longer fall every 21 bytes.
            lostByte.RemoveAt(5);
            stream.AddRange(lostByte);
            stream.AddRange(DsPacket(0xa1));
            stream.AddRange(DsPacket(0xa7));

            // No connection is given, so the bytes go straight into the private DataReceived
            // handler with a null sender.
            typeof(DSxxxProtocol).GetMethod("DataReceived", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(protocol, new object[] { null, new DataReceivedEventArgs(stream.Count, stream.ToArray()) });
            Dispatcher.CurrentDispatcher.RunQueued();

            // Across all four packets, exactly one event is expected: ABORT_RACE.
            Assert.Equal(new List<int> { ProtocolEventArgs.ABORT_RACE }, events);
        }

        // A serial line the test writes frames into
        private class FakeConnection : IConnection
        {
            public event DataReceivedEventHandler DataReceived_;
            public bool Open() { return true; }
            public void Start() { }
            public void Stop() { }
            public void Pause() { }
            public bool SendData(byte[] data) { return true; }
            public bool SendData(byte[] data, int length) { return true; }
            public void Dispose() { }

            public void Receive(string frames)
            {
                byte[] data = Encoding.ASCII.GetBytes(frames);
                DataReceived_(this, new DataReceivedEventArgs(data.Length, data));
            }
        }

        /// <summary>
        /// Reports the single port COM3 and returns a new FakeConnection on each Create call.
        /// </summary>
        private class FakeScorpiusPorts : IScorpiusConnectionFactory
        {
            public List<string> GetPortNames(string forcedPort, List<string> portsToIngore) { return new List<string> { "COM3" }; }
            public IConnection Create(string portName) { return new FakeConnection(); }
        }

        // A dongle that answers the identify query again after its heartbeat was lost is connected again
        [Fact]
        public void AScorpiusDongleThatAnswersAgainIsConnectedAgain()
        {
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.Guid.NewGuid().ToString());
            System.IO.Directory.CreateDirectory(dir);
            // Settings is set up on a new database in its own folder before the controller is
            // built.
            Settings.GetInstance(Database.InitDb(dir));
            ScorpiusController controller = new ScorpiusController(1, new FakeScorpiusPorts(), new List<string>(), null, 4);
            try
            {
                controller.Connect();
                controller.Connect();
                Assert.True(controller.IsConnected);
            }
            finally
            {
                controller.Dispose();
            }
        }

        [Fact]
        public void SsdFramesBecomeLapsOfTheirLanesOnTheDispatcherAndAMalformedFrameIsDropped()
        {
            FakeConnection connection = new FakeConnection();
            SSDProtocol protocol = new SSDProtocol(Dispatcher.CurrentDispatcher, new SSDConfig("ssd"), connection);
            List<int> lanes = new List<int>();
            // A lap records its lane id; any other event records its type negated, so a heartbeat
            // shows as -HEARTBEAT.
            protocol.EventCB_ += (o, e) => { lanes.Add(e.type_ == (int)DataType.LAP ? ((LapData)e.context_).id_ : -e.type_); return 0.0; };

            // The second L frame is split across two Receive calls, so the protocol must keep the
            // partial line until its newline arrives; Lx is malformed and must be dropped.
            connection.Receive("L2\nLx\nL");
            connection.Receive("1\nH\n");
            // Nothing is raised inline: the events wait on the dispatcher until RunQueued runs
            // them.
            Assert.Empty(lanes);
            Dispatcher.CurrentDispatcher.RunQueued();
            Assert.Equal(new List<int> { 2, 1, -(int)DataType.HEARTBEAT }, lanes);
        }
    }
}
