using System;
using System.Collections.Generic;
using System.Linq;

namespace RaceCoordinator
{
    /// <summary>
    /// Class to track cars for safety car / racing yellow. Because a lot of these operations depend only
    /// on car ID and not car objects, we can cache just the icon and use it to track the various positions
    /// The data here is kept separate from the racing  data because the safety
    /// car is treated as existining BEFORE all the racing cars on track
    /// </summary>
    public class SafetyCar
    {
        // ProcessionData tracks a driver's place and passes in the procession
        private class ProcessionData
        {
            public DriverHeatData driver_;
            public HashSet<DriverHeatData> passedDrivers_;
            public HashSet<DriverHeatData> passedByDrivers_;
            public int exitSegment_;
            public bool canPass_;

            public ProcessionData(DriverHeatData driver)
            {
                this.driver_ = driver;
                this.passedDrivers_ = new HashSet<DriverHeatData>();
                this.passedByDrivers_ = new HashSet<DriverHeatData>();
                this.canPass_ = true;
            }
        }

        enum YellowState
        {
            Green = -1,
            Yellow = 0,
            WaitingForGo = 1
        }

        // The location map maps the car to the array location
        Logger log_ = null;
        Dictionary<DriverHeatData, int> locationMap_ = null;
        HashSet<DriverHeatData> initializedSet_ = null;

        // The procession preserves the yellow order
        List<ProcessionData>[] procession_ = null;
        // Since the same number of drivers participate, a empty list is used to track empty spots
        List<DriverHeatData> emptyLanes_ = null;

        private readonly int MAX_LOCATIONS = 128; // 32x4 lanes max for a heat

        // track whose turn it is for a pace car
        YellowState racingYellowState_ = YellowState.Green;
        List<DriverHeatData> yellowOrder_ = null;

        // The restart leader is the first driver whose location is not -1 for the restart location
        DriverHeatData restartLeader_ = null;

        // locations above MAX_LOCATION are out of the procession
        int restartLocation_ = 0;

        TextToSpeech speech_ = TextToSpeech.GetInstance();

        DriverHeatData physicalSafetyCar_ = null;

        /// <summary>
        /// Constructor for SFGO
        /// </summary>
        public SafetyCar()
        {
            this.yellowOrder_ = null;
            this.racingYellowState_ = YellowState.Green;
            this.restartLeader_ = null;
            this.ClearRestartLocation();
        }


        public SafetyCar(DriverHeatData[] drivers)
        {
            this.log_ = Logger.GetInstance();
            this.locationMap_ = new Dictionary<DriverHeatData, int>();
            this.initializedSet_ = new HashSet<DriverHeatData>();
            this.procession_ = new List<ProcessionData>[this.MAX_LOCATIONS + 1];
            for (int i = 0; i < this.procession_.Length; i++)
            {
                this.procession_[i] = new List<ProcessionData>();
            }
            this.yellowOrder_ = new List<DriverHeatData>();
            this.racingYellowState_ = YellowState.Green;
            this.restartLeader_ = null;
            this.ClearRestartLocation();

            this.emptyLanes_ = new List<DriverHeatData>();

            // start both lists
            foreach (DriverHeatData driver in drivers)
            {
                if (driver.Driver.Driver.DriverId > 0) // start pace car at 0:00
                {
                    this.procession_[this.MAX_LOCATIONS].Add(new ProcessionData(driver));
                    log_.LogMsg(5, "VSC", "Init " + driver.Driver.Driver.Name + " out of procession");
                    this.locationMap_[driver] = this.MAX_LOCATIONS;
                }
                else
                {
                    this.emptyLanes_.Add(driver);
                }

                this.yellowOrder_.Add(driver);
            }

            this.physicalSafetyCar_ = new DriverHeatData(new RaceParticpant(new DriverModel("Safety Car"), null, -1), -1);
            this.procession_[this.MAX_LOCATIONS].Add(new ProcessionData(this.physicalSafetyCar_));
            this.yellowOrder_.Add(this.physicalSafetyCar_);
            log_.LogMsg(5, "VSC", "Init -- physical safety car out of procession");
            this.locationMap_[this.physicalSafetyCar_] = this.MAX_LOCATIONS;
        }

