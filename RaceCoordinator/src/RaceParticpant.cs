/*
 * Carries one driver, with a car and a seed, through a race: the heats driven, lap times, best and
 * worst laps, fuel, tire wear, black flag and safety car state, laps led, and the values carried
 * over between heats. Lap times are kept twice, as a running total per lap and as a sorted list of
 * single laps that MedianLapTime reads. SaveBest copies the changeable state into the saved fields
 * and RestoreBest copies it back, so state can be returned to its last save. SaveBest must run
 * before RestoreBest, whose copied lists and array are null until then. Lap and time totals are
 * summed from the heats on every read.
 */
using System;
using System.Collections.Generic;

namespace RaceCoordinator
{
    [Serializable]
    public class RaceParticpant
    {
        private DriverModel driver_;
        private CarModel car_;
        private int seed_;
        /// <summary>
        /// The best lap's segment times. ResetBest leaves this list as it is.
        /// </summary>
        private List<double> bestLapSegmentTimes_;
        private double bestLapTime_;
        private double worstLapTime_;
        private int deslotCount_;
        private int tireWearNumLaps_;
        private double tireWearRecoveryTime_;
        private double tireWearPct_;
        private double fuel_;

        /// <summary>
        /// Average lap time and the gaps are only stored here; other code sets them.
        /// </summary>
        private double avgTime_;
        private double gapLeader_;
        private double gapPosition_;
        private int team_;

        private double blackFlagMaxTime_;
        private double blackFlagTime_;
        /// <summary>
        /// The type the flag started as, next to the current type. Both start at BLACK_FLAG_NONE.
        /// </summary>
        private int blackFlagOrigType_;
        private int blackFlagType_;
        private int blackFlagTolerance_;
        private bool blackFlagCanPit_;
        private int blackFlagPenaltyTotal_;
        /// <summary>
        /// Exposed as SafetyCarOrderTolerance; it starts at -1.
        /// </summary>
        private int safetyCarSegmentTolerance_;

        /// <summary>
        /// Saved copies written by SaveBest and read back by RestoreBest.
        /// </summary>
        private int savedDeslotCount_;
        private double savedFuel_;
        private int savedTireWearNumLaps_;
        private double savedTireWearRecoveryTime_;
        private double savedTireWearPct_;

        private List<double> savedBestLapSegmentTimes_;
        private double savedBestLapTime_;
        private double[] savedBestLaneLapTimes_;
        private double savedWorstLapTime_;

        private int savedBlackFlagOrigType_;
        private int savedBlackFlagType_;
        private double savedBlackFlagMaxTime_;
        private double savedBlackFlagTime_;
        private int savedBlackFlagTolerance_;
        private bool savedBlackFlagCanPit_;
        private int savedBlackFlagPenaltyTotal_;
        private int savedSafetyCarSegmentTolerance_;


        /// <summary>
        /// The heats in the order AddHeat received them, so the last entry is the latest heat.
        /// </summary>
        private List<DriverHeatData> heats_;
        private List<int> heatNumbers_;
        /// <summary>
        /// Not set by the constructors, and SaveBest clones it, so it must be assigned before the
        /// first save.
        /// </summary>
        private double[] bestLaneLapTimes_;

        /// <summary>
        /// Values carried from one heat into the next; all start at 0.
        /// </summary>
        private double prevHeatBreakoutCarryover_;
        private double prevHeatCarryover_;
        private double prevHeatSegmentCarryover_;
        private double prevHeatPitCarryover_;
        private double prevHeatPitDelayCarryover_;
        private double prevHeatFuelCarryover_;
        private double prevHeatPowerPenaltyCarryover_;

        private LocationData lastLocation_;

        private int lastId_;
        private double lastBreakoutTime_;

        /// <summary>
        /// absLapTimes_ holds the running total at the end of each lap, and sortedLapTimes_ holds
        /// the single lap times in ascending order.
        /// </summary>
        private List<double> absLapTimes_;
        private List<double> savedAbsLapTimes_;
        private List<double> sortedLapTimes_;
        private List<double> savedSortedLapTimes_;

        private int lapsLed_;
        private int savedLapsLed_;
        private bool ledLeader_;
        private bool savedLedLeader_;

