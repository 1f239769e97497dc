/*
 * Runs the staging phase for one lane of a heat and moves on once every valid driver in the heat
 * who is not disqualified is staged. Drivers are staged by staged events or call button presses,
 * or at once on entry when the track has no staged sensor. With a positive StageTime, each lane
 * counts down on timer ticks and disqualifies its driver if still unstaged at zero. Only lane 0
 * drives the shared race timers and clock and turns master power off.
 */
using RaceCoordinator.Protocols;

namespace RaceCoordinator.RaceStates
{
    public class Stage : IRaceState
    {
        #region Fields
        IRace race_;
        IRaceState nextState_;
        int lane_;
        bool entered_;
        bool countdown_;
        double time_;
        #endregion
        #region Methods
        /// <summary>
        /// Runs on every race property change but acts only on Heat, reading the new heat by
        /// reflection and subscribing to each of its drivers.
        /// </summary>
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

        void DriverHeatModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Driver changes are ignored until Enter, so updates outside the staging phase cannot
            // change state.
            if (entered_)
            {
                if (e.PropertyName == "Staged")
                {
                    CheckExit();
                }
                else if (e.PropertyName == "StateChangeEvent")
                {
                    CheckExit();
                }
            }
        }
        #endregion
        #region IRaceState methods
        public Stage(IRace race, IRaceState nextState, int lane)
        {
            race_ = race;
            nextState_ = nextState;
            lane_ = lane;
            entered_ = false;
            countdown_ = false;
            race.PropertyChanged += HeatPropertyChanged;
        }

        public string GetInfo()
        {
            return "Staging";
        }

        public void CommLost()
        {
            Callbutton(null);
        }

        /// <summary>
        /// The countdown needs both staged sensors and a positive StageTime; lane 0 also loads the
        /// clock with StageTime and starts the shared timers with 10.
        /// </summary>
        public void Enter()
        {
            race_.SendDriverState(lane_, (int)DragRace.StateNumbers.Staging);
            entered_ = true;
            if (race_.TrackImpl.Comm.HasStaged)
            {
                if ( race_.Model.StageTime > 0 )
                {
                    countdown_ = true;
                    if (lane_ == 0)
                    {
                        race_.Time = race_.Model.StageTime;
                        race_.StartTimers(10);
                    }
                    time_ = race_.Model.StageTime;
                }
                else
                {
                    time_ = 0;
                }

                if (lane_ == 0)
                {
                    race_.TrackImpl.Comm.MasterPower(false);
                }
            }
            else
            {
                // For random lane assignment, this may not be the correct lane, we'll get the event
                // in a second, but this stages them as soon as possible.
                HandleStage();
            }
        }

        void HandleStage()
        {
            // A lane index past the driver list, an invalid driver or a disqualified driver is
            // left unstaged.
            if (race_.Heat.Drivers.Count > lane_ && 
                race_.Heat.Drivers[lane_].Driver.Driver.IsValid &&
                !race_.Heat.Drivers[lane_].IsDQ)
            {
                race_.Heat.Drivers[lane_].Staged = true;
                race_.TrackImpl.Comm.SetStagedLed(lane_, true);
            }
        }

        /// <summary>
        /// Each lane checks the whole heat, so one Staged change can move every lane on; drivers
        /// who are disqualified or invalid do not block it.
        /// </summary>
        void CheckExit()
        {
            bool allDriversStaged = true;
            foreach (var driver in race_.Heat.Drivers)
            {
                if (!driver.IsDQ && !driver.Staged && driver.Driver.Driver.IsValid)
                {
                    allDriversStaged = false;
                    break;
                }
            }
            if (allDriversStaged)
            {
                race_.ChangeState(nextState_, lane_, false);
            }
        }

        public bool IsCallbuttonEnabled()
        {
            return true;
        }

        /// <summary>
        /// Lane 0 undoes its Enter setup by stopping the shared timers and clearing the clock.
        /// </summary>
        public void Exit()
        {
            entered_ = false;
            if (lane_ == 0)
            {
                race_.StopTimers();
                race_.Time = 0;
            }
        }

        /// <summary>
        /// The time is clamped at zero, so 0.25 left with a 0.5 tick becomes 0, not -0.25. Once at
        /// zero, every later tick calls HandleDQ again while this lane stays unstaged.
        /// </summary>
        public void RaceTimerCB(double deltaTime)
        {
            double oldTime = time_;
            if (oldTime - deltaTime <= 0)
            {
                time_ = 0;
            }
            else
            {
                time_ = oldTime - deltaTime;
            }

            if (lane_ == 0)
            {
                race_.Time = time_;
            }
            if (time_ <= 0 && race_.Heat.Drivers.Count > lane_ && !race_.Heat.Drivers[lane_].Staged)
            {
                HandleDQ();
            }
        }

        /// <summary>
        /// A null event (lost communication) or a lane of zero or less cancels a running countdown.
        /// Otherwise the press stages this state's own lane, because the event's lane is never
        /// compared with lane_.
        /// </summary>
        public void Callbutton(ProtocolLaneEvent cbEvent)
        {
            if (cbEvent == null || cbEvent.lane_ <= 0)
            {
                // Host is stopping the countdown to staging.
                if (countdown_)
                {
                    if (lane_ == 0)
                    {
                        race_.Time = 0;
                        race_.StopTimers();
                    }
                    countdown_ = false;
                }
                else if ( cbEvent != null )
                {
                    HandleStage();
                }
            }
            else
            {
                HandleStage();
            }
        }

        public void Prestaged(ProtocolLaneEvent prestageEvent)
        {
        }

        public void Staged(ProtocolLaneEvent stageEvent)
        {
            HandleStage();
        }

        /// <summary>
        /// Only valid drivers are disqualified, so empty lanes never get a DQ.
        /// </summary>
        void HandleDQ()
        {
            if (race_.Heat.Drivers[lane_].Driver.Driver.IsValid)
            {
                race_.HandleDQ(lane_);
            }
        }

        /// <summary>
        /// Any reaction time reported during staging disqualifies this lane's driver, whichever
        /// lane the event names.
        /// </summary>
        public void ReactionTime(ProtocolTimeEvent timeEvent)
        {
            HandleDQ();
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
