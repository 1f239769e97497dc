/*
 * Drives an Arduino running the pin I/O sketch over the LineProtocol framing. The board only
 * reads and writes pins; what each pin means comes from ArduinoConfig (digitalIds_/analogIds_
 * hold a function id such as ManageArduino.LAP_LANE_BASE + lane - 1 per pin).
 *   board -> host: "H" heartbeat, "V<version>", "I<type>,<pin>,<level>" an input changed,
 *                  "W<type>,<pin>,<ok>" the answer to a pin write
 *   host -> board: "V" version query, "M<type>,<pin>,<mode>" pin mode (0 unused, 1 input,
 *                  2 output), "W<type>,<pin>,<level>", "D<debounce us>",
 *                  "S<string>,<leds>,<brightness>", "C<string>,<led>,<r>,<g>,<b>"
 * type is ANALOG_WRITE (0) or DIGITAL_WRITE (1). An input at level 1 (0 with inverted lanes)
 * is triggered: a lap, pit or segment sensor or a call button.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Windows.Threading;

namespace RaceCoordinator
{
    public class ArduinoProtocol : LineProtocol
    {
        public const int ANALOG_WRITE = 0;
        public const int DIGITAL_WRITE = 1;
        public const int OFF = 0;
        public const int ON = 1;
        public const int SKETCH_VERSION = 1;
        private const double HEARTBEAT_TIMEOUT_S = 5.0;

        public enum EventType
        {
            OnHeartBeatEvent = (int)DataType.HEARTBEAT,
            OnVersionError = 200,
            ConnectionRunaway = 201,
            WriteAnalogSuccess = 210,
            WriteAnalogFailure = 211,
            WriteDigitalSuccess = 212,
            WriteDigitalFailure = 213
        }

        /// <summary>
        /// Index of the analog and digital lists of the pin index tables (ManageArduino.GetPinIndices).
        /// </summary>
        public enum InputType
        {
            ANALOG = ANALOG_WRITE,
            DIGITAL = DIGITAL_WRITE
        }

        public enum HeartBeatConstants
        {
            HEARTBEAT_TIMEOUT = 5000,
            CONNECTION_TEST = 1000
        }

        public class ArduinoProtocolPinEvent
        {
            public readonly int type_;
            public readonly int pin_;
            public readonly int value_;

            public ArduinoProtocolPinEvent(int type, int pin, int value)
            {
                type_ = type;
                pin_ = pin;
                value_ = value;
            }
        }

        /// <summary>
        /// Pin write answers, with the pin number (a byte) as context.
        /// </summary>
        public event ProtocolEventHandler PinCB_;

        private readonly ArduinoConfig config_;
        private DateTime lastHeartbeat_ = DateTime.MinValue;
        private bool connectionLost_;

        /// <summary>
        /// Only for AutoConfigure: talks to no board.
        /// </summary>
        public ArduinoProtocol() : base("Arduino", null, null, 1, false, false)
        {
        }

        public ArduinoProtocol(Dispatcher uiDispatcher, ArduinoConfig config, LaneModel[] lanes, bool allowGhosts, bool recording)
            : this(uiDispatcher, config, lanes.Length, allowGhosts, recording,
                   new SerialConnection(config.commPort_, config.baudRate_, Parity.None, 8, StopBits.One, null))
        {
        }

        public ArduinoProtocol(Dispatcher uiDispatcher, ArduinoConfig config, int maxLanes, bool allowGhosts, bool recording, IConnection connection)
            : base("Arduino", uiDispatcher, connection, maxLanes, allowGhosts, recording)
        {
            config_ = config;
        }

        public override bool Open()
        {
            if (!base.Open())
            {
                return false;
            }
            Send('V');
            SendDebounce(config_);
            SendPinModes(config_);
            SendLedModes(config_);
            return true;
        }

        public override bool Heartbeat()
        {
            bool ok = (DateTime.UtcNow - lastHeartbeat_).TotalSeconds < HEARTBEAT_TIMEOUT_S;
            if (!ok && !connectionLost_)
            {
                connectionLost_ = true;
                Post(new ProtocolEventArgs((int)EventType.ConnectionRunaway, 0.0, null));
            }
            return ok;
        }

        public override bool HasPerLaneRelays()
        {
            return FindPins(ManageArduino.RELAY_LANE_BASE, ManageArduino.RELAY_LANE_MAX).Count > 0;
        }

        public override void PowerOn(int lane, bool force)
        {
            SetPower(lane, true);
        }

        public override void PowerOff(int lane, bool force)
        {
            SetPower(lane, false);
        }

        /// <summary>
        /// lane -1 switches the master relay and every lane relay; other lanes are zero-based.
        /// </summary>
        private void SetPower(int lane, bool on)
        {
            int level = (on != (config_.globalInvertRelays_ != 0)) ? ON : OFF;
            for (int pin = 0; pin < config_.digitalIds_.Length; pin++)
            {
                int id = config_.digitalIds_[pin];
                bool laneRelay = id >= ManageArduino.RELAY_LANE_BASE && id <= ManageArduino.RELAY_LANE_MAX;
                if ((lane < 0 && (laneRelay || id == ManageArduino.MASTER_RELAY)) ||
                    (laneRelay && id - ManageArduino.RELAY_LANE_BASE == lane))
                {
                    WritePin(DIGITAL_WRITE, (byte)pin, (byte)level);
                }
            }
        }

        private List<int> FindPins(int first, int last)
        {
            List<int> pins = new List<int>();
            for (int pin = 0; pin < config_.digitalIds_.Length; pin++)
            {
                if (config_.digitalIds_[pin] >= first && config_.digitalIds_[pin] <= last)
                {
                    pins.Add(pin);
                }
            }
            return pins;
        }

        public void WritePin(int type, byte pin, byte value)
        {
            Send('W', type, pin, value);
        }

        private static bool IsInput(int id)
        {
            return id == ManageArduino.MASTER_CALLBUTTON || id == ManageArduino.MASTER_POWER_STATUS ||
                   (id >= ManageArduino.LAP_LANE_BASE && id <= ManageArduino.LAP_LANE_MAX) ||
                   (id >= ManageArduino.PIT_LANE_BASE && id <= ManageArduino.PIT_LANE_MAX) ||
                   (id >= ManageArduino.CALLBUTTON_LANE_BASE && id <= ManageArduino.CALLBUTTON_LANE_MAX) ||
                   (id >= ManageArduino.SEGMENT_LANE_BASE && id <= ManageArduino.SEGMENT_LANE_MAX) ||
                   (id >= ManageArduino.POWER_STATUS_LANE_BASE && id <= ManageArduino.POWER_STATUS_LANE_MAX) ||
                   (id >= ManageArduino.PIT_END_LANE_BASE && id <= ManageArduino.PIT_END_LANE_MAX);
        }

        public void SendPinModes(ArduinoConfig config)
        {
            for (int pin = 0; pin < config.digitalIds_.Length; pin++)
            {
                int id = config.digitalIds_[pin];
                Send('M', DIGITAL_WRITE, pin, id == ManageArduino.UNUSED ? 0 : (IsInput(id) ? 1 : 2));
            }
            for (int pin = 0; pin < config.analogIds_.Length; pin++)
            {
                int id = config.analogIds_[pin];
                Send('M', ANALOG_WRITE, pin, id == ManageArduino.UNUSED ? 0 : (IsInput(id) ? 1 : 2));
            }
        }

        public void SendLedModes(ArduinoConfig config)
        {
            foreach (ArduinoConfig.LedString s in config.ledStrings_)
            {
                Send('S', s.stringNum_, s.addressableLeds_, s.brightness_);
            }
        }

        public void SendLedValue(int stringIndex, byte led, byte red, byte green, byte blue)
        {
            Send('C', stringIndex, led, red, green, blue);
        }

        public void SendDebounce(ArduinoConfig config)
        {
            Send('D', config.debounceUs_);
        }

        protected override void HandleLine(char command, int[] values)
        {
            switch (command)
            {
                case 'H':
                    lastHeartbeat_ = DateTime.UtcNow;
                    connectionLost_ = false;
                    Post(new ProtocolEventArgs((int)EventType.OnHeartBeatEvent, 0.0, null));
                    break;
                case 'V':
                    if (values.Length < 1 || values[0] != SKETCH_VERSION)
                    {
                        Post(new ProtocolEventArgs((int)EventType.OnVersionError, 0.0, null));
                    }
                    break;
                case 'W':
                    if (values.Length == 3 && PinCB_ != null)
                    {
                        EventType result = values[0] == ANALOG_WRITE
                            ? (values[2] != 0 ? EventType.WriteAnalogSuccess : EventType.WriteAnalogFailure)
                            : (values[2] != 0 ? EventType.WriteDigitalSuccess : EventType.WriteDigitalFailure);
                        PinCB_(this, new ProtocolEventArgs((int)result, 0.0, (byte)values[1]));
                    }
                    break;
                case 'I':
                    if (values.Length == 3)
                    {
                        InputChanged(values[0], values[1], values[2]);
                    }
                    break;
                default:
                    LogMsg(7, "Unknown command " + command);
                    break;
            }
        }

        private void InputChanged(int type, int pin, int level)
        {
            int[] ids = (type == ANALOG_WRITE) ? config_.analogIds_ : config_.digitalIds_;
            if (pin < 0 || pin >= ids.Length || (level != 0) == (config_.globalInvertLanes_ != 0))
            {
                return;
            }
            int id = ids[pin];
            if (id >= ManageArduino.LAP_LANE_BASE && id <= ManageArduino.LAP_LANE_MAX)
            {
                PostLap(id - ManageArduino.LAP_LANE_BASE + 1);
            }
            else if (id >= ManageArduino.PIT_LANE_BASE && id <= ManageArduino.PIT_LANE_MAX)
            {
                int lane = id - ManageArduino.PIT_LANE_BASE + 1;
                Post(new ProtocolEventArgs((int)DataType.CAR, 0.0,
                     new CarData(lane, CarLocation.PitBayBase, -1, CarLocation.Main, true, 0.0, 0.0, 0.0, null)));
            }
            else if (id >= ManageArduino.SEGMENT_LANE_BASE && id <= ManageArduino.SEGMENT_LANE_MAX)
            {
                int lane = id - ManageArduino.SEGMENT_LANE_BASE + 1;
                Post(new ProtocolEventArgs((int)DataType.SEGMENT_LAP, 0.0, new LapData(lane, CarLocation.Main, pin, null)));
            }
            else if (id == ManageArduino.MASTER_CALLBUTTON ||
                     (id >= ManageArduino.CALLBUTTON_LANE_BASE && id <= ManageArduino.CALLBUTTON_LANE_MAX))
            {
                Post(new ProtocolEventArgs((int)DataType.CALL, 0.0, null));
            }
        }

        /// <summary>
        /// Looks for the board on every serial port, asking each for its version; the first that
        /// answers within timeout ms becomes config.commPort_.
        /// </summary>
        public Thread AutoConfigure(Dispatcher dispatcher, ArduinoConfig config, int timeout)
        {
            Thread thread = new Thread(() =>
            {
                foreach (string port in SerialPort.GetPortNames())
                {
                    using (ManualResetEvent answered = new ManualResetEvent(false))
                    {
                        ArduinoConfig probe = new ArduinoConfig(config.name_);
                        probe.Copy(config);
                        probe.commPort_ = port;
                        ArduinoProtocol protocol = new ArduinoProtocol(null, probe, new LaneModel[1], false, false);
                        protocol.EventCB_ += (o, e) =>
                        {
                            if (e.type_ == (int)EventType.OnHeartBeatEvent)
                            {
                                answered.Set();
                            }
                            return 0.0;
                        };
                        bool found = protocol.Open() && answered.WaitOne(timeout);
                        protocol.Dispose();
                        if (found)
                        {
                            config.commPort_ = port;
                            return;
                        }
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }
    }
}