        /// <summary>
        /// Tolerances start at -1, black flags at none, and the location on the main track.
        /// </summary>
        public RaceParticpant(DriverModel driver, CarModel car, int seed)
        {
            driver_ = driver;
            car_    = car;
            seed_   = seed;
            bestLapSegmentTimes_ = new List<double>();
            bestLapTime_         = 0.0;
            worstLapTime_        = 0.0;
            team_                = 0;
            prevHeatBreakoutCarryover_    = 0.0;
            prevHeatCarryover_            = 0.0;
            prevHeatSegmentCarryover_     = 0.0;
            prevHeatPitCarryover_         = 0.0;
            prevHeatPitDelayCarryover_    = 0.0;
            prevHeatFuelCarryover_        = 0.0;
            prevHeatPowerPenaltyCarryover_ = 0.0;
            lastLocation_ = new LocationData(CarLocation.Main, null);
            heats_                    = new List<DriverHeatData>();
            heatNumbers_              = new List<int>();
            blackFlagOrigType_        = RaceConfig.BLACK_FLAG_NONE;
            blackFlagType_            = RaceConfig.BLACK_FLAG_NONE;
            blackFlagTolerance_       = -1;
            blackFlagTime_            = 0.0;
            blackFlagMaxTime_         = 0.0;
            blackFlagCanPit_          = false;
            safetyCarSegmentTolerance_ = -1;
            absLapTimes_       = new List<double>();
            savedAbsLapTimes_  = new List<double>();
            sortedLapTimes_    = new List<double>();
            savedSortedLapTimes_ = new List<double>();
            lapsLed_           = 0;
            savedLapsLed_      = 0;
            ledLeader_         = false;
            savedLedLeader_    = false;
        }

        /// <summary>
        /// A participant without a car; ChangeCarByLane then passes 0 as the current car id.
        /// </summary>
        public RaceParticpant(DriverModel driver, int seed)
            : this(driver, null, seed)
        {
        }

        public int LastId
        {
            get { return lastId_; }
            set { lastId_ = value; }
        }

        /// <summary>
        /// Breakout index the driver carries into the next drag heat.
        /// </summary>
        public double LastBreakoutTime
        {
            get { return lastBreakoutTime_; }
            set { lastBreakoutTime_ = value; }
        }

        /// <summary>
        /// Returns the running totals. Setting it does not rebuild the sorted single laps.
        /// </summary>
        public List<double> LapTimes
        {
            get { return absLapTimes_; }
            set { absLapTimes_ = value; }
        }

        public int LapsLed
        {
            get { return lapsLed_; }
            set { lapsLed_ = value; }
        }

        public bool LedLeader
        {
            get { return ledLeader_; }
            set { ledLeader_ = value; }
        }

        /// <summary>
        /// Keeps a finished drag-race heat; winnerLane is the matchup's series winner so far (-1 while undecided).
        /// </summary>
        public void AddHeat(DriverHeatData heat, int winnerLane)
        {
            // Appended in call order, which is the order the heat based totals and the latest heat
            // lookup rely on.
            heats_.Add(heat);
        }

        public void AddLap(double time)
        {
            // Adds the lap to the last running total. Laps of 5.2 then 5.0 store 5.2 and 10.2 as
            // totals, and 5.0, 5.2 as sorted laps.
            double absTime = time;
            if (absLapTimes_.Count > 0)
            {
                absTime += absLapTimes_[absLapTimes_.Count - 1];
            }
            absLapTimes_.Add(absTime);
            sortedLapTimes_.Add(time);
            // Sorting after every lap keeps the list ascending for MedianLapTime.
            sortedLapTimes_.Sort();
        }

        public int Seed
        {
            get { return seed_; }
            set { seed_ = value; }
        }

        public int Team
        {
            get { return team_; }
            set { team_ = value; }
        }

        public double[] BestLaneLapTimes
        {
            get { return bestLaneLapTimes_; }
            set { bestLaneLapTimes_ = value; }
        }

        public List<DriverHeatData> Heats
        {
            get { return heats_; }
        }

        public List<int> HeatNumbers
        {
            get 
            {
                // Created on first access if it is null.
                if (heatNumbers_ == null)
                {
                    heatNumbers_ = new List<int>();
                }
                return heatNumbers_; 
            }
        }

        public double PrevHeatPitCarryover
        {
            get { return prevHeatPitCarryover_; }
            set { prevHeatPitCarryover_ = value; }
        }

        public double PrevHeatPitDelayCarryover
        {
            get { return prevHeatPitDelayCarryover_; }
            set { prevHeatPitDelayCarryover_ = value; }
        }

        public double PrevHeatFuelCarryover
        {
            get { return prevHeatFuelCarryover_; }
            set { prevHeatFuelCarryover_ = value; }
        }

        public double PrevHeatBreakoutCarryover
        {
            get { return prevHeatBreakoutCarryover_; }
            set { prevHeatBreakoutCarryover_ = value; }
        }

        public double PrevHeatSegmentCarryover
        {
            get { return prevHeatSegmentCarryover_; }
            set { prevHeatSegmentCarryover_ = value; }
        }

