/*
 * Simulates race timing for every lane from a periodic 1 ms timer, with no hardware behind it.
 * Each tick adds each lane's timer reading to an accumulated time and, once that reaches a random
 * target, queues segment and lap events onto the UI dispatcher. Events then pass to EventCB_ on
 * the UI thread, and a positive reply to a lap event raises a finish event. StartTimer, PauseTimer
 * and StopTimer start and stop the heartbeat and lane timers, and StopTimer resets every lane for
 * the next race.
 */
namespace RaceCoordinator
{
    using Multimedia;
    using System;
    using System.Collections.Generic;
    using System.Windows.Threading;

    public class DemoProtocol : DefaultCommunicationProtocol
    {
        public override event ProtocolEventHandler EventCB_;

        /// <summary>
        /// Matches MainThreadDemoProtocolDataReceived so the dispatcher can call it with a single
        /// event argument.
        /// </summary>
        private delegate void DemoProtocolThreadDelegate(ProtocolEventArgs args);

        private Logger log_;
		
        private bool isDisposed_;
        
        private Dispatcher uiDispatcher_;
        
        private Timer heartbeatTimer_;

        private RaceTimer[] raceTimer_;
        private double[] lapTimes_;
        /// <summary>
        /// Time each lane must accumulate before its next event: a reaction time before the first
        /// event, then a third of a lap time.
        /// </summary>
        private double[] targets_;
        private double[] times_;
        /// <summary>
        /// -1 means the lane still awaits its reaction event; 0 to 2 count the segments done in the
        /// current lap.
        /// </summary>
        private int[] segmentNumber_;

        public DemoProtocol(Dispatcher uiDispatcher, int numLanes) : base(numLanes, false, false, new Dictionary<int, int>())
        {
            this.uiDispatcher_ = uiDispatcher;
            raceTimer_ = new RaceTimer[numLanes];
            lapTimes_ = new double[numLanes];
            targets_ = new double[numLanes];
            times_ = new double[numLanes];
            segmentNumber_ = new int[numLanes];
            log_ = Logger.GetInstance();
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                this.raceTimer_[i] = new RaceTimer();
                this.lapTimes_[i] = 0.0;
                // Starting at -1 makes the first event for the lane its reaction event rather than
                // a segment.
                this.segmentNumber_[i] = -1;
                this.targets_[i] = Randomizer.NextDouble(LastRaceSetup.Default.DemoReactionTimeMin, LastRaceSetup.Default.DemoReactionTimeMax);
                this.times_[i] = 0.0;
            }
            this.heartbeatTimer_ = new Multimedia.Timer();
            // Ticks every millisecond, and each tick runs HeartbeatCB for all lanes.
            this.heartbeatTimer_.Period = 1;
            this.heartbeatTimer_.Resolution = 1;
            this.heartbeatTimer_.Mode = TimerMode.Periodic;
            this.heartbeatTimer_.Tick += new EventHandler(this.HeartbeatCB);
        }

        ~DemoProtocol()
        {
            this.Dispose(false);
        }

