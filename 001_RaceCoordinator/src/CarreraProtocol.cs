/*
 * Carrera digital control unit over the LineProtocol framing (see LineProtocol.cs), optionally
 * with a Carduino on a second port for the start lights and pit lane (CarreraConfig):
 *   board -> host: "H" heartbeat, "L<car>" a car crossed the finish line, "P<car>" a car entered
 *                  the pit lane, "B" the start/pace button, "S<status>,<tank mode>" the control
 *                  unit's state (CarreraStatusData codes)
 *   host -> board: "R<state>" race state, "F<car>,<fuel %>" a car's fuel level
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Threading;

namespace RaceCoordinator
{
    public class CarreraProtocol : LineProtocol
    {
        public const int MAX_CARS = 8;
        private const double HEARTBEAT_TIMEOUT_S = 5.0;

        private readonly CarreraConfig config_;
        private readonly CarreraStatusData status_ = new CarreraStatusData();
        private DateTime lastHeartbeat_ = DateTime.MinValue;

        public CarreraProtocol(Dispatcher uiDispatcher, CarreraConfig config, int maxLanes, bool allowGhosts, bool recording)
            : this(uiDispatcher, config, maxLanes, allowGhosts, recording,
                   new SerialConnection(config.COMPort, 19200, Parity.None, 8, StopBits.One, null))
        {
        }

        public CarreraProtocol(Dispatcher uiDispatcher, CarreraConfig config, int maxLanes, bool allowGhosts, bool recording, IConnection connection)
            : base("Carrera", uiDispatcher, connection, Math.Min(Math.Max(maxLanes, 1), MAX_CARS), allowGhosts, recording)
        {
            config_ = config;
        }

        public CarreraStatusData Status
        {
            get { return status_; }
        }

        public override bool Heartbeat()
        {
            return (DateTime.UtcNow - lastHeartbeat_).TotalSeconds < HEARTBEAT_TIMEOUT_S;
        }

        public override bool HasPitBay()
        {
            return config_.CarduinoEnabled != 0;
        }

        public override void SetRaceState(Race.RaceState state, int seconds, RaceStateData rsd)
        {
            Send('R', (int)state);
        }

        public override void SetFuelLevel(int lane, double level, double capacity, bool refueling)
        {
            Send('F', lane, capacity > 0.0 ? (int)(100.0 * level / capacity) : 0);
        }

        protected override void HandleLine(char command, int[] values)
        {
            switch (command)
            {
                case 'H':
                    lastHeartbeat_ = DateTime.UtcNow;
                    Post(new ProtocolEventArgs((int)DataType.HEARTBEAT, 0.0, null));
                    break;
                case 'L':
                    if (values.Length == 1)
                    {
                        PostLap(values[0]);
                    }
                    break;
                case 'P':
                    if (values.Length == 1)
                    {
                        Post(new ProtocolEventArgs((int)DataType.CAR, 0.0,
                             new CarData(values[0], CarLocation.PitBayBase, -1, CarLocation.Main, true, 0.0, 0.0, 0.0, null)));
                    }
                    break;
                case 'B':
                    Post(new ProtocolEventArgs((int)DataType.CALL, 0.0, null));
                    break;
                case 'S':
                    if (values.Length == 2)
                    {
                        status_.status_ = (byte)values[0];
                        status_.tankMode_ = (byte)values[1];
                    }
                    break;
                default:
                    LogMsg(7, "Unknown command " + command);
                    break;
            }
        }
    }
}
