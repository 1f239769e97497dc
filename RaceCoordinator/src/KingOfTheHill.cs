/*
 * Runs a King of the Hill race. The winner of each matchup keeps a lane, the losers go to the back
 * of a queue, and the empty lanes are refilled from its front. MatchupModel counts wins per lane
 * across repeated heats of one matchup and reports a winner once a lane has won more than half of
 * BestOf. KingOfTheHill builds each next matchup from the previous one: a fresh start, a rerun of
 * the same drivers when there is no winner yet, or a rotation after a win. Every call increments
 * the heat number.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace RaceCoordinator
{
    [Serializable]
    public class MatchupModel : ModelBase
    {
        /// <summary>
        /// One win count per lane, indexed the same way as Heat.Drivers.
        /// </summary>
        private List<int> wins_;
        private HeatModel heat_;
        private RaceModel raceModel_;

        public MatchupModel(RaceModel raceModel)
        {
            wins_ = new List<int>();
            // Pre-sized for eight lanes; Winner grows the list if a higher lane is reported.
            for (int idx = 0; idx < 8; ++idx)
            {
                wins_.Add(0);
            }
            raceModel_ = raceModel;
        }

        public HeatModel Heat
        {
            get
            {
                return heat_;
            }
            set
            {
                heat_ = value;
                NotifyPropertyChanged("Heat");
            }
        }

        public List<int> Wins
        {
            get
            {
                return wins_;
            }
            set
            {
                wins_ = value;
                NotifyPropertyChanged("Wins");
            }
        }

        /// <summary>
        /// Records a heat win for the lane and returns the matchup winner's lane, or -1 if there is
        /// none yet.
        /// </summary>
        public int Winner(int lane)
        {
            while(wins_.Count<=lane)
            {
                wins_.Add(0);
            }
            wins_[lane]++;
            NotifyPropertyChanged("Wins");
            return GetWinner();
        }

        /// <summary>
        /// Rotates drivers and their win counts together: the driver in lane idx+shift, wrapped
        /// around the lane count, moves to lane idx. Example with four drivers and shift 1: lanes
        /// 0, 1, 2 and 3 receive the drivers from lanes 1, 2, 3 and 0. The heat number is kept, and
        /// the moved DriverHeatModel objects have their Lane changed in place.
        /// </summary>
        public void ShiftLanes(int shift)
        {
            HeatModel newHeat = new HeatModel(Heat.Number);
            List<DriverHeatModel> newDrivers = new List<DriverHeatModel>();
            List<int> newWins = new List<int>();
            for (int idx = 0; idx < Heat.Drivers.Count; ++idx)
            {
                int reference = idx + shift;
                while(reference<0)
                { reference += Heat.Drivers.Count; }
                while (reference >= Heat.Drivers.Count)
                { reference -= Heat.Drivers.Count; }

                DriverHeatModel dhm = Heat.Drivers[reference];
                newDrivers.Add(dhm);
                newDrivers[newDrivers.Count - 1].Lane = newDrivers.Count - 1;
                newWins.Add(wins_[reference]);
            }
            newHeat.Drivers = newDrivers;
            this.Heat = newHeat;
            this.Wins = newWins;
        }

        /// <summary>
        /// Returns the lowest lane whose wins exceed half of BestOf, or -1. With BestOf 3 a lane
        /// needs 2 wins (more than 1.5); with BestOf 4 it needs 3.
        /// </summary>
        public int GetWinner()
        {
            for (int idx = 0; idx < wins_.Count; ++idx)
            {
                if (wins_[idx] > (raceModel_.BestOf / 2.0))
                {
                    return idx; 
                }
            }
            return -1;
        }

        public override Hashtable ToHashtable()
        {
            throw new NotImplementedException();
        }
    }

    [Serializable]
    public class KingOfTheHill : IHeatManager
    {
        private RaceModel raceModel_;
        private List<RaceParticpant> drivers_;
        /// <summary>
        /// Queue of racers waiting for a lane; its front fills the next free lane.
        /// </summary>
        private List<RaceParticpant> rotation_;

        private int heatNumber_ = 0;


        public KingOfTheHill(RaceModel raceModel, List<RaceParticpant> drivers)
        {
            raceModel_ = raceModel;
            drivers_ = drivers;

            rotation_ = new List<RaceParticpant>();
            foreach(RaceParticpant driver in drivers_)
            {
                rotation_.Add(driver);
            }

            // Setup enough dummy pariticpnat so that we have full heats.
            while (rotation_.Count < raceModel_.TrackModel.Lanes.Count)
            {
                // Padding uses fake drivers numbered after the real ones, so the first heat always
                // fills every lane.
                rotation_.Add(new RaceParticpant(DriverModel.GetFakeModel(), null, rotation_.Count + 1));
            }

            heatNumber_ = 0;
        }

        public void EndMatchup(MatchupModel prevMatchup)
        {
        }

        /// <summary>
        /// A null prevMatchup starts the race; otherwise GetWinner on the previous matchup decides
        /// between a rerun and a rotation.
        /// </summary>
        public MatchupModel NextMatchup(MatchupModel prevMatchup)
        {
            int lanes = raceModel_.TrackModel.Lanes.Count;
            List<DriverHeatModel> newDrivers = new List<DriverHeatModel>();
            MatchupModel matchup;
            if (prevMatchup == null)
            {
                for (int idx = 0; idx < lanes; ++idx)
                {
                    if (rotation_.Count > 0)
                    {
                        // Takes racers from the front of the queue in lane order.
                        DriverHeatModel driver = new DriverHeatModel(rotation_[0], idx, raceModel_.TrackModel.Traps.Count);
                        newDrivers.Add(driver);
                        driver.RaceModel = raceModel_;
                        rotation_.RemoveAt(0);
                    }
                    else
                    {
                        // For the last race in a round.
                        // there may be finewer drivers/teams than the required lanes
                        newDrivers.Add(null);
                    }
                }
                matchup = new MatchupModel(raceModel_);
            }
            else if (prevMatchup.GetWinner() < 0)
            {
                // matchup ended in a dead heat.
                matchup = prevMatchup;
                // The same MatchupModel is reused, so accumulated win counts carry into the rerun.
                // Each driver is re-entered in the same lane with fresh segment data.
                foreach (DriverHeatModel driver in prevMatchup.Heat.Drivers)
                {
                    DriverHeatModel heatModel = new DriverHeatModel(driver.Driver, driver.Lane, raceModel_.TrackModel.Traps.Count);
                    heatModel.RaceModel = raceModel_;
                    newDrivers.Add(heatModel);
                }
            }
            else
            {
                // a driver has won this matchup, shuffle the drivers/teams
                for (int idx = 0; idx < lanes; ++idx)
                {
                    newDrivers.Add(null);
                }

                // Only first place (Standings[0]) stays on. With swapLanesForNextMatchup false,
                // the winner keeps the same lane.
                int lanesInMatchup = 1;
                bool swapLanesForNextMatchup = false;
                for (int stIdx = 0; stIdx < lanesInMatchup; ++stIdx)
                {
                    for (int dIdx = 0; dIdx < lanes; ++dIdx)
                    {

                        if (prevMatchup.Heat.Standings[stIdx].Driver == prevMatchup.Heat.Drivers[dIdx].Driver)
                        {
                            int dest = dIdx;
                            if (swapLanesForNextMatchup)
                            {
                                dest = (dIdx + 1) % lanes;
                            }
                            newDrivers[dest] = new DriverHeatModel(prevMatchup.Heat.Drivers[dIdx].Driver, dest, raceModel_.TrackModel.Traps.Count);
                            newDrivers[dest].RaceModel = raceModel_;

                            break;
                        }
                    }
                }

                // Losers rejoin the queue at the back in finishing order.
                for (int lIdx = lanesInMatchup; lIdx < lanes; ++lIdx)
                {
                    rotation_.Add(prevMatchup.Heat.Standings[lIdx].Driver);
                }

                int driverIdx = 0;

                // The inner loop has no break, so the first pass fills every empty lane from the
                // front of the queue in lane order, and later passes find none. Example with two
                // lanes, A and B racing and C waiting: if B wins from lane 1, A joins the queue
                // behind C, C takes lane 0, and A waits.
                for (int idx = 0; idx < lanes - lanesInMatchup; ++idx)
                {
                    for (int dIdx = driverIdx; dIdx < lanes; ++dIdx)
                    {
                        if (newDrivers[dIdx] == null)
                        {
                            newDrivers[dIdx] = new DriverHeatModel(rotation_[0], dIdx, raceModel_.TrackModel.Traps.Count);
                            newDrivers[dIdx].RaceModel = raceModel_;
                            rotation_.RemoveAt(0);
                            driverIdx = dIdx + 1;
                        }
                    }
                }

                // A new matchup starts with zero wins.
                matchup = new MatchupModel(raceModel_);
            }


            // Every call, reruns included, takes the next heat number.
            heatNumber_++;
            HeatModel newHeat = new HeatModel(heatNumber_);
            newHeat.Drivers = newDrivers;
            matchup.Heat = newHeat;
            return matchup;
        }
    }
}
