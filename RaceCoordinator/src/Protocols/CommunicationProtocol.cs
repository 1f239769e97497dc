/*
 * Holds the shared base for track controllers and a simulator that produces race times without
 * hardware. The base makes every optional feature a no-op or a reported absence, so a controller
 * overrides only what its hardware has. DemoProtocol runs one periodic timer for all lanes. On
 * each tick it adds every started lane's elapsed time to an accumulator, and when a random target
 * is reached it emits a reaction, segment or finish event. Those events are marshalled through the
 * dispatcher before EventCB_ is raised. StartTimer arms a lane, and StopTimer (also used by
 * Dispose) halts every lane together.
 */
using Multimedia;
using System;
using System.Windows.Threading;

namespace RaceCoordinator.Protocols {
  // -----------------------------------------------------------------//
  public abstract class DefaultCommunicationProtocol : ICommunicationProtocol {
    /// <summary>
    /// Open, the timer calls, Dispose and the event are abstract, so each controller must supply
    /// them. All LED, power and driver-display calls default to doing nothing.
    /// </summary>
    public abstract bool Open();
    public abstract void StartTimer(int lane);
    public abstract void StopTimer();
    public virtual bool Heartbeat() {
      return true;
    }
    /// <summary>
    /// A false result makes Prestage prestage every valid lane itself instead of waiting for a
    /// sensor. The setter here discards the value.
    /// </summary>
    public virtual bool HasPrestaged {
      get {
        return false;
      }
      set {
        // ignore
      }
    }
    public virtual bool HasStaged {
      get {
        return false;
      }
      set {
        // ignore
      }
    }
    public virtual void MasterPower(bool on) {
      // ignore
    }
    public virtual void SetPrestagedLed(int lane, bool on) {
      // ignore
    }
    public virtual void SetStagedLed(int lane, bool on) {
      // ignore
    }
    public virtual void SetStartLed(int lane, int index, bool on) {
      // ignore
    }
    public virtual void SetDQLed(int lane, bool on) {
      // ignore
    }
    public virtual void SetFalseStartLed(int lane, bool on) {
      // ignore
    }
    public virtual void SetWinnerLed(int lane, bool on) {
      // ignore
    }
    /// <summary>
    /// Zero means a controller without its own segment sensors adds nothing to the sum in
    /// CommunicationListDelegate.
    /// </summary>
    public virtual int GetNumSegments() {
      return 0;
    }
    public virtual void SetDriverState(int lane, byte state) {
      // ignore
    }
    public virtual void SetDriverET(int lane, double et) {
      // ignore
    }
    public virtual void SetDriverMPH(int lane, double mph) {
      // ignore
    }
    public abstract void Dispose();
    public abstract event ProtocolEventHandler EventCB_;
  }

  // -----------------------------------------------------------------//
  class DemoProtocol : DefaultCommunicationProtocol {
    SettingsModel settings_;
    bool hasPrestage_;
    bool hasStage_;
    Dispatcher dispatcher_;
    int numSegments_;
    /// <summary>
    /// Signature used with Dispatcher.BeginInvoke to run MainThreadDemoProtocolDataReceived on the
    /// dispatcher's thread.
    /// </summary>
    private delegate void DemoProtocolThreadDelegate(ProtocolEventArgs args);
    /// <summary>
    /// One timer shared by every lane. It starts with the first StartTimer and keeps running until
    /// StopTimer.
    /// </summary>
    Timer heartbeatTimer_;
    /// <summary>
    /// The per-lane arrays below are indexed by 0-based lane. raceTimer_ measures elapsed time,
    /// times_ holds the time accumulated since the last event, and targets_ is the threshold for
    /// the next event. timeValue_ counts the events already sent, and started_ marks lanes still
    /// racing.
    /// </summary>
    RaceTimer[] raceTimer_;
    double[] targets_;
    double[] times_;
    int[] timeValue_;
    bool[] started_;

    public override event ProtocolEventHandler EventCB_;

    // --------------------------------------------------------------- //
    public DemoProtocol(Dispatcher dispatcher, int numLanes, int numSegments) {
      this.dispatcher_ = dispatcher;
      this.numSegments_ = numSegments;

      settings_ = SettingsModel.GetInstance();

      raceTimer_ = new RaceTimer[numLanes];
      targets_ = new double[numLanes];
      times_ = new double[numLanes];
      timeValue_ = new int[numLanes];
      started_ = new bool[numLanes];

      for (int i = 0; i < raceTimer_.Length; i++) {
        raceTimer_[i] = new RaceTimer();
      }

      heartbeatTimer_ = new Timer();
      heartbeatTimer_.Period = 1;
      // Period and resolution of 1 with periodic mode make HeartbeatCB the single clock for every
      // lane.
      heartbeatTimer_.Resolution = 1;
      heartbeatTimer_.Mode = TimerMode.Periodic;
      heartbeatTimer_.Tick += new EventHandler(HeartbeatCB);
    }

