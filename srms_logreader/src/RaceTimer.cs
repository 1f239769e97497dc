/*
 * Times intervals with the Windows performance counter, turning tick differences into seconds via
 * the frequency read at construction. Start sets a tick origin, Pause banks elapsed seconds in
 * curTime, and Time returns banked plus live seconds, then resets both so each reading covers only
 * the span since the previous one.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace srms_logreader
{
    public class RaceTimer
    {
        private long freq;
        private long startTime;
        private double curTime;
        private bool started;
        private bool paused;

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out long lpFrequency);

        public RaceTimer()
        {
            // A failed frequency query throws, so freq is always set before any division uses it.
            if (!QueryPerformanceFrequency(out freq))
            {
                throw new Win32Exception();
            }
            started = false;
            paused = false;
            Stop();
        }

        public void Start()
        {
            // Only a resume from pause keeps the banked seconds; a fresh start discards them.
            if (!paused)
            {
                curTime = 0;
            }
            paused = false;
            QueryPerformanceCounter(out startTime);
            started = true;
        }

        public void Stop()
        {
            curTime = 0;
            started = false;
            paused = false;
        }

        public void Pause()
        {
            long endTime;
            QueryPerformanceCounter(out endTime);
            curTime += GetDeltaTime(startTime, endTime);
            started = false;
            paused = true;
        }

        public double Time
        {
            get
            {
                if (started)
                {
                    long endTime;
                    QueryPerformanceCounter(out endTime);
                    double deltaTime = curTime + GetDeltaTime(startTime, endTime);
                    // Moving the origin here makes readings at 1.5 s and 4 s after Start return
                    // 1.5 and 2.5.
                    startTime = endTime;
                    curTime = 0;
                    return deltaTime;
                }
                return 0;
            }
        }

        private double GetDeltaTime(long start, long end)
        {
            // For example, 30,000 ticks at 10,000,000 ticks per second gives 0.003 s.
            return (double)(end - start) / (double)freq;
        }

        public bool IsStarted => started;

        public bool IsPaused => paused;
    }
}