        public override void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.isDisposed_)
            {
                // The finalizer path leaves the managed timer alone, because it may already have
                // been finalized.
                if (disposing)
                {
                    this.heartbeatTimer_.Stop();
                    this.heartbeatTimer_ = null;
                }
            }
            this.isDisposed_ = true;
        }

        public void LogMsg(int level, string msg)
        {
            this.log_.LogMsg(level, "DEMO", msg);
        }

        public override bool Open()
        {
            // There is no device to open, so opening always succeeds.
            return true;
        }

        public override void StartTimer(List<LocationData> locationData, List<PaceCarData> ghostData, bool startBehind)
        {
            this.heartbeatTimer_.Start();
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                raceTimer_[i].Start();
            }
        }

        public override List<double>[] StopTimer()
        {
            heartbeatTimer_.Stop();
            List<double>[] raceTimes = new List<double>[2];
            raceTimes[0] = new List<double>();
            raceTimes[1] = new List<double>();
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                // Adds the reading not yet folded in by a tick before the timer stops, so the
                // reported time covers the whole run.
                times_[i] += raceTimer_[i].Time;
                raceTimer_[i].Stop();
                raceTimes[0].Add(times_[i]);
                // Resets the lane to its pre-race state, so the next StartTimer begins again with
                // a reaction event.
                targets_[i] = Randomizer.NextDouble(LastRaceSetup.Default.DemoReactionTimeMin, LastRaceSetup.Default.DemoReactionTimeMax);
                this.segmentNumber_[i] = -1;
                times_[i] = 0.0;
                lapTimes_[i] = 0.0;
            }
            return raceTimes;
        }

        public override List<double>[] PauseTimer()
        {
            heartbeatTimer_.Stop();
            List<double>[] raceTimes = new List<double>[2];
            raceTimes[0] = new List<double>();
            raceTimes[1] = new List<double>();
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                // Each lane adds one value to both lists, with 0.0 in the unused one, so both
                // lists stay indexed by lane.
                times_[i] += raceTimer_[i].Time;
                if (segmentNumber_[i] <= 0)
                {
                    raceTimes[0].Add(times_[i]);
                    raceTimes[1].Add(0.0);
                }
                else
                {
                    raceTimes[0].Add(0.0);
                    raceTimes[1].Add(lapTimes_[i] + times_[i]);
                }
                raceTimer_[i].Stop();
            }
            return raceTimes;
        }

        private void HeartbeatCB(object sender, EventArgs e)
        {
            for (int lane = 0; lane < raceTimer_.Length; lane++)
            {
                this.times_[lane] += this.raceTimer_[lane].Time;
                if (this.times_[lane] >= this.targets_[lane])
                {
                    // A reaction event (-1) reports segment 0, like the start of a lap.
                    LapData lap = new LapData(lane + 1, CarLocation.Main, (this.segmentNumber_[lane] <= 0) ? 0 : this.segmentNumber_[lane], null);
                    if (this.segmentNumber_[lane] < 0)
                    {
                        // The time is passed by value into the event args, so zeroing times_ below
                        // doesn't change the queued event.
                        uiDispatcher_.BeginInvoke(new DemoProtocolThreadDelegate(MainThreadDemoProtocolDataReceived), new ProtocolEventArgs((int)ProtocolEventArgs.EVENT_ID.EVENT_NEW_LAP, this.times_[lane], lap));
                        this.segmentNumber_[lane]++;
                    }
                    else
                    {
                        uiDispatcher_.BeginInvoke(new DemoProtocolThreadDelegate(MainThreadDemoProtocolDataReceived), new ProtocolEventArgs((int)ProtocolEventArgs.EVENT_ID.EVENT_SEGMENT, this.times_[lane], lap));
                        // Sums segment times into the lap total, so three segments of 3.0 report a
                        // lap of 9.0.
                        lapTimes_[lane] += this.times_[lane];
                        this.segmentNumber_[lane]++;
                        if (this.segmentNumber_[lane] == 3)
                        {
                            uiDispatcher_.BeginInvoke(new DemoProtocolThreadDelegate(MainThreadDemoProtocolDataReceived), new ProtocolEventArgs((int)ProtocolEventArgs.EVENT_ID.EVENT_NEW_LAP, this.lapTimes_[lane], lap));
                            this.lapTimes_[lane] = 0.0;
                            // Wraps to 0 instead of -1, so later laps skip the reaction step.
                            this.segmentNumber_[lane] = 0;
                        }
                    }
                    this.times_[lane] = 0.0;
                    // Each segment targets a third of a random lap time. For example, a lap time
                    // of 9.0 gives a target of 3.0 per segment.
                    this.targets_[lane] = Randomizer.NextDouble(LastRaceSetup.Default.DemoLapTimeMin, LastRaceSetup.Default.DemoLapTimeMax) / ((double)3.0);
                }
            }
        }

        private void MainThreadDemoProtocolDataReceived(ProtocolEventArgs args)
        {
            if (EventCB_ != null)
            {
                switch (args.type_)
                {
                    case ((int)ProtocolEventArgs.EVENT_ID.EVENT_NEW_LAP):
                        // For lap events, the handler's return value decides whether the lane
                        // finishes. A value of 0 or less means it hasn't finished.
                        double time = EventCB_(this, args);
                        if (time <= 0)
                        {
                            break;
                        }
                        LapData lap = args.context_ as LapData;
                        // Builds a finish record for the same lane, taking its time from the
                        // handler's reply.
                        CarData p = new CarData(lap.id_, CarLocation.Main, -1, CarLocation.Main, false, time, 1.0,
                                                1.0, null);
                        EventCB_(this, new ProtocolEventArgs((int)ProtocolEventArgs.EVENT_ID.EVENT_FINISH, 0.0, p));
                        break;
                    default:
                        EventCB_(this, args);
                        break;
                }
            }
        }
    }
}
