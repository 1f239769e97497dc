/*
 * Implements the racing state for one lane. Enter clears the lane's staging flags and LEDs and
 * checks at once whether the heat is already over. After that, each change to the heat's standings
 * re-checks it, and the state moves to nextState_ once the race reports the heat over. Reaction,
 * segment and finish events arrive with 1-based lanes and are passed to the race for valid drivers
 * only. On exit, the lane 0 instance stops the timers and ends the heat. Call-button, staging and
 * lost-connection events are all ignored in this state.
 */
using RaceCoordinator.Protocols;
using System;
using System.ComponentModel;

namespace RaceCoordinator.RaceStates {

  // -----------------------------------------------------------------//
  public class Racing : IRaceState {
    IRace race_;
    IRaceState nextState_;
    int lane_;
    Track track_;
    int startType_;
    bool entered_;
    /// <summary>
    /// Time elapsed since entry, used only to turn off the first countdown light once after the
    /// start interval.
    /// </summary>
    double dt_;

    // --------------------------------------------------------- //
    private void HeatPropertyChanged(object sender, PropertyChangedEventArgs e) {
      if (e.PropertyName == "Heat") {
        HeatModel heat = sender.GetType().GetProperty(
            e.PropertyName).GetValue(
                    sender, null) as HeatModel;

        // The handler is attached to each new heat object, so standings changes keep reaching
        // CheckExit across heats.
        heat.PropertyChanged += new PropertyChangedEventHandler(HeatModelPropertyChanged);
        // When a new heat arrives while racing, every lane except 0 is moved on at once with the
        // flag set to true.
        if (entered_ && lane_ != 0) {
          race_.ChangeState(nextState_, lane_, true);
        }
      }
    }

    // --------------------------------------------------------- //
    private void HeatModelPropertyChanged(object sender, PropertyChangedEventArgs e) {
      // Standings changes only matter while this state is active.
      if (entered_ && e.PropertyName == "Standings") {
        CheckExit();
      }
    }

    // --------------------------------------------------------- //
    public Racing(IRace race, IRaceState nextState,
        int lane, Track track, int startType) {
      this.race_ = race;
      this.nextState_ = nextState;
      this.lane_ = lane;
      this.track_ = track;
      this.startType_ = startType;
      entered_ = false;
      // Subscribing in the constructor means new heats are picked up even before this state is
      // first entered.
      race.PropertyChanged += new PropertyChangedEventHandler(HeatPropertyChanged);
    }

    // --------------------------------------------------------- //
    public String GetInfo() {
      return "Racing";
    }

    // --------------------------------------------------------- //
    public void CommLost() {
    }

    // --------------------------------------------------------- //
    public void Enter() {
      entered_ = true;
      // Clearing both flags and LEDs on entry means the next heat starts from an unstaged lane.
      if (race_.Heat.Drivers.Count > lane_) {
        race_.Heat.Drivers[lane_].Prestaged = false;
        race_.Heat.Drivers[lane_].Staged = false;
      }
      race_.TrackImpl.Comm.SetPrestagedLed(lane_, false);
      race_.TrackImpl.Comm.SetStagedLed(lane_, false);

      dt_ = 0;

      // Checking on entry covers a heat that is already over by the time this state is entered.
      CheckExit();
    }

    // --------------------------------------------------------- //
    private void CheckExit() {
      if (race_.IsHeatOver()) {
        race_.ChangeState(nextState_, lane_, true);
      }
    }

    // --------------------------------------------------------- //
    public bool IsCallbuttonEnabled() {
      return true;
    }

    // --------------------------------------------------------- //
    public void Exit() {
      entered_ = false;
      // Only lane 0 stops timers and ends the heat, and only if the heat is really over, so a
      // forced move from the new-heat path does not end it.
      if (race_.IsHeatOver() && lane_ == 0) {
        race_.StopTimers();
        track_.Comm.StopTimer();
        race_.EndHeat();
      }
    }

    // -------------------------------------------------------- //
    public void RaceTimerCB(double deltaTime) {
      double startInterval = race_.Model.StartInterval;

      // For example, StartInterval 500 with deltas of 10 turns countdown light 0 off on the 50th
      // tick. After that dt_ is no longer below the interval, so the light is not touched again.
      if (dt_ < startInterval) { 
        dt_ += deltaTime;
        if (dt_ >= startInterval) {
          race_.SetCountdown(0, false, lane_);
        }
      }
    }

    // --------------------------------------------------------- //
    public void Callbutton(ProtocolLaneEvent cbEvent) {
      // Ignore the call button while racing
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
      // The event's 1-based lane is converted to a driver index by subtracting 1, and events for
      // invalid drivers are dropped.
      if (race_.Heat.Drivers[
        timeEvent.lane_ - 1].Driver.Driver.IsValid) {
        race_.HandleReactionTime(
            timeEvent.lane_ - 1, timeEvent.time_);
      }
    }

    // --------------------------------------------------------- //
    public void SegmentTime(ProtocolTimeEvent timeEvent) {
      // Segment times also pass the sensor id so the race can tell which segment was crossed.
      if (race_.Heat.Drivers[
        timeEvent.lane_ - 1].Driver.Driver.IsValid) {
        race_.HandleSegmentTime(
            timeEvent.lane_ - 1, timeEvent.time_, timeEvent.id_);
      }
    }

    // --------------------------------------------------------- //
    public void FinishTime(ProtocolTimeEvent timeEvent) {
      // Finish times go to the race, whose resulting standings change triggers CheckExit.
      if (race_.Heat.Drivers[
        timeEvent.lane_ - 1].Driver.Driver.IsValid) {
        race_.HandleFinishTime(
            timeEvent.lane_ - 1, timeEvent.time_);
      }
    }
  }
}
