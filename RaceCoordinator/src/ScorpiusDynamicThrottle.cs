/*
 * Streams per-car throttle packets to a Scorpius dynamic-throttle connection from a background
 * thread started in the constructor. Callers store each car's latest values with SetThrottleData.
 * The thread resends each active slot once its accumulated time reaches 0.015 seconds. Each send
 * passes the values through the owner's GetModifiedThrottleData, switches the receiver channel to
 * the slot's number and writes a 12-byte packet. Each slot has its own lock object, and the shared
 * packet buffer has a second lock taken inside it. StopTimer, PauseTimer and disposal send a final
 * zero-throttle, full-brake packet to each active slot and then deactivate it.
 */
using System.Threading;
using System.IO.Ports;
using System.Collections.Generic;
using System.Speech.AudioFormat;
using System.Windows.Media.Media3D;

namespace RaceCoordinator
{
    /// <summary>
    /// Individual throttle data.
    /// </summary>
    public class ScorpiusThrottleData
    {
        public int         carId_;
        public byte       throttle_;
        public byte       changeLane_;
        public byte       brake_;
        public byte       lights_;
        public byte       firmware_;
        public byte       pearl_;
        /// <summary>
        /// Seconds accumulated toward the next send. The send thread resets it to 0 after each
        /// send, and SetThrottleData sets it to the send rate to force an immediate send.
        /// </summary>
        public double     sendTime_;

        public ScorpiusThrottleData(int carId, byte throttle, byte changeLane, byte brake, byte lights, byte firmware, byte pearl)
        {
            carId_ = carId;
            throttle_ = throttle;
            changeLane_ = changeLane;
            brake_ = brake;
            lights_ = lights;
            firmware_ = firmware;
            pearl_ = pearl;
            sendTime_ = 0.0f;
        }
    }

    /// <summary>
    /// Scorpius Dynamic throttle.
    /// </summary>
    public class ScorpiusDynamicThrottle : ScorpiusConnectionBase
    {
        /// <summary>
        /// Raised from HandleOpen with the connection's open or lost status.
        /// </summary>
        public event ProtocolEventHandler EventCB_;

        //
        // Private Constants
        //
        int CONTROLLER_PIN_MOD_INDEX = 4;
        /// <summary>
        /// Together with pin-mod index 4 above, these offsets place each field into the 12-byte
        /// CONTROLLER_SEND_DATA packet after its four fixed header bytes.
        /// </summary>
        int CONTROLLER_PIN_DIV_INDEX = 5;
        int CONTROLLER_THROTTLE_INDEX = 6;
        int CONTROLLER_BRAKE_INDEX = 7;
        int CONTROLLER_LC_INDEX = 8;
        int CONTROLLER_LIGHTS_INDEX = 9;
        int CONTROLLER_FIRMARE_INDEX = 10;
        int CONTROLLER_PEARL_INDEX = 11;

        //
        // Private Members
        //
        IScorpiusThrottleHandler owner_;
        int numDrivers_;
        bool disposed_;
        bool running_;
        /// <summary>
        /// One slot per driver, indexed by zero-based car id. Null marks an inactive slot, which
        /// the send thread skips.
        /// </summary>
        List<ScorpiusThrottleData> throttleData_;
        /// <summary>
        /// Objects used only as per-slot lock targets, because throttleData_ entries are swapped
        /// between null and new objects and cannot serve as stable locks.
        /// </summary>
        List<ScorpiusThrottleData> throttleDataLock_;

        /// <summary>
        /// Shared packet buffer reused for every send. Writes to it are serialized by locking on
        /// the array itself.
        /// </summary>
        byte[] CONTROLLER_SEND_DATA = { (byte)'D', 0x0A, (byte)'S', (byte)'T', 0, 0, 0, 0, 0, 0, 0, 0 };

        double DYNAMIC_THROTTLE_SEND_RATE_SECONDS = 0.015;

