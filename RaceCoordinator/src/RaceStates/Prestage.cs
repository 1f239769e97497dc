/*
 * Implements the pre-staging state for one lane. If the track has prestage sensors, the lane waits
 * for them, with an optional countdown that disqualifies a lane still not prestaged when it runs
 * out. Otherwise every valid lane is prestaged at once. Staging or a reaction time in this state
 * disqualifies the lane. Every instance listens to property changes on the drivers of each new
 * heat, and moves its lane on when no valid, non-disqualified driver remains unprestaged. Because
 * every lane's instance listens, each one makes its own transition.
 */
using RaceCoordinator.Protocols;
using System;
using System.ComponentModel;

namespace RaceCoordinator.RaceStates {

  public class Prestage : IRaceState {
    IRace race_;
    IRaceState nextState_;
    int lane_;
    /// <summary>
    /// True while a prestage countdown is running and can still be cancelled by the button.
    /// </summary>
    bool countdown_;
    /// <summary>
    /// Property-change callbacks keep arriving after the state is left, and this flag limits
    /// CheckExit to the time between Enter and Exit.
    /// </summary>
    bool entered_;

    double time_;

    // --------------------------------------------------------- //
    private void HeatPropertyChanged(object sender, PropertyChangedEventArgs e) {
      // The new heat is read by reflection from the property named in the event. The handler is
      // then attached to every driver of that heat, so this only works once a Heat change has been
      // raised.
      if (e.PropertyName == "Heat") {
        HeatModel heat = sender.GetType().GetProperty(
            e.PropertyName).GetValue(
                    sender, null) as HeatModel;

        foreach (DriverHeatModel driver in heat.Drivers) {
          driver.PropertyChanged += new PropertyChangedEventHandler(DriverHeatModelPropertyChanged);
        }
      }
    }

    // --------------------------------------------------------- //
    private void DriverHeatModelPropertyChanged(object sender, PropertyChangedEventArgs e) {
      // Only a change to the Prestaged property or to StateChangeEvent is worth re-checking the
      // exit condition.
      if (entered_) {
        if (e.PropertyName == "Prestaged" ||
          e.PropertyName == "StateChangeEvent") {
          CheckExit();
        }
      }
    }

    // --------------------------------------------------------- //
    public void CommLost() {
      Callbutton(null);
    }

    // --------------------------------------------------------- //
    public Prestage(IRace race, IRaceState nextState, int lane) {
      this.race_ = race;
      this.nextState_ = nextState;
      this.lane_ = lane;
      this.countdown_ = false;
      entered_ = false;
      // Subscribing in the constructor means the heat's drivers are watched even before this state
      // is first entered.
      race.PropertyChanged += new PropertyChangedEventHandler(HeatPropertyChanged);
    }

    // --------------------------------------------------------- //
    public String GetInfo() {
      return "Pre-Staging";
    }

    // --------------------------------------------------------- //
    public void Enter() {
      race_.SendDriverState(lane_, 1);
      entered_ = true;

      // A breakout DYO driver with no breakout set (0 or less) is disqualified on entry. The same
      // condition blocks the start button in NotStarted when no timed path exists.
      if (race_.Heat.Drivers.Count > lane_ &&
        race_.Model.IsBreakoutDYO &&
        race_.Heat.Drivers[lane_].BreakoutTime <= 0) {
        // Coming into Prestage, if it's DYO, and it's not been set...
        HandleDQ();
      }

      // With sensors, the lane waits for a real prestage event. Without them, HandlePrestage
      // prestages the lane immediately.
      if (race_.TrackImpl.Comm.HasPrestaged) {
        if (race_.Model.PrestageTime > 0) {
          countdown_ = true;
          if (lane_ == 0) {
            race_.Time = race_.Model.PrestageTime;
            race_.StartTimers(10);
          }
          time_ = race_.Model.PrestageTime;
        } else {
          time_ = 0;
        }
        if (lane_ == 0) {
          // Lane 0 switches master power off once per heat while waiting on the sensors.
          race_.TrackImpl.Comm.MasterPower(false);
        }
      } else {
        HandlePrestage();
      }
    }

