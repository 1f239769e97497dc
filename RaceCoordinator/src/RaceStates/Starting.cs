/*
 * Runs the start countdown for one lane and moves on when its lights reach go, its driver is
 * disqualified or invalid, the heat ends, or a false start comes in. The lane's clock starts
 * negative by the start delay plus its breakout delay and advances on timer ticks. When it crosses
 * zero, a sportsman tree lights one light per StartInterval and a pro tree lights all three
 * together. Only lane 0 restarts the shared timers and turns power on, and a call button press
 * before the start pauses or resumes the countdown.
 */
using RaceCoordinator.Protocols;

namespace RaceCoordinator.RaceStates
{
    public class Starting : IRaceState
    {
        #region Constants
        public const int StartType_Sportsman = 0;
        public const int StartType_Pro = 1;
        #endregion
        #region Fields
        IRace race_;
        IRaceState nextState_;
        int lane_;
        bool entered_;
        int startType_;

        /// <summary>
        /// sportsmanLed_ is the next light to turn on, and sportsmanTransitionTime_ is the clock
        /// time at which the previous light came on.
        /// </summary>
        int sportsmanLed_;
        double sportsmanTransitionTime_;
        bool paused_;
        double time_;
        double breakoutDelay_;
        #endregion
        #region Methods
        void HeatPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Heat")
            {
                var heat = sender.GetType().GetProperty(e.PropertyName).GetValue(sender, null) as HeatModel;
                foreach (var driver in heat.Drivers)
                {
                    driver.PropertyChanged += DriverHeatModelPropertyChanged;
                }
            }
        }