        public double PrevHeatCarryover
        {
            get { return prevHeatCarryover_; }
            set { prevHeatCarryover_ = value; }
        }

        public LocationData LastLocation
        {
            get { return lastLocation_; }
            set { lastLocation_ = value; }
        }

        public double PrevHeatPowerPenaltyCarryover
        {
            get { return prevHeatPowerPenaltyCarryover_; }
            set { prevHeatPowerPenaltyCarryover_ = value; }
        }

        public int BlackFlagOrigType
        {
            get { return blackFlagOrigType_; }
            set { blackFlagOrigType_ = value; }
        }

        public int BlackFlagType
        {
            get { return blackFlagType_; }
            set { blackFlagType_ = value; }
        }

        public bool BlackFlagCanPit
        {
            get { return blackFlagCanPit_; }
            set { blackFlagCanPit_ = value; }
        }

        public double BlackFlagTime
        {
            get { return blackFlagTime_; }
            set { blackFlagTime_ = value; }
        }

        public double BlackFlagMaxTime
        {
            get { return blackFlagMaxTime_; }
            set { blackFlagMaxTime_ = value; }
        }

        public int SafetyCarOrderTolerance
        {
            get { return safetyCarSegmentTolerance_; }
            set { safetyCarSegmentTolerance_ = value; }
        }

        public int BlackFlagTolerance
        {
            get { return blackFlagTolerance_; }
            set { blackFlagTolerance_ = value; }
        }

        // The black flags the driver has had in the race
        public int BlackFlagPenaltyTotal
        {
            get { return blackFlagPenaltyTotal_; }
            set { blackFlagPenaltyTotal_ = value; }
        }

        public double TotalLapTime
        {
            get
            {
                // Each heat adds TimeAdjustment + TotalLapTime + PenaltyTime. A heat of 120.0 with
                // a 2.0 penalty and a heat of 118.5 with a -1.0 adjustment total 239.5.
                double totTime = 0.0;
                foreach (DriverHeatData heat in Heats)
                {
                    totTime += (heat.TimeAdjustment + heat.TotalLapTime + heat.PenaltyTime);
                }
                return totTime;
            }
        }

        public List<double> BestLapSegmentTime
        {
            get { return bestLapSegmentTimes_; }
            set { bestLapSegmentTimes_ = value; }
        }

        public double BestLapTime
        {
            get { return bestLapTime_; }
            set { bestLapTime_ = value; }
        }

        public double WorstLapTime
        {
            get { return worstLapTime_; }
            set { worstLapTime_ = value; }
        }

        public double RawNumLaps
        {
            get 
            {
                double rawLaps = 0.0;
                foreach (DriverHeatData heat in Heats)
                {
                    rawLaps += heat.RawNumLaps;
                }
                return rawLaps;
            }
        }

        public double NumLaps
        {
            get 
            {
                // Each heat adds LapAdjustment + RawNumLaps - PenaltyLaps. 20 raw laps with a 0.5
                // adjustment and 1 penalty lap give 19.5.
                double numLaps = 0.0;
                foreach (DriverHeatData heat in Heats)
                {
                    numLaps += heat.LapAdjustment + heat.RawNumLaps - heat.PenaltyLaps;
                }
                return numLaps;
            }
        }

        public double MedianLapTime
        {
            get
            {
                // No laps gives 0.0.
                if (sortedLapTimes_ == null || sortedLapTimes_.Count == 0)
                {
                    return 0.0;
                }
                if (sortedLapTimes_.Count == 1)
                {
                    return sortedLapTimes_[0];
                }
                // An even count averages the two middle laps: 5.0, 5.1, 5.3, 5.6 give (5.1 + 5.3)
                // / 2 = 5.2. An odd count takes the middle lap.
                if (sortedLapTimes_.Count % 2 == 0)
                {
                    double time1 = sortedLapTimes_[(sortedLapTimes_.Count / 2) - 1];
                    double time2 = sortedLapTimes_[(sortedLapTimes_.Count / 2)];
                    return ((time1 + time2) / 2.0);
                }
                return sortedLapTimes_[sortedLapTimes_.Count / 2];
            }
        }

        public double AvgLapTime
        {
            get { return avgTime_; }
            set { avgTime_ = value; }
        }

        public double GapLeader
        {
            get { return gapLeader_; }
            set { gapLeader_ = value; }
        }

        public double GapPosition
        {
            get { return gapPosition_; }
            set { gapPosition_ = value; }
        }

        public DriverModel Driver
        {
            get { return driver_; }
            set { driver_ = value; }
        }

        public CarModel Car
        {
            get { return car_; }
            set { car_ = value; }
        }