    // --------------------------------------------------------- //
    private void HandlePrestage() {
      // Prestages only a lane that has a driver entry, a valid driver and no disqualification. Any
      // other lane is left alone, and CheckExit does not wait for it.
      if (race_.Heat.Drivers.Count > lane_ &&
         race_.Heat.Drivers[lane_].Driver.Driver.IsValid &&
         !race_.Heat.Drivers[lane_].IsDQ) {
        race_.Heat.Drivers[lane_].Prestaged = true;
        race_.TrackImpl.Comm.SetPrestagedLed(lane_, true);
      }
    }

    // --------------------------------------------------------- //
    private void CheckExit() {
      // Exit requires every driver to be disqualified, prestaged or invalid. For example, lanes
      // that are prestaged, disqualified and empty allow exit, but one valid, unprestaged lane
      // blocks it.
      bool shouldExit = true;
      // Check for exit states
      foreach (DriverHeatModel heat in race_.Heat.Drivers) {
        if (!heat.IsDQ &&
          !heat.Prestaged &&
          heat.Driver.Driver.IsValid) {
          shouldExit = false;
          break;
        }
      }
      if (shouldExit) {
        race_.ChangeState(nextState_, lane_, false);
      }
    }

    // --------------------------------------------------------- //
    public bool IsCallbuttonEnabled() {
      return true;
    }

    // --------------------------------------------------------- //
    public void Exit() {
      // Clearing entered_ stops late driver events from calling CheckExit for this instance.
      entered_ = false;
      if (lane_ == 0) {
        race_.StopTimers();
        race_.Time = 0;
      }
    }

    // --------------------------------------------------------- //
    public void RaceTimerCB(double deltaTime) {
      double time = time_;

      if ((time - deltaTime) <= 0) {
        time_ = 0;
      } else {
        time_ = time - deltaTime;
      }

      if (lane_ == 0) {
        race_.Time = time_;
      }

      // When the countdown reaches zero, a lane still not prestaged is disqualified, and HandleDQ
      // skips invalid drivers.
      if (time_ <= 0 && race_.Heat.Drivers.Count > lane_ && !race_.Heat.Drivers[lane_].Prestaged) {
        HandleDQ();
      }
    }

    // --------------------------------------------------------- //
    public void Callbutton(ProtocolLaneEvent cbEvent) {
      // A null event (CommLost) or a lane of zero or less cancels a running countdown. With no
      // countdown, a real track-wide press prestages this lane. Any press with a positive lane
      // prestages this instance's lane and leaves the countdown running.
      if (cbEvent == null || cbEvent.lane_ <= 0) {
        if (countdown_) {
          if (lane_ == 0) {
            race_.Time = 0;
            race_.StopTimers();
          }
          countdown_ = false;
        } else if (cbEvent != null) {
          HandlePrestage();
        }
      } else {
        HandlePrestage();
      }
    }

    // --------------------------------------------------------- //
    public void Prestaged(ProtocolLaneEvent prestageEvent) {
      HandlePrestage();
    }

    // --------------------------------------------------------- //
    private void HandleDQ() {
      // Only a valid driver is passed to the race's DQ handling, so empty lanes are never
      // disqualified.
      if (race_.Heat.Drivers[lane_].Driver.Driver.IsValid) {
        race_.HandleDQ(lane_);
      }
    }

    // --------------------------------------------------------- //
    public void Staged(ProtocolLaneEvent stageEvent) {
      // Staging before the prestage step is complete disqualifies the lane.
      HandleDQ();
    }

    // --------------------------------------------------------- //
    public void ReactionTime(ProtocolTimeEvent timeEvent) {
      // A reaction time here means the car left during pre-staging, so the lane is disqualified.
      HandleDQ();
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