        /// <summary>
        /// A false start anywhere may end the heat, so each entered lane checks again whether to
        /// leave.
        /// </summary>
        void DriverHeatModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (entered_)
            {
                if (e.PropertyName == "IsFalseStart")
                {
                    CheckExit();
                }
            }
        }
        #endregion
        #region IRaceState methods
        public string GetInfo()
        {
            if (IsStarted())
                return "Racing";

            return "Starting";
        }

        public Starting(IRace race, IRaceState nextState, int lane, int startType)
        {
            race_ = race;
            nextState_ = nextState;
            lane_ = lane;
            entered_ = false;
            startType_ = startType;
            race.PropertyChanged += HeatPropertyChanged;
        }

        public void CommLost()
        {
            Callbutton(null);
        }

        public void Enter()
        {
            race_.SendDriverState(lane_, (int)DragRace.StateNumbers.Starting);
            entered_ = true;
            // A finished heat, a lane with no driver entry, or an invalid driver on any lane but 0,
            // moves on at once; lane 0 is exempt, so it still restarts the shared timers and power.
            if (!CheckExit())
            {
                double maxBreakoutTime = 0.0;
                foreach (var driver in race_.Heat.Drivers)
                {
                    if (!driver.IsDQ && driver.BreakoutTime > maxBreakoutTime)
                        maxBreakoutTime = driver.BreakoutTime;
                }
                // The driver with the lower breakout time waits for the difference: breakouts of
                // 7.5 and 8.0 give delays of 0.5 and 0. Disqualified drivers are left out of the
                // maximum.
                breakoutDelay_ = maxBreakoutTime - race_.Heat.Drivers[lane_].BreakoutTime;

                paused_ = false;
                if (lane_ == 0)
                {
                    race_.StopTimers();
                    race_.StartTimers(5); 
                    race_.TrackImpl.Comm.MasterPower(true);
                }
                // With StartDelay 2 and a breakout delay of 0.5, the clock starts at -2.5, so the
                // lights begin 2.5 after entry.
                time_ = -(race_.Model.StartDelay + breakoutDelay_);
            }
        }

        bool CheckExit()
        {
            if (race_.IsHeatOver() || race_.Heat.Drivers.Count <= lane_ ||
                (!race_.Heat.Drivers[lane_].Driver.Driver.IsValid && lane_ != 0 ))
            {
                race_.ChangeState(nextState_, lane_, false);
                return true;
            }
            return false;
        }

        public bool IsCallbuttonEnabled()
        {
            return true;
        }

        public void Exit()
        {
            entered_ = false;
        }

        void HandleProCountdown(double deltaTime)
        {
            double oldTime = time_;
            time_ += deltaTime;
            // All three countdown lights come on together on the tick that crosses zero. After
            // StartInterval they go out, light 0 comes on and this lane's timer starts.
            if ( oldTime <= 0.0 && time_ > 0.0 )
            {
                race_.SetCountdown(3, true, lane_);
                race_.SetCountdown(2, true, lane_);
                race_.SetCountdown(1, true, lane_);
            }
            if (time_ >= race_.Model.StartInterval)
            {
                race_.TrackImpl.Comm.StartTimer(lane_);
                race_.SetCountdown(3, false, lane_);
                race_.SetCountdown(2, false, lane_);
                race_.SetCountdown(1, false, lane_);
                race_.SetCountdown(0, true, lane_);
                race_.ChangeState(nextState_, lane_, false);
            }
        }

        void HandleSportsmanCountdown(double deltaTime)
        {
            double oldTime = time_;
            time_ += deltaTime;
            if ( oldTime <= 0.0 && time_ > 0.0 )
            {
                race_.SetCountdown(3, true, lane_);
                sportsmanLed_ = 2;
                sportsmanTransitionTime_ = 0.0;
            }
            // The loop catches up when one tick spans several intervals. With StartInterval 0.5,
            // light 3 comes on at 0, 2 at 0.5, 1 at 1.0, and at 1.5 light 0 comes on and the
            // lane's timer starts; each step turns off the light above.
            while (time_ >= sportsmanTransitionTime_ + race_.Model.StartInterval)
            {
                race_.SetCountdown(sportsmanLed_ + 1, false, lane_);
                race_.SetCountdown(sportsmanLed_, true, lane_);
                if (sportsmanLed_ == 0)
                {
                    race_.TrackImpl.Comm.StartTimer(lane_);
                    race_.ChangeState(nextState_, lane_, false);
                    break;
                }
                --sportsmanLed_;
                sportsmanTransitionTime_ += race_.Model.StartInterval;
            }
        }

        public void RaceTimerCB(double deltaTime)
        {
            // If they DQ during the countdown, DQ and move on to the next state.
            if (race_.Heat.Drivers[lane_].IsDQ || !race_.Heat.Drivers[lane_].Driver.Driver.IsValid)
            {
                race_.ChangeState(nextState_, lane_, false);
            }
            else if (startType_ == StartType_Sportsman)
            {
                HandleSportsmanCountdown(deltaTime);
            }
            else
            {
                HandleProCountdown(deltaTime);
            }
        }

        /// <summary>
        /// Pausing clears lights 0 to 3 and zeroes the clock; resuming calls Enter, which
        /// recomputes the breakout delays and restarts the countdown from its negative start.
        /// </summary>
        void HandleCallbutton()
        {
            if (!paused_)
            {
                if (lane_ == 0)
                {
                    race_.StopTimers();
                }
                for (int x = 0; x < 4; ++x)
                {
                    race_.SetCountdown(x, false, lane_);
                }
                time_ = 0;
                paused_ = true;
            }
            else
            {
                // Resume from paused state.
                Enter();
            }
        }

        /// <summary>
        /// Compares the lane's clock, which reaches zero when the lights begin, with the end
        /// of this lane's tree; the pro check adds 1.0 to StartInterval.
        /// </summary>
        bool IsStarted()
        {
            if (startType_ == StartType_Sportsman)
            {
                if (time_ < race_.Model.StartInterval)
                    return false;
            }
            else
            {
                if (time_ < 1.0 + race_.Model.StartInterval)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// After the start, presses are ignored. While paused, only a real press resumes, so a
        /// lost-communication call (null) cannot restart the countdown.
        /// </summary>
        public void Callbutton(ProtocolLaneEvent cbEvent)
        {
            if (paused_)
            {
                if ( cbEvent != null )
                    HandleCallbutton();
            }
            else if (!IsStarted())
            {
                HandleCallbutton();
            }
        }

        public void Prestaged(ProtocolLaneEvent prestageEvent)
        {
        }

        public void Staged(ProtocolLaneEvent stageEvent)
        {
        }

        public void ReactionTime(ProtocolTimeEvent timeEvent)
        {
            // Event lane numbers are one-based here, hence the -1. The false start is charged to
            // the event's lane, but it is this state that moves on.
            if (race_.Heat.Drivers[timeEvent.lane_ - 1].Driver.Driver.IsValid)
            {
                race_.HandleFalseStart(timeEvent.lane_ - 1);
                race_.ChangeState(nextState_, lane_, false);
            }
        }

        public void SegmentTime(ProtocolTimeEvent timeEvent)
        {
        }

        public void FinishTime(ProtocolTimeEvent timeEvent)
        {
        }
        #endregion
    }
}