    // --------------------------------------------------------------- //
    public override bool Open() {
      return true;
    }

    // --------------------------------------------------------------- //
    public override void StartTimer(int lane) {
      // A repeat call for a lane that is already running is ignored, so its accumulated time and
      // target are not reset.
      if (!started_[lane]) {
        // For simplicity, I'll just start a timer that goes off every
        //  millisecond instead of off of every thread around.
        if (!heartbeatTimer_.IsRunning) {
          heartbeatTimer_.Start();
        }
        // Get the number of milli seconds for the reaction time
        targets_[lane] = Randomizer.NextDouble(LastRaceSetup.Default.DemoReactionTimeMin, LastRaceSetup.Default.DemoReactionTimeMax);
        // Start the timer.
        times_[lane] = 0;
        timeValue_[lane] = 0;
        raceTimer_[lane].Start();
        // Mark it as having been started
        started_[lane] = true;
      }
    }

    // --------------------------------------------------------------- //
    public override void StopTimer() {
      // Stops every lane at once. There is no per-lane stop, and lanes that have not finished are
      // abandoned.
      heartbeatTimer_.Stop();
      for (int i = 0; i < raceTimer_.Length; i++) {
        raceTimer_[i].Stop();
        started_[i] = false;
      }
    }

    // --------------------------------------------------------------- //
    public override void Dispose() {
      StopTimer();
    }

    // --------------------------------------------------------------- //
    private void MainThreadDemoProtocolDataReceived(ProtocolEventArgs args) {
      // Runs on the dispatcher's thread; the event is only raised if someone subscribed.
      if (EventCB_ != null) {
        EventCB_(this, args);
      }
    }

    // --------------------------------------------------------------- //
    private void HeartbeatCB(object sender, EventArgs e) {
      // Each tick adds every started lane's raceTimer_ reading to times_ and compares the total
      // with that lane's target. On a hit, the next event in the reaction, segment, finish
      // sequence is queued, the accumulator is cleared and a new target is drawn.
      for (int i = 0; i < raceTimer_.Length; i++) {
        if (started_[i]) {
          // Get the new time
          times_[i] += raceTimer_[i].Time;
          // Check to see if we need an event
          if (times_[i] >= targets_[i]) {
            // Generate input
            ProtocolTimeEvent args = new ProtocolTimeEvent(i + 1, times_[i], i);

            // With numSegments_ = 3, the sequence is reaction (timeValue_ 0→1), segment (1→2),
            // segment (2→3), then finish. That is numSegments_ - 1 segment events before the
            // finish. With numSegments_ = 1, the finish follows the reaction directly.
            if (timeValue_[i] == 0) {
              // BeginInvoke only queues the call, so subscribers run on the dispatcher's thread
              // and not inside the timer callback.
              dispatcher_.BeginInvoke(new DemoProtocolThreadDelegate(MainThreadDemoProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.REACTION_TIME_TYPE, args));
              timeValue_[i] = 1;
            } else if (timeValue_[i] < numSegments_) {
              dispatcher_.BeginInvoke(new DemoProtocolThreadDelegate(MainThreadDemoProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.SEGMENT_TIME_TYPE, args));
              timeValue_[i]++;
            } else {
              dispatcher_.BeginInvoke(new DemoProtocolThreadDelegate(MainThreadDemoProtocolDataReceived), new ProtocolEventArgs(ProtocolEventArgs.FINISH_TIME_TYPE, args));
              // The lane stops generating events once its finish is sent. heartbeatTimer_ keeps
              // running until StopTimer.
              started_[i] = false;
            }

            // Reset the time
            times_[i] = 0;

            // Reset the target to some number between the configured min and
            // the configured max
            targets_[i] = Randomizer.NextDouble(LastRaceSetup.Default.DemoLapTimeMin, LastRaceSetup.Default.DemoLapTimeMax) / numSegments_;
          }
        }
      }
    }

    // --------------------------------------------------------------- //
    public override bool HasPrestaged {
      get {
        // Unlike the base class, the demo remembers what it is told, so the flag reads back
        // whatever the race code last set (false at start).
        return hasPrestage_;
      }
      set {
        hasPrestage_ = value;
      }
    }

    // --------------------------------------------------------------- //
    public override bool HasStaged {
      get {
        return hasStage_;
      }
      set {
        hasStage_ = value;
      }
    }
  }
}
