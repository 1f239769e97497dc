using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using RaceCoordinator;
using Xunit;

namespace RaceCoordinator.Tests
{
    // Track interfaces joined to their boards: the Carrera's Carduino, the Arduino's lamps, LEDs and segment times, and the
    // web-cam service's WCF calls; events run on the (stand-in) UI dispatcher
    public class InterfaceTests
    {
        // A serial line: the test writes frames into it and reads the lines sent to it
        private class FakeConnection : IConnection
        {
            public bool Opened, Disposed;
            public readonly List<string> Sent = new List<string>();
            public event DataReceivedEventHandler DataReceived_;
            public bool Open() { return Opened = true; }
            public void Start() { }
            public void Stop() { }
            public void Pause() { }
            public bool SendData(byte[] data) { Sent.Add(Encoding.ASCII.GetString(data).TrimEnd('\n')); return true; }
            public bool SendData(byte[] data, int length) { return SendData(data); }
            public void Dispose() { Disposed = true; }

            public void Receive(string frames)
            {
                byte[] data = Encoding.ASCII.GetBytes(frames);
                DataReceived_(this, new DataReceivedEventArgs(data.Length, data));
            }
        }

        [Fact]
        public void CarreraWithCarduinoOpensBothPortsHandlesLinesFromEachAndSendsTheCarduinoTheStart()
        {
            FakeConnection unit = new FakeConnection();
            FakeConnection carduino = new FakeConnection();
            CarreraProtocol protocol = new CarreraProtocol(Dispatcher.CurrentDispatcher, new CarreraConfig("cu", "COM1", 1, "COM2"), 4, false, false, unit, carduino);
            List<string> events = new List<string>();
            protocol.EventCB_ += (o, e) =>
            {
                events.Add(e.type_ == (int)DataType.LAP ? "lap " + ((LapData)e.context_).id_ : "pit " + ((CarData)e.context_).lane_);
                return 0.0;
            };

            Assert.True(protocol.Open());
            unit.Receive("L1\nP");
            carduino.Receive("P3\n");
            unit.Receive("2\n");
            protocol.SetRaceState(Race.RaceState.Starting, 2, null);
            protocol.Dispose();
            Dispatcher.CurrentDispatcher.RunQueued();

            Assert.True(unit.Opened && carduino.Opened && unit.Disposed && carduino.Disposed);
            Assert.Equal(new List<string> { "lap 1", "pit 3", "pit 2" }, events);
            Assert.Equal(new List<string> { "R3" }, unit.Sent);
            Assert.Equal(new List<string> { "R3,2" }, carduino.Sent);
        }

        // Carrera reports a car's pit entry alone: a lap crossed on the track brings the car back, so a car that stopped once serves
        // a later drive-through at its next pit entry, and a timed stop begun in the pits stops counting once the car has lapped
        [Fact]
        public void CarreraCarLappingAfterAStopIsBackOnTheTrackForItsBlackFlags()
        {
            FakeConnection unit = new FakeConnection();
            Race race = RaceTests.NewRace(new CarreraProtocol(Dispatcher.CurrentDispatcher, new CarreraConfig("cu", "COM1", 0, ""), 2, false, false, unit, null));
            race.Config.HotStart = true;
            race.Config.BlackFlagFalseStartLapTolerance = 3;
            race.Config.BlackFlagFalseStartTime = 5.0;
            race.Start(true);
            unit.Receive("P1\nL1\n");
            Dispatcher.CurrentDispatcher.RunQueued();
            race.Pause(0, true);
            RaceTests.Countdown(race, Race.RaceState.Restarting);
            race.Config.BlackFlagFalseStartPenaltyType = RaceConfig.BLACK_FLAG_DRIVE_THROUGH_;
            unit.Receive("L1\n");
            Dispatcher.CurrentDispatcher.RunQueued();
            race.Config.BlackFlagFalseStartPenaltyType = RaceConfig.BLACK_FLAG_TIMED_STOP_;
            unit.Receive("L2\n");
            Dispatcher.CurrentDispatcher.RunQueued();
            race.Start(false);
            RaceParticpant through = race.GetDriverByLane(0).Driver;
            RaceParticpant timed = race.GetDriverByLane(1).Driver;

            unit.Receive("P1\nP2\n");
            Dispatcher.CurrentDispatcher.RunQueued();
            Assert.Equal(-1, through.BlackFlagTolerance);
            Thread.Sleep(200);
            race.Tick();
            Assert.True(timed.BlackFlagTime < 5.0);
            unit.Receive("L2\n");
            Dispatcher.CurrentDispatcher.RunQueued();
            Thread.Sleep(200);
            race.Tick();
            Assert.Equal(5.0, timed.BlackFlagTime);
        }

