/*
 * The drag-race side of an Arduino running the pin I/O sketch (its line format is described in
 * the root ArduinoProtocol). What a pin means comes from the role the ArduinoModel gives it:
 * prestage, stage, start, segment, finish, call-button and lane-swap inputs become the race's
 * events on EventCB_, every input change is also reported on PinCB_ for the setup window's lamps,
 * and the lamp and power calls switch the LED and relay outputs. A lane's times run from
 * StartTimer(lane): the start sensor gives the reaction time, then each segment or finish sensor
 * the time since the lane's previous sensor, as DemoProtocol reports them.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Threading;

namespace RaceCoordinator.Protocols
{
    /// <summary>
    /// Builds on LineProtocol, which supplies the Send, raceTimer_ and uiDispatcher_ members used
    /// here and whose parsed lines arrive in HandleLine.
    /// </summary>
    public class ArduinoProtocol : LineProtocol, ICommunicationProtocol
    {
        /// <summary>
        /// WriteRole uses these write types directly as indices into a role's pin lists, looping
        /// from ANALOG_WRITE up to DIGITAL_WRITE, so role list 0 must be analog and list 1 digital.
        /// </summary>
        public const int ANALOG_WRITE = RaceCoordinator.ArduinoProtocol.ANALOG_WRITE;
        public const int DIGITAL_WRITE = RaceCoordinator.ArduinoProtocol.DIGITAL_WRITE;
        public const int OFF = RaceCoordinator.ArduinoProtocol.OFF;
        public const int ON = RaceCoordinator.ArduinoProtocol.ON;
        /// <summary>
        /// Role treats any lane offset at or above this as unassigned, which keeps InputChanged's
        /// lane numbers below eight.
        /// </summary>
        private const int MAX_LANES = 8;

        /// <summary>
        /// Passed to StartTimer: both start the heartbeat watch, which looks every CONNECTION_TEST
        /// ms for a heartbeat younger than HEARTBEAT_TIMEOUT ms.
        /// </summary>
        public enum HeartBeatConstants
        {
            HEARTBEAT_TIMEOUT = 5000,
            CONNECTION_TEST = 1000
        }

        /// <summary>
        /// pin_ is the pin's position within its analog or digital list; the event type passed with
        /// it says which list.
        /// </summary>
        public class ArduinoProtocolPinEvent : ProtocolEvent
        {
            public readonly int pin_;

            public ArduinoProtocolPinEvent(int pin)
            {
                pin_ = pin;
            }
        }

        /// <summary>
        /// Lets BeginInvoke carry the handler and its arguments over to MainThreadRaise.
        /// </summary>
        private delegate void ArduinoProtocolThreadDelegate(ProtocolEventHandler handler, ProtocolEventArgs args);

        /// <summary>
        /// The new keyword hides LineProtocol's event of the same name, so code that subscribes
        /// through a LineProtocol reference attaches to the base event, not this one.
        /// </summary>
        public new event ProtocolEventHandler EventCB_;
        public event ProtocolEventHandler PinCB_;

        private ArduinoModel model_;
        private bool hasPrestage_;
        private bool hasStage_;
        /// <summary>
        /// Starting at construction time means Heartbeat reports the link alive for its first 5000
        /// ms, even before any 'H' line arrives.
        /// </summary>
        private DateTime lastHeartbeat_ = DateTime.UtcNow;
        /// <summary>
        /// Set when a loss is raised and cleared by the next 'H' line, so each outage raises one
        /// loss and one regain.
        /// </summary>
        private bool connectionLost_;
        /// <summary>
        /// Created lazily by StartTimer; being a System.Threading.Timer, it runs Heartbeat on a
        /// pool thread, which is why Heartbeat reports through Raise.
        /// </summary>
        private System.Threading.Timer heartbeatTimer_;

        public ArduinoProtocol(Dispatcher uiDispatcher, ArduinoModel model)
            : base("Arduino", uiDispatcher, new RaceCoordinator.SerialConnection(model.ComPort, model.BaudRate, Parity.None, 8, StopBits.One, null), MAX_LANES, false, false)
        {
            model_ = model;
            // Only whether the model assigns the role matters; the race code may overwrite both
            // flags later through the properties.
            hasPrestage_ = HasRole(model_.GetPrestageIndices());
            hasStage_ = HasRole(model_.GetStageIndices());
        }

        public override bool Open()
        {
            if (!base.Open())
            {
                return false;
            }
            // These run only after base.Open succeeds, so every successful open pushes the
            // settings again; the board's 'V' reply is checked in HandleLine.
            Send('V');
            SendDebounce(model_);
            SendPinModes(model_);
            return true;
        }

        public override void Dispose()
        {
            // The timer exists only if StartTimer was called with a heartbeat constant.
            if (heartbeatTimer_ != null)
            {
                heartbeatTimer_.Dispose();
            }
            base.Dispose();
        }

        public void StartTimer(int lane)
        {
            // The lane argument doubles as a command: 5000 or 1000 starts the heartbeat watch
            // instead of a lane timer, and a second such call does nothing because the timer
            // already exists. Due time 0 makes the first check immediate.
            if (lane == (int)HeartBeatConstants.HEARTBEAT_TIMEOUT || lane == (int)HeartBeatConstants.CONNECTION_TEST)
            {
                if (heartbeatTimer_ == null)
                {
                    heartbeatTimer_ = new System.Threading.Timer(o => Heartbeat(), null, 0, (int)HeartBeatConstants.CONNECTION_TEST);
                }
            }
            else if (lane >= 0 && lane < raceTimer_.Length)
            {
                raceTimer_[lane].Start();
            }
        }

        /// <summary>
        /// This is an explicit interface implementation, so it is reachable only through an
        /// ICommunicationProtocol reference. It stops every lane and leaves the heartbeat timer
        /// running.
        /// </summary>
        void ICommunicationProtocol.StopTimer()
        {
            foreach (RaceTimer timer in raceTimer_)
            {
                timer.Stop();
            }
        }

        /// <summary>
        /// False once no heartbeat came for HEARTBEAT_TIMEOUT ms; the loss is reported once.
        /// </summary>
        public override bool Heartbeat()
        {
            // The comparison is strict: a last 'H' 4999 ms ago is still ok, but one 5000 ms ago is
            // not.
            bool ok = (DateTime.UtcNow - lastHeartbeat_).TotalMilliseconds < (int)HeartBeatConstants.HEARTBEAT_TIMEOUT;
            if (!ok && !connectionLost_)
            {
                connectionLost_ = true;
                Raise(EventCB_, ProtocolEventArgs.CONNECT_LOSS, null);
            }
            return ok;
        }

        public bool HasPrestaged
        {
            get { return hasPrestage_; }
            set { hasPrestage_ = value; }
        }

        public bool HasStaged
        {
            get { return hasStage_; }
            set { hasStage_ = value; }
        }

        public int GetNumSegments()
        {
            int count = 0;
            foreach (List<int> pins in model_.GetSegmentIndices())
            {
                // Counts the segment pins whose lane offset is 0, meaning the first lane's segment
                // sensors. For example, two digital pins and one analog pin assigned to offset 0
                // give 3.
                count += pins.FindAll(lane => lane == 0).Count;
            }
            return count;
        }

        public void MasterPower(bool on)
        {
            // Lane -1 writes every master relay pin. The level is inverted for normally closed
            // relays, so on=true with NormallyClosedRelays drives the pins OFF.
            WriteRole(model_.GetMasterRelayIndices(), -1, on != model_.NormallyClosedRelays);
        }

        public void SetPrestagedLed(int lane, bool on)
        {
            // The lane is the 0-based offset stored for the pin, and the level is XORed with
            // InvertLeds.
            WriteRole(model_.GetPrestageLedIndices(), lane, on != model_.InvertLeds);
        }

        public void SetStagedLed(int lane, bool on)
        {
            WriteRole(model_.GetStageLedIndices(), lane, on != model_.InvertLeds);
        }

        /// <summary>
        /// The start lights of a lane's tree; the pin's offset in its role is the light's index.
        /// </summary>
        public void SetStartLed(int lane, int index, bool on)
        {
            List<List<int>[]> trees = model_.GetStartLedIndices();
            // Each lane has its own role lists. A lane outside the list is ignored, and index is
            // matched against each pin's stored offset.
            if (lane >= 0 && lane < trees.Count)
            {
                WriteRole(trees[lane], index, on != model_.InvertLeds);
            }
        }

        public void SetDQLed(int lane, bool on)
        {
            WriteRole(model_.GetDQLedIndices(), lane, on != model_.InvertLeds);
        }

        public void SetFalseStartLed(int lane, bool on)
        {
            WriteRole(model_.GetFalseStartLedIndices(), lane, on != model_.InvertLeds);
        }

        public void SetWinnerLed(int lane, bool on)
        {
            WriteRole(model_.GetWinnerLedIndices(), lane, on != model_.InvertLeds);
        }

        /// <summary>
        /// The board has no driver display.
        /// </summary>
        public void SetDriverState(int lane, byte state)
        {
        }

        public void SetDriverET(int lane, double et)
        {
        }

        public void SetDriverMPH(int lane, double mph)
        {
        }

        public void WritePin(int type, byte pin, byte value)
        {
            Send('W', type, pin, value);
        }

        public void SendDebounce(ArduinoModel model)
        {
            Send('D', model.DebounceUs);
        }

        /// <summary>
        /// Mode 0 for an unused pin, 1 for a sensor or button, 2 for a LED or relay.
        /// </summary>
        public void SendPinModes(ArduinoModel model)
        {
            for (int pin = 0; pin < model.DigitalIds.Count; pin++)
            {
                // Digital pins are configured before analog ones, and a pin's number is its
                // position in the model's list.
                Send('M', DIGITAL_WRITE, pin, PinMode(Convert.ToInt32(model.DigitalIds[pin])));
            }
            for (int pin = 0; pin < model.AnalogIds.Count; pin++)
            {
                Send('M', ANALOG_WRITE, pin, PinMode(Convert.ToInt32(model.AnalogIds[pin])));
            }
        }

        private static int PinMode(int id)
        {
            if (id == ArduinoModel.UNUSED)
            {
                return 0;
            }
            // This relies on ArduinoModel numbering the start-through-segment ids and the
            // callbutton-through-stage ids as contiguous ranges. Every other assigned id, such as
            // LED or relay ids, becomes an output.
            bool input = id == ArduinoModel.MASTER_CALLBUTTON || id == ArduinoModel.SWAP_LANES ||
                         (id >= ArduinoModel.START_LANE_BASE && id <= ArduinoModel.SEGMENT_LANE_MAX) ||
                         (id >= ArduinoModel.CALLBUTTON_LANE_BASE && id <= ArduinoModel.STAGE_LANE_MAX);
            return input ? 1 : 2;
        }

        private static bool HasRole(List<int>[] roles)
        {
            // Any non-negative offset in either list counts; which lane it belongs to does not
            // matter.
            return roles[0].Exists(lane => lane >= 0) || roles[1].Exists(lane => lane >= 0);
        }

        /// <summary>
        /// Sets every pin of the role whose offset is lane (every one for lane -1); roles[0] holds
        /// the analog pins and roles[1] the digital ones, as the write types number them.
        /// </summary>
        private void WriteRole(List<int>[] roles, int lane, bool high)
        {
            for (int type = ANALOG_WRITE; type <= DIGITAL_WRITE; type++)
            {
                for (int pin = 0; pin < roles[type].Count; pin++)
                {
                    // A negative entry marks a pin without this role. For example, with roles[1] =
                    // [-1, 0, 1] and lane 1, only digital pin 2 is written.
                    if (roles[type][pin] >= 0 && (lane < 0 || roles[type][pin] == lane))
                    {
                        WritePin(type, (byte)pin, (byte)(high ? ON : OFF));
                    }
                }
            }
        }

        protected override void HandleLine(char command, int[] values)
        {
            // Lines with any other command letter are ignored.
            switch (command)
            {
                case 'H':
                    // The timestamp is refreshed before anything is raised, so the regain event is
                    // queued ahead of the heartbeat event.
                    lastHeartbeat_ = DateTime.UtcNow;
                    if (connectionLost_)
                    {
                        connectionLost_ = false;
                        Raise(EventCB_, ProtocolEventArgs.COM_REGAINED_TYPE, null);
                    }
                    Raise(EventCB_, ProtocolEventArgs.HEARTBEAT, null);
                    break;
                case 'V':
                    // A 'V' line with no value also counts as a bad version.
                    if (values.Length < 1 || values[0] != RaceCoordinator.ArduinoProtocol.SKETCH_VERSION)
                    {
                        Raise(EventCB_, ProtocolEventArgs.BAD_VERSION, null);
                    }
                    break;
                case 'I':
                    // 'I' lines carrying a different number of values are dropped.
                    if (values.Length == 3)
                    {
                        InputChanged(values[0], values[1], values[2] != 0);
                    }
                    break;
            }
        }

        private void InputChanged(int type, int pin, bool high)
        {
            // This selects the role list: 0 for analog and 1 for any other type.
            int analog = type == ANALOG_WRITE ? 0 : 1;
            Raise(PinCB_, analog == 0 ? (high ? ProtocolEventArgs.HIGH : ProtocolEventArgs.LOW)
                                      : (high ? ProtocolEventArgs.DHIGH : ProtocolEventArgs.DLOW), new ArduinoProtocolPinEvent(pin));
            // The pin event above is raised for both levels, but race events fire only on the
            // active level: high normally, or low when InvertSensors is set.
            if (high == model_.InvertSensors)
            {
                return;
            }
            int lane;
            // The checks run in a fixed order and the first role found wins, so a pin given two
            // roles raises only the earlier event. Lane numbers in the events are 1-based, so
            // offset 0 becomes lane 1.
            if ((lane = Role(model_.GetPrestageIndices(), analog, pin)) >= 0)
            {
                Raise(EventCB_, ProtocolEventArgs.PRESTAGE_TYPE, new ProtocolLaneEvent(lane + 1));
            }
            else if ((lane = Role(model_.GetStageIndices(), analog, pin)) >= 0)
            {
                Raise(EventCB_, ProtocolEventArgs.STAGE_TYPE, new ProtocolLaneEvent(lane + 1));
            }
            else if ((lane = Role(model_.GetStartIndices(), analog, pin)) >= 0)
            {
                // The time is read when the line is handled, not later when the dispatcher
                // delivers the event.
                Raise(EventCB_, ProtocolEventArgs.REACTION_TIME_TYPE, new ProtocolTimeEvent(lane + 1, raceTimer_[lane].Time, pin));
            }
            else if ((lane = Role(model_.GetSegmentIndices(), analog, pin)) >= 0)
            {
                Raise(EventCB_, ProtocolEventArgs.SEGMENT_TIME_TYPE, new ProtocolTimeEvent(lane + 1, raceTimer_[lane].Time, pin));
            }
            else if ((lane = Role(model_.GetFinishIndices(), analog, pin)) >= 0)
            {
                Raise(EventCB_, ProtocolEventArgs.FINISH_TIME_TYPE, new ProtocolTimeEvent(lane + 1, raceTimer_[lane].Time, pin));
            }
            else if ((lane = Role(model_.GetLaneCallbuttonIndices(), analog, pin)) >= 0)
            {
                Raise(EventCB_, ProtocolEventArgs.CALLBUTTON_TYPE, new ProtocolLaneEvent(lane + 1));
            }
            else if (Role(model_.GetCallbuttonIndices(), analog, pin) >= 0)
            {
                // The master call button reports lane -1 because it belongs to no lane.
                Raise(EventCB_, ProtocolEventArgs.CALLBUTTON_TYPE, new ProtocolLaneEvent(-1));
            }
            else if (Role(model_.GetSwapLaneIndices(), analog, pin) >= 0)
            {
                Raise(EventCB_, ProtocolEventArgs.SWAP_LANES_TYPE, new ProtocolShiftLanesEvent(1));
            }
        }

        /// <summary>
        /// The lane (offset) the pin has in the role, or -1; lanes beyond MAX_LANES count as none.
        /// </summary>
        private static int Role(List<int>[] roles, int analog, int pin)
        {
            // A pin outside the list yields -1, and so does an offset of 8 or more; an offset of
            // 9, for example, gives -1.
            int lane = pin >= 0 && pin < roles[analog].Count ? roles[analog][pin] : -1;
            return lane < MAX_LANES ? lane : -1;
        }

        private void Raise(ProtocolEventHandler handler, int type, ProtocolEvent pevent)
        {
            ProtocolEventArgs args = new ProtocolEventArgs(type, pevent);
            if (uiDispatcher_ != null)
            {
                // The handler's current delegate is captured now, so a subscriber added after this
                // post but before it runs is not called for this event.
                uiDispatcher_.BeginInvoke(new ArduinoProtocolThreadDelegate(MainThreadRaise), handler, args);
            }
            else
            {
                // With no dispatcher, handlers run on the calling thread, which may be the serial
                // or timer thread.
                MainThreadRaise(handler, args);
            }
        }

        private void MainThreadRaise(ProtocolEventHandler handler, ProtocolEventArgs args)
        {
            // The handler is null when nobody has subscribed.
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}
