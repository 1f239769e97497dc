using System;

namespace Multimedia
{
    /// <summary>
    /// Raises Tick every Period milliseconds (Periodic) or once (OneShot) after Start, until Stop.
    /// Ticks come on a pool thread, one at a time. Start and Stop may be called from a Tick
    /// handler; a new Period takes effect at once on a running timer.
    /// </summary>
    public class Timer
    {
        private int period_ = 1;
        private int resolution_ = 1;
        private TimerMode mode_ = TimerMode.Periodic;
        private System.Threading.Timer timer_;
        private object run_;

        public event EventHandler Tick;

        public int Period
        {
            get { return period_; }
            set
            {
                period_ = value;
                if (IsRunning)
                {
                    Stop();
                    Start();
                }
            }
        }

        /// <summary>
        /// Accuracy asked for, in milliseconds (0 is the best there is).
        /// </summary>
        public int Resolution
        {
            get { return resolution_; }
            set { resolution_ = value; }
        }

        public TimerMode Mode
        {
            get { return mode_; }
            set { mode_ = value; }
        }

        public bool IsRunning
        {
            get { return run_ != null; }
        }

        public void Start()
        {
            lock (this)
            {
                if (run_ != null)
                {
                    return;
                }
                run_ = new object();
                int repeat = mode_ == TimerMode.Periodic ? period_ : System.Threading.Timeout.Infinite;
                timer_ = new System.Threading.Timer(TickCB, run_, period_, repeat);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                if (run_ != null)
                {
                    timer_.Dispose();
                    timer_ = null;
                    run_ = null;
                }
            }
        }

        private void TickCB(object run)
        {
            lock (run)
            {
                // A tick already queued when Stop ran belongs to the old run and is dropped.
                if (run != run_)
                {
                    return;
                }
                if (mode_ == TimerMode.OneShot)
                {
                    Stop();
                }
                EventHandler handler = Tick;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }
    }
}