        // Lane 1's leader lamp on pin 7, a red/yellow and a green/yellow start lamp on pins 5 and 6, the heat leader LED first on
        // string 0 in the leader's lane colour
        [Fact]
        public void ArduinoRaceLightsItsLampsOnStartLeaderChangeAndEndAndTimesItsSegments()
        {
            ArduinoConfig config = new ArduinoConfig("board");
            config.digitalIds_[2] = ManageArduino.LAP_LANE_BASE;
            config.digitalIds_[3] = ManageArduino.LAP_LANE_BASE + 1;
            config.digitalIds_[4] = ManageArduino.SEGMENT_LANE_BASE;
            config.digitalIds_[5] = ManageArduino.RED_YELLOW_LIGHT_BASE;
            config.digitalIds_[6] = ManageArduino.GREEN_YELLOW_LIGHT_BASE;
            config.digitalIds_[7] = ManageArduino.HEAT_LEADER_LIGHT_LANE_BASE;
            config.ledStrings_[0] = new ArduinoConfig.LedString(0, new int[] { ManageArduino.LED_HEAT_LEADER }, 255, 0);
            config.ledLaneColorOverrides_.AddRange(new string[] { "Red", "Blue" });
            FakeConnection board = new FakeConnection();
            ArduinoProtocol protocol = new ArduinoProtocol(Dispatcher.CurrentDispatcher, config, new LaneModel[2], false, false, board);
            Race race = RaceTests.NewRace(protocol);

            board.Sent.Clear();
            race.Start(true);
            Assert.Equal(new List<string> { "W1,5,0", "W1,6,1" }, board.Sent);

            board.Sent.Clear();
            Thread.Sleep(50);
            board.Receive("I1,4,1\nI1,3,1\n");
            Dispatcher.CurrentDispatcher.RunQueued();
            Assert.InRange(race.GetDriverByLane(0).GetSegmentTimes()[0, 0, 0], 0.04, 5.0);
            Assert.Equal(new List<string> { "W1,7,0", "C0,0,0,0,255" }, board.Sent);

            board.Sent.Clear();
            board.Receive("I1,2,1\nI1,2,1\n");
            Dispatcher.CurrentDispatcher.RunQueued();
            Assert.True(race.IsHeatOver);
            Assert.Equal(new List<string> { "W1,7,1", "C0,0,255,0,0", "W1,5,1", "W1,6,0" }, board.Sent);
        }

        [ServiceContract(Name = "IPCService")]
        public interface IWebcamService
        {
            [OperationContract]
            void Lap(int lane);
        }

        // A web-cam program's BasicHttpBinding call of Lap on the service IPCConnection hosts for a track's web-cam interface
        [Fact]
        public void WebcamServiceCallOfLapReachesTheProtocolAsALap()
        {
            TrakmateProtocol protocol = new TrakmateProtocol(Path.GetTempPath(), Dispatcher.CurrentDispatcher, true, true, 1, -1, IPCConnection.Instance);
            List<int> laps = new List<int>();
            protocol.EventCB_ += (o, e) =>
            {
                if (e.type_ == (int)DataType.LAP)
                {
                    laps.Add(((LapData)e.context_).id_);
                }
                return 0.0;
            };
            Assert.True(protocol.Open());
            try
            {
                ChannelFactory<IWebcamService> factory = new ChannelFactory<IWebcamService>(new BasicHttpBinding(), new EndpointAddress("http://localhost:8080/WebcamService"));
                factory.CreateChannel().Lap(1);
                factory.Close();
            }
            finally
            {
                protocol.Dispose();
            }
            Dispatcher.CurrentDispatcher.RunQueued();
            Assert.Equal(new List<int> { 2 }, laps);
        }

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int read(int fd, byte[] buffer, int count);
        [DllImport("libc")] private static extern int close(int fd);