        /// <summary>
        /// Logs a debug message about the safety car state
        /// </summary>
        /// <param name="msg"></param>
        void DebugSpeech(string msg)
        {
            this.log_.LogMsg(5, "VSCS", msg);
        }

        /// <summary>
        /// There is a bit of an odd thing because we may start the RY with a driver
        /// not back on the main stetch (because we stop a car at like 4:03:99 and
        /// it doesn't get a full clock tick cause to move out of its segment into
        /// the start/points leader in time for the racing yellow announcement.
        /// </summary>
        /// <param name="driver"></param>
        /// <returns></returns>
        public bool IsProcessionLeader(DriverHeatData driver)
        {
            return this.racingYellowState_ != YellowState.Green && driver == this.yellowOrder_[0];
        }

        /// <summary>
        /// Gets the position in the procession at the given position
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public DriverHeatData GetProcessionByPosition(int position)
        {
            if (this.racingYellowState_ == YellowState.Green)
            {
                return null;
            }
            else if (position >= ((this.physicalSafetyCar_ == null) ? this.yellowOrder_.Count : this.yellowOrder_.Count - 1))
            {
                return this.emptyLanes_[position - ((this.physicalSafetyCar_ == null) ? this.yellowOrder_.Count : this.yellowOrder_.Count - 1)];
            }
            else
            {
                int cutoff = 0;
                for (int i = 0; i < this.yellowOrder_.Count; i++)
                {
                    if (this.yellowOrder_[i] != this.physicalSafetyCar_)
                    {
                        if (cutoff == position)
                        {
                            return this.yellowOrder_[i];
                        }

                        cutoff++;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// finds the driver's yellow order (position) accounting for pits
        /// </summary>
        /// <returns></returns>
        int FindDriverYellowOrder(DriverHeatData driver)
        {
            for (int i = 0; i < this.yellowOrder_.Count; i++)
            {
                if (this.yellowOrder_[i] == driver)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Checks if this is a spot -- used by touch screen
        /// </summary>
        /// <param name="driver"></param>
        /// <returns></returns>
        bool IsEmptyLane(DriverHeatData driver)
        {
            return !this.locationMap_.ContainsKey(driver);
        }

        /// <summary>
        /// Get driver location index based on the location map
        /// </summary>
        /// <param name="driver"></param>
        Tuple<int, int> GetDriverLocation(DriverHeatData driver)
        {
            // Spin until we find ourself
            int location = this.locationMap_[driver];
            for (int j = 0; j < this.procession_[location].Count; j++)
            {
                if (this.
                    procession_[location][j].driver_ == driver)
                {
                    return new Tuple<int, int>(location, j);
                }
            }

            throw new NotSupportedException("Somehow a valid driver is not in the location map");
        }

        /// <summary>
        /// This function is responsible for clearing a driver's pass history
        /// </summary>
        /// <param name="driver">the driver to clear</param>
        /// <param name="driverData">the driver wrapper class</param>
        /// <param name="passed">[out] the drivers the driver passed</param>
        /// <param name="passedBy">[out] the drivers that passed the driver</param>
        void ClearPasses(DriverHeatData driver, ProcessionData driverData, List<DriverHeatData> passed, List<DriverHeatData> passedBy)
        {
            // remove my claims on other drivers
            foreach (DriverHeatData other in driverData.passedDrivers_)
            {
                Tuple<int, int> otherLocation = this.GetDriverLocation(other);
                ProcessionData otherData = this.procession_[otherLocation.Item1][otherLocation.Item2];

                otherData.passedByDrivers_.Remove(driver);

                passed.Add(other);
            }

            driverData.passedDrivers_.Clear();

            // remove other's claims on me
            foreach (DriverHeatData other in driverData.passedByDrivers_)
            {
                Tuple<int, int> otherLocation = this.GetDriverLocation(other);
                ProcessionData otherData = this.procession_[otherLocation.Item1][otherLocation.Item2];

                otherData.passedDrivers_.Remove(driver);

                passedBy.Add(other);
            }

            driverData.passedByDrivers_.Clear();
        }

        /// <summary>
        /// Sets the restart locaiton
        /// </summary>
        /// <param name="location"></param>
        /// <param name="safetyCarType"></param>
        /// <param name="debugPrefix"></param>
        void SetRestartLocation(int location, SafetyCarConfig.SafetyCarType safetyCarType, string debugPrefix)
        {
            // CALL FOR PACE: the restart location is always 0
            if (safetyCarType == SafetyCarConfig.SafetyCarType.SFGo)
            {
                this.restartLocation_ = 0;
            }
            else
            {
                this.restartLocation_ = location;
            }

            if (this.restartLeader_ != null)
            {
                this.DebugSpeech(debugPrefix + " " + this.restartLeader_.Driver.Driver.Nickname + " is RL at " + this.restartLocation_.ToString());
            }
            else
            {
                this.DebugSpeech(debugPrefix + " no RL at " + this.restartLocation_.ToString());
            }
        }

        /// <summary>
        /// Clears the restart location
        /// </summary>
        void ClearRestartLocation()
        {
            if (this.restartLocation_ != -1)
            {
                this.restartLocation_ = -1;
            }
        }

        /// <summary>
        /// Updates the restart leader based on exit position
        /// </summary>
        /// <param name="driver">The leader who is no longer the leader</param>
        /// <param name="segment">The lane segment where the driver was last at time of exit</param>
        /// <param name="order">the order in the processional from which the existing order can be derived</param>
        /// <param name="safetyCarType">Safety car type SFG could be an issue here in future revisions</param>
        void UpdateRestartLeader(DriverHeatData driver, int segment, int order, SafetyCarConfig.SafetyCarType safetyCarType)
        {
            // locations are unded and out of order occur simultaneouisly
            if (this.restartLeader_ == driver)
            {

                // Otherwise, start two clocks adn find the next available car in school bus order
                // the idea is that sometimes accelleration and braking create new segements without leaders when
                // (erroneous) points driver didn't take their checkpoints, this was common when first checkpoint
                // was not a waypoint, this should be less common hopefully.
                int startBus = segment;
                int startOrder = order;
                bool firstLoop = true;
                while (startBus != segment || startOrder != order || firstLoop)
                {
                    // Stop if we do full cycle back to start results in no cars on restart
                    firstLoop = false;

                    // Early segments can be empty list if pit was between two checkpoints
                    if (startOrder < this.procession_[startBus].Count)
                    {
                        if (this.procession_[startBus][startOrder].driver_ == driver || startBus == this.MAX_LOCATIONS)
                        {
                            startOrder++;
                            continue;
                        }

                        this.restartLeader_ = this.procession_[startBus][startOrder].driver_;
                        if (safetyCarType != SafetyCarConfig.SafetyCarType.SFGo)
                        {
                            this.restartLocation_ = startBus;
                        }

                        log_.LogMsg(5, "VSC", "Restart leader is now " + restartLeader_.Driver.Driver.Nickname + "[" + startBus.ToString() + ", " + startOrder.ToString() + "]");
                        this.DebugSpeech("C " + this.restartLeader_.Driver.Driver.Nickname + " is RL " + this.restartLocation_.ToString());

                        return;
                    }
                    else
                    {
                        startBus = (startBus + 1) % this.procession_.Length;
                        startOrder = 0;
                    }
                }

                log_.LogMsg(5, "VSC", "Clearing (T4) was looking for a new leader, location still set: " + this.restartLocation_.ToString());
                this.DebugSpeech("B clearing RL " + this.restartLocation_.ToString());
                restartLeader_ = null;
            }
        }

        public bool ExitProcession(DriverHeatData driver, bool deslot, SafetyCarConfig.SafetyCarType safetyCarType)
        {
            if (this.IsEmptyLane(driver))
            {
                // cannot exit a processional
                return false;
            }

            log_.LogMsg(5, "VSC", driver.Driver.Driver.Name + " is now out of the precession");
            this.initializedSet_.Add(driver);

            Tuple<int, int> oldIdx = this.GetDriverLocation(driver);
            // might deslot in segment -1
            if (oldIdx.Item1 == this.MAX_LOCATIONS)
            {
                return false;
            }

            ProcessionData data = this.procession_[oldIdx.Item1][oldIdx.Item2];

            // The exit segment must be tracked in case no checkpoints are reached between us and the RL
            data.exitSegment_ = oldIdx.Item1;

            List<DriverHeatData> passed = new List<DriverHeatData>();
            List<DriverHeatData> passedBy = new List<DriverHeatData>();

            // clear out clause for the driver, we call before move so that location doesn't become invalid
            this.ClearPasses(driver, data, passed, passedBy);

            // Now move it out of the procession for real
            this.procession_[oldIdx.Item1].RemoveAt(oldIdx.Item2);
            // and we know were going to the petting zoo, meet you there
            this.procession_[this.MAX_LOCATIONS].Add(data);
            this.locationMap_[driver] = this.MAX_LOCATIONS;

            int oldIndex = this.FindDriverYellowOrder(driver);
            bool wasInProcessionLeader = this.IsProcessionLeader(driver);
            this.yellowOrder_.RemoveAt(oldIndex);
            this.yellowOrder_.Add(driver); // drivers exiting the procession join the rest of the board

            // Deslot behavior end the racing yellow for this restart if restart leader deslots?
            // I don't think we support the RL, we may need some other movements here
            if (this.racingYellowState_ == YellowState.WaitingForGo && deslot) // Just ended racing yellow
            {
                this.restartLeader_ = null;
                this.ClearRestartLocation();
                this.racingYellowState_ = YellowState.Yellow; // end race yellow because the RL is no longer driving
                this.DebugSpeech("D clearing RL ");
                return true;
            }

            if (this.racingYellowState_ != YellowState.Yellow)
            {
                // This driver is back on the back stretch
                data.canPass_ = true;
            }

            // leader already exited, adjust autopace/leader
            if (wasInProcessionLeader)
            {
                this.UpdateRestartLeader(driver, oldIdx.Item1, oldIdx.Item2, safetyCarType);
            }

            return true;
        }

        /// <summary>
        /// Handle the passing behavior for a driver as they enter a procession, note that all these
        /// are just simple bubble sorts with some recursion built in which means complexity is O(n^2)
        /// or it could otherwise be n + overPassed drivers
        /// </summary>
        /// <param name="data">The data for the driver in the procession_ he location array</param>
        /// <param name="oldIdx">The old indices into the array before changing segments</param>
        /// <param name="location">The new location in the array</param>
        void HandlePassing(ProcessionData data, Tuple<int, int> oldIdx, int location)
        {
            if (data.canPass_)
            {
                // Normal behavior no more passing, skip this check.
                return;
            }

            int inCarSegment = this.locationMap_.Count - this.procession_[this.MAX_LOCATIONS].Count;

            // This driver is not the first non-self in the array, add to pass HashSets
            // a > 1 because we are in the array and need someone else in the array too
            if (inCarSegment > 1)
            {
                // start at the segment back where it was because some other driver was before us,
                // must have been faster and already checkpointed. Otherwise, go until we find ourself
                int segment = oldIdx.Item1;
                for (int i = oldIdx.Item2 - 1; ; i--)
                {
                    if (i < 0)
                    {
                        // wrap to next segment backwards, the loop decrement lands on its last entry
                        segment = (segment + 1) % this.MAX_LOCATIONS;
                        i = this.procession_[segment].Count;
                    }
                    else
                    {
                        if (this.procession_[segment][i].driver_ == data.driver_)
                        {
                            // found ourself, tracked all the drivers changng situations along the way
                            break;
                        }

                        // Ignore clause: if the driver is able to pass then we will recieve the 
                        // inverse Passedby here (the passed from this drivers perspective)
                        if (!this.procession_[segment][i].canPass_)
                        {
                            // HACK: This is terrible because we cannot exceed our clock step
                            //       so track what happens and clear the queue when you aren't
                            //       supposed to pass
                            // A big part of this HACK is that passing checks are only made when
                            // the driver, the person checking has made a lap recently because the
                            // driver you may have passed jsut a moment ago it will have told you
                            // to earlier but if you haven't hit that turn again yet, not passing
                            // check. The restart leader would be the worst case scenario becuase
                            // they will have made a lap most recently.
                            if (this.procession_[segment][i].passedDrivers_.Contains(data.driver_))
                            {
                                // We are removing something that passed us and is passed by thsi driber
                                this.procession_[location][this.procession_[location].Count - 1].passedByDrivers_.Remove(this.procession_[segment][i].driver_);
                                this.procession_[segment][i].passedDrivers_.Remove(data.driver_); // We may be removing things that don't exist
                            }
                            else
                            {
                                this.procession_[location][this.procession_[location].Count - 1].passedDrivers_.Add(this.procession_[segment][i].driver_);
                                this.procession_[segment][i].passedByDrivers_.Add(data.driver_);
                            }
                        } // else ignore
                    }
                }

            }
        }

        public bool SetDriverLocation(DriverHeatData driver, int location, SafetyCarConfig.SafetyCarType safetyCarType, out bool wasOutOfOrder, out bool newLocation, out int targetLocation, out List<DriverHeatData> passed, out List<DriverHeatData> passedBy)
        {
            wasOutOfOrder = false;
            newLocation = false;
            targetLocation = this.restartLocation_;
            passed = new List<DriverHeatData>();
            passedBy = new List<DriverHeatData>();

            if (this.IsEmptyLane(driver))
            {
                // Skip setting locations for empty lanes
                return false;
            }

            Tuple<int, int> oldIdx = this.GetDriverLocation(driver);

            this.initializedSet_.Add(driver);

            if (oldIdx.Item1 == location)
            {
                log_.LogMsg(1, "VSC", driver.Driver.Driver.Name + " ignoring (duplicate location)");
                return false;
            }

            log_.LogMsg(5, "VSC", driver.Driver.Driver.Name + " is now at " + location.ToString());
            newLocation = true;

            // Keep this around to set passes
            ProcessionData data = this.procession_[oldIdx.Item1][oldIdx.Item2];

            // Causes an ugly concurrrency problem -- time lord races
            bool skipPassedCheck = (oldIdx.Item1 == this.MAX_LOCATIONS);

            // Now swap them in the locations array, remove works because we wen't forwards in this loop
            this.procession_[oldIdx.Item1].RemoveAt(oldIdx.Item2);
            this.procession_[location].Add(data);
            this.locationMap_[driver] = location;

            if (!skipPassedCheck)
            {
                if (safetyCarType != SafetyCarConfig.SafetyCarType.Disabled)
                {
                    // Check passing if not the local safety car is not the first to enter the procession
                    this.HandlePassing(data, oldIdx, location);
                }
            }
            else
            {
                // Because the lane lists never move its safe to use this index all the way back to exit time
                int yellowIndex = this.FindDriverYellowOrder(driver);

                // Get the driver possibly ahead of us to determine swaps in the list
                int driverAheadYellowIndex = 0;
                int inCarSegment = this.locationMap_.Count - this.procession_[this.MAX_LOCATIONS].Count;
                if (inCarSegment > 1)
                {
                    // find first loaction in procession I'm not equal to
                    int segment = location;
                    for (int i = this.procession_[segment].Count - 1 - 1; ; i--)
                    {
                        if (i >= this.procession_[segment].Count || i < 0)
                        {
                            // wrap to next segment, the loop decrement lands on its last entry
                            segment = (segment + 1) % this.MAX_LOCATIONS;
                            i = this.procession_[segment].Count;
                            continue;
                        }

                        driverAheadYellowIndex = this.FindDriverYellowOrder(this.procession_[segment][i].driver_) + 1;
                        break;
                    }
                }

                // Preseve yellow order based on location (inserting at yellowOrder -> drivers at or above are pushed back)
                if (yellowIndex != driverAheadYellowIndex)
                {
                    if (yellowIndex > driverAheadYellowIndex) // insert ahead, from behind
                    {
                        this.yellowOrder_.Insert(driverAheadYellowIndex, driver);
                        this.yellowOrder_.RemoveAt(yellowIndex + 1);
                    }
                    else // insert ahead from in front
                    {
                        this.yellowOrder_.Insert(driverAheadYellowIndex, driver);
                        this.yellowOrder_.RemoveAt(yellowIndex);
                    }
                }
            }

            // Check restart status, override the slow down
            if (this.restartLeader_ != null)
            {
                if (!data.canPass_)
                {
                    // This driver just beat the restart leader to their checkpoint
                    if (this.restartLeader_ == driver)
                    {
                        this.SetRestartLocation(location, safetyCarType, "J");
                        // This is reproduced later but is also needed here
                        // It is just overwritte on blank leader
                        targetLocation = this.restartLocation_;
                    }

                    // Should only be 0 at the restart leader(original RY from top post restart)
                    // or after a call for pace restart where all drivers that can, have unlocked
                    // the case of restart leader then occurs hwen the new restart leader hits
                    // the location of the restart, if pit not found this may miss it. I do not recall
                    // why this is considered "out of order" vs some numerical value, maybe it is so that
                    // effectinve passing hack will work, if one driver passed the restart leader but
                    // if another driver passes the same driver, if we do not consider it "out of order"
                    // then restart leader can be in the middle of the procession because:
                    //    `this.procession_[oldIdx.Item1].RemoveAt(oldIdx.Item2)` is not handled
                    //    will incorrectly put driver un pending list on the end of list)
                    // consider the order being, it schools bus around if not sent to unlock loc at RL
                    //     `DRISV RL DRIVEN DRIVEN`
                    // note that passes power is still flipped, though the real "no passing" zone is
                    // the distance between drivers (order) not what we have now -- fix list too?
                    wasOutOfOrder = this.IsOutOfOrder(driver);

                    if (safetyCarType == SafetyCarConfig.SafetyCarType.SectorGo ||
                        //" CALL FOR PACE sends them out together"
                        safetyCarType == SafetyCarConfig.SafetyCarType.SFGo)
                    {
                        // CALL FOR PACE: For call for pace since everyone is out, there is no need to check the restart
                        if (location == this.restartLocation_)
                        {
                            data.canPass_ = true;
                            this.ClearPasses(driver, data, passed, passedBy);
                        }
                        else if (safetyCarType == SafetyCarConfig.SafetyCarType.SectorGo || location == 0)
                        {
                            // CALL FOR PACE: For call for pace make sure that we are at least not last (0)
                            // even if we haven't done the full circuit you can still pass at this point. 
                            // the only reason for this is to allow them to race a bit earlier, doesn't serve
                            // a fair-handling ruling purpose.

                            // All other cases involve us not being out behind the restart leader, and the restart leader
                            // would also not yet have passes. Note that the ordering of the if conditions matter. If we
                            // were at the restart leader we could still end up passing an owed restart leader due to a 
                            // suddent acceleration event besides the obvious cases of backwards speed insertion.
                            // Because this tracking can "go fast", we check all the drivers we passed (likely won't exceed 1-2) 
                            // as a sanity check.
                            foreach (DriverHeatData other in data.passedDrivers_)
                            {
                                if (other == restartLeader_)
                                {
                                    // We overtook the RL unless they got super far while we were gone
                                    data.canPass_ = true;
                                    this.ClearPasses(driver, data, passed, passedBy);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // in the case of a cold TC, this one will set it effectively as the log_ed on one
                if (this.restartLocation_ != -1)
                {
                    this.restartLeader_ = driver;
                    log_.LogMsg(5, "VSC", "Setting (T1) " + this.restartLeader_.Driver.Driver.Nickname + " as restart leader at location " + location.ToString());
                    this.SetRestartLocation(location, safetyCarType, "E");
                }
            }

            return true;
        }

        public DriverHeatData GetRestartLeader()
        {
            return this.restartLeader_;
        }

        public void Go()
        {
            this.racingYellowState_ = YellowState.Green;
        }

        /// <summary>
        /// Set a yellow for everyone, if currently yellow you won't get a 2nd yellow, they are all effectively one yellow
        /// </summary>
        /// <param name="enter"></param>
        public void SetRacingYellow(Standings_v2 standings, bool enter, SafetyCarConfig.SafetyCarType safetyCarType)
        {
            if (enter)
            {
                log_.LogMsg(5, "VSC", "Clearing (T2) restart leader on entering racing yellow");
                this.DebugSpeech("F clearing RL");
                this.restartLeader_ = null;
                this.ClearRestartLocation();
                this.racingYellowState_ = YellowState.Yellow;

                DriverHeatData leader = null;

                // find the end
                // 30 cars max, 32 waypoints max -> we are good if no cars are below 0 or above 31
                // this relies on the nature of these positions so we have to be a bit careful
                // but it does make the process be O(n) with guaranteed hard bounded constant
                // Lanes starting with an empty array are empty lanes
                for (int i = 0; i < this.locationMap_.Count; i++)
                {
                    DriverHeatData driver = standings.GetDriverByHeatPosition(i);
                    if (driver != null && driver.Driver.Driver.DriverId != 0) // Skip pitted drivers and pace cars drivers
                    {
                        // This can occur when a driver deslots on the back main stretch, the UI will need to move them
                        Tuple<int, int> idx = this.GetDriverLocation(driver);

                        ProcessionData data = this.procession_[idx.Item1][idx.Item2];
                        data.canPass_ = false;

                        // I don't think any lock is required overall

                        // Make sure to ignore this driver if in the startup state
                        if (idx.Item1 != MAX_LOCATIONS)
                        {

                            if (leader == null)
                            {
                                // We just set leader so check back later when we use it
                                // with a bunch of null checks
                                leader = driver;
                            }
                            else
                            {
                                // Clear the way for another iteration after the break at the next lap
                                // because there is a full clock step between changes, there is no need to
                                // check the location first to skip. It'll be in findable pit sadly anyway.
                                if (driver.NumLaps != leader.NumLaps)
                                {
                                    // Off by one only on the lap counter. This is the simple case because the
                                    // leader is the first non-empty in the location array
                                    break;
                                }
                                else
                                {
                                    // Driver has to be "greater" in that its segment is ahead of us in the array or
                                    // its segment is later than the current leader and closer to the front. endsure
                                    // that its driver index is later to break the illusion of drivers being able
                                    // to pass each other thanks to the hack that we created.
                                    Tuple<int, int> oldLeaderPosition = this.GetDriverLocation(leader);
                                    if (idx.Item1 > oldLeaderPosition.Item1 || (idx.Item1 == oldLeaderPosition.Item1 && idx.Item2 < oldLeaderPosition.Item2))
                                    {
                                        leader = driver;
                                    }
                                }
                            }
                        }
                    }
                }

                // During a restart / push to pass attack, the restart leader isn't normal, we log_.LogMsg
                // it to the head of the procesisonal
                this.yellowOrder_ = new List<DriverHeatData>();
                if (leader == null)
                {
                    // Not leaders, not on track everyone is still out
                    for (int i = 0; i < this.locationMap_.Count; i++)
                    {
                        DriverHeatData driver = standings.GetDriverByHeatPosition(i);
                        if (driver != null && driver.Driver.Driver.DriverId != 0) // Skip pitted drivers and pace cars drivers
                        {
                            // This can occur when a driver deslots on the back main stretch, the UI will need to move them
                            Tuple<int, int> idx = this.GetDriverLocation(driver);

                            ProcessionData data = this.procession_[idx.Item1][idx.Item2];
                            data.canPass_ = false;

                            this.yellowOrder_.Add(driver);
                        }
                    }
                    // Add the physical safety car last
                    this.yellowOrder_.Add(this.physicalSafetyCar_);
                }
                else
                {
                    /// The idea is to use traverse the location segments IN ORDER and append the rionas ones around
                    /// the first found leader, the first found being assuemd to be in the largest segment ID ahead
                    /// of anythign logged before (or -1 in the rionas card).
                    Tuple<int, int> idx = this.GetDriverLocation(leader);

                    // Loop search
                    int inCarSegment = this.locationMap_.Count - this.procession_[this.MAX_LOCATIONS].Count;
                    int outerIdx = idx.Item1;
                    int innerIdx = idx.Item2;
                    while (inCarSegment > 0)
                    {
                        while (innerIdx < this.procession_[outerIdx].Count && inCarSegment > 0)
                        {
                            this.yellowOrder_.Add(this.procession_[outerIdx][innerIdx].driver_);

                            // Loop over remainder on next outer iteration
                            inCarSegment--;
                            innerIdx++;
                        }

                        // Loop over remainder on next outer iteration
                        outerIdx = (outerIdx + 1) % this.MAX_LOCATIONS;
                        innerIdx = 0;
                    }

                    // Now recycle empties
                    for (int i = 0; i < this.procession_[this.MAX_LOCATIONS].Count; i++)
                    {
                        this.yellowOrder_.Add(this.procession_[this.MAX_LOCATIONS][i].driver_);
                    }
                }
                if (!this.yellowOrder_.Contains(this.physicalSafetyCar_))
                {
                    this.yellowOrder_.Add(this.physicalSafetyCar_); // this should result in a highlighted full board
                }
            }
            else if (this.racingYellowState_ == YellowState.Yellow) // Wait for a go pushe
            {
                this.log_.LogMsg(5, "VSC", "Racing Yellow is over,  " + this.yellowOrder_[0].Driver.Driver.Nickname + " is the restart leader");
                this.restartLeader_ = this.yellowOrder_[0];
                this.ClearRestartLocation();
                this.DebugSpeech("G " + restartLeader_.Driver.Driver.Nickname + " is RL " + this.restartLocation_.ToString());
                this.racingYellowState_ = YellowState.WaitingForGo;

                if (safetyCarType == SafetyCarConfig.SafetyCarType.ReadyGo || safetyCarType == SafetyCarConfig.SafetyCarType.Disabled)
                {
                    foreach (DriverHeatData driver in this.locationMap_.Keys)
                    {
                        Tuple<int, int> idx = this.GetDriverLocation(driver);

                        ProcessionData data = this.procession_[idx.Item1][idx.Item2];
                        data.passedByDrivers_.Clear();
                        data.passedDrivers_.Clear();
                        data.canPass_ = true;
                    }

                    log_.LogMsg(5, "VSC", "Clearing (T3) restart leader on exiting racing yellow ready go/disabled: " + safetyCarType.ToString());
                    this.DebugSpeech("H Clearing RL for GO");
                    this.restartLeader_ = null;
                    this.ClearRestartLocation();

                    // This is basically a race start, we may want to hold some drivers depending on how aggressive it is
                    // Because we are applying this to everyone also, just send it now, might interfere with the standings timer start!!!
                    // Maybe we just don't start the clock until we send the brake and loosen the standings timestamps somehow
                    // (by using clock ticks then speed,e tc for the comparisons and updating the timestamps only when we see any
                    //  new higher values). Note the waypoints are still constantly checked so they are still valid.
                    // Consider the race start reaction time, just relative to everyone else since you must wait to see brake... yeah.
                    this.Go();
                    return;
                }
                else if (safetyCarType == SafetyCarConfig.SafetyCarType.SFGo)
                {
                    this.SetRestartLocation(0, safetyCarType, "Z");
                }

                // no need to really reset only for debugging
                if (this.restartLeader_ != null)
                {
                    this.DebugSpeech("I " + restartLeader_.Driver.Driver.Nickname + " is RL " + this.restartLocation_.ToString());
                }
                else
                {
                    this.DebugSpeech("I none is RL " + this.restartLocation_.ToString());
                }
            }
        }

        public bool IsWaitingForGo()
        {
            return this.racingYellowState_ == YellowState.WaitingForGo;
        }

        public bool CanPass(DriverHeatData driver)
        {
            // isn't in procession, it is out (normal driver)
            if (this.IsEmptyLane(driver))
            {
                return true;
            }

            Tuple<int, int> idx = this.GetDriverLocation(driver);
            ProcessionData data = this.procession_[idx.Item1][idx.Item2];
            return data.canPass_;
        }


        /// <summary>
        /// See if the driver is out of order
        /// </summary>
        /// <param name="driver"></param>
        /// <returns></returns>
        public bool IsOutOfOrder(DriverHeatData driver)
        {
            // isn't in procession, it is out
            if (this.IsEmptyLane(driver))
            {
                return false;
            }

            Tuple<int, int> idx = this.GetDriverLocation(driver);
            ProcessionData data = this.procession_[idx.Item1][idx.Item2];
            return data.passedDrivers_.Count != 0;
        }

        /// <summary>
        /// Checks to determine if this driver is in the procession
        /// </summary>
        /// <param name="driver"></param>
        /// <returns></returns>
        public bool IsInProcession(DriverHeatData driver)
        {
            if (this.IsEmptyLane(driver))
            {
                return false;
            }

            Tuple<int, int> idx = this.GetDriverLocation(driver);
            return idx.Item1 != this.MAX_LOCATIONS || !this.initializedSet_.Contains(driver);
        }
    }
}
