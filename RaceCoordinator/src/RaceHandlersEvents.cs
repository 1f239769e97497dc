/*
 * Publishes race changes to subscribers through public events, each raised by a matching Notify
 * method that wraps its arguments in an event-args object and invokes the event with this instance
 * as sender. Other code calls these Notify methods to push updates out, and RaceHandlers keeps no
 * race state of its own, so every value a handler sees comes from the call that raised it. Five
 * driver events share DriverChangedEventArgs and one long parameter list and differ only in which
 * event fires. RaceStateData is a separate holder of fuel and throttle values exposed as public
 * fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace RaceCoordinator
{
    /// <summary>
    /// Handlers run synchronously on the thread that calls a Notify method, in the order they
    /// subscribed. A slow handler therefore delays the caller, and an exception thrown by one
    /// handler propagates out of the Notify call and skips the handlers after it.
    /// </summary>
    public class RaceHandlers
    {
		//
		// Handler events exposed publicly
		//
		public delegate void DriverChangedEventHandler(object o, DriverChangedEventArgs e);
		/// <summary>
		/// Raised by NotifyDriverChanged. This event and the four others typed with
		/// DriverChangedEventArgs carry the same driver snapshot, so a subscriber can tell them
		/// apart only by which event it attached to.
		/// </summary>
		public event DriverChangedEventHandler DriverChanged_;

		public delegate void DriverPositionChangedEventHandler(object o, DriverChangedEventArgs e);
		public event DriverPositionChangedEventHandler DriverPositionChanged_;

		public delegate void DriverGroupPositionChangedEventHandler(object o, DriverChangedEventArgs e);
		public event DriverGroupPositionChangedEventHandler DriverGroupPositionChanged_;

		public delegate void DriverTeamPositionChangedEventHandler(object o, TeamChangedEventArgs e);
		/// <summary>
		/// Raised by NotifyDriverTeamPositionChanged with a position as the third value.
		/// DriverTeamChanged_ uses the same TeamChangedEventArgs but is given an index in that
		/// slot, so handlers should not assume the number means the same thing on both events.
		/// </summary>
		public event DriverTeamPositionChangedEventHandler DriverTeamPositionChanged_;

		public delegate void DriverTeamChangedEventHandler(object o, TeamChangedEventArgs e);
		public event DriverTeamChangedEventHandler DriverTeamChanged_;

		public delegate void DriverSeasonLeaderChangedEventHandler(object o, SeasonDriverChangedEventArgs e);
		/// <summary>
		/// Unlike the driver events, this carries only a season summary (count, name, nickname,
		/// score, position) in SeasonDriverChangedEventArgs, and it is raised from
		/// NotifySeasonPositionChanged.
		/// </summary>
		public event DriverSeasonLeaderChangedEventHandler DriverSeasonLeaderChanged_;

		public delegate void DriverSeasonRaceLeaderChangedEventHandler(object o, DriverChangedEventArgs e);
		/// <summary>
		/// Raised by NotifyRaceSeasonPositionChanged, not by NotifySeasonPositionChanged, and it
		/// carries the full driver snapshot rather than the season summary.
		/// </summary>
		public event DriverSeasonRaceLeaderChangedEventHandler DriverSeasonRaceLeaderChanged_;

		public delegate void DriverOverallPositionChangedEventHandler(object o, DriverChangedEventArgs e);
		public event DriverOverallPositionChangedEventHandler DriverOverallPositionChanged_;

		public delegate void NextHeatDriverChangedEventHandler(object o, NextHeatDriverChangedEventArgs e);
		public event NextHeatDriverChangedEventHandler NextHeatDriverChanged_;

		public delegate void OnDeckDriverChangedEventHandler(object o, OnDeckDriverChangedEventArgs e);
		public event OnDeckDriverChangedEventHandler OnDeckDriverChanged_;

		public delegate void RaceStatsChangedEventHandler(object o, RaceStatsChangedEventArgs e);
		public event RaceStatsChangedEventHandler RaceStatsChanged_;

		public delegate void TrackChangedEventHandler(object o, TrackChangedEventArgs e);
		public event TrackChangedEventHandler TrackChanged_;

		public delegate void EndHeatValueChangedEventHandler(object o, EndHeatValueChangedEventArgs e);
		public event EndHeatValueChangedEventHandler EndHeatValueChanged_;

		public delegate void RaceTimeChangedEventHandler(object o, RaceTimeChangedEventArgs e);
		public event RaceTimeChangedEventHandler RaceTimeChanged_;

		public delegate void RaceLapsChangedEventHandler(object o, RaceLapsChangedEventArgs e);
		public event RaceLapsChangedEventHandler RaceLapsChanged_;

		public delegate void RaceFilterChangedEventHandler(object o, RaceFilterChangedEventArgs e);
		public event RaceFilterChangedEventHandler RaceFilterChanged_;

		public delegate void RaceNameChangedEventHandler(object o, RaceNameChangedEventArgs e);
		public event RaceNameChangedEventHandler RaceNameChanged_;

		public delegate void HeatChangedEventHandler(object o, HeatChangedEventArgs e);
		public event HeatChangedEventHandler HeatChanged_;

		public delegate void RaceStateChangedEventHandler(object o, RaceStateChangedEventArgs e);
		/// <summary>
		/// Subscribers receive only the URI string passed to NotifyRaceStateChanged, not a state
		/// value they could compare.
		/// </summary>
		public event RaceStateChangedEventHandler RaceStateChanged_;

		// Notification event functions
		//
		public void NotifyRaceTimeChanged( double time )
        {
			// The null check skips raising when no handler is attached, because invoking a null
			// event field would throw NullReferenceException. Every Notify method below follows
			// this same check-then-invoke pattern.
			if (RaceTimeChanged_ != null)
			{
				// The args object is created only inside the check, so nothing is allocated while
				// the event has no subscribers.
				RaceTimeChanged_(this, new RaceTimeChangedEventArgs( time ));
			}
        }

		public void NotifyRaceLapsChanged( double laps )
        {
			if (RaceLapsChanged_ != null)
			{
				RaceLapsChanged_(this, new RaceLapsChangedEventArgs( laps ));
			}
        }

		/// <summary>
		/// The TrackModel is handed to the args object as given, and no null check is made on the
		/// track itself.
		/// </summary>
		public void NotifyTrackChanged(TrackModel track)
		{
			if (TrackChanged_ != null)
			{
				TrackChanged_(this, new TrackChangedEventArgs(track));
			}
		}

		public void NotifyEndHeatValueChanged(double endValue)
		{
			if (EndHeatValueChanged_ != null)
			{
				EndHeatValueChanged_(this, new EndHeatValueChangedEventArgs(endValue));
			}
		}

		/// <summary>
		/// Takes twelve values in four groups of name, nickname and number: the record lap, the
		/// record score, the best lap and the best heat lap. They are forwarded by position, so
		/// swapping two arguments of the same type at a call site still compiles and mislabels the
		/// stats.
		/// </summary>
		public void NotifyRaceStatsChanged(string recordName, string recordNickname, double recordLapTime, 
			string recordScoreName, string recordScoreNickname, double recordScore,
			string bestName, string bestNickname, double bestLapTime,
			string bestHeatName, string bestHeatNickname, double bestHeatLapTime )
        {
			if (RaceStatsChanged_ != null)
			{
				RaceStatsChanged_(this, new RaceStatsChangedEventArgs( 
					recordName, recordNickname, recordLapTime, recordScoreName, recordScoreNickname, recordScore,
					bestName, bestNickname, bestLapTime, bestHeatName, bestHeatNickname, bestHeatLapTime ));
			}
		}

		/// <summary>
		/// Passes the image URI through unchanged, so an empty or null string reaches handlers as
		/// is.
		/// </summary>
		public void NotifyRaceStateChanged( string stateImageURI )
        {
			if (RaceStateChanged_ != null)
			{
				RaceStateChanged_(this, new RaceStateChangedEventArgs( stateImageURI ));
			}
        }

		/// <summary>
		/// The filter string is forwarded as given, with no parsing or validation here.
		/// </summary>
		public void NotifyRaceFilterChanged( string filter )
        {
			if (RaceFilterChanged_ != null)
			{
				RaceFilterChanged_(this, new RaceFilterChangedEventArgs( filter ));
			}
        }

		public void NotifyRaceNameChanged( string raceName )
        {
			if (RaceNameChanged_ != null)
			{
				RaceNameChanged_(this, new RaceNameChangedEventArgs( raceName ));
			}
        }

		/// <summary>
		/// Sends the heat number, the total heat count and the group number in one event, so a
		/// subscriber can show, for example, heat 3 of 8 in group 2 without further calls.
		/// </summary>
		public void NofityHeatChanged( int heatNumber, int numHeats, int groupNumber )
        {
			if (HeatChanged_ != null)
			{
				HeatChanged_(this, new HeatChangedEventArgs( heatNumber, numHeats, groupNumber ));
			}
        }

		/// <summary>
		/// Takes the whole driver snapshot in one call: heat data, standing and totals, lane
		/// geometry, display image paths, lane records, and fuel, tire wear and black-flag values
		/// with their frame lists. The order must match the DriverChangedEventArgs constructor
		/// exactly. Many neighbouring parameters share a type (totalLaps, totalTime and
		/// totalExtendedTime are all double), so a swap would compile without error. deslotCount
		/// arrives as a string, not a number.
		/// </summary>
		public void NotifyDriverChanged(DriverHeatData heatDriver, int group, double standingValue,
			double totalLaps, double totalTime, double totalExtendedTime, int laneNumber, double laneLength, double trackScale, int position, LaneModel lane, string teamName, 
			string perfSelfImage, string perfHeatImage, string perfTrackImage, string driftLapImage,
			string recordLaneName, string recordLaneNickname, double recordLaneLapTime, string bestLaneName, string bestLaneNickname, double bestLaneLapTime, 
			string deslotCount, double fuelLevel, double fuelCapacity, List<BitmapFrame> fuelImages, double tireWearPct, double tireWearRecoveryTime, List<BitmapFrame> tireWearImages,
			int blackFlagPenaltyTotal, double blackFlagPenalty, int blackFlagTolerance, string blackFlagImage, double blackFlagMaxPenalty, List<BitmapFrame> blackFlagIndicatorImages,
			string driverStateImage )
        {
			if (DriverChanged_ != null)
			{
				DriverChanged_(this, new DriverChangedEventArgs(heatDriver, group, standingValue, 
					totalLaps, totalTime, totalExtendedTime, laneNumber, laneLength, trackScale, position, lane, teamName, 
					perfSelfImage, perfHeatImage, perfTrackImage, driftLapImage, 
					recordLaneName, recordLaneNickname, recordLaneLapTime, bestLaneName, bestLaneNickname, bestLaneLapTime,
					deslotCount, fuelLevel, fuelCapacity, fuelImages, tireWearPct, tireWearRecoveryTime, tireWearImages,
					blackFlagPenaltyTotal, blackFlagPenalty, blackFlagTolerance, blackFlagImage, blackFlagMaxPenalty, blackFlagIndicatorImages,
					driverStateImage));
			}
        }

		/// <summary>
		/// This method has the same parameters and builds the args the same way as
		/// NotifyDriverChanged; only the event raised differs. Changing the argument list means
		/// repeating the change in all five driver notify methods and in the args constructor.
		/// </summary>
		public void NotifyDriverPositionChanged(DriverHeatData heatDriver, int group, double standingValue,  
			double totalLaps, double totalTime, double totalExtendedTime, int laneNumber, double laneLength, double trackScale, int position, LaneModel lane, string teamName, 
			string perfSelfImage, string perfHeatImage, string perfTrackImage, string driftLapImage, 
			string recordLaneName, string recordLaneNickname, double recordLaneLapTime, string bestLaneName, string bestLaneNickname, double bestLaneLapTime,
			string deslotCount, double fuelLevel, double fuelCapacity, List<BitmapFrame> fuelImages, double tireWearPct, double tireWearRecoveryTime, List<BitmapFrame> tireWearImages,
			int blackFlagPenaltyTotal, double blackFlagPenalty, int blackFlagTolerance, string blackFlagImage, double blackFlagMaxPenalty, List<BitmapFrame> blackFlagIndicatorImages,
			string driverStateImage)
        {
			if (DriverPositionChanged_ != null)
			{
				DriverPositionChanged_(this, new DriverChangedEventArgs(heatDriver, group, standingValue, 
					totalLaps, totalTime, totalExtendedTime, laneNumber, laneLength, trackScale, position, lane, teamName, 
					perfSelfImage, perfHeatImage, perfTrackImage, driftLapImage, 
					recordLaneName, recordLaneNickname, recordLaneLapTime, bestLaneName, bestLaneNickname, bestLaneLapTime,
					deslotCount, fuelLevel, fuelCapacity, fuelImages, tireWearPct, tireWearRecoveryTime, tireWearImages,
					blackFlagPenaltyTotal, blackFlagPenalty, blackFlagTolerance, blackFlagImage, blackFlagMaxPenalty, blackFlagIndicatorImages,
					driverStateImage ));
			}
        }

		/// <summary>
		/// The caller supplies both group and position, and nothing here checks that they agree
		/// before the event is raised.
		/// </summary>
		public void NotifyDriverGroupPositionChanged(DriverHeatData heatDriver, int group, double standingValue,
			double totalLaps, double totalTime, double totalExtendedTime, int laneNumber, double laneLength, double trackScale, int position, LaneModel lane, string teamName, 
			string perfSelfImage, string perfHeatImage, string perfTrackImage, string driftLapImage,
			string recordLaneName, string recordLaneNickname, double recordLaneLapTime, string bestLaneName, string bestLaneNickname, double bestLaneLapTime,
			string deslotCount, double fuelLevel, double fuelCapacity, List<BitmapFrame> fuelImages, double tireWearPct, double tireWearRecoveryTime, List<BitmapFrame> tireWearImages,
			int blackFlagPenaltyTotal, double blackFlagPenalty, int blackFlagTolerance, string blackFlagImage, double blackFlagMaxPenalty, List<BitmapFrame> blackFlagIndicatorImages,
			string driverStateImage)
        {
			if (DriverGroupPositionChanged_ != null)
			{
				DriverGroupPositionChanged_(this, new DriverChangedEventArgs(heatDriver, group, standingValue, totalLaps, totalTime, totalExtendedTime, laneNumber, laneLength, trackScale, position, lane, teamName, 
					perfSelfImage, perfHeatImage, perfTrackImage, driftLapImage, 
					recordLaneName, recordLaneNickname, recordLaneLapTime, bestLaneName, bestLaneNickname, bestLaneLapTime,
					deslotCount, fuelLevel, fuelCapacity, fuelImages, tireWearPct, tireWearRecoveryTime, tireWearImages,
					blackFlagPenaltyTotal, blackFlagPenalty, blackFlagTolerance, blackFlagImage, blackFlagMaxPenalty, blackFlagIndicatorImages,
					driverStateImage));
			}
        }

		/// <summary>
		/// This is identical in shape to the other driver notifications but raises
		/// DriverOverallPositionChanged_.
		/// </summary>
		public void NotifyDriverOverallPositionChanged(DriverHeatData heatDriver, int group, double standingValue,
			double totalLaps, double totalTime, double totalExtendedTime, int laneNumber, double laneLength, double trackScale, int position, LaneModel lane, string teamName, 
			string perfSelfImage, string perfHeatImage, string perfTrackImage, string driftLapImage,
			string recordLaneName, string recordLaneNickname, double recordLaneLapTime, string bestLaneName, string bestLaneNickname, double bestLaneLapTime,
			string deslotCount, double fuelLevel, double fuelCapacity, List<BitmapFrame> fuelImages, double tireWearPct, double tireWearRecoveryTime, List<BitmapFrame> tireWearImages,
			int blackFlagPenaltyTotal, double blackFlagPenalty, int blackFlagTolerance, string blackFlagImage, double blackFlagMaxPenalty, List<BitmapFrame> blackFlagIndicatorImages,
			string driverStateImage)
        {
			if (DriverOverallPositionChanged_ != null)
			{
				DriverOverallPositionChanged_(this, new DriverChangedEventArgs(heatDriver, group, standingValue, totalLaps, totalTime, totalExtendedTime, laneNumber, laneLength, trackScale, position, lane, teamName, 
					perfSelfImage, perfHeatImage, perfTrackImage, driftLapImage, 
					recordLaneName, recordLaneNickname, recordLaneLapTime, bestLaneName, bestLaneNickname, bestLaneLapTime,
					deslotCount, fuelLevel, fuelCapacity, fuelImages, tireWearPct, tireWearRecoveryTime, tireWearImages,
					blackFlagPenaltyTotal, blackFlagPenalty, blackFlagTolerance, blackFlagImage, blackFlagMaxPenalty, blackFlagIndicatorImages,
					driverStateImage));
			}
        }

		/// <summary>
		/// Despite its name, this raises DriverSeasonLeaderChanged_ with only five summary values,
		/// not a driver snapshot.
		/// </summary>
		public void NotifySeasonPositionChanged(int count, string name, string nickname, double score, int position)
		{
			if (DriverSeasonLeaderChanged_ != null)
			{
				DriverSeasonLeaderChanged_(this, new SeasonDriverChangedEventArgs(count, name, nickname, score, position));
			}
		}

		/// <summary>
		/// Raises DriverSeasonRaceLeaderChanged_ with the same full snapshot as
		/// NotifyDriverChanged. Do not confuse it with NotifySeasonPositionChanged, which raises a
		/// different event and sends only a summary.
		/// </summary>
		public void NotifyRaceSeasonPositionChanged(DriverHeatData heatDriver, int group, double standingValue,
			double totalLaps, double totalTime, double totalExtendedTime, int laneNumber, double laneLength, double trackScale, int position, LaneModel lane, string teamName,
			string perfSelfImage, string perfHeatImage, string perfTrackImage, string driftLapImage,
			string recordLaneName, string recordLaneNickname, double recordLaneLapTime, string bestLaneName, string bestLaneNickname, double bestLaneLapTime,
			string deslotCount, double fuelLevel, double fuelCapacity, List<BitmapFrame> fuelImages, double tireWearPct, double tireWearRecoveryTime, List<BitmapFrame> tireWearImages,
			int blackFlagPenaltyTotal, double blackFlagPenalty, int blackFlagTolerance, string blackFlagImage, double blackFlagMaxPenalty, List<BitmapFrame> blackFlagIndicatorImages,
			string driverStateImage)
        {
			if (DriverSeasonRaceLeaderChanged_ != null)
			{
				DriverSeasonRaceLeaderChanged_(this, new DriverChangedEventArgs(heatDriver, group, standingValue, totalLaps, totalTime, totalExtendedTime, laneNumber, laneLength, trackScale, position, lane, teamName,
					perfSelfImage, perfHeatImage, perfTrackImage, driftLapImage,
					recordLaneName, recordLaneNickname, recordLaneLapTime, bestLaneName, bestLaneNickname, bestLaneLapTime,
					deslotCount, fuelLevel, fuelCapacity, fuelImages, tireWearPct, tireWearRecoveryTime, tireWearImages,
					blackFlagPenaltyTotal, blackFlagPenalty, blackFlagTolerance, blackFlagImage, blackFlagMaxPenalty, blackFlagIndicatorImages,
					driverStateImage));
			}
		}

		/// <summary>
		/// The third value is a position here. Both team methods build the same
		/// TeamChangedEventArgs, so the args object does not record which meaning the number holds.
		/// </summary>
		public void NotifyDriverTeamPositionChanged(string name, double score, int position)
        {
			if (DriverTeamPositionChanged_ != null)
			{
				DriverTeamPositionChanged_(this, new TeamChangedEventArgs(name, score, position ));
			}
        }

		/// <summary>
		/// Passes index into the slot that NotifyDriverTeamPositionChanged fills with a position.
		/// </summary>
		public void NotifyDriverTeamChanged(string name, double score, int index)
		{
			if (DriverTeamChanged_ != null)
			{
				DriverTeamChanged_(this, new TeamChangedEventArgs(name, score, index));
			}
		}

		/// <summary>
		/// The argument order here is driver, sitout number, lane, lane number, while
		/// NotifyNextHeatDriverChanged takes the lane number before the lane. The swapped pair
		/// differ in type (int and LaneModel), so a mix-up fails to compile rather than sending the
		/// wrong data.
		/// </summary>
		public void NotifyOnDeckDriverChanged(RaceParticpant driver, int sitoutNumber, LaneModel lane, int laneNumber)
        {
			if (OnDeckDriverChanged_ != null)
			{
				OnDeckDriverChanged_(this, new OnDeckDriverChangedEventArgs(driver, sitoutNumber, lane, laneNumber));
			}
        }

		/// <summary>
		/// Raises NextHeatDriverChanged_ with no sitout number, which only the on-deck event
		/// carries.
		/// </summary>
		public void NotifyNextHeatDriverChanged(RaceParticpant driver, int laneNumber, LaneModel lane)
        {
			if (NextHeatDriverChanged_ != null)
			{
				NextHeatDriverChanged_(this, new NextHeatDriverChangedEventArgs(driver, laneNumber, lane));
			}
        }
	}

	/// <summary>
	/// A plain holder with public fields and no constructor. fuelLevels_ stays null and the two
	/// doubles stay 0 until some caller assigns them, so readers must allow for an unset array.
	/// </summary>
	public class RaceStateData
    {
		/// <summary>
		/// Nothing here ties this array's length to a lane count or checks its entries against
		/// fuelCapacity_.
		/// </summary>
		public double[] fuelLevels_;
		public double fuelCapacity_;
		/// <summary>
		/// No range is enforced here, so any double, including values outside 0 to 100, can be
		/// stored.
		/// </summary>
		public double racingYellowThrottlePct_;
	}
}
