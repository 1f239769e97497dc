/*
 * Takes packets from a Scorpius controller dongle through ScorpiusConnectionBase and sends each
 * throttle and brake reading either to the owner's recording handler or to the owner's dynamic
 * throttle connection, as the owner's IsRecording decides per packet. HandleOpen reports an open
 * success or a lost port through EventCB_. HandlePacket drops every packet while nothing is
 * subscribed to EventCB_ or after Dispose has run. The timer methods only log.
 */
using System;
using System.Threading;
using System.IO.Ports;
using System.Collections.Generic;

namespace RaceCoordinator
{
    public class ScorpiusController : ScorpiusConnectionBase
    {
        /// <summary>
        /// Gets the open and COM_LOST events. Data packets are also dropped while it has no
        /// subscriber, even though they are not raised through it.
        /// </summary>
        public event ProtocolEventHandler EventCB_;

        /// <summary>
        /// Channel the controller dongle listens on: throttle forwarding, or reading controller
        /// current while a driver is recorded.
        /// </summary>
        public enum DirectionCodes : byte
        {
            FORWARD_THROTTLE = 2,
            CURRENT_SENSOR_MODE = 3
        }

        /// <summary>
        /// Pearl byte sent to a car: drive on, or take the pit lane.
        /// </summary>
        public enum PearlCodes : byte
        {
            FORWARD_THROTTLE = 0,
            PIT = 1
        }

        //
        // Private Constants
        //
        byte DATA_RECEIVER_ID = (byte)'S';
        /// <summary>
        /// A car data frame starts with 'S' at byte 0 and 'T' at byte 1. The indexes below locate
        /// the fields after that header.
        /// </summary>
        byte DATA_CAR_DATA = (byte)'T';
        int CONTROLLER_PIN_MOD_INDEX = 2;
        int CONTROLLER_PIN_DIV_INDEX = 3;
        int CONTROLLER_THROTTLE_INDEX = 4;
        int CONTROLLER_BRAKE_INDEX = 5;
        int CONTROLLER_LC_INDEX = 6;
        int CONTROLLER_LIGHTS_INDEX = 7;
        int CONTROLLER_FIRMARE_INDEX = 8;
        /// <summary>
        /// Pearl is the highest index read, so HandlePacket needs more than 9 bytes.
        /// </summary>
        int CONTROLLER_PEARL_INDEX = 9;

        private IScorpiusThrottleHandler owner_;
        private bool disposed_;
        private int numDrivers_;

        private object lockObject = new Object();
        private List<string> portsToIgnore_;

        /// <summary>
        /// numDrivers sets the exclusive upper bound for accepted car ids.
        /// </summary>
        public ScorpiusController(byte channel, 
            IScorpiusConnectionFactory connectionFactory,
            List<string> portsToIgnore, 
            IScorpiusThrottleHandler owner, 
            int numDrivers) 
            : base("SRMS_CON", connectionFactory, channel, 10, portsToIgnore)
        {
            // register callbacks
            owner_ = owner;
            portsToIgnore_ = portsToIgnore;
            numDrivers_ = numDrivers;
            disposed_ = false;
        }

        ~ScorpiusController()
        {
            Dispose(false);
        }

        /// <summary>
        /// Marks the controller disposed so that later packets are dropped. Base disposal still
        /// runs on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed_)
            {
                disposed_ = true;
            }

            LogMsg(Logger.Level.INFO, "Shutting down base");
            base.Dispose(disposing);
        }

        /// <summary>
        /// Does nothing without a subscriber. Otherwise it raises SCORPIUS_OPEN_DATA_ on success or
        /// COM_LOST on failure, with this controller as the payload.
        /// </summary>
        protected override void HandleOpen(bool success)
        {
            if (EventCB_ == null)
            {
                return;
            }

            if (success)
            {
                EventCB_(this, new ProtocolEventArgs(SCORPIUS_OPEN_DATA_, 0.0f, this));
            }
            else
            {
                EventCB_(this, new ProtocolEventArgs((int)DataType.COM_LOST, 0.0f, this));
            }
        }

        public void StartTimer()
        {
            LogMsg(Logger.Level.INFO, "Start Timer");
        }

        public void StopTimer()
        {
            LogMsg(Logger.Level.INFO, "Stop Timer");
        }

        public void PauseTimer()
        {
            LogMsg(Logger.Level.INFO, "Pause Timer");
        }

        protected override void HandlePacket(byte[] data, int dataLength)
        {
            if (EventCB_ == null)
            {
                LogMsg(Logger.Level.SEVERE, "Dropping data...  Nobody home");
                return;
            }
            else if (disposed_)
            {
                LogMsg(Logger.Level.WARNING, "Handling packet after dispose");
                return;
            }

            // Any other frame, or one too short to hold the pearl byte, falls through to the
            // unknown-data branch.
            if (dataLength > CONTROLLER_PEARL_INDEX &&
                data[0] == DATA_RECEIVER_ID &&
                data[1] == DATA_CAR_DATA)
            {
                // If we are recording (delta cars should be all zero!) we should
                // associate this controller as the recording car.
                byte carId = (byte)(ScorpiusProtocol.GetPin(data[CONTROLLER_PIN_MOD_INDEX], data[CONTROLLER_PIN_DIV_INDEX]) - 1);

                // While recording, every controller feeds slot 0 whatever its pin. Otherwise pin 1
                // maps to car 0, and pin 0 wraps to 255 in the byte cast, which the check below
                // rejects.
                if( owner_.IsRecording() )
                {
                    carId = 0;
                }

                // Out-of-range ids are announced by speech and then dropped.
                if (carId < 0 || carId >= numDrivers_)
                {
                    LogMsg(Logger.Level.WARNING, "Dropping data...  carId out of range " + carId + " <> [0, " + numDrivers_ +  ")");
                    TextToSpeech.GetInstance().ToSpeech("X");
                    return;
                }

                byte throttle = data[CONTROLLER_THROTTLE_INDEX];
                byte brake = data[CONTROLLER_BRAKE_INDEX];
                byte lc = data[CONTROLLER_LC_INDEX];
                byte lights = data[CONTROLLER_LIGHTS_INDEX];
                byte firmware = data[CONTROLLER_FIRMARE_INDEX];
                byte pearl = data[CONTROLLER_PEARL_INDEX];

                // The recording path turns the lane change byte into a flag (any nonzero value
                // counts as true), while the live path below passes the raw byte.
                if (owner_.IsRecording())
                {
                    ScorpiusPaceCarRecordedData recordedData = new ScorpiusPaceCarRecordedData(throttle, brake, (lc > 0), lights, firmware, pearl);

                    owner_.HandleRecordingThrottleData(carId, recordedData);
                }
                else
                {
                    LogMsg(Logger.Level.FINEST, carId + ") Received throttle data [" + throttle + ", " + brake + "]");

                    ScorpiusDynamicThrottle dynamicThrottle = owner_.GetDynamicThrottleConnection();

                    dynamicThrottle.SetThrottleData(carId, throttle, lc, brake, lights, firmware, pearl);
                }
            }
            else
            {
                // Spoken and logged, so that unrecognized frames are noticed during a race.
                TextToSpeech.GetInstance().ToSpeech("U");
                LogMsg(Logger.Level.WARNING, "Dropping unknown throttle data <unhandled>");            
            }
        }
    }
}
