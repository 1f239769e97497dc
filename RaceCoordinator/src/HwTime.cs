/*
 * Keeps a running time from microsecond amounts, carrying whole seconds out of the microsecond
 * part as each amount is added. Time reads the total and clears it in one step.
 */
using System.Runtime.InteropServices;                // To access unmanaged COM API declared here (e.g. DLLImport)
using System.Threading;                              // To access timer (Timer class), Thread, Thread.Sleep.

namespace RaceCoordinator {
    public class HwTime {
        ulong seconds_;
        ulong us_;

        public HwTime() {
            Reset();
        }

        public void Reset() {
            seconds_ = 0;
            us_ = 0;
        }

        /// <summary>
        /// Whole seconds are moved out of us_, so us_ stays below one million after each call. For
        /// example, with 700000 µs held, adding 500000 gives 1200000, which leaves seconds_ up by 1
        /// and us_ at 200000.
        /// </summary>
        public void Add(ulong time) {
            us_ += time;
            ulong seconds = us_ / 1000000;
            us_ -= seconds * 1000000;
            seconds_ += seconds;
        }

        /// <summary>
        /// Reading also resets, so each call returns only what was added since the previous read or
        /// Reset.
        /// </summary>
        public double Time() {
            double sec = seconds_;
            sec += us_ / 1000000.0;
            Reset();
            return sec;
        }

        public override string ToString() {
            double sec = seconds_;
            sec += us_ / 1000000.0;
            return sec.ToString() + "s, sec: " + seconds_.ToString() + ", us: " + us_.ToString();
        }
    }
}
