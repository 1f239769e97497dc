/*
 * Implements the lane state after a heat finishes. One instance per lane is driven by the race,
 * and the lane 0 instance does the shared work. That work is fetching the next matchup into a
 * static shared by all instances, running the race countdown timer and the displayed time, and
 * loading the matchup on exit. With auto-advance enabled, each instance counts its own copy of the
 * time down and moves to nextState_ at zero, unless a call-button press cancels it first. Without
 * auto-advance, a button press advances only when another matchup exists.
 */
using RaceCoordinator.Protocols;
using System;

namespace RaceCoordinator.RaceStates {

  public class HeatOver : IRaceState {
    IRace race_;
    IRaceState nextState_;
    int lane_;
    double time_;
    bool autoAdvancing_;
    /// <summary>
    /// Static, so every lane's instance sees the matchup fetched by lane 0's most recent Enter. A
    /// null value means there is no further heat, and GetInfo then reports the race as over.
    /// </summary>
    static MatchupModel s_nextMatchup_;

    // --------------------------------------------------------- //
    public void CommLost() {
      Callbutton(null);
    }

    // --------------------------------------------------------- //
    public HeatOver(IRace race, int lane) {
      this.race_ = race;
      this.lane_ = lane;
      this.autoAdvancing_ = false;
    }

    // --------------------------------------------------------- //
    public String GetInfo() {
      if (s_nextMatchup_ != null) {
        return "Heat Over";
      } else {
        return "Race Over";
      }
    }

    // --------------------------------------------------------- //
    public IRaceState NextState {
      set {
        // nextState_ has no constructor parameter and stays null until it is assigned here.
        nextState_ = value;
      }
    }

    // --------------------------------------------------------- //
    public void Enter() {
      race_.SendDriverState(lane_, 5);

      // Only lane 0 asks the race for the next matchup, so the value is fetched once per heat
      // rather than once per lane.
      if (lane_ == 0) {
        s_nextMatchup_ = race_.GetNextMatchup();
      }

      // If auto-advance is enabled, we'll wait the allotted time and auto-advance.
      if (race_.Model.AutoAdvanceTime > 0) {
        // Timers start only when another matchup exists. After the last heat, time_ is still set
        // but lane 0 drives no countdown.
        if (lane_ == 0 && s_nextMatchup_ != null) {
          race_.Time = race_.Model.AutoAdvanceTime;
          race_.StartTimers(10);
        }
        time_ = race_.Model.AutoAdvanceTime;
        autoAdvancing_ = true;
      } else {
        if (lane_ == 0) {
          race_.Time = 0;
        }
        time_ = 0;
      }
    }

    // --------------------------------------------------------- //
    public bool IsCallbuttonEnabled() {
      return true;
    }
    // --------------------------------------------------------- //
    public void Exit() {
      // Only lane 0 stops the timers and loads the next matchup, so the swap happens once, and
      // only if a matchup was found.
      if (lane_ == 0 && s_nextMatchup_ != null) {
        race_.StopTimers();
        race_.NextMatchup(s_nextMatchup_);
      }
    }

    // --------------------------------------------------------- //
    public void RaceTimerCB(double deltaTime) {
      double time = time_;

      // Clamps at zero. For example, 3 remaining with a delta of 5 gives 0, not -2, so the
      // transition below fires exactly on the tick that crosses zero.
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
      // If auto-advancing, the cb cancels auto-advancing.
      if (autoAdvancing_) {
        // The first press while auto-advancing only cancels the countdown; lane 0 also stops
        // timers and clears the displayed time.
        if (lane_ == 0) {
          race_.StopTimers();
          race_.Time = 0;
        }
        autoAdvancing_ = false;
      } else if (cbEvent != null && s_nextMatchup_ != null) {
        // Advances only on a real press when another heat exists. CommLost passes null, so losing
        // the connection can cancel auto-advance but never advance.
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
