/*
 * Polls a parallel port on a periodic multimedia timer and raises DataReceived_ on every tick with
 * a value of 0 or 1. The constructor wires the timer's Tick to ReadPortCB and creates the hardware
 * port, but polling begins only when Open starts the timer. Disposing directly stops the timer,
 * while the finalizer leaves it alone. Start, Stop and Pause do nothing, and sending always
 * returns false.
 */
using System;
using System.Linq;
using System.Threading;

namespace RaceCoordinator
{
    /// <summary>
    /// This is a parallel port connection
    /// </summary>
    public class ParallelConnection : IConnection, IDisposable
    {
        /// <summary>
        /// dispose flag
        /// </summary>
        private bool isDisposed_;

        /// <summary>
        /// The hardware port.
        /// </summary>
        private HardwareIOPort port_;

        /// <summary>
        /// Occurs when when there is data from the port.
        /// </summary>
        public event DataReceivedEventHandler DataReceived_;

        /// <summary>
        /// Timer (to read from the port)
        /// </summary>
        private Multimedia.Timer timer_;

        /// <summary>
        /// Initializes a new instance of the <see cref="ParallelConnection"/> class.
        /// </summary>
        /// <param name="config">The config.</param>
        /// <param name="tickTime">The polling period.</param>
        public ParallelConnection(ParallelPortConfig_v2 config, int tickTime)
        {
            timer_ = new Multimedia.Timer();
            timer_.Resolution = 0;
            timer_.Mode = Multimedia.TimerMode.Periodic;
            // tickTime becomes the gap between successive ReadPortCB calls.
            timer_.Period = tickTime;
            timer_.Tick += new EventHandler(ReadPortCB);

            // The int address is cast to UInt32 without a range check, so a negative value wraps
            // to a large unsigned address.
            port_ = new HardwareIOPort((UInt32)config.portAddress_);

        }
        
        /// <summary>
        /// Finalizes an instance of the <see cref="ParallelConnection"/> class.
        /// </summary>
        ~ParallelConnection()
        {
            // False keeps the finalizer from touching the managed timer, which may already have
            // been finalized.
            Dispose(false);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        public HardwareIOPort Port
        {
            get
            {
                return port_;
            }
        }

        /// <summary>
        /// Dispose function
        /// </summary>
        /// <param name="disposing">disposing flag. True if this is from dispose</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops, so the timer is stopped at most once.
            if (isDisposed_ == false)
            {
                if (disposing)
                {
                    timer_.Stop();
                }
            }

            isDisposed_ = true;
        }

        /// <summary>
        /// Opens this instance.
        /// </summary>
        /// <returns></returns>
        public bool Open()
        {
            // Polling starts here, and true is returned without checking that the timer started.
            timer_.Start();
            return true;
        }

        /// <summary>
        /// Sends the data. this is a null function, we can't send from parallel port.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public bool SendData(byte[] data)
        {
            return false;
        }

        public bool SendData(byte[] data, int length)
        {
            return false;
        }


        /// <summary>
        /// A hit on either the control or the status read gives 1. For example, control false and
        /// status true gives 1, and both false gives 0.
        /// </summary>
        private void ReadPortCB(object sender, EventArgs e)
        {
            if (port_ != null)
            {
                // init to 0
                int address = 0;

                // read the control port
                if (port_.Read(HardwareIOPort.CTRL_OFFSET))
                {
                    address = 1;
                }

                if (port_.Read(HardwareIOPort.STATUS_OFFSET))
                {
                    address = 1;
                }


                // The event fires on every tick, even when the value is 0, so subscribers get a
                // steady stream rather than only changes.
                DataReceivedEventHandler handler = DataReceived_;
                if (handler != null)
                {
                    handler(this, new DataReceivedEventArgs(address, null));
                }        
            }
        }

        /// <summary>
        /// Start, Stop and Pause are empty, so polling is controlled only by Open and Dispose.
        /// </summary>
        public void Start()
        {
        }

        public void Stop()
        {
        }


        public void Pause()
        {            
        }
    }
    
}
