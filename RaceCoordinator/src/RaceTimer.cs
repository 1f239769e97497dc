/*
 * Measures elapsed seconds from Stopwatch timestamps and supports start, pause and stop. Pause
 * adds the running span to curTime, and a Start after a pause keeps that total, while any other
 * Start or Stop clears it. Reading Time while running returns the seconds since the previous read,
 * or since Start, and then restarts the measurement, so each read gives an interval rather than a
 * running total.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;      //used for Win32Exception
using System.Windows;             //used for exception message

namespace RaceCoordinator
{
    [Serializable()]
    public class RaceTimer
    {
        // The performance counter, read through Stopwatch (QueryPerformanceCounter on Windows)
        private static bool QueryPerformanceCounter(out long lpPerformanceCount)
        {
            lpPerformanceCount = System.Diagnostics.Stopwatch.GetTimestamp();
            return true;
        }

        private static bool QueryPerformanceFrequency(out long lpFrequency)
        {
            lpFrequency = System.Diagnostics.Stopwatch.Frequency;
            return true;
        }

        private long freq;        
        private long startTime;   
        private double curTime;

        private bool started;
        private bool paused;

        public RaceTimer()
        {
            // Both wrappers always return true, so this exception is never thrown.
            if (!QueryPerformanceFrequency(out freq))
            { throw new Win32Exception(); }
            started = false;
            paused = false;
            Stop();
        }

        public void Start()
        {
            if(!paused)
            {
                curTime = 0.0;                
            }
            paused = false;
            QueryPerformanceCounter(out startTime);
            started = true;
        }

        public void Stop()
        {
            curTime = 0.0;
            started = false;
            paused = false;
        }

        public void Pause()
        {
            if (!started)
            { return; }
            long end;
            QueryPerformanceCounter(out end);
            // For example, running 2.5 s, pausing, then calling Start and running 1 s more makes
            // the next Time read return 3.5.
            curTime += GetDeltaTime(startTime, end);
            started = false;
            paused = true;
        }

        private double GetDeltaTime(long start, long end)
        {
            // Counter ticks divided by ticks per second give seconds.
            return (double)(end - start) / (double)freq;
        }

        public double Time
        {
            get
            {
                if (started)
                {
                    // Resetting startTime and curTime after the read makes the next read count
                    // from now. A paused or stopped timer reads 0 even when curTime holds paused
                    // time.
                    long endTime;
                    QueryPerformanceCounter(out endTime);
                    double dTime = curTime + GetDeltaTime(startTime, endTime);
                    startTime = endTime;
                    curTime = 0.0;

                    return dTime;
                }
                return 0.0;
            }          
        }

        public bool IsStarted
        {
            get { return started; }
        }

        public bool IsPaused
        {
            get { return paused; }
        }
    }
}
