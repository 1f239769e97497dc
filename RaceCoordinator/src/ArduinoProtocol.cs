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
 * is triggered: a lap, pit, pit end or segment sensor or a call button; a power status input
 * reports power on while triggered and off when it drops. A segment's time is the time since the
 * lane's previous lap or segment, a pit end's the time since the lane's pit entry.
 * The race's state, heat leader and fuel levels drive the lamp pins and LEDs the configuration
 * names: start lamp n (0-based) of the red/yellow and green/yellow pins is red while stopped
 * (both pins lit make it yellow), yellow once the start countdown reaches it, under a yellow flag
 * or paused, and green at go and racing; the start/finish lamps and countdown LEDs light as the
 * countdown reaches them; race state LEDs show the start lamp colours; heat leader lamps and
 * LEDs light the leader's lane (in its colour); fuel LEDs run from green (full) to red (empty)
 * and refuelling LEDs show the lane colour while it refuels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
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
        private const int DARK = 0x000000;
        private const int RED = 0xFF0000;
        private const int YELLOW = 0xFFFF00;
        private const int GREEN = 0x00FF00;
        private const int WHITE = 0xFFFFFF;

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
        private readonly RaceTimer[] pitTimer_;
        private readonly int[] laneColors_;
        private int leader_ = -1;
        private DateTime lastHeartbeat_ = DateTime.MinValue;
        private bool connectionLost_;

        /// <summary>
        /// Only for AutoConfigure: talks to no board.
        /// </summary>
        public ArduinoProtocol() : base("Arduino", null, null, 1, false, false)
        {
        }

        public ArduinoProtocol(Dispatcher uiDispatcher, ArduinoConfig config, LaneModel[] lanes, bool allowGhosts, bool recording)
            : this(uiDispatcher, config, lanes, allowGhosts, recording,
                   new SerialConnection(config.commPort_, config.baudRate_, Parity.None, 8, StopBits.One, null))
        {
        }

        /// <summary>
        /// A lane's LED colour is its colour override, else the lane's colour (white if unknown).
        /// </summary>
        public ArduinoProtocol(Dispatcher uiDispatcher, ArduinoConfig config, LaneModel[] lanes, bool allowGhosts, bool recording, IConnection connection)
            : base("Arduino", uiDispatcher, connection, lanes.Length, allowGhosts, recording)
        {
            config_ = config;
            pitTimer_ = new RaceTimer[lanes.Length];
            laneColors_ = new int[lanes.Length];
            for (int i = 0; i < lanes.Length; i++)
            {
                pitTimer_[i] = new RaceTimer();
                string color = i < config.ledLaneColorOverrides_.Count ? config.ledLaneColorOverrides_[i] : "";
                laneColors_[i] = ParseColor(color != "" ? color : (lanes[i] != null ? lanes[i].Color : null));
            }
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

        private static int ParseColor(string color)
        {
            int rgb;
            if (color != null && color.StartsWith("#") && Int32.TryParse(color.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
            {
                return rgb & WHITE;
            }
            System.Drawing.Color named = System.Drawing.Color.FromName(color ?? "");
            return named.IsKnownColor ? named.ToArgb() & WHITE : WHITE;
        }

        private static int LampColor(Race.RaceState state, int countdown, int lamp)
        {
            switch (state)
            {
                case Race.RaceState.Starting:
                case Race.RaceState.Restarting:
                    return countdown == -2 ? GREEN : (Reached(state, countdown, lamp) ? YELLOW : RED);
                case Race.RaceState.Racing:
                    return GREEN;
                case Race.RaceState.RacingYellow:
                case Race.RaceState.Paused:
                    return YELLOW;
                case Race.RaceState.Unknown:
                case Race.RaceState.Closing:
                    return DARK;
                default:
                    return RED;
            }
        }

        /// <summary>
        /// countdown is the race start's: the lamps still to come (-2 at go, -1 outside a start).
        /// </summary>
        private static bool Reached(Race.RaceState state, int countdown, int lamp)
        {
            return (state == Race.RaceState.Starting || state == Race.RaceState.Restarting) && countdown >= 0 && lamp >= countdown;
        }

        public override void SetRaceState(Race.RaceState state, int seconds, RaceStateData rsd)
        {
            WriteLamps(config_.GetRedYellowLampIndices(), n => (LampColor(state, seconds, n) & RED) != 0);
            WriteLamps(config_.GetGreenYellowLampIndices(), n => (LampColor(state, seconds, n) & GREEN) != 0);
            WriteLamps(config_.GetStartFinishLampIndices(), n => Reached(state, seconds, n));
            SetLeds(config_.GetLedCountdownIndices(), n => Reached(state, seconds, n) ? YELLOW : DARK);
            SetLeds(config_.GetLedRaceStateIndices(), n => LampColor(state, seconds, n));
            if (state == Race.RaceState.NotStarted || state == Race.RaceState.Closing)
            {
                ShowLeader(-1);
            }
        }

        /// <summary>
        /// lane is zero-based, -1 for none; the lamps change only when the leader does.
        /// </summary>
        public override void SetRaceLeader(int lane)
        {
            if (lane != leader_)
            {
                ShowLeader(lane);
            }
        }

        private void ShowLeader(int lane)
        {
            leader_ = lane;
            WriteLamps(config_.GetHeatLeaderLampIndices(), n => n == lane);
            SetLeds(config_.GetLedHeatLeaderLaneIndices(), n => n == lane ? LaneColor(n) : DARK);
            SetLeds(config_.GetLedHeatLeaderIndices(), n => LaneColor(lane));
        }

        /// <summary>
        /// lane is one-based.
        /// </summary>
        public override void SetFuelLevel(int lane, double level, double capacity, bool refueling)
        {
            double full = capacity > 0.0 ? Math.Max(0.0, Math.Min(1.0, level / capacity)) : 0.0;
            int fuel = ((int)(255.0 * (1.0 - full)) << 16) | ((int)(255.0 * full) << 8);
            SetLeds(config_.GetLedFuelLevelLaneIndices(), n => n == lane - 1 ? fuel : -1);
            SetLeds(config_.GetLedRefuelingLaneIndices(), n => n == lane - 1 ? (refueling ? LaneColor(n) : DARK) : -1);
        }

        private int LaneColor(int lane)
        {
            return lane >= 0 && lane < laneColors_.Length ? laneColors_[lane] : DARK;
        }

        /// <summary>
        /// Sets each pin of a role (roles[type][pin] is its offset in the role, -1 for none) high
        /// when on(offset), low otherwise; inverted lights swap the two.
        /// </summary>
        private void WriteLamps(List<int>[] roles, Func<int, bool> on)
        {
            for (int type = ANALOG_WRITE; type <= DIGITAL_WRITE; type++)
            {
                for (int pin = 0; pin < roles[type].Count; pin++)
                {
                    if (roles[type][pin] >= 0)
                    {
                        WritePin(type, (byte)pin, (byte)(on(roles[type][pin]) != (config_.globalInvertLights_ != 0) ? ON : OFF));
                    }
                }
            }
        }

        /// <summary>
        /// Sets each LED of a role (roles[string][led] is its offset in the role, -1 for none) to
        /// the colour color(offset) gives as 0xRRGGBB; a negative colour leaves the LED as it is.
        /// </summary>
        private void SetLeds(List<int>[] roles, Func<int, int> color)
        {
            for (int s = 0; s < roles.Length; s++)
            {
                for (int led = 0; led < roles[s].Count; led++)
                {
                    int rgb = roles[s][led] >= 0 ? color(roles[s][led]) : -1;
                    if (rgb >= 0)
                    {
                        SendLedValue(config_.ledStrings_[s].stringNum_, (byte)led, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
                    }
                }
            }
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
            if (pin < 0 || pin >= ids.Length)
            {
                return;
            }
            int id = ids[pin];
            bool triggered = (level != 0) != (config_.globalInvertLanes_ != 0);
            if (id == ManageArduino.MASTER_POWER_STATUS ||
                (id >= ManageArduino.POWER_STATUS_LANE_BASE && id <= ManageArduino.POWER_STATUS_LANE_MAX))
            {
                Post(new ProtocolEventArgs(triggered ? (int)DataType.CALLSWITCH_POWER_ON : (int)DataType.CALLSWITCH_POWER_OFF, 0.0,
                     id == ManageArduino.MASTER_POWER_STATUS ? null : new LapData(id - ManageArduino.POWER_STATUS_LANE_BASE + 1, CarLocation.Main, pin, null)));
            }
            else if (!triggered)
            {
                return;
            }
            else if (id >= ManageArduino.LAP_LANE_BASE && id <= ManageArduino.LAP_LANE_MAX)
            {
                PostLap(id - ManageArduino.LAP_LANE_BASE + 1);
            }
            else if (id >= ManageArduino.PIT_LANE_BASE && id <= ManageArduino.PIT_LANE_MAX)
            {
                int lane = id - ManageArduino.PIT_LANE_BASE + 1;
                if (lane <= pitTimer_.Length)
                {
                    pitTimer_[lane - 1].Start();
                }
                Post(new ProtocolEventArgs((int)DataType.CAR, 0.0,
                     new CarData(lane, CarLocation.PitBayBase, -1, CarLocation.Main, true, 0.0, 0.0, 0.0, null)));
            }
            else if (id >= ManageArduino.PIT_END_LANE_BASE && id <= ManageArduino.PIT_END_LANE_MAX)
            {
                int lane = id - ManageArduino.PIT_END_LANE_BASE + 1;
                if (lane <= pitTimer_.Length)
                {
                    Post(new ProtocolEventArgs((int)DataType.CAR, 0.0,
                         new CarData(lane, CarLocation.PitBayBase, -1, CarLocation.PitBayBase, true, pitTimer_[lane - 1].Time, 0.0, 0.0, null)));
                    pitTimer_[lane - 1].Stop();
                }
            }
            else if (id >= ManageArduino.SEGMENT_LANE_BASE && id <= ManageArduino.SEGMENT_LANE_MAX)
            {
                PostSegment(id - ManageArduino.SEGMENT_LANE_BASE + 1, pin);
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