        //
        // Public Methods
        //
        public ScorpiusDynamicThrottle(IScorpiusConnectionFactory connectionFactory,
            List<string> portsToIgnore, 
            IScorpiusThrottleHandler owner,
            int numDrivers)
            : base("SRMS_DYN", connectionFactory, 1, 10, portsToIgnore)
        {
            owner_ = owner;
            channel_ = 1;
            numDrivers_ = numDrivers;
            disposed_ = false;
            throttleData_ = new List<ScorpiusThrottleData>();
            throttleDataLock_ = new List<ScorpiusThrottleData>();

            // Every slot starts inactive. The lock objects must exist before the thread starts,
            // since the thread locks them on its first pass.
            for (int i = 0; i < numDrivers; ++i)
            {
                throttleData_.Add(null);
                throttleDataLock_.Add(new ScorpiusThrottleData(0, 0, 0, 0, 0, 0, 0));
            }

            // The send thread runs until Dispose sets disposed_.
            Thread thread = new Thread(DynamicThrottleThread);
            thread.Start(this);
        }

        ~ScorpiusDynamicThrottle()
        {
            Dispose(false);
        }

        /// <summary>
        /// Setting disposed_ ends the send thread's loop. The wait below lets that thread send its
        /// full-stop packets and clear running_ before the base connection is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed_)
            {
                disposed_ = true;

                LogMsg(Logger.Level.INFO, "Waiting for thread to stop running before shutting down");

                while (running_)
                {
                    // wait for the dynamic throttle thread to die.
                    Thread.Sleep(1);
                }

                LogMsg(Logger.Level.INFO, "Shutting down.");
            }

            base.Dispose(disposing);
        }