        public int DeslotCount
        {
            get { return deslotCount_;  }
            set { deslotCount_ = value; }
        }

        public double Fuel
        {
            get { return fuel_; }
            set { fuel_ = value; }
        }

        public double TireWearRecoveryTime
        {
            get { return tireWearRecoveryTime_; }
            set { tireWearRecoveryTime_ = value; }
        }

        public double TireWearPct
        {
            get { return tireWearPct_; }
            set { tireWearPct_ = value; }
        }

        public void ResetBest()
        {

            // Saving right after zeroing means a later RestoreBest returns to the zeroed best and
            // worst, with everything else as it is now.
            bestLapTime_ = 0.0;
            worstLapTime_ = 0.0;

            SaveBest();
        }

        public void SaveBest()
        {
            // The lists and the lane array are copied, so laps added after the save do not change
            // the saved state.
            savedBestLapSegmentTimes_ = new List<double>(bestLapSegmentTimes_);
            savedBestLapTime_ = bestLapTime_;
            savedBestLaneLapTimes_ = (double[])bestLaneLapTimes_.Clone();
            savedWorstLapTime_ = worstLapTime_;

            savedDeslotCount_ = deslotCount_;
            savedFuel_ = fuel_;
            savedTireWearNumLaps_ = tireWearNumLaps_;
            savedTireWearRecoveryTime_ = tireWearRecoveryTime_;
            savedTireWearPct_ = tireWearPct_;

            savedBlackFlagOrigType_ = blackFlagOrigType_;
            savedBlackFlagType_ = blackFlagType_;
            savedBlackFlagTime_ = blackFlagTime_;
            savedBlackFlagMaxTime_ = blackFlagMaxTime_;
            savedBlackFlagTolerance_ = blackFlagTolerance_;
            savedBlackFlagCanPit_ = blackFlagCanPit_;
            savedBlackFlagPenaltyTotal_ = blackFlagPenaltyTotal_;
            savedSafetyCarSegmentTolerance_ = safetyCarSegmentTolerance_;

            savedAbsLapTimes_ = new List<double>(absLapTimes_);
            savedSortedLapTimes_ = new List<double>(sortedLapTimes_);

            savedLapsLed_ = lapsLed_;
            savedLedLeader_ = ledLeader_;
        }


        public void RestoreBest()
        {
            // The saved values are copied again, so the same save can be restored more than once.
            bestLapSegmentTimes_ = new List<double>(savedBestLapSegmentTimes_);
            bestLapTime_ = savedBestLapTime_;
            bestLaneLapTimes_ = (double[])savedBestLaneLapTimes_.Clone();
            worstLapTime_ = savedWorstLapTime_;
            deslotCount_ = savedDeslotCount_;
            fuel_ = savedFuel_;
            tireWearNumLaps_ = savedTireWearNumLaps_;
            tireWearRecoveryTime_ = savedTireWearRecoveryTime_;
            tireWearPct_ = savedTireWearPct_;
            blackFlagOrigType_ = savedBlackFlagOrigType_;
            blackFlagType_ = savedBlackFlagType_;
            blackFlagTime_ = savedBlackFlagTime_;
            blackFlagMaxTime_ = savedBlackFlagMaxTime_;
            blackFlagTolerance_ = savedBlackFlagTolerance_;
            blackFlagCanPit_ = savedBlackFlagCanPit_;
            blackFlagPenaltyTotal_ = savedBlackFlagPenaltyTotal_;
            safetyCarSegmentTolerance_ = savedSafetyCarSegmentTolerance_; 

            absLapTimes_ = new List<double>(savedAbsLapTimes_);
            sortedLapTimes_ = new List<double>(savedSortedLapTimes_);

            lapsLed_ = savedLapsLed_;
            ledLeader_ = savedLedLeader_;
        }

        public void PostLoad(Database db, string startDir)
        {
            // Rebuilds single laps from the running totals when the sorted list is null: totals
            // 5.2, 10.2, 15.5 give 5.2, 5.0, 5.3, sorted to 5.0, 5.2, 5.3.
            if (sortedLapTimes_ == null)
            {
                sortedLapTimes_ = new List<double>();
                for (int i = 0; i < absLapTimes_.Count; i++)
                {
                    sortedLapTimes_.Add(i == 0 ? absLapTimes_[0] : absLapTimes_[i] - absLapTimes_[i - 1]);
                }
                sortedLapTimes_.Sort();
            }

            // The driver is always post-loaded; the car only if there is one.
            driver_.PostLoad(db, startDir);

            if (car_ != null)
            {
                car_.PostLoad(db);
            }
        }
    }
}
