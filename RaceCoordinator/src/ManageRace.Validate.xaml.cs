/*
 * Checks every race setting on the race-management window before it is used, turning each text box
 * into a typed value returned through an out parameter. The checks run in a fixed order, and the
 * first bad field shows a warning box and returns false, so the user sees one problem at a time.
 * Besides the form's controls, it reads shared window state: the race model for step-up and
 * rotation settings, the loaded track table, and the tiebreaker index map. It returns true only
 * after every field passes and the final audio check also succeeds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.IO;
using System.Speech.Synthesis;
using System.Speech.AudioFormat;
using System.Timers;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using RaceLib;
using System.Windows.Media.Animation;

namespace RaceCoordinator
{
	/// <summary>
	/// Interaction logic for ManageRace.xaml
	/// </summary>
	public partial class ManageRace : Window
	{
		/// <summary>
		/// Returns true only when every field parses and passes its rule and ValidateAudio also
		/// returns true. On false, a warning has already been shown. Outs parsed before the failing
		/// field keep their parsed values, and the rest keep the zeros set below, so a caller
		/// should read the outs only after a true result.
		/// </summary>
		private bool ValidateParameters(out int finishLaps, out int finishTime, out double driftTime, out double callbuttonDelay, out double falseStartLapPenalty, out double falseStartTimePenalty, out int heatAutoAdvanceTime, out int heatAutoStartTime, out long trackId, out int startDelay, out int restartDelay, out double startRaceRandomDelay, out double restartRaceRandomDelay, out double overallCarryOverPCT, out int numToStepUp, out int groupAdvancing, out int minAdvancing, out int dropHeats, out double minLapTime, out int bonusLap, out int bonusLaneLap, out int bonusHeatLap, out int numTeams, out double fuelMaxTime, out double fuelMaxPerLap, out double fuelPitDelay, out double fuelPitDelayMax, out double fuelCapacity, out double fuelRate, out double fuelStartLevel, out double seasonOverallCarryOverPCT, out int seasonBonusLap, out int seasonBonusLaneLap, out int seasonBonusHeatLap, out double fuelDigitalUsage, out double fuelDigitalPitDelay, out double fuelDigitalPitDelayMax, out double fuelDigitalCapacity, out double fuelDigitalRate, out double fuelDigitalStartLevel, out double blackFlagTimeStop, out double fsBlackFlagTimeStop, out int blackFlagTolerance, out int fsBlackFlagTolerance, out double blackFlagDQLapPenalty, out double blackFlagDQTimePenalty, out double blackFlagPitPCT, out double blackFlagYellowFlagPCT, out double blackFlagDelay, out double pitLaneThrottlePCT, out double falseStartThrottlePCT, 
			out int bonusLedOverallLaps, out int bonusMostOverallLed, out int bonusLedHeatLaps, out int bonusMostHeatLed, out int seasonBonusLedOverallLaps, out int seasonBonusMostOverallLed, out int seasonBonusLedHeatLaps, out int seasonBonusMostHeatLed)
		{
			// C# requires every out parameter to be assigned before any return, and the method has
			// many early returns, so all outs start at zero here. This also sets the value a
			// caller would see for any field the checks never reached.
			finishLaps = 0;
			finishTime = 0;
			driftTime = 0.0;
			callbuttonDelay = 0.0;
			falseStartLapPenalty = 0.0;
			falseStartTimePenalty = 0.0;
			heatAutoAdvanceTime = 0;
			heatAutoStartTime = 0;
			trackId = 0;
			startDelay = 0;
			restartDelay = 0;
			startRaceRandomDelay = 0.0;
			restartRaceRandomDelay = 0.0;
			overallCarryOverPCT = 0.0;
			numToStepUp = 0;
			groupAdvancing = 0;
			minAdvancing = 0;
			dropHeats = 0;
			minLapTime = 0.0;
			bonusLap = 0;
			bonusLaneLap = 0;
			bonusHeatLap = 0;
			numTeams = 0;
			fuelMaxTime = 0.0;
			fuelMaxPerLap = 0.0;
			fuelPitDelay = 0.0;
			fuelPitDelayMax = 0.0;
			fuelCapacity = 0.0;
			fuelRate = 0.0;
			fuelStartLevel = 0.0;
			seasonOverallCarryOverPCT = 0.0;
			seasonBonusLap = 0;
			seasonBonusLaneLap = 0;
			seasonBonusHeatLap = 0;
			fuelDigitalUsage = 0.0;
			fuelDigitalPitDelay = 0.0;
			fuelDigitalPitDelayMax = 0.0;
			fuelDigitalCapacity = 0.0;
			fuelDigitalRate = 0.0;
			fuelDigitalStartLevel = 0.0;
			blackFlagTimeStop = 0.0;
			fsBlackFlagTimeStop = 0.0;
			blackFlagTolerance = 0;
			fsBlackFlagTolerance = 0;
			blackFlagDQLapPenalty = 0.0;
			blackFlagDQTimePenalty = 0.0;
			blackFlagPitPCT = 0.0;
			blackFlagYellowFlagPCT = 0.0;
			blackFlagDelay = 0.0;
			pitLaneThrottlePCT = 0.0;
			falseStartThrottlePCT = 0.0;
			bonusLedOverallLaps = 0;
			bonusMostOverallLed = 0;
			bonusLedHeatLaps = 0;
			bonusMostHeatLed = 0;
			seasonBonusLedOverallLaps = 0;
			seasonBonusMostOverallLed = 0;
			seasonBonusLedHeatLaps = 0;
			seasonBonusMostHeatLed = 0;

			// These two platform character sets are used only by the race name check below: the
			// name is rejected if it holds any character that either set lists.
			char[] invalidPathChars = System.IO.Path.GetInvalidPathChars();
			char[] invalidFileChars = System.IO.Path.GetInvalidFileNameChars();
			// Holds the mapped tiebreaker value near the end. A nonzero value there is treated as
			// meaning a tiebreaker is chosen.
			int hoverindex;

			// An empty race name is the first thing rejected. The message text and title come from
			// localization keys rather than literal strings.
			if (RaceName.Text.Length <= 0)
			{
				string errStr = Localization.Get("GID_RNameEmptyError", "GID_RNameEmptyError");
				string errHdr = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");

				System.Windows.Forms.MessageBox.Show(errStr, errHdr,
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			// IndexOfAny returns -1 when none of the characters are present, so any result of 0 or
			// more means at least one forbidden character was found, even at the first position.
			if ((RaceName.Text.IndexOfAny(invalidPathChars) >= 0) ||
				(RaceName.Text.IndexOfAny(invalidFileChars) >= 0))
			{
				string errStr = Localization.Get("GID_RNameInvalidCharError", "GID_RNameInvalidCharError");
				string errHdr = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");

				System.Windows.Forms.MessageBox.Show(errStr, errHdr,
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			// Reads the race model, not the text boxes. A step-up race is rejected unless the
			// repeat count is exactly 1, so a repeat count of 2 or of 0 with step-up set both fail
			// here.
			if (raceModel_.RepeatHeatsCount != 1 && raceModel_.StepUp)
			{
				System.Windows.Forms.MessageBox.Show("Can't have a step up race that uses a Times Through of more than 1.", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			// The custom sequence text is checked only when the model's rotation type is the
			// custom-sequence kind, and for any other rotation type its contents are ignored.
			if (raceModel_.RotationType == (int)RaceLib.eHeatOrderType.CUSTOM_SEQUENCE)
			{
				// Any exception in this block gives the same message. That includes text that is
				// not JSON, a result that is not a list, or an element that can't be cast.
				try
				{
					string customSeq = CustomSequenceText.Text;
					List<object> o = (List<object>)HCJSON.parseJSONString(customSeq);
					List<int> customList = new List<int>();
					// foreach with an explicit double type casts each element as it goes, so an
					// element that isn't a boxed double, such as a string, throws. For example,
					// [1, 3, 2] gives the integers 1, 3 and 2. A fraction like 2.7 is truncated to
					// 2, and an empty array passes.
					foreach ( double v in o )
					{
						customList.Add((int)v);
					}
				}
				catch
				{
					System.Windows.Forms.MessageBox.Show("Invalid Custom Sequence", "Parameter Error",
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
					return false;
				}
			}

			try
			{
				minLapTime = Convert.ToDouble(TrackMinLapTime.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Invalid Min Lap Time (looking for a dobule)", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			// Only the length of the race-day path is checked here. The file it names is not
			// opened or checked for existence at this step.
			if (RaceDayXAMLPath.Text.Length < 1)
			{
				System.Windows.Forms.MessageBox.Show("Race Day XAML file must be specified", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			if (RaceName.Text.Length < 1)
			{
				System.Windows.Forms.MessageBox.Show("Race name must be at least one character long", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				// Base-10 conversion accepts only whole numbers: "30" gives 30, while "30.5" or an
				// empty box throws and is reported as not a valid integer.
				heatAutoAdvanceTime = Convert.ToInt32(HeatAutoAdvanceTime.Text, 10);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Heat Auto Advance Time is not a valid integer.", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				heatAutoStartTime = Convert.ToInt32(HeatAutoStartTime.Text, 10);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Heat Auto Start Time is not a valid integer.", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				finishLaps = Convert.ToInt32(FinishLaps.Text, 10);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Finish laps is not a valid integer.", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			// Finish laps must be positive only when the lap-limit box is checked. With it
			// unchecked, a parsed value of 0 or a negative number passes and is returned as is.
			if (LapLimit.IsChecked.Value)
			{
				if (finishLaps <= 0)
				{
					System.Windows.Forms.MessageBox.Show("Finish laps must be greater than 0.", "Parameter Error",
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
					return false;
				}
			}
			try
			{
				finishTime = Convert.ToInt32(FinishTime.Text, 10);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Finish time is not a valid integer.", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				driftTime = Convert.ToDouble(DriftTime.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Drift time is not a valid decimal.", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				callbuttonDelay = Convert.ToDouble(CallbuttonDelay.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Callbutton Delay is not a valid double.", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				falseStartLapPenalty = Convert.ToDouble(FalseStartLapPenalty.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("False Start Lap Penalty is not a valid double.", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				falseStartTimePenalty = Convert.ToDouble(FalseStartTimePenalty.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("False Start Time Penalty is not a valid double.", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			// The list box position is used directly as the row index into the first table of the
			// loaded track set. A SelectedIndex of -1 (nothing selected) skips the lookup.
			try
			{
				if (TrackListbox.SelectedIndex >= 0)
				{
					trackId = Database.RowKeyToLong(availableTracksSet_.Tables[0].Rows[TrackListbox.SelectedIndex], "TrackId");
				}
			}
			catch
			{
				// Leave trackId alone
			}
			// Zero stands for "no track". It is reached either with no selection, a failed lookup,
			// or a row whose TrackId key converts to 0.
			if (trackId == 0)
			{
				System.Windows.Forms.MessageBox.Show("No valid track selected", "Parameter Error", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				startDelay = Convert.ToInt32(StartRaceDelay.Text, 10);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Start Delay is not a valid integer.", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				restartDelay = Convert.ToInt32(RestartDelay.Text, 10);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Restart Delay is not a valid integer.", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				startRaceRandomDelay = Convert.ToDouble(StartRandomDelay.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Start Random Delay is not a valid double.", "Parameter Error", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				restartRaceRandomDelay = Convert.ToDouble(RestartRandomDelay.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Restart Random Delay is not a valid double.", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				// The range is inclusive: 0.0 and 100.0 pass, while 100.5 or -1 fails. Both an
				// out-of-range number and unparsable text show the same message, one from inside
				// the try and one from the catch.
				overallCarryOverPCT = Convert.ToDouble(LapPCT.Text);
				if (overallCarryOverPCT < 0.0 || overallCarryOverPCT > 100.0)
				{
					System.Windows.Forms.MessageBox.Show("Overall Carryover PCT is not a valid double between [0.0 and 100.0]", "Parameter Error",
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
					return false; 
				}
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Overall Carryover PCT is not a valid double between [0.0 and 100.0]", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				// Heat points must be a JSON array of numbers, such as [10, 8, 6]. Each element is
				// unboxed as double and then cast to int, so 7.9 becomes 7, and a non-numeric
				// element makes the unboxing throw. The built list is not returned through any out
				// parameter, so this block only checks that the text parses.
				List<object> o = (List<object>)HCJSON.parseJSONString(Points.Text);
				List<int> heatPoints = new List<int>();
				for (int i = 0; i < o.Count; i++)
				{
					heatPoints.Add((int)(double)o[i]);
				}
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Invalid JSON array for Heat Points", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				// This overload of Convert.ToInt32 uses the current culture. The earlier base-10
				// calls do not, but both reject decimal text such as "2.5".
				bonusLap = Convert.ToInt32(BonusFastestLap.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fastest Lap Bonus is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				bonusLaneLap = Convert.ToInt32(BonusFastestLaneLap.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fastest Lap Per Lane Bonus is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				bonusHeatLap = Convert.ToInt32(BonusFastestHeatLap.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fastest Heat Lap Bonus is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				bonusLedOverallLaps = Convert.ToInt32(LedOverallLaps.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Bonus for overall lap led is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				bonusMostOverallLed = Convert.ToInt32(MostOverallLed.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Bonus for most overall laps led is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				bonusLedHeatLaps = Convert.ToInt32(LedHeatLaps.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Bonus for heat lap led is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				bonusMostHeatLed = Convert.ToInt32(MostHeatLed.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Bonus for most heat laps led is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				seasonBonusLedOverallLaps = Convert.ToInt32(SeasonLedOverallLaps.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Season bonus for overall lap led is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				seasonBonusMostOverallLed = Convert.ToInt32(SeasonMostOverallLed.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Season bonus for most overall laps led is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				seasonBonusLedHeatLaps = Convert.ToInt32(SeasonLedHeatLaps.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Season bonus for heat lap led is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				seasonBonusMostHeatLed = Convert.ToInt32(SeasonMostHeatLed.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Season bonus for most heat laps led is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				numToStepUp = Convert.ToInt32(NumStepUp.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Number to step up is not a valid integer between", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				groupAdvancing = Convert.ToInt32(GroupAdvancingDrivers.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Max groups is not a valid integer", "Parameter Error", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				minAdvancing = Convert.ToInt32(GroupMinAdvancing.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Min advancing is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				numTeams = Convert.ToInt32(NumTeams.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Num teams is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			// Uses GetRotationType rather than the race model. A custom-file rotation needs at
			// least one entry in the custom rotation list, and any other rotation type skips this
			// check.
			if (GetRotationType() == (int)RaceLib.eHeatOrderType.CUSTOM_FILE && CustomRotationList.Items.Count == 0)
			{
                System.Windows.Forms.MessageBox.Show("Custom heat rotation races require at least one custom heat file.", "Parameter Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
			}

			try
			{
				dropHeats = Convert.ToInt32(DropHeats.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Number heats to drop is not valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			// Fuel values

			try
			{
				// The analog fuel fields are parsed in the order the messages appear. Only the two
				// pit delay values are compared with each other, and none of these fuel values has
				// a range rule.
				fuelMaxTime = Convert.ToDouble(FuelAnalogMaxLapTime.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Max Lap Time is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			try
			{
				fuelPitDelay = Convert.ToDouble(FuelAnalogPitDelay.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Pit Delay Min is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			try
			{
				fuelPitDelayMax = Convert.ToDouble(FuelAnalogPitDelayMax.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Pit Delay Max is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			// The minimum pit delay may equal the maximum: 2.0 and 2.0 pass, while a minimum of
			// 3.0 with a maximum of 2.0 is rejected. The check runs only after both values have
			// parsed.
			if (fuelPitDelay > fuelPitDelayMax)
			{
				System.Windows.Forms.MessageBox.Show("Fuel Pit Delay Max must be greater than or equal to Fuel Pit Delay Min", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			try
			{
				fuelMaxPerLap = Convert.ToDouble(FuelAnalogMaxPerLap.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Max Per Lap is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				fuelCapacity = Convert.ToDouble(FuelAnalogMax.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Capacity is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			try
			{
				fuelRate = Convert.ToDouble(FuelAnalogRefuelRate.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Refuel Rate is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			try
			{
				fuelStartLevel = Convert.ToDouble(FuelAnalogStartLevel.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Start Level is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			// Digital Fuel values

			try
			{
				// The digital fuel fields follow the same pattern as the analog ones, reading from
				// their own text boxes and writing their own outs. The error messages match the
				// analog ones word for word.
				fuelDigitalUsage = Convert.ToDouble(FuelDigtalUsage.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Usage is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			try
			{
				fuelDigitalPitDelay = Convert.ToDouble(FuelDigtalPitDelay.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Pit Delay Min is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			try
			{
				fuelDigitalPitDelayMax = Convert.ToDouble(FuelDigtalPitDelayMax.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Pit Delay Max is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			// This is the same min-to-max rule as the analog pit delays, applied to the digital
			// pair. An equal pair passes.
			if (fuelDigitalPitDelay > fuelDigitalPitDelayMax)
			{
				System.Windows.Forms.MessageBox.Show("Fuel Pit Delay Max must be greater than or equal to Fuel Pit Delay Min", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				// The pit lane throttle percentage is parsed as a double between the digital pit
				// delay and capacity fields. Its value is not range-checked.
				pitLaneThrottlePCT = Convert.ToDouble(PitLaneThrottlePCT.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Pit lane throttle PCT is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			try
			{
				fuelDigitalCapacity = Convert.ToDouble(FuelDigtalMax.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Capacity is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			try
			{
				fuelDigitalRate = Convert.ToDouble(FuelDigtalRefuelRate.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Refuel Rate is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			try
			{
				fuelDigitalStartLevel = Convert.ToDouble(FuelDigtalStartLevel.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Fuel Start Level is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			try
			{
				// This is the same inclusive 0.0 to 100.0 rule as the race carryover percentage,
				// applied to the season value.
				seasonOverallCarryOverPCT = Convert.ToDouble(SeasonLapPCT.Text);
				if (seasonOverallCarryOverPCT < 0.0 || seasonOverallCarryOverPCT > 100.0)
				{
					System.Windows.Forms.MessageBox.Show("Season Overall Carryover PCT is not a valid double between [0.0 and 100.0]", "Parameter Error",
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
					return false;
				}
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Season Overall Carryover PCT is not a valid double between [0.0 and 100.0]", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				// Season race standing points use the same JSON array rule as heat points: every
				// element must be numeric, fractions are truncated, and the list is built only to
				// prove it parses.
				List<object> o = (List<object>)HCJSON.parseJSONString(SeasonPoints.Text);
				List<int> seasonPoints = new List<int>();
				for (int i = 0; i < o.Count; i++)
				{
					seasonPoints.Add((int)(double)o[i]);
				}
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Invalid JSON array for Season Race Standing Points", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				// Season heat standing points go through the same array check, with their own
				// message so the user can tell which of the two season boxes failed.
				List<object> o = (List<object>)HCJSON.parseJSONString(SeasonHeatPoints.Text);
				List<int> seasonPoints = new List<int>();
				for (int i = 0; i < o.Count; i++)
				{
					seasonPoints.Add((int)(double)o[i]);
				}
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Invalid JSON array for Season Heat Standing Points", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				seasonBonusLap = Convert.ToInt32(SeasonBonusFastestLap.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Season Fastest Lap Bonus is not a valid integer", "Parameter Error", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				seasonBonusLaneLap = Convert.ToInt32(SeasonBonusFastestLaneLap.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Season Fastest Lap Per Lane Bonus is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				seasonBonusHeatLap = Convert.ToInt32(SeasonBonusFastestHeatLap.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Season Fastest Heat Lap Bonus is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				blackFlagDQLapPenalty = Convert.ToDouble(DQLapPenalty.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Black Flag DQ Lap Penalty value is not a valid double", "Parameter Error", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				blackFlagDQTimePenalty = Convert.ToDouble(DQTimePenalty.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Black Flag DQ Time Penalty value is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				blackFlagTimeStop = Convert.ToDouble(TimedStopDuration.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Speed Black Flag Time Stop value is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				fsBlackFlagTimeStop = Convert.ToDouble(FSTimedStopDuration.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("False Start Black Flag Time Stop value is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				blackFlagPitPCT = Convert.ToDouble(PitRowMaxThrottle.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Black Flag Pit Throttle Percentage is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				blackFlagYellowFlagPCT = Convert.ToDouble(YellowFlagMaxThrottle.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Yellow Flag MaxThrottle Percentage is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				blackFlagDelay = Convert.ToDouble(BlackFlagDelay.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Black Flag Delay is not a valid double", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				blackFlagTolerance = Convert.ToInt32(BlackFlagTolerance.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Speed Black Flag Lap Tolerance is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				fsBlackFlagTolerance = Convert.ToInt32(FSBlackFlagTolerance.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("False Start Black Flag Lap Tolerance is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}
			try
			{
				// This text goes through integer conversion even though the out is a double. A
				// whole number like "40" is accepted and stored as 40.0, while "40.5" throws and
				// shows the integer message.
				falseStartThrottlePCT = Convert.ToInt32(FalseStartThrottlePCT.Text);
			}
			catch
			{
				System.Windows.Forms.MessageBox.Show("Black Flag False Start Throttle Tolerance is not a valid integer", "Parameter Error",
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return false;
			}

			// Check that any tiebreakers that are set make sense
			hoverindex = GetTiebreakerValue(HeatTiebreaker.SelectedIndex, indexToValue_);
			if (hoverindex != 0)
			{
				// A heat tiebreaker is allowed only when the heat ranking choice is at position 0,
				// which the message describes as lap-based scoring. For example, ranking at
				// position 1 with a nonzero heat tiebreaker is rejected.
				if (HeatRanking.SelectedIndex != 0)
				{
					System.Windows.Forms.MessageBox.Show("Heat tiebreaker can only be set for lap based heat scoring", "Parameter Error",
						System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
					return false;
				}
			}
			// The overall tiebreaker passes if the heat ranking is at position 0 or the use-points
			// box is checked. It fails only when a tiebreaker is set, the ranking is elsewhere,
			// and points are off. For example, ranking 1 with points unchecked is rejected, and
			// the same with points checked passes.
			hoverindex = GetTiebreakerValue(OverallTiebreaker.SelectedIndex, indexToValue_);
			if (hoverindex != 0)
			{
				if (HeatRanking.SelectedIndex != 0)
				{
					if (!UsePoints.IsChecked.Value)
					{
						System.Windows.Forms.MessageBox.Show("Overall tiebreaker can only be set for lap or point based overall standings", "Parameter Error",
							System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
						return false;
					}
				}
			}
			// Audio settings are checked last, so they are reached only after every field above
			// has passed. Its result becomes this method's result.
			return ValidateAudio();
		}
	}
}