        protected override void HandleOpen(bool success)
        {
            // With no subscribers, the open result is dropped.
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

        /// <summary>
        /// Under each slot's lock, sends one last packet with throttle 0 and brake 0xFF to an
        /// active slot. It then sets the slot to null so the send thread stops resending it.
        /// </summary>
        private void ClearThrottleData()
        {
            LogMsg(Logger.Level.INFO, "Clearing throttle data");

            for (int i = 0; i < throttleData_.Count; ++i)
            {
                lock (throttleDataLock_[i])
                {
                    if (throttleData_[i] != null)
                    {
                        // Turn throttle off.
                        throttleData_[i].throttle_ = 0x00;
                        throttleData_[i].brake_ = 0xFF;
                        SendThrottleData(i);
                    }
                    throttleData_[i] = null;
                }
            }
        }

        /// <summary>
        /// Only logs. Sending starts as soon as SetThrottleData activates a slot, whether or not
        /// this is called.
        /// </summary>
        public void StartTimer()
        {
            // Cannot fail
            LogMsg(Logger.Level.INFO, "StartTimer called");
        }

        public void StopTimer()
        {
            LogMsg(Logger.Level.INFO, "StopTimer called");
            ClearThrottleData();
        }

        public void PauseTimer()
        {
            LogMsg(Logger.Level.INFO, "PauseTimer called");
            ClearThrottleData();
        }

        /// <summary>
        /// Both callers hold throttleDataLock_[index] and have a non-null slot when they call this.
        /// The owner supplies the throttle, brake and lane-change bytes actually sent; lights,
        /// firmware and pearl are copied from the slot unchanged.
        /// </summary>
        private void SendThrottleData(int index)
        {
            byte newThrottle;
            byte newBrake;
            byte newLaneChange;

            owner_.GetModifiedThrottleData(throttleData_[index], out newThrottle, out newBrake, out newLaneChange);

            // pin stays 0, so both pin bytes are written as 0. A pin of 123 would split into 23
            // and 1.
            int pin = 0;
            LogMsg(Logger.Level.FINEST, "Sending dynamic throttle data: [pin: " + pin + ", t: " + newThrottle + ", lc: " + throttleData_[index].changeLane_ + ", b: " + newBrake);

            lock (CONTROLLER_SEND_DATA)
            {
                CONTROLLER_SEND_DATA[CONTROLLER_PIN_MOD_INDEX] = (byte)(pin % 100);
                CONTROLLER_SEND_DATA[CONTROLLER_PIN_DIV_INDEX] = (byte)(pin / 100);
                CONTROLLER_SEND_DATA[CONTROLLER_THROTTLE_INDEX] = newThrottle;
                CONTROLLER_SEND_DATA[CONTROLLER_BRAKE_INDEX] = newBrake;
                CONTROLLER_SEND_DATA[CONTROLLER_LC_INDEX] = newLaneChange;
                CONTROLLER_SEND_DATA[CONTROLLER_LIGHTS_INDEX] = throttleData_[index].lights_;
                CONTROLLER_SEND_DATA[CONTROLLER_FIRMARE_INDEX] = throttleData_[index].firmware_;
                CONTROLLER_SEND_DATA[CONTROLLER_PEARL_INDEX] = throttleData_[index].pearl_;

                // The slot at index i goes out on receiver channel i+1. If the channel switch
                // fails, the packet is not sent, and the next send retries the switch.
                if (!SetChannel((byte)(index + 1)))    // Update the receiver channel.
                {
                    return;
                }
                Send(CONTROLLER_SEND_DATA);
            }
        }

        private bool SetChannel(byte channel)
        {
            if (channel != channel_)
            {
                LogMsg(Logger.Level.INFO, "Changing channel from : " + channel_ + " to " + channel);

                // The channel command carries 27 plus the channel number, so channel 1 sends 28.
                // channel_ is updated only after the command succeeds.
                if (!SendWithValue(CHANNEL, (byte)(27 + channel)))
                {
                    LogMsg(Logger.Level.SEVERE, "Failed to change channel from : " + channel_ + " to " + channel);
                    return false;
                }
                channel_ = channel;
            }
            return true;
        }

        /// <summary>
        /// Each pass adds the timer's Time reading to every active slot's sendTime_ and sends the
        /// slots that reach DYNAMIC_THROTTLE_SEND_RATE_SECONDS. It then sleeps 1 ms.
        /// </summary>
        private void DynamicThrottleThread(object parameters)
        {
            RaceTimer timer = new RaceTimer();

            timer.Start();
            running_ = true;
            while (!disposed_)
            {
                double elapsedTime = timer.Time;

                for (int i = 0; i < throttleData_.Count; ++i)
                {
                    lock (throttleDataLock_[i])
                    {
                        if (throttleData_[i] != null)
                        {
                            throttleData_[i].sendTime_ += elapsedTime;

                            if (throttleData_[i].sendTime_ >= DYNAMIC_THROTTLE_SEND_RATE_SECONDS)
                            {
                                throttleData_[i].sendTime_ = 0.0f;

                                SendThrottleData(i);
                            }
                        }
                    }
                }

                Thread.Sleep(1);
            }
            // After the loop ends, active cars receive a full stop before running_ is cleared,
            // which releases the wait in Dispose.
            LogMsg(Logger.Level.INFO, "Sending full stop on dispose");
            ClearThrottleData();
            running_ = false;
        }

        /// <summary>
        /// Incoming packets on this connection are ignored.
        /// </summary>
        protected override void HandlePacket(byte[] data, int dataLength)
        {
        }

        //
        // Public Methods
        //
        public void SetThrottleData(int carId, byte throttle, byte laneChange, byte brake, byte lights, byte firmware, byte pearl)
        {
            // carId is a zero-based slot index and must be below numDrivers, or the list lookup
            // throws ArgumentOutOfRangeException.
            lock (throttleDataLock_[carId])
            {
                if (throttleData_[carId] == null)
                {
                    throttleData_[carId] = new ScorpiusThrottleData(carId, throttle, laneChange, brake, lights, firmware, pearl);
                }
                else
                {
                    throttleData_[carId].throttle_ = throttle;
                    throttleData_[carId].changeLane_ = laneChange;
                    throttleData_[carId].brake_ = brake;
                    throttleData_[carId].lights_ = lights;
                    throttleData_[carId].firmware_ = firmware;
                    throttleData_[carId].pearl_ = pearl;
                }

                // Setting sendTime_ to the send rate makes the thread's next pass send this slot
                // at once instead of waiting out a full interval.
                throttleData_[carId].sendTime_ = DYNAMIC_THROTTLE_SEND_RATE_SECONDS;
            }
        }

        /// <summary>
        /// Returns the stored throttle and brake as set, not the owner-modified values. An inactive
        /// slot yields false with both bytes 0.
        /// </summary>
        public bool GetThrottleData(byte carId, out byte throttle, out byte brake)
        {
            lock (throttleDataLock_[carId])
            {
                if (throttleData_[carId] != null)
                {
                    throttle = throttleData_[carId].throttle_;
                    brake = throttleData_[carId].brake_;
                    return true;
                }
                else
                {
                    throttle = 0x00;
                    brake = 0x00;
                    return false;
                }
            }
        }
    }
}
