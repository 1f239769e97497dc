using System;
using System.Collections.Generic;
using System.Linq;

namespace RaceCoordinator
{
    /// <summary>
    /// One driver's laps in one heat of a lap race (DriverHeatData is the name the lap race code
    /// gives this class): lap times in the order driven, their running totals, the segment times of
    /// each lap, the position after each lap, penalties, adjustments and the heat result.
    /// </summary>
    public partial class DriverHeatModel
    {
        private int stepNumber_;
        private List<double> lapTimes_ = new List<double>();
        private List<double> absLapTimes_ = new List<double>();
        private MultidimensionalList<double> segmentTimesByLap_ = new MultidimensionalList<double>();
        private List<int> heatPositions_ = new List<int>();
        private List<bool> statRejectLaps_ = new List<bool>();
        private List<bool> driftLaps_ = new List<bool>();
        private double penaltyLaps_;
        private double penaltyTime_;
        private double userLapAdjustment_;
        private double breakoutLapAdjustment_;
        private double autoSegmentLapAdjustment_;
        private double timeAdjustment_;
        private int finalPosition_;
        private double finalValue_;
        private double heatPoints_;
        private double gapLeader_;
        private double gapPosition_;
        private int lapsLed_;
        private bool ledLeader_;
        private int deslotCount_;

        public DriverHeatModel(RaceParticpant driver, int stepNumber)
            : this(driver, -1, 0)
        {
            stepNumber_ = stepNumber;
        }

        public int StepNumber { get { return stepNumber_; } set { stepNumber_ = value; } }
        public List<double> LapTimes { get { return lapTimes_; } set { lapTimes_ = value; } }
        /// <summary>
        /// Time from the start of the heat at the end of each lap.
        /// </summary>
        public List<double> AbsLapTimes { get { return absLapTimes_; } set { absLapTimes_ = value; } }
        /// <summary>
        /// Heat position after each lap, 0 for the leader.
        /// </summary>
        public List<int> HeatPositions { get { return heatPositions_; } set { heatPositions_ = value; } }
        /// <summary>
        /// Laps kept out of the records (true at the lap index).
        /// </summary>
        public List<bool> StatRejectLaps { get { return statRejectLaps_; } set { statRejectLaps_ = value; } }
        public List<bool> DriftLaps { get { return driftLaps_; } set { driftLaps_ = value; } }
        public double PenaltyLaps { get { return penaltyLaps_; } set { penaltyLaps_ = value; } }
        public double PenaltyTime { get { return penaltyTime_; } set { penaltyTime_ = value; } }
        public double UserLapAdjustment { get { return userLapAdjustment_; } set { userLapAdjustment_ = value; } }
        public double BreakoutLapAdjustment { get { return breakoutLapAdjustment_; } set { breakoutLapAdjustment_ = value; } }
        public double AutoSegmentLapAdjustment { get { return autoSegmentLapAdjustment_; } set { autoSegmentLapAdjustment_ = value; } }
        public double TimeAdjustment { get { return timeAdjustment_; } set { timeAdjustment_ = value; } }
        public int FinalPosition { get { return finalPosition_; } set { finalPosition_ = value; } }
        /// <summary>
        /// The value the heat was scored by (laps, time or best lap).
        /// </summary>
        public double FinalValue { get { return finalValue_; } set { finalValue_ = value; } }
        public double HeatPoints { get { return heatPoints_; } set { heatPoints_ = value; } }
        public double GapLeader { get { return gapLeader_; } set { gapLeader_ = value; } }
        public double GapPosition { get { return gapPosition_; } set { gapPosition_ = value; } }
        public int LapsLed { get { return lapsLed_; } set { lapsLed_ = value; } }
        public bool LedLeader { get { return ledLeader_; } set { ledLeader_ = value; } }
        public int DeslotCount { get { return deslotCount_; } set { deslotCount_ = value; } }

        public double LapAdjustment
        {
            get { return userLapAdjustment_ + breakoutLapAdjustment_ + autoSegmentLapAdjustment_; }
            set { userLapAdjustment_ = value - breakoutLapAdjustment_ - autoSegmentLapAdjustment_; }
        }

        public int RawNumLaps
        {
            get { return lapTimes_.Count; }
        }

        /// <summary>
        /// Laps driven plus adjustments, less penalty laps.
        /// </summary>
        public double NumLaps
        {
            get { return LapAdjustment + RawNumLaps - penaltyLaps_; }
        }

        public double TotalLapTime
        {
            get { return absLapTimes_.Count > 0 ? absLapTimes_[absLapTimes_.Count - 1] : 0.0; }
        }

        public double BestHeatLapTime
        {
            get { return lapTimes_.Count > 0 ? lapTimes_.Min() : 0.0; }
        }

        public double WorstHeatLapTime
        {
            get { return lapTimes_.Count > 0 ? lapTimes_.Max() : 0.0; }
        }

        public double AvgLapTime
        {
            get { return lapTimes_.Count > 0 ? TotalLapTime / lapTimes_.Count : 0.0; }
        }

        public double MedianLapTime
        {
            get
            {
                if (lapTimes_.Count == 0)
                {
                    return 0.0;
                }
                List<double> sorted = new List<double>(lapTimes_);
                sorted.Sort();
                if (sorted.Count % 2 == 0)
                {
                    return (sorted[(sorted.Count / 2) - 1] + sorted[sorted.Count / 2]) / 2.0;
                }
                return sorted[sorted.Count / 2];
            }
        }

        public double LastLapTime
        {
            get { return GetLastLapTime(0); }
        }

        /// <summary>
        /// Segment times of the fastest lap.
        /// </summary>
        public List<double> BestHeatLapSegmentTimes
        {
            get
            {
                List<double> segments = new List<double>();
                if (lapTimes_.Count > 0)
                {
                    segmentTimesByLap_.GetRow(segments, lapTimes_.IndexOf(lapTimes_.Min()));
                }
                return segments;
            }
        }

        /// <summary>
        /// Adds a lap after the last one; its absolute time is the previous total plus this lap.
        /// </summary>
        public void AddLap(double time)
        {
            absLapTimes_.Add(TotalLapTime + time);
            lapTimes_.Add(time);
            statRejectLaps_.Add(false);
            driftLaps_.Add(false);
        }

        /// <summary>
        /// Adds the next segment time of the lap being driven.
        /// </summary>
        public void AddLapSegmentTime(double time)
        {
            int lap = lapTimes_.Count;
            segmentTimesByLap_[lap, segmentTimesByLap_.Count(lap), 0] = time;
        }

        public double LapTime(int lap)
        {
            return lapTimes_[lap];
        }

        /// <summary>
        /// 0 gives the last lap, 1 the lap before it; 0.0 when there is no such lap.
        /// </summary>
        public double GetLastLapTime(int back)
        {
            int lap = lapTimes_.Count - 1 - back;
            return (lap >= 0 && lap < lapTimes_.Count) ? lapTimes_[lap] : 0.0;
        }

        /// <summary>
        /// Segment times indexed [lap, segment, 0].
        /// </summary>
        public MultidimensionalList<double> GetSegmentTimes()
        {
            return segmentTimesByLap_;
        }

        /// <summary>
        /// Segment times of the last completed lap.
        /// </summary>
        public List<double> GetLastSegmentTimes()
        {
            List<double> segments = new List<double>();
            if (lapTimes_.Count > 0)
            {
                segmentTimesByLap_.GetRow(segments, lapTimes_.Count - 1);
            }
            return segments;
        }
    }
}