        // A Titus board on a pseudo-terminal's serial line (baud 0 keeps the port's defaults: a pseudo-terminal has no DTR
        // line): lane 2's power off and on reach it as lane 2's relay commands
        [Fact]
        public void TitusLanePowerOffAndOnWriteTheLanesRelayCommands()
        {
            int board = posix_openpt(2 /* O_RDWR */);
            Assert.True(grantpt(board) == 0 && unlockpt(board) == 0);
            TitusProtocol protocol = new TitusProtocol(Path.GetTempPath(), Dispatcher.CurrentDispatcher,
                new TitusConfig("titus", Marshal.PtrToStringAnsi(ptsname(board)), 0, 0, new int[8], 0));

            Assert.True(protocol.Open());
            protocol.PowerOff(1, false);
            protocol.PowerOn(1, false);
            protocol.Dispose();
            byte[] sent = new byte[64];
            int length = read(board, sent, sent.Length);
            close(board);
            Assert.Equal("RESET;GI;B20;B21;", Encoding.ASCII.GetString(sent, 0, Math.Max(length, 0)));
        }

        // A Titus board's lap message for a lane past its eighth (lane digit '9') is skipped, and the next lap still counts
        [Fact]
        public void TitusLapForALanePastTheEighthIsSkippedAndTheNextLapCounts()
        {
            TitusProtocol protocol = new TitusProtocol(Path.GetTempPath(), Dispatcher.CurrentDispatcher,
                new TitusConfig("titus", "none", 0, 0, new int[8], 0));
            List<int> laps = new List<int>();
            protocol.EventCB_ += (o, e) =>
            {
                if (e.type_ == (int)DataType.LAP)
                {
                    laps.Add(((LapData)e.context_).id_);
                }
                return 0.0;
            };
            byte[] frames = Encoding.ASCII.GetBytes("H000000000;S9000003E8;S1000007D0;");
            try
            {
                typeof(TitusProtocol).GetMethod("DataReceived", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(protocol, new object[] { null, new DataReceivedEventArgs(frames.Length, frames) });
            }
            finally
            {
                protocol.Dispose();
            }
            Dispatcher.CurrentDispatcher.RunQueued();
            Assert.Equal(new List<int> { 1 }, laps);
        }

        // A parallel port whose lane 1 relay, off lamp and go lamp sit on demux addresses 1 to 3 (address bits and value on
        // data pins 0 to 4): each is found, so the race drives them
        [Fact]
        public void ParallelPortRelayAndLampsOnDemuxAddressesAreFound()
        {
            int[] dataPinIds = { ManageParellelPort_v2.DEMUX_ADDRESS_BIT_0_LSB, ManageParellelPort_v2.DEMUX_ADDRESS_BIT_1,
                ManageParellelPort_v2.DEMUX_ADDRESS_BIT_2, ManageParellelPort_v2.DEMUX_ADDRESS_BIT_3, ManageParellelPort_v2.DEMUX_VALUE, 0, 0, 0 };
            int[] addressIds = new int[15];
            addressIds[0] = ManageParellelPort_v2.RELAY_LANE_BASE;
            addressIds[1] = ManageParellelPort_v2.OFF_LIGHT_BASE;
            addressIds[2] = ManageParellelPort_v2.GO_LIGHT_BASE;
            ParallelPortConfig_v2 config = new ParallelPortConfig_v2("Parallel 1", 888, 0, 0, 0, 0, 0,
                new int[5], dataPinIds, new int[4], addressIds);

            Assert.NotNull(Assert.Single(config.GetLaneRelayPins()));
            Assert.NotNull(Assert.Single(config.GetOffLampPins()));
            Assert.NotNull(Assert.Single(config.GetGoLampPins()));
        }
    }
}
