/*
 * Defines event argument classes, one per kind of race change, ranging from a single lap count or
 * race time to a full per-driver snapshot. Each class copies its constructor arguments into public
 * readonly fields, so a receiver reads the fields directly and cannot reassign them after
 * construction. Model and list fields hold references to the caller's objects, so later changes to
 * those objects are visible through the event argument.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace RaceCoordinator
{
    /// <summary>
    /// The lap count is held as a double, so a fractional value passes through unchanged.
    /// </summary>
    public class RaceLapsChangedEventArgs : EventArgs
    {
        public readonly double raceLaps_;

        public RaceLapsChangedEventArgs(double raceLaps)
        {
            raceLaps_ = raceLaps;
        }
    }

    /// <summary>
    /// The only class here that also exposes its value through a property; RaceTime returns the
    /// same field.
    /// </summary>
    public class RaceTimeChangedEventArgs : EventArgs
    {
        public readonly double raceTime_;

        public RaceTimeChangedEventArgs(double raceTime)
        {
            raceTime_ = raceTime;
        }

        public double RaceTime { get { return raceTime_; } }
    }

    /// <summary>
    /// Carries four groups of name, nickname and value: the record lap, the record score, the best
    /// lap and the best heat lap, in the same order as the constructor parameters.
    /// </summary>
    public class RaceStatsChangedEventArgs : EventArgs
    {
        public readonly string recordName_;
        public readonly string recordNickname_;
        public readonly double recordLapTime_;
        public readonly string recordScoreName_;
        public readonly string recordScoreNickname_;
        public readonly double recordScore_;
        public readonly string bestName_;
        public readonly string bestNickname_;
        public readonly double bestLapTime_;
        public readonly string bestHeatName_;
        public readonly string bestHeatNickname_;
        public readonly double bestHeatLapTime_;

        /// <summary>
        /// The twelve arguments repeat a string, string, double pattern, so swapping a name and a
        /// nickname still compiles; callers must keep the name before the nickname in each group.
        /// </summary>
        public RaceStatsChangedEventArgs(
            string recordName, string recordNickname, double recordLapTime,
            string recordScoreName, string recordScoreNickname, double recordScore,
            string bestName, string bestNickname, double bestLapTime,
            string bestHeatName, string bestHeatNickname, double bestHeatLapTime)
        {
            recordName_ = recordName;
            recordNickname_ = recordNickname;
            recordLapTime_ = recordLapTime;
            recordScoreName_ = recordScoreName;
            recordScoreNickname_ = recordScoreNickname;
            recordScore_ = recordScore;
            bestName_ = bestName;
            bestNickname_ = bestNickname;
            bestLapTime_ = bestLapTime;
            bestHeatName_ = bestHeatName;
            bestHeatNickname_ = bestHeatNickname;
            bestHeatLapTime_ = bestHeatLapTime;
        }
    }

    public class EndHeatValueChangedEventArgs : EventArgs
    {
        public readonly double endValue_;

        public EndHeatValueChangedEventArgs(double endValue)
        {
            endValue_ = endValue;
        }
    }

    /// <summary>
    /// Passes the TrackModel by reference, so receivers see the sender's track object, not a copy
    /// of it.
    /// </summary>
    public class TrackChangedEventArgs : EventArgs
    {
        public readonly TrackModel track_;

        public TrackChangedEventArgs(TrackModel track)
        {
            track_ = track;
        }
    }

    public class RaceFilterChangedEventArgs : EventArgs
    {
        public readonly string raceFilter_;

        public RaceFilterChangedEventArgs(string raceFilter)
        {
            raceFilter_ = raceFilter;
        }
    }

    public class RaceNameChangedEventArgs : EventArgs
    {
        public readonly string raceName_;

        public RaceNameChangedEventArgs(string raceName)
        {
            raceName_ = raceName;
        }
    }

    /// <summary>
    /// Heat number, heat count and group are stored as given; nothing checks that heatNumber_ lies
    /// within numHeats_.
    /// </summary>
    public class HeatChangedEventArgs : EventArgs
    {
        public readonly int heatNumber_;
        public readonly int numHeats_;
        public readonly int groupNumber_;

        public HeatChangedEventArgs(int heatNumber, int numHeats, int groupNumber)
        {
            heatNumber_ = heatNumber;
            numHeats_ = numHeats;
            groupNumber_ = groupNumber;
        }
    }

    /// <summary>
    /// Carries only the heat number, unlike HeatChangedEventArgs, which also has the heat count and
    /// group.
    /// </summary>
    public class HeatNumberChangedEventArgs : EventArgs
    {
        public readonly int heatNumber_;

        public HeatNumberChangedEventArgs(int heatNumber)
        {
            heatNumber_ = heatNumber;
        }
    }

    /// <summary>
    /// The state is passed as a string held in raceStateImageURI_, not as an image object.
    /// </summary>
    public class RaceStateChangedEventArgs : EventArgs
    {
        public readonly string raceStateImageURI_;

        public RaceStateChangedEventArgs(string stateImageURI)
        {
            raceStateImageURI_ = stateImageURI;
        }
    }

    /// <summary>
    /// Pairs a RaceParticpant with a lane number and a LaneModel; the constructor order is driver,
    /// laneNumber, lane.
    /// </summary>
    public class NextHeatDriverChangedEventArgs : EventArgs
    {
        public readonly RaceParticpant driver_;
        public readonly int laneNumber_;
        public readonly LaneModel lane_;

        public NextHeatDriverChangedEventArgs(RaceParticpant driver, int laneNumber, LaneModel lane)
        {
            driver_ = driver;
            laneNumber_ = laneNumber;
            lane_ = lane;
        }
    }

    /// <summary>
    /// The parameter order differs from NextHeatDriverChangedEventArgs: here the lane number comes
    /// last, after sitOutNumber and the LaneModel. Both ints accept any int, so a call with the two
    /// swapped still compiles.
    /// </summary>
    public class OnDeckDriverChangedEventArgs : EventArgs
    {
        public readonly RaceParticpant driver_;
        public readonly int sitOutNumber_;
        public readonly LaneModel lane_;
        public readonly int laneNumber_;

        public OnDeckDriverChangedEventArgs(RaceParticpant driver, int sitOutNumber, LaneModel lane, int laneNumber)
        {
            driver_ = driver;
            sitOutNumber_ = sitOutNumber;
            lane_ = lane;
            laneNumber_ = laneNumber;
        }
    }

    /// <summary>
    /// One standings row of name, score and position; the score is a double, so fractional points
    /// are kept.
    /// </summary>
    public class TeamChangedEventArgs : EventArgs
    {
        public readonly string name_;
        public readonly double score_;
        public readonly int position_;

        public TeamChangedEventArgs(string name, double score, int position)
        {
            name_ = name; 
            score_ = score;
            position_ = position;      
        }
    }

    /// <summary>
    /// Holds the same values as TeamChangedEventArgs plus a race count and a nickname; numRaces
    /// comes first in the constructor.
    /// </summary>
    public class SeasonDriverChangedEventArgs : EventArgs
    {
        public readonly int numRaces_;
        public readonly string name_;
        public readonly string nickname_;
        public readonly double score_;
        public readonly int position_;

        public SeasonDriverChangedEventArgs(int numRaces, string name, string nickname, double score, int position)
        {
            numRaces_ = numRaces;
            name_ = name;
            nickname_ = nickname;
            score_ = score;
            position_ = position;
        }
    }

    /// <summary>
    /// Per-driver snapshot of 36 values: heat data, totals, lane and record data, and the fuel,
    /// tire wear, black flag and state indicators. Several image values arrive as strings, while
    /// the fuel, tire wear and black flag indicator images arrive as lists of BitmapFrame.
    /// </summary>
    public class DriverChangedEventArgs : EventArgs
    {
        public readonly DriverHeatData heatDriver_;
        public readonly int group_ ;
        public readonly int laneNumber_;
        public readonly double laneLength_;
        public readonly double trackScale_;
        public readonly int position_;
        public readonly double standingValue_;
        public readonly double totalLaps_;
        public readonly double totalTime_;
        public readonly double totalExtendedTime_;
        public readonly LaneModel lane_;
        public readonly string teamName_;
        public readonly string perfSelfImage_;
        public readonly string perfHeatImage_;
        public readonly string perfTrackImage_;
        public readonly string driftLapImage_;
        public readonly string recordLaneName_;
        public readonly string recordLaneNickname_;
        public readonly double recordLaneLapTime_;
        public readonly string bestLaneName_;
        public readonly string bestLaneNickname_;
        public readonly double bestLaneLapTime_;
        /// <summary>
        /// The deslot count is carried as a string, not as a number.
        /// </summary>
        public readonly string deslotCount_;
        public readonly double fuelLevel_;
        public readonly double fuelCapacity_;
        /// <summary>
        /// The list itself is shared with the caller, so frames added or removed there also show up
        /// here.
        /// </summary>
        public readonly List<BitmapFrame> fuelImages_;
        public readonly double tireWearPct_;
        public readonly double tireWearRecoveryTime_;
        public readonly List<BitmapFrame> tireWearImages_;
        public readonly double blackFlagPenalty_;
        public readonly int blackFlagTolerance_;
        public readonly int blackFlagPenaltyTotal_;
        public readonly string blackFlagImage_;
        public readonly double blackFlagMaxPenalty_;
        public readonly List<BitmapFrame> blackFlagIndicatorImages_;
        public readonly string driverStateImage_;

        /// <summary>
        /// The parameter order differs from the field order above. group comes second, and the
        /// black flag values start with blackFlagPenaltyTotal (int), followed by blackFlagPenalty
        /// (double) and blackFlagTolerance (int). An int argument placed in the double
        /// blackFlagPenalty slot still compiles, so callers must follow this order exactly.
        /// </summary>
        public DriverChangedEventArgs(
            DriverHeatData heatDriver,int group, double standingValue, double totalLaps, double totalTime, double totalExtendedTime, 
            int laneNumber, double laneLength, double trackScale, int position, LaneModel lane, string teamName,
            string perfSelfImage, string perfHeatImage, string perfTrackImage, string driftLapImage,
            string recordLaneName, string recordLaneNickname, double recordLaneLapTime,
            string bestLaneName, string bestLaneNickname, double bestLaneLapTime, string deslotCount,
            double fuelLevel, double fuelCapacity, List<BitmapFrame> fuelImages,
            double tireWearPct, double tireWearRecoveryTime, List<BitmapFrame> tireWearImages,
            int blackFlagPenaltyTotal, double blackFlagPenalty, int blackFlagTolerance, string blackFlagImage, 
            double blackFlagMaxPenalty, List<BitmapFrame> blackFlagIndicatorImages, 
            string driverStateImage)
        {
            group_ = group;
            heatDriver_ = heatDriver;
            standingValue_ = standingValue;
            totalLaps_ = totalLaps;
            totalTime_ = totalTime;
            totalExtendedTime_ = totalExtendedTime;
            laneNumber_ = laneNumber;
            laneLength_ = laneLength;
            trackScale_ = trackScale;
            position_ = position;
            lane_ = lane;
            teamName_ = teamName;
            perfSelfImage_ = perfSelfImage;
            perfHeatImage_ = perfHeatImage;
            perfTrackImage_ = perfTrackImage;
            driftLapImage_ = driftLapImage;
            recordLaneName_ = recordLaneName;
            recordLaneNickname_ = recordLaneNickname;
            recordLaneLapTime_ = recordLaneLapTime;
            bestLaneName_ = bestLaneName;
            bestLaneNickname_ = bestLaneNickname;
            bestLaneLapTime_ = bestLaneLapTime;
            deslotCount_ = deslotCount;
            fuelLevel_ = fuelLevel;
            fuelCapacity_ = fuelCapacity;
            fuelImages_ = fuelImages;
            tireWearPct_ = tireWearPct;
            tireWearRecoveryTime_ = tireWearRecoveryTime;
            tireWearImages_ = tireWearImages;
            blackFlagPenaltyTotal_ = blackFlagPenaltyTotal;
            blackFlagPenalty_ = blackFlagPenalty;
            blackFlagTolerance_ = blackFlagTolerance;
            blackFlagImage_ = blackFlagImage;
            blackFlagMaxPenalty_ = blackFlagMaxPenalty;
            blackFlagIndicatorImages_ = blackFlagIndicatorImages;
            driverStateImage_ = driverStateImage;
        }
    }
}
