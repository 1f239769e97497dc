/*
 * Implements the setup state each lane enters before a heat. Enter puts the lane back to a clean
 * slate: it clears the driver's flags and countdown lights, and the lane 0 instance also switches
 * off the track-wide LEDs and stops both the race timers and the controller timer. When an
 * auto-start time is configured, each instance counts it down in RaceTimerCB and moves to
 * nextState_ at zero. A first call-button press cancels that countdown, and a later real press
 * starts the next state directly.
 */
using RaceCoordinator.Protocols;
using System;

namespace RaceCoordinator.RaceStates {

  // -----------------------------------------------------------------//
  public class NotStarted : IRaceState {
    IRace race_;
    IRaceState nextState_;
    int lane_;
    double time_;
    /// <summary>
    /// True only while an auto-start countdown is live; the first button press clears it.
    /// </summary>
    bool isAutoStarting_;
      
    // --------------------------------------------------------- //
    public void CommLost() {
      Callbutton(null);
    }

    // --------------------------------------------------------- //
    public NotStarted(IRace race, IRaceState nextState, int lane) {
      this.race_ = race;
      this.nextState_ = nextState;
      this.lane_ = lane;
      this.isAutoStarting_ = false;
    }

    // --------------------------------------------------------- //
    public String GetInfo() {
      return "Setup";
    }

    // --------------------------------------------------------- //
    public void Enter() {
      race_.SendDriverState(lane_, 0);
      
      // Turn off all countdown annunciators
      for (int i = 0; i < 4; i++) {
        // Countdown indexes 0 to 3 are cleared for this lane only.
        race_.SetCountdown(i, false, lane_);
      }

      if (race_.Heat.Drivers.Count > lane_) {
        race_.Heat.Drivers[lane_].Prestaged = false;
        race_.Heat.Drivers[lane_].Staged = false;
      }
      // Lane 0 does the track-wide reset once per heat, passing -1 as the LED index rather than a
      // lane.
      if (lane_ == 0) {
        race_.StopTimers();
        race_.TrackImpl.Comm.SetDQLed(-1, false);
        race_.TrackImpl.Comm.SetFalseStartLed(-1, false);
        race_.TrackImpl.Comm.SetWinnerLed(-1, false);
        race_.TrackImpl.Comm.SetPrestagedLed(-1, false);
        race_.TrackImpl.Comm.SetStagedLed(-1, false);
        race_.TrackImpl.Comm.StopTimer();
      }

      // If auto-start is enabled, we'll wait the allotted time and auto-start.
      if (race_.Model.AutoStartTime > 0) {
        // Only lane 0 starts the shared timers and drives the displayed time. Every instance keeps
        // its own time_ copy so it can make its own transition.
        if (lane_ == 0) {
          race_.Time = race_.Model.AutoStartTime;
          race_.StartTimers(10);
        }
        time_ = race_.Model.AutoStartTime;
        isAutoStarting_ = true;
      } else {
        if (lane_ == 0) {
          race_.Time = 0;
        }
        time_ = 0;
      }
    }

    // --------------------------------------------------------- //
    public bool IsCallbuttonEnabled() {
      // Blocks the start only when all of these hold: the lane has a driver, the race is breakout
      // DYO, that driver's breakout is unset (0 or less), and neither auto-start nor a prestage
      // countdown is configured. A lane with no driver entry is always enabled.
      if (race_.Heat.Drivers.Count > lane_ &&
        race_.Model.IsBreakoutDYO && 
        race_.Heat.Drivers[lane_].BreakoutTime <= 0 && 
        race_.Model.AutoStartTime == 0 && 
        race_.Model.PrestageTime == 0) {
        // Coming into start, if it's DYO, and it's not been set, we can't start because
        // we need to know the breakout...to determine if they won or not.
        return false;
      } else {
        return true;
      }
    }

    // --------------------------------------------------------- //
    public void Exit() {
      // Stops the auto-start countdown so it cannot fire after leaving setup.
      if (lane_ == 0) {
        race_.StopTimers();
      }
    }
    // --------------------------------------------------------- //
    public void Exited() {
    }

    // --------------------------------------------------------- //
    public void RaceTimerCB(double deltaTime) {
      double time = time_;
       
      // Clamped at zero. For example, AutoStartTime 30 with deltas of 10 reaches 20, 10, then 0,
      // and the state changes on that third tick.
      if ((time - deltaTime) <= 0) {
        time_ = 0;
      } else {
        time_ = time - deltaTime;
      }

      if (lane_ == 0) {
        race_.Time = time_;
      }

      if (time_ <= 0) {
        race_.ChangeState(nextState_, lane_, false);
      }
    }

    // --------------------------------------------------------- //
    public void Callbutton(ProtocolLaneEvent cbEvent) {
      // If auto-starting, the cb cancels auto-starting.
      if (isAutoStarting_) {
        // The first press, or a lost connection, cancels auto-start and leaves the lane in setup.
        if (lane_ == 0) {
          race_.Time = 0;
          race_.StopTimers();
        }
        isAutoStarting_ = false;
      } else if (cbEvent != null) {
        // A real press with no countdown running starts the next state. CommLost's null event
        // never does.
        race_.ChangeState(nextState_, lane_, false);
      }
    }

    // --------------------------------------------------------- //
    public void Prestaged(ProtocolLaneEvent prestageEvent) {
      // Ignore prestaging
    }

    // --------------------------------------------------------- //
    public void Staged(ProtocolLaneEvent stageEvent) {
      // Ignore staging
    }

    // --------------------------------------------------------- //
    public void ReactionTime(ProtocolTimeEvent timeEvent) {
      // Ignore reaction times
    }

    // --------------------------------------------------------- //
    public void SegmentTime(ProtocolTimeEvent timeEvent) {
      // Ignore segment times
    }

    // --------------------------------------------------------- //
    public void FinishTime(ProtocolTimeEvent timeEvent) {
      // Ignore finish times
    }
  }
}
