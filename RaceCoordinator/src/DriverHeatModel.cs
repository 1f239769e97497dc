/*
 * Holds one racer's results for one lane in one heat, and raises property-change notifications so
 * bound views refresh as each value lands. The constructor sizes the segment, trap and gap lists.
 * AddSegmentTime fills segment slots in order and derives the running trap time. SetFinishTime
 * sums the segments, checks the breakout and sets the total. The gap methods take the whole field
 * of racers for the heat and write a gap onto each of them, so they run after the times they
 * compare are recorded. The breakout check only acts once RaceModel has been set, since that
 * setter is where the breakout time is seeded.
 */
global using DriverHeatData = RaceCoordinator.DriverHeatModel;
global using RaceDriverModel = RaceCoordinator.DriverHeatModel;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace RaceCoordinator
{
    [Serializable]
    public partial class DriverHeatModel : ModelBase
    {
        #region Private Vars

        RaceModel raceModel_;

        /// <summary>
        /// Must be non-null before RaceModel or BreakoutTimeInternal is set, since both write its
        /// LastBreakoutTime.
        /// </summary>
        RaceParticpant driver_;
        bool prestaged_;
        bool staged_;
        double reactionTime_;
        /// <summary>
        /// Elapsed time of each segment; a 0 marks a slot not yet recorded, which AddSegmentTime
        /// relies on to find the next slot.
        /// </summary>
        List<double> segmentTimes_;

        double finishTime_;
        /// <summary>
        /// Running total at each trap: entry i is the sum of segments 0 through i.
        /// </summary>
        List<double> trapTimes_;

        double totalTime_;
        double winMargin_;

        double reactionTimeGap_;
        List<double> segmentGapTimes_;
        List<double> trapGapTimes_;

        /// <summary>
        /// Gap to the finish leader, written by CalculateFinishGaps.
        /// </summary>
        double gap_;

        bool falseStart_;
        bool dq_;

        int lane_;

        bool win_;

        /// <summary>
        /// Breakout index for this heat; 0 means no breakout check is made.
        /// </summary>
        double breakoutTime_;

        #endregion Private Vars

        /// <summary>
        /// Each list gets numTraps + 1 zero slots, so numTraps 3 gives four segments, and every
        /// segment, trap and gap index is valid before any time arrives.
        /// </summary>
        public DriverHeatModel(RaceParticpant driver, int lane, int numTraps)
        {
            driver_ = driver;
            lane_ = lane;
            segmentTimes_ = new List<double>();
            trapTimes_ = new List<double>();
            segmentGapTimes_ = new List<double>();
            trapGapTimes_ = new List<double>();

            for (int i = 0; i <= numTraps; i++)
            {
                segmentTimes_.Add(0);
                trapTimes_.Add(0);
                segmentGapTimes_.Add(0);
                trapGapTimes_.Add(0);
            }
        }

        public override Hashtable ToHashtable()
        {
            return null;
        }

        #region Public Properties

        public RaceParticpant Driver
        {
            get { return driver_; }
            set { driver_ = value; }
        }

        public bool Prestaged
        {
            get { return prestaged_; }
            set
            {
                prestaged_ = value;
                NotifyPropertyChanged("Prestaged");
            }
        }

        public bool Staged
        {
            get { return staged_; }
            set
            {
                staged_ = value;
                NotifyPropertyChanged("Staged");
            }
        }
    
        public double ReactionTime
        {
            get { return reactionTime_; }
            set
            {
                reactionTime_ = value;
                NotifyPropertyChanged("ReactionTime");
            }
        }

        /// <summary>
        /// Only the list passed in is read and written; the instance it is called on plays no part.
        /// Times of 0 or less are skipped. Example: times 0.50, 0.40, 0.60 give fastest 0.40 and
        /// secondFastest 0.50, so the gaps become 0.10, -0.10 and 0.20, and the leader's negative
        /// gap is its margin over the runner-up.
        /// </summary>
        public void CalculateReactionGaps(List<DriverHeatModel> drivers)
        {
	        double fastest			= 0;
            int fastestIdx = -1;
            double secondFastest			= 0;

	        // determine winner and calculate gaps
	        for (int i = 0; i < drivers.Count; i++)
	        {
		        if (drivers[i].ReactionTime > 0) 
		        {
			        if (fastest == 0 || drivers[i].ReactionTime < fastest) 
			        {
				        // A new fastest pushes the old fastest down to second; on the first hit
				        // this copies 0, which the else branch later replaces.
				        secondFastest			= fastest;
				        fastest			= drivers[i].ReactionTime;
                        fastestIdx = i;
			        } 
			        else if (secondFastest == 0 || drivers[i].ReactionTime < secondFastest) 
			        {
				        secondFastest			= drivers[i].ReactionTime;
			        }
		        }
	        }

	        // update gaps
	        for (int i = 0; i < drivers.Count; i++)
	        {
                // A time tying the fastest goes to the else branch above and becomes
                // secondFastest, so a tied leader gets a gap of 0.
                if (i != fastestIdx)
				{
					if (drivers[i].ReactionTime > 0)
					{
						double fastestGap	= drivers[i].ReactionTime - fastest;
						drivers[i].ReactionTimeGap	= fastestGap;
					}
				}
                else if (secondFastest != 0) 
		        {
			        // With a single valid time secondFastest stays 0, and the leader's gap is left
			        // as it was.
			        drivers[i].ReactionTimeGap = fastest - secondFastest;
		        }
	        }
        }

        public double ReactionTimeGap
        {
            get { return reactionTimeGap_; }
            set
            {
                reactionTimeGap_ = value;
                NotifyPropertyChanged("ReactionTimeGap");
            }
        }

        /// <summary>
        /// Fills the first slot still at 0 and stores the trap time as this time plus all earlier
        /// segments. Example: segments 1.2, 0.8, 0, 0 and time 0.9 fill slot 2 with trap time 2.9.
        /// Returns the index written, which is the index SetSegmentGap and SetTrapGap take.
        /// </summary>
        public int AddSegmentTime(double time)
        {
            double trapTotal = time;
            for (int i = 0; i < segmentTimes_.Count; i++ )
            {
                if (segmentTimes_[i] == 0)
                {
                    segmentTimes_[i] = time;
                    NotifyPropertyChanged("SegmentTimes");
                    NotifyPropertyChanged("ReverseSegmentTimes");
                    trapTimes_[i] = trapTotal;
                    NotifyPropertyChanged("TrapTimes");
                    NotifyPropertyChanged("ReverseTrapTimes");
                    return i;
                }

                trapTotal += segmentTimes_[i];
            }

            // With every slot filled, the lists grow by one, and trapTotal already holds the sum
            // of all earlier segments.
            segmentTimes_.Add(time);
            NotifyPropertyChanged("SegmentTimes");
            NotifyPropertyChanged("ReverseSegmentTimes");
            trapTimes_.Add(trapTotal);
            NotifyPropertyChanged("TrapTimes");
            NotifyPropertyChanged("ReverseTrapTimes");
            return segmentTimes_.Count - 1;
        }

        /// <summary>
        /// For each racer with a time at trapIdx, the leader is the best time among the other
        /// racers, so the racer in front is measured against the runner-up and gets a negative gap.
        /// Example: 3.1, 3.0, 3.4 give gaps 0.1, -0.1, 0.4. A racer with no rival time keeps its
        /// old gap.
        /// </summary>
        public void SetTrapGap(List<DriverHeatModel> drivers, int trapIdx)
        {
            // update gaps
            for (int i = 0; i < drivers.Count; i++)
            {
                if (drivers[i].TrapTimes.Count > trapIdx && drivers[i].TrapTimes[trapIdx] > 0)
                {
                    // find leader
                    double leaderTime = 0;
                    for (int idx = 0; idx < drivers.Count; idx++)
                    {
                        if (i == idx)
                            continue;

                        if (drivers[idx].TrapTimes.Count > trapIdx && drivers[idx].TrapTimes[trapIdx] > 0)
                        {
                            if (leaderTime == 0 || drivers[idx].TrapTimes[trapIdx] < leaderTime)
                            {
                                leaderTime = drivers[idx].TrapTimes[trapIdx];
                            }
                        }
                    }

                    // set gap
                    if (leaderTime != 0)
                    {
                        double gap = drivers[i].TrapTimes[trapIdx] - leaderTime;
                        // Appends when the gap list is shorter than the trap list, as after
                        // AddSegmentTime has grown the trap times past the initial slots.
                        if (drivers[i].trapGapTimes_.Count > trapIdx)
                            drivers[i].trapGapTimes_[trapIdx] = gap;
                        else
                            drivers[i].trapGapTimes_.Add(gap);

                        // Raised on the racer whose gap changed, not on the instance the method
                        // was called on.
                        drivers[i].NotifyPropertyChanged("TrapTimesGap");
                        drivers[i].NotifyPropertyChanged("ReverseTrapTimesGap");
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same leader rule as SetTrapGap, applied to single segment times rather than
        /// running trap times.
        /// </summary>
        public void SetSegmentGap(List<DriverHeatModel> drivers, int segmentIdx)
        {
            // update gaps
            for (int i = 0; i < drivers.Count; i++)
            {
                if (drivers[i].SegmentTimes.Count > segmentIdx && drivers[i].SegmentTimes[segmentIdx] > 0)
                {
                    // find leader
                    double leaderTime = 0;
                    for (int idx = 0; idx < drivers.Count; idx++)
                    {
                        if (i == idx)
                            continue;

                        if (drivers[idx].SegmentTimes.Count > segmentIdx && drivers[idx].SegmentTimes[segmentIdx] > 0)
                        {
                            if (leaderTime == 0 || drivers[idx].SegmentTimes[segmentIdx] < leaderTime)
                            {
                                leaderTime = drivers[idx].SegmentTimes[segmentIdx];
                            }
                        }
                    }

                    // set gap
                    if (leaderTime != 0)
                    {
                        double gap = drivers[i].SegmentTimes[segmentIdx] - leaderTime;
                        if (drivers[i].segmentGapTimes_.Count > segmentIdx)
                            drivers[i].segmentGapTimes_[segmentIdx] = gap;
                        else
                            drivers[i].segmentGapTimes_.Add(gap);

                        drivers[i].NotifyPropertyChanged("SegmentTimesGap");
                        drivers[i].NotifyPropertyChanged("ReverseSegmentTimesGap");
                    }
                }
            }
        }

        public List<double> SegmentTimesGap
        {
            get { return segmentGapTimes_; }
        }
        /// <summary>
        /// The reverse views reverse a copy, so the stored list keeps its order; JsonIgnore keeps
        /// these derived lists out of the serialized form.
        /// </summary>
        [JsonIgnore]
        public List<double> ReverseSegmentTimesGap
        {
            get
            {
                List<double> reverse = new List<double>(SegmentTimesGap);
                reverse.Reverse();
                return reverse;
            }
        }

        public List<double> SegmentTimes
        {
            get { return segmentTimes_; }
        }
        [JsonIgnore]
        public List<double> ReverseSegmentTimes
        {
            get
            {
                List<double> reverse = new List<double>(SegmentTimes);
                reverse.Reverse();
                return reverse;
            }
        }
        public List<double> TrapTimesGap
        {
            get { return trapGapTimes_; }
        }
        [JsonIgnore]
        public List<double> ReverseTrapTimesGap
        {
            get
            {
                List<double> reverse = new List<double>(TrapTimesGap);
                reverse.Reverse();
                return reverse;
            }
        }

        public List<double> TrapTimes
        {
            get { return trapTimes_; }
        }
        [JsonIgnore]
        public List<double> ReverseTrapTimes
        {
            get
            {
                List<double> reverse = new List<double>(TrapTimes);
                reverse.Reverse();
                return reverse;
            }
        }

        public RaceModel RaceModel
        {
            get { return raceModel_; }
            set 
            { 
                raceModel_ = value;

                // A stored breakout of 0 counts as unset and is seeded from the race's breakout
                // type: NONE keeps 0, FIXED takes the race's fixed index, and any other type takes
                // Driver.Driver.DefaultBreakoutTime.
                if (driver_.LastBreakoutTime == 0)
                {
                    switch (raceModel_.BreakoutType)
                    {
                        case (BreakoutType.NONE):
                            driver_.LastBreakoutTime = 0;
                            break;
                        case (BreakoutType.FIXED):
                            driver_.LastBreakoutTime = raceModel_.BreakoutFixedIndexTime;
                            break;
                        default:
                            driver_.LastBreakoutTime = Driver.Driver.DefaultBreakoutTime;
                            break;
                    }
                }

                // Copies the result into this heat, and that setter writes it back to
                // driver_.LastBreakoutTime.
                BreakoutTimeInternal = driver_.LastBreakoutTime;

                NotifyPropertyChanged("RaceModel");
            }
        }

        /// <summary>
        /// Speed is lane length over time, multiplied by the track scale; a time of 0 or less
        /// returns 0 instead of dividing. Needs raceModel_ set and lane_ to be a valid lane index.
        /// </summary>
        double CalculateFPS(double time)
        {
            if (time > 0)
            {
                return raceModel_.TrackModel.Lanes[lane_].Length / time * raceModel_.TrackModel.Scale;
            }
            return 0;
        }

        public void SetFinishTime()
        {
            if (driver_ != null)
            {
                double totalTime = 0;
                // Unfilled slots are 0, so summing every slot gives the time over the recorded
                // segments.
                for (int i = 0; i < segmentTimes_.Count; i++)
                {
                    totalTime += segmentTimes_[i];
                }

                FinishTime = totalTime;
                // A finish at or under a positive breakout disqualifies. Example: breakout 9.50
                // and finish 9.42 set IsDQ, and BreakoutDelta reads -0.08.
                if (BreakoutTime > 0 && FinishTime <= BreakoutTime)
                {
                    // Under ADAPTIVE, a racer with BreakoutAdjustTime gets the broken time as
                    // LastBreakoutTime. A later RaceModel assignment for that racer keeps it,
                    // because it is no longer 0.
                    if (raceModel_.BreakoutType == BreakoutType.ADAPTIVE && driver_.Driver.BreakoutAdjustTime)
                    {
                        driver_.LastBreakoutTime = FinishTime;
                    }

                    IsDQ = true;
                }

                // Reads ReactionTime as it stands, so the reaction counts only if it was recorded
                // first.
                TotalTime = FinishTime + ReactionTime;
            }
        }

        /// <summary>
        /// Negative when the racer ran under the breakout; 0 until a finish time exists.
        /// </summary>
        [JsonIgnore]
        public double BreakoutDelta 
        { 
            get
            {
                if (FinishTime > 0)
                {
                    return FinishTime - BreakoutTime;
                }
                return 0;
            }
        }
        
        public double TotalTime
        {
            get { return totalTime_; }
            set
            {
                totalTime_ = value;
                NotifyPropertyChanged("TotalTime");
            }
        }

        public double FinishTime
        {
            get { return finishTime_; }
            set
            {
                finishTime_ = value;
                // Also raises the names computed from the finish time, so bound views refresh
                // them.
                NotifyPropertyChanged("FinishTime");
                NotifyPropertyChanged("BrokeOut");
                NotifyPropertyChanged("BreakoutDelta");
                NotifyPropertyChanged("MPH");
                NotifyPropertyChanged("KPH");
                NotifyPropertyChanged("FPS");
            }
        }

        /// <summary>
        /// Uses the same winner and gap rule as CalculateReactionGaps, applied to finish times. The
        /// winner's FinishTimeGap is its negative margin over second place; the others get their
        /// positive deficit.
        /// </summary>
        public void CalculateFinishGaps(List<DriverHeatModel> drivers)
        {
	        double fastest			= 0;
            int fastestIdx = -1;
            double secondFastest	= 0;

	        // determine winner and calculate gaps
	        for (int i = 0; i < drivers.Count; i++)
	        {
		        if (drivers[i].FinishTime > 0) 
		        {
			        if (fastest == 0 || drivers[i].FinishTime < fastest) 
			        {
				        secondFastest			= fastest;
				        fastest			= drivers[i].FinishTime;
                        fastestIdx              = i;
			        } 
			        else if (secondFastest == 0 || drivers[i].FinishTime < secondFastest) 
			        {
				        secondFastest			= drivers[i].FinishTime;
			        }
		        }
	        }

	        // update gaps
	        for (int i = 0; i < drivers.Count; i++)
	        {
                if (i != fastestIdx)
				{
					if (drivers[i].FinishTime > 0)
					{
						double fastestGap	= drivers[i].FinishTime - fastest;
						drivers[i].FinishTimeGap	= fastestGap;
					}
				}
                else if (secondFastest != 0) 
		        {
			        drivers[i].FinishTimeGap = fastest - secondFastest;
		        }
	        }
        }

        public double WinMargin
        {
            get { return winMargin_; }
            set
            {
                winMargin_ = value;
                NotifyPropertyChanged("WinMargin");
            }
        }

        public double FinishTimeGap
        {
            get { return gap_; }
            set
            {
                gap_ = value;
                NotifyPropertyChanged("FinishTimeGap");
            }
        }

        public bool IsFalseStart
        {
            get { return falseStart_; }
            set
            {
                falseStart_ = value;
                NotifyPropertyChanged("IsFalseStart");

                // IsDQ always follows the false-start flag, so clearing a false start also clears
                // a disqualification set by SetFinishTime.
                IsDQ = value;
            }
        }
        /// <summary>
        /// Raises a change for a name no property here has, so listeners can react to a state
        /// change in general.
        /// </summary>
        public void NotifyStateChangeEvent()
        {
            NotifyPropertyChanged("StateChangeEvent");
        }

        public bool IsDQ
        {
            get { return dq_; }
            set
            {
                dq_ = value;
                NotifyPropertyChanged("IsDQ");
            }
        }

        public int Lane
        {
            get { return lane_; }
            set { lane_ = value; }
        }

        public bool IsWinner
        {
            get { return win_; }
            set
            {
                win_ = value;
                NotifyPropertyChanged("IsWinner");
            }
        }

        /// <summary>
        /// Writing this also overwrites the racer's LastBreakoutTime, which keeps the two in step.
        /// </summary>
        [JsonIgnore]
        public double BreakoutTimeInternal
        {
            get { return breakoutTime_; }
            set
            {
                driver_.LastBreakoutTime = value;
                breakoutTime_ = value;
                NotifyPropertyChanged("BreakoutTimeInternal");
                NotifyPropertyChanged("BreakoutTime");
            }
        }

        [JsonIgnore]
        public double BreakoutTime
        {
            get { return BreakoutTimeInternal; }
        }

        /// <summary>
        /// True only for a finish strictly under a positive breakout with no false start.
        /// </summary>
        [JsonIgnore]
        public bool BrokeOut
        {
            get
            {
                if (!IsFalseStart && FinishTime > 0 && BreakoutTime > 0 && finishTime_ < BreakoutTime)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// lane_ is zero-based; this gives the one-based lane for display.
        /// </summary>
        [JsonIgnore]
        public int LaneNumber
        {
            get { return lane_ + 1; }
        }

        #endregion Public Properties
    }
}
