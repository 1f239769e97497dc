/*
 * Carrera digital control unit over the LineProtocol framing (see LineProtocol.cs), optionally
 * with a Carduino on a second port for the start lights and pit lane (CarreraConfig). The
 * Carduino is opened and closed with the control unit and its lines are handled as the control
 * unit's:
 *   board -> host: "H" heartbeat, "L<car>" a car crossed the finish line, "P<car>" a car entered
 *                  the pit lane, "B" the start/pace button, "S<status>,<tank mode>" the control
 *                  unit's state (CarreraStatusData codes)
 *   host -> control unit: "R<state>" race state, "F<car>,<fuel %>" a car's fuel level
 *   host -> Carduino: "R<state>,<countdown>" race state and start lights: the countdown is the
 *                  race start's (lights still to come, -2 at go, -1 outside a start)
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
        private const int BAUD_RATE = 19200;

        private readonly CarreraConfig config_;
        private readonly CarreraStatusData status_ = new CarreraStatusData();
        private readonly IConnection carduino_;
        private DateTime lastHeartbeat_ = DateTime.MinValue;

        public CarreraProtocol(Dispatcher uiDispatcher, CarreraConfig config, int maxLanes, bool allowGhosts, bool recording)
            : this(uiDispatcher, config, maxLanes, allowGhosts, recording,
                   new SerialConnection(config.COMPort, BAUD_RATE, Parity.None, 8, StopBits.One, null),
                   config.CarduinoEnabled != 0 ? new SerialConnection(config.CarduinoPort, BAUD_RATE, Parity.None, 8, StopBits.One, null) : null)
        {
        }

        /// <summary>
        /// carduino is null without a Carduino.
        /// </summary>
        public CarreraProtocol(Dispatcher uiDispatcher, CarreraConfig config, int maxLanes, bool allowGhosts, bool recording, IConnection connection, IConnection carduino)
            : base("Carrera", uiDispatcher, connection, Math.Min(Math.Max(maxLanes, 1), MAX_CARS), allowGhosts, recording)
        {
            config_ = config;
            carduino_ = carduino;
            if (carduino_ != null)
            {
                carduino_.DataReceived_ += DataReceived;
            }
        }

        public override bool Open()
        {
            return base.Open() && (carduino_ == null || carduino_.Open());
        }

        public override void Dispose()
        {
            if (carduino_ != null)
            {
                carduino_.DataReceived_ -= DataReceived;
                carduino_.Dispose();
            }
            base.Dispose();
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
            Send(carduino_, 'R', (int)state, seconds);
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
