/*
 * Handles adding, updating and removing race configurations from the ManageRace window, and keeps
 * the callout grids and heat preview in step with the loaded race. AddCB and UpdateCB follow the
 * same path. They call ValidateParameters for the numeric fields and turn check boxes and combo
 * selections into 0/1 flags. Callout tables and the custom heat list become tilde-quoted JSON-like
 * strings, and everything is passed positionally to db_.AddRace or db_.UpdateRace before
 * InitRaceList refreshes the list. The handlers share state with the rest of the window. Rows of
 * availableRacesSet_ are indexed by RaceListBox.SelectedIndex, UpdateCallouts fills calloutSet_
 * and heatCalloutSet_ from raceModel_, and GetCalloutJSON later reads those same tables back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for ManageRace.xaml
    /// </summary>
    /// 
    public partial class ManageRace : Window
    {
        /// <summary>
        /// Builds a bracketed, comma-separated list from CustomRotationList's items in display
        /// order, each wrapped in tildes. For example, items C:\h\a.xml and b.xml give
        /// [~C:/h/a.xml~,~b.xml~]. An empty list gives []. Both AddCB and UpdateCB pass the result
        /// straight to the database call.
        /// </summary>
        private string GetCustomHeatsString()
        {
            // This produces a JSON string with file URIs enclosed in tildes (~),
            // since the Json parser doesn't seem to handle single quotes.
            string retVal = "[";
            for (int i = 0; i < CustomRotationList.Items.Count; i++)
            {
                // A comma goes before every item except the first, so the list never starts or
                // ends with a separator.
                if (i != 0)
                    retVal += ",";

                // A null item yields nothing from the null-conditional ToString, so it appears as
                // an empty entry ~~ rather than throwing.
                retVal += "~" + CustomRotationList.Items[i]?.ToString() + "~";
            }

            retVal += "]";
            // The replace runs once over the whole assembled string, so every item's backslashes
            // are converted together after the loop.
            retVal = retVal.Replace("\\", "/"); // The parser thinks of "\" as an escape char..
            return retVal;
        }


        /// <summary>
        /// Serializes the first table of a callout DataSet into a list of objects, each holding a
        /// tilde-quoted uri and a numeric time. For example, one row with Uri go.wav and Time 2.5
        /// gives [{~uri~:~go.wav~,~time~:2.5}], and an empty table gives []. It returns null as
        /// soon as any uri fails validation, and callers treat null as a reason to stop before
        /// writing anything.
        /// </summary>
        private string GetCalloutJSON(string configKey, DataSet callouts)
        {
            // The validator is rooted at startDir_ and is given configKey with each uri, so the
            // two callout lists are checked under their own labels.
            GIDAudioValidator validator = new GIDAudioValidator(startDir_);

            string retVal = "[";
            // Rows are written in table order, which is the order UpdateCallouts inserted them or
            // the user edited them in the grid.
            for (int i = 0; i < callouts.Tables[0].Rows.Count; i++)
            {
                if (i != 0)
                    retVal += ",";

                string uri = Database.RowKeyToString(callouts.Tables[0].Rows[i], "Uri");
                // On the first rejected uri the partially built string is dropped entirely. The
                // caller therefore never receives a list that holds only some of the callouts.
                if (!validator.Validate(configKey, uri))
                {
                    return null;
                }

                retVal += "{";
                retVal += "~uri~:";
                retVal += "~" + uri + "~";
                retVal += ",";
                retVal += "~time~:";
                // Invariant culture keeps a dot as the decimal separator. A comma-decimal culture
                // would otherwise turn 2.5 into 2,5, which would read as an extra list element.
                retVal += Database.RowKeyToDouble(callouts.Tables[0].Rows[i], "Time").ToString(System.Globalization.CultureInfo.InvariantCulture);
                retVal += "}";
            }
            retVal += "]";
            return retVal;
        }

        /// <summary>
        /// Writes the edited settings back to the race selected in RaceListBox. It stops without
        /// writing if nothing is selected, if ValidateParameters fails, or if either callout list
        /// contains a uri the audio validator rejects.
        /// </summary>
        private void UpdateCB(object sender, RoutedEventArgs e)
        {
            int idx = RaceListBox.SelectedIndex;

            // A SelectedIndex of -1 means no row is selected. Every later lookup in
            // availableRacesSet_ uses idx as a row index, so the handler must stop here.
            if (idx < 0)
            {
                System.Windows.Forms.MessageBox.Show("Please select a race to update", "Selection Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            int finishLaps;
            int finishTime;

            double driftTime;
            double callbuttonDelay;

            double falseStartLapPenalty;
            double falseStartTimePenalty;

            double minLapTime;
            double fuelPitDelay;

            int heatAutoAdvanceTime;
            
            int heatAutoStartTime;
            long trackId;

            int startDelay;
            int restartDelay;

            double startRaceRandomDelay;

            double overallCarryOverPCT;
            double restartRaceRandomDelay;

            // ValidateParameters supplies every numeric setting through out parameters. When it
            // returns false, none of those values are used and nothing is written.
            if (!ValidateParameters(out finishLaps, out finishTime, 
                out driftTime, out callbuttonDelay, out falseStartLapPenalty, out falseStartTimePenalty,
                out heatAutoAdvanceTime, out heatAutoStartTime, out trackId, out startDelay, out restartDelay, 
                out startRaceRandomDelay, out restartRaceRandomDelay, out overallCarryOverPCT,
                out int numToStepUp, out int groupAdvancing, out int minAdvancing, out int dropHeats,
                out minLapTime,
                out int bonusLap, out int bonusLaneLap, out int bonusHeatLap, out int numTeams,
                out double fuelMaxTime, out double fuelMaxPerLap, out fuelPitDelay, out double fuelPitDelayMax,
                out double fuelCapacity, out double fuelRate, out double fuelStartLevel, out double seasonOverallCarryOverPCT,
                out int seasonBonusLap, out int seasonBonusLaneLap, out int seasonBonusHeatLap,
                out double fuelDigitalUsage, out double fuelDigitalPitDelay, out double fuelDigitalPitDelayMax, out double fuelDigitalCapacity,
                out double fuelDigitalRate, out double fuelDigitalStartLevel, out double blackFlagTimeStop, out double fsBlackFlagTimeStop,
                out int blackFlagTolerance, out int fsBlackFlagTolerance,
                out double blackFlagDQLapPenalty, out double blackFlagDQTimePenalty, out double blackFlagPitPCT,
                out double blackFlagYellowFlagPCT, out double blackFlagDelay, out double pitLaneThrottlePCT, out double falseStartThrottlePCT,
                out int bonusLedOverallLaps, out int bonusMostOverallLed, out int bonusLedHeatLaps, out int bonusMostHeatLed,
                out int seasonBonusLedOverallLaps, out int seasonBonusMostOverallLed, out int seasonBonusLedHeatLaps,
                out int seasonBonusMostHeatLed))            
            {
                return;
            }

            // The stored track is compared with the track currently chosen. A mismatch only shows
            // a warning and the update continues, because UpdateRace takes no track id and so the
            // race keeps its stored track.
            if (Database.RowKeyToLong(availableRacesSet_.Tables[0].Rows[idx], "TrackId") != trackId)
            {
                System.Windows.Forms.MessageBox.Show("Unable to change the track a race uses", "Parameter Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }

            // The AllowFinish combo index is mapped to flags. Index 1 sets only allowFinish, 2
            // adds allowLapFinishAutoSegment, 3 adds allowLapFinish, and 4 sets only
            // noFinishAutoSegment. Index 0 or any other value leaves all four at 0.
            int allowFinish = 0;
            int allowLapFinish = 0;
            int noFinishAutoSegment = 0;
            int allowLapFinishAutoSegment = 0;
            if (AllowFinish.SelectedIndex == 1)
            {
                allowFinish = 1;
            }
            else if (AllowFinish.SelectedIndex == 2)
            {
                allowFinish = 1;
                allowLapFinishAutoSegment = 1;
            }
            else if (AllowFinish.SelectedIndex == 3)
            {
                allowFinish = 1;
                allowLapFinish = 1;
            }
            else if (AllowFinish.SelectedIndex == 4)
            {
                noFinishAutoSegment = 1;
            }

            int hotStart = 0;
            // IsChecked is a nullable bool, so comparing to true treats an indeterminate or null
            // state as unchecked and stores 0.
            if (HotStart.IsChecked == true)
                hotStart = 1;

            int startBehind = 0;
            if (StartBehind.IsChecked == true)
                startBehind = 1;

            int startCurrent = 0;
            if (StartCurrent.IsChecked == true)
                startCurrent = 1;

            int addGhostCars = 0;
            if (AddGhostCars.IsChecked == true)
                addGhostCars = 1;

            int rankLap = 0;
            int rankFastestLap = 0;
            int rankTotalTime = 0;
            // Exactly one ranking flag is set. Index 0 selects laps and 1 selects fastest lap, and
            // every other index, including -1, falls through to total time.
            if (HeatRanking.SelectedIndex == 0)
                rankLap = 1;
            else if (HeatRanking.SelectedIndex == 1)
                rankFastestLap = 1;
            else
                rankTotalTime = 1;

            int usePoints = 0;
            if (UsePoints.IsChecked == true)
                usePoints = 1;

            int accumulate = 0;
            if (Accumulate.IsChecked == true)
                accumulate = 1;

            int stepUp = 0;
            if (StepUp.IsChecked == true)
                stepUp = 1;

            int reverseHeats = 0;
            if (ReverseHeats.IsChecked == true)
                reverseHeats = 1;

            int maxLaps = 0;
            int maxTime = 0;
            // Only one limit is stored as nonzero. With TimeLimit checked, a finishTime of 300
            // gives maxLaps 0 and maxTime 300. Otherwise a finishLaps of 20 gives maxLaps 20 and
            // maxTime 0.
            if (TimeLimit.IsChecked == true)
            {
                maxLaps = 0;
                maxTime = finishTime;
            }
            else
            {
                maxLaps = finishLaps;
                maxTime = 0;
            }

            int groupUseGroups = 0;
            int groupBalance = 0;
            int groupEmpty = 0;
            int groupForceMultiple = 0;
            int groupRotateHeats = 0;
            if (GroupUseGroups.IsChecked == true)
                groupUseGroups = 1;

            if (GroupBalance.IsChecked == true)
                groupBalance = 1;

            if (GroupEmpty.IsChecked == true)
                groupEmpty = 1;

            if (GroupForceMultiple.IsChecked == true)
                groupForceMultiple = 1;

            if (GroupRotateHeats.IsChecked == true)
                groupRotateHeats = 1;

            int useTeams = 0;
            int teamScoring = 0;
            if (UseTeams.IsChecked == true)
                useTeams = 1;

            // The autostart callouts are serialized from calloutSet_. A null result means a uri
            // failed validation, so a localized error is shown and the update is abandoned before
            // the database is touched.
            string autoStartCalloutsString = GetCalloutJSON("Autostart Callout", calloutSet_);
            if (autoStartCalloutsString == null)
            {
                string errText = Localization.Get("GID_RAudioInvalidCharError", "GID_RAudioInvalidCharError");
                string errTitle = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");
                System.Windows.Forms.MessageBox.Show(errText, errTitle,
                                                                          System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // The heat callouts from heatCalloutSet_ get the same check and error handling as the
            // autostart callouts above.
            string heatCalloutsString = GetCalloutJSON("Heat Callout", heatCalloutSet_);
            if (heatCalloutsString == null)
            {
                string errText = Localization.Get("GID_RAudioInvalidCharError", "GID_RAudioInvalidCharError");
                string errTitle = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");
                System.Windows.Forms.MessageBox.Show(errText, errTitle,
                                                                          System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            int fuelingUseAnalog = 0;
            int fuelingAnalogTranferExcess = 0;
            int fuelingAnalogEndRace = 0;
            FuelCurveType fuelingAnalogType;
            if (FuelAnalogUse.IsChecked == true)
                fuelingUseAnalog = 1;
            if (FuelAnalogReset.IsChecked == true)
                fuelingAnalogTranferExcess = 1;
            if (FuelAnalogEndRace.IsChecked == true)
                fuelingAnalogEndRace = 1;
           
            // The analog curve type is taken directly from the combo index, so the combo's item
            // order must match FuelCurveType's numeric values.
            fuelingAnalogType = (FuelCurveType)AnalogFuelCurveType.SelectedIndex;
            
            int fuelingDigitalTranferExcess = 0;
            int fuelingDigitalEndRace = 0;
            int fuelingUseDigital = 0;
            // The digital curve defaults to Linear. Quadratic is tested first, so it takes
            // precedence over Cubic if both are checked.
            FuelCurveType fuelingDigitalType = FuelCurveType.Linear;
            if (FuelDigtalUse.IsChecked == true)
                fuelingUseDigital = 1;
            if (FuelDigtalReset.IsChecked == true)
                fuelingDigitalTranferExcess = 1;
            if (FuelDigtalEndRace.IsChecked == true)
                fuelingDigitalEndRace = 1;
            if (FuelDigtalQuadratic.IsChecked == true)
                fuelingDigitalType = FuelCurveType.Quadratic;
            else if (FuelDigtalCubic.IsChecked == true)
                fuelingDigitalType = FuelCurveType.Cubic;

            int pitAnywhere = 0;
            if (PitAnywhere.IsChecked == true)
                pitAnywhere = 1;

            int onePointPerDriver = 0;
            if (OneBonusPerDriver.IsChecked == true)
                onePointPerDriver = 1;

            int seasonOnePointPerDriver = 0;
            if (SeasonOneBonusPerDriver.IsChecked == true)
                seasonOnePointPerDriver = 1;

            int adjustDriftLaps = 0;
            if (AdjustDriftLaps.IsChecked == true)
                adjustDriftLaps = 1;

            // The black flag types are stored as raw combo indices, with no mapping step in
            // between.
            int customBlackFlagType = BlackFlagType.SelectedIndex;
            int customFalseStartBlackFlagType = FSBlackFlagType.SelectedIndex;
            int BlackFlagRacingYellow = BlackFlagAutoControlRacingYellow.IsChecked == true ? 1 : 0;

            // The race id comes from the same idx row. This relies on availableRacesSet_ rows
            // being in the same order as the entries of RaceListBox.
            long raceId = Database.RowKeyToLong(availableRacesSet_.Tables[0].Rows[idx], "RaceId");

            // The wait cursor is set before the database call and reset to the arrow in both the
            // failure branch and the success branch.
            Cursor = System.Windows.Input.Cursors.Wait;
            // All values are passed positionally, so their order must match the UpdateRace
            // parameter list exactly. Nullable numeric controls fall back to 0 through ??. The two
            // tiebreakers are translated from combo indices using indexToValue_.
            if (!db_.UpdateRace(raceId, RaceName.Text, GetRotationType(),
                GetCustomHeatsString(), CustomSequenceText.Text,
                numToStepUp, RaceFilter.Items[RaceFilter.SelectedIndex] as string,
                rankLap, rankFastestLap, rankTotalTime,
                accumulate, usePoints, overallCarryOverPCT, stepUp, Points.Text,
                bonusLap, bonusLaneLap, bonusHeatLap,
                maxLaps, maxTime,
                allowFinish, allowLapFinish, allowLapFinishAutoSegment, noFinishAutoSegment,
                driftTime, callbuttonDelay, heatAutoAdvanceTime, heatAutoStartTime,
                AutoAdvanceWarmup.Value ?? 0, AutoStartWarmup.Value ?? 0,
                RaceDayXAMLPath.Text, RaceStartXAMLPath.Text, startDelay, startRaceRandomDelay, RaceRestartXAMLPath.Text, restartDelay, restartRaceRandomDelay,
                hotStart, FalseStartRestart.IsChecked == true? 1:0, startBehind, startCurrent,
                falseStartLapPenalty, falseStartTimePenalty,
                groupUseGroups, groupAdvancing, minAdvancing,
                groupBalance, groupEmpty, 
                groupForceMultiple, groupRotateHeats,
                dropHeats, 
                raceModel_.PerfSelfUpURI, raceModel_.PerfSelfEvenURI, raceModel_.PerfSelfDownURI,
                raceModel_.PerfHeatUpURI, raceModel_.PerfHeatEvenURI, raceModel_.PerfHeatDownURI,
                raceModel_.PerfTrackUpURI, raceModel_.PerfTrackEvenURI, raceModel_.PerfTrackDownURI,
                raceModel_.DriftLapURI,
                minLapTime, autoStartCalloutsString, heatCalloutsString, 
                raceModel_.RedStartFlagImage, raceModel_.YellowStartFlagImage, raceModel_.GreenStartFlagImage,
                raceModel_.RedFlagImage, raceModel_.BlackFlagImage, raceModel_.YellowFlagImage, raceModel_.GreenFlagImage,
                raceModel_.AutoRestartFlagImage, raceModel_.WhiteFlagImage, raceModel_.CheckeredFlagImage,
                PracticeBestLapAudioPrefix.Text, PracticeLapAudio.Text, TrackAudioStartPrefix.Text,
                TrackHeatOverAudioPath.Text, TrackRaceOverAudioPath.Text, TrackYellowFlagAudioPath.Text,
                useTeams, numTeams, teamScoring,
                fuelingUseAnalog, fuelingAnalogType,
                fuelingAnalogTranferExcess, fuelCapacity, fuelRate, fuelingAnalogEndRace,
                fuelPitDelay, fuelPitDelayMax, fuelStartLevel, fuelMaxTime, fuelMaxPerLap,
                raceModel_.FuelIndicatorPrefixURI, raceModel_.XamlShowImages? 1:0, raceModel_.XamlSortHeats? 1:0,
                RepeatHeatCount.Value ?? 0,
                onePointPerDriver,
                seasonOverallCarryOverPCT,
                SeasonPoints.Text, SeasonHeatPoints.Text, seasonBonusLap, seasonBonusLaneLap,
                seasonBonusHeatLap, seasonOnePointPerDriver, adjustDriftLaps,
                fuelingUseDigital, fuelingDigitalType, fuelingDigitalTranferExcess, fuelDigitalCapacity, fuelDigitalRate,
                fuelingDigitalEndRace, fuelDigitalPitDelay, fuelDigitalPitDelayMax, fuelDigitalStartLevel, fuelDigitalUsage,
                FuelDigtalMinFuel.Value ?? 0, FuelDigtalMaxThrottleLoss.Value ?? 0, FuelOofThrottlePct.Value ?? 0,
                customBlackFlagType, blackFlagTimeStop, customFalseStartBlackFlagType, fsBlackFlagTimeStop,
                blackFlagTolerance, fsBlackFlagTolerance, blackFlagDQLapPenalty, blackFlagDQTimePenalty, blackFlagPitPCT,
                raceModel_.BlackFlagIndicatorPrefixURI, blackFlagYellowFlagPCT, BlackFlagRacingYellow,
                blackFlagDelay, pitLaneThrottlePCT, falseStartThrottlePCT, addGhostCars,
                bonusLedOverallLaps, bonusMostOverallLed, bonusLedHeatLaps, bonusMostHeatLed,
                seasonBonusLedOverallLaps, seasonBonusMostOverallLed, seasonBonusLedHeatLaps, seasonBonusMostHeatLed,
                BreakoutTime.Value ?? 0, BreakoutPartial.Value ?? 0,
                raceModel_.CnL, raceModel_.TireWear, raceModel_.SafetyCar,
                reverseHeats, GetTiebreakerValue(HeatTiebreaker.SelectedIndex, indexToValue_), GetTiebreakerValue(OverallTiebreaker.SelectedIndex, indexToValue_), pitAnywhere))
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
                System.Windows.Forms.MessageBox.Show("Cannot update race.  Does it exist?", "Database Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
            else
            {
                // After a successful write the same row is reselected and the list is reloaded
                // around idx. Both dirty flags are then cleared, since the stored race now matches
                // the form.
                RaceListBox.SelectedIndex = idx;
                InitRaceList(idx, 0);
                dirty_ = false;
                calloutDirty_ = false;
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Creates a new race from the form's values using the same conversions as UpdateCB. Unlike
        /// UpdateCB, it needs no list selection and passes trackId to the database. All work
        /// happens inside the ValidateParameters success branch.
        /// </summary>
        private void AddCB(object sender, RoutedEventArgs e)
        {
            int finishLaps;
            int finishTime;

            double driftTime;
            double callbuttonDelay;

            double falseStartLapPenalty;
            double falseStartTimePenalty;
            double minLapTime;
            double fuelPitDelay;

            int heatAutoAdvanceTime;
            
            int heatAutoStartTime;
            long trackId;

            int startDelay;
            int restartDelay;

            double startRaceRandomDelay;
            double overallCarryOverPCT;
            double restartRaceRandomDelay;

            // If validation fails the handler simply ends, because everything below sits inside
            // this if.
            if (ValidateParameters(out finishLaps, out finishTime,
                out driftTime, out callbuttonDelay, out falseStartLapPenalty, out falseStartTimePenalty,
                out heatAutoAdvanceTime, out heatAutoStartTime, out trackId, out startDelay, out restartDelay,
                out startRaceRandomDelay, out restartRaceRandomDelay, out overallCarryOverPCT,
                out int numToStepUp, out int groupAdvancing, out int minAdvancing, out int dropHeats,
                out minLapTime,
                out int bonusLap, out int bonusLaneLap, out int bonusHeatLap, out int numTeams,
                out double fuelMaxTime, out double fuelMaxPerLap, out fuelPitDelay, out double fuelPitDelayMax,
                out double fuelCapacity, out double fuelRate, out double fuelStartLevel, out double seasonOverallCarryOverPCT,
                out int seasonBonusLap, out int seasonBonusLaneLap, out int seasonBonusHeatLap,
                out double fuelDigitalUsage, out double fuelDigitalPitDelay, out double fuelDigitalPitDelayMax, out double fuelDigitalCapacity,
                out double fuelDigitalRate, out double fuelDigitalStartLevel, out double blackFlagTimeStop, out double fsBlackFlagTimeStop,
                out int blackFlagTolerance, out int fsBlackFlagTolerance,
                out double blackFlagDQLapPenalty, out double blackFlagDQTimePenalty, out double blackFlagPitPCT,
                out double blackFlagYellowFlagPCT, out double blackFlagDelay, out double pitLaneThrottlePCT, out double falseStartThrottlePCT,
                out int bonusLedOverallLaps, out int bonusMostOverallLed, out int bonusLedHeatLaps, out int bonusMostHeatLed,
                out int seasonBonusLedOverallLaps, out int seasonBonusMostOverallLed, out int seasonBonusLedHeatLaps,
                out int seasonBonusMostHeatLed))
            {

                int allowFinish = 0;
                int allowLapFinish = 0;
                int noFinishAutoSegment = 0;
                int allowLapFinishAutoSegment = 0;
                if (AllowFinish.SelectedIndex == 1)
                {
                    allowFinish = 1;
                }
                else if (AllowFinish.SelectedIndex == 2)
                {
                    allowFinish = 1;
                    allowLapFinishAutoSegment = 1;
                }
                else if (AllowFinish.SelectedIndex == 3)
                {
                    allowFinish = 1;
                    allowLapFinish = 1;
                }
                else if (AllowFinish.SelectedIndex == 4)
                {
                    noFinishAutoSegment = 1;
                }


                int maxLaps = 0;
                int maxTime = 0;
                if (TimeLimit.IsChecked == true)
                {
                    maxLaps = 0;
                    maxTime = finishTime;
                }
                else
                {
                    maxLaps = finishLaps;
                    maxTime = 0;
                }

                int hotStart = 0;
                if (HotStart.IsChecked == true)
                    hotStart = 1;

                int startBehind = 0;
                if (StartBehind.IsChecked == true)
                    startBehind = 1;

                int startCurrent = 0;
                if (StartCurrent.IsChecked == true)
                    startCurrent = 1;

                int addGhostCars = 0;
                if (AddGhostCars.IsChecked == true)
                    addGhostCars = 1;

                int rankLap = 0;
                int rankFastestLap = 0;
                int rankTotalTime = 0;
                if (HeatRanking.SelectedIndex == 0)
                    rankLap = 1;
                else if (HeatRanking.SelectedIndex == 1)
                    rankFastestLap = 1;
                else
                    rankTotalTime = 1;

                int usePoints = 0;
                if (UsePoints.IsChecked == true)
                    usePoints = 1;

                int accumulate = 0;
                if (Accumulate.IsChecked == true)
                    accumulate = 1;

                int stepUp = 0;
                if (StepUp.IsChecked == true)
                    stepUp = 1;

                int reverseHeats = 0;
                if (ReverseHeats.IsChecked == true)
                    reverseHeats = 1;

                int groupUseGroups = 0;
                int groupBalance = 0;
                int groupEmpty = 0;
                int groupForceMultiple = 0;
                int groupRotateHeats = 0;
                if (GroupUseGroups.IsChecked == true)
                    groupUseGroups = 1;

                if (GroupBalance.IsChecked == true)
                    groupBalance = 1;

                if (GroupEmpty.IsChecked == true)
                    groupEmpty = 1;

                if (GroupForceMultiple.IsChecked == true)
                    groupForceMultiple = 1;

                if (GroupRotateHeats.IsChecked == true)
                    groupRotateHeats = 1;

                int useTeams = 0;
                int teamScoring = 0;
                if (UseTeams.IsChecked == true)
                    useTeams = 1;

                // Both callout lists are serialized before either result is checked. If either
                // contains a rejected uri, the handler returns and no race is added.
                string autoStartCalloutsString = GetCalloutJSON("Autostart Callout", calloutSet_);
                string heatCalloutsString = GetCalloutJSON("Heat Callout", heatCalloutSet_);
                if (autoStartCalloutsString == null || heatCalloutsString == null)
                {
                    return;
                }

                int fuelingUseAnalog = 0;
                int fuelingAnalogTranferExcess = 0;
                int fuelingAnalogEndRace = 0;
                FuelCurveType fuelingAnalogType;
                if (FuelAnalogUse.IsChecked == true)
                    fuelingUseAnalog = 1;
                if (FuelAnalogReset.IsChecked == true)
                    fuelingAnalogTranferExcess = 1;
                if (FuelAnalogEndRace.IsChecked == true)
                    fuelingAnalogEndRace = 1;

                fuelingAnalogType = (FuelCurveType)AnalogFuelCurveType.SelectedIndex;

                int fuelingDigitalTranferExcess = 0;
                int fuelingDigitalEndRace = 0;
                int fuelingUseDigital = 0;
                FuelCurveType fuelingDigitalType = FuelCurveType.Linear;
                if (FuelDigtalUse.IsChecked == true)
                    fuelingUseDigital = 1;
                if (FuelDigtalReset.IsChecked == true)
                    fuelingDigitalTranferExcess = 1;
                if (FuelDigtalEndRace.IsChecked == true)
                    fuelingDigitalEndRace = 1;
                if (FuelDigtalQuadratic.IsChecked == true)
                    fuelingDigitalType = FuelCurveType.Quadratic;
                else if (FuelDigtalCubic.IsChecked == true)
                    fuelingDigitalType = FuelCurveType.Cubic;


                int pitAnywhere = 0;
                if (PitAnywhere.IsChecked == true)
                    pitAnywhere = 1;

                int onePointPerDriver = 0;
                if (OneBonusPerDriver.IsChecked == true)
                    onePointPerDriver = 1;

                int seasonOnePointPerDriver = 0;
                if (SeasonOneBonusPerDriver.IsChecked == true)
                    seasonOnePointPerDriver = 1;

                int adjustDriftLaps = 0;
                if (AdjustDriftLaps.IsChecked == true)
                    adjustDriftLaps = 1;

                int customBlackFlagType = BlackFlagType.SelectedIndex;
                int customFalseStartBlackFlagType = FSBlackFlagType.SelectedIndex;
                int BlackFlagRacingYellow = BlackFlagAutoControlRacingYellow.IsChecked == true ? 1 : 0;

                Cursor = System.Windows.Input.Cursors.Wait;
                // AddRace takes the race name and trackId first, followed by the same positional
                // values as UpdateRace. Its boolean result is the only failure signal here.
                if (!db_.AddRace(RaceName.Text, trackId,
                    GetRotationType(), GetCustomHeatsString(), CustomSequenceText.Text, numToStepUp,
                    RaceFilter.Items[RaceFilter.SelectedIndex] as string,
                    rankLap, rankFastestLap, rankTotalTime, accumulate, usePoints, overallCarryOverPCT, stepUp, Points.Text,
                    bonusLap, bonusLaneLap, bonusHeatLap,
                    maxLaps, maxTime,
                    allowFinish, allowLapFinish, allowLapFinishAutoSegment, noFinishAutoSegment,
                    driftTime, callbuttonDelay, heatAutoAdvanceTime, heatAutoStartTime,
                    AutoAdvanceWarmup.Value ?? 0, AutoStartWarmup.Value ?? 0,
                    RaceDayXAMLPath.Text, RaceStartXAMLPath.Text, startDelay, startRaceRandomDelay, RaceRestartXAMLPath.Text, restartDelay, restartRaceRandomDelay,
                    hotStart, FalseStartRestart.IsChecked == true ? 1 : 0,
                    startBehind, startCurrent,
                    falseStartLapPenalty, falseStartTimePenalty,
                    groupUseGroups, groupAdvancing, minAdvancing,
                    groupBalance, groupEmpty, groupForceMultiple,
                    groupRotateHeats, dropHeats,
                    raceModel_.PerfSelfUpURI, raceModel_.PerfSelfEvenURI, raceModel_.PerfSelfDownURI,
                    raceModel_.PerfHeatUpURI, raceModel_.PerfHeatEvenURI, raceModel_.PerfHeatDownURI,
                    raceModel_.PerfTrackUpURI, raceModel_.PerfTrackEvenURI, raceModel_.PerfTrackDownURI,
                    raceModel_.DriftLapURI,
                    minLapTime, autoStartCalloutsString, heatCalloutsString,
                    raceModel_.RedStartFlagImage, raceModel_.YellowStartFlagImage, raceModel_.GreenStartFlagImage,
                    raceModel_.RedFlagImage, raceModel_.BlackFlagImage, raceModel_.YellowFlagImage, raceModel_.GreenFlagImage,
                    raceModel_.AutoRestartFlagImage, raceModel_.WhiteFlagImage, raceModel_.CheckeredFlagImage,
                    PracticeBestLapAudioPrefix.Text, PracticeLapAudio.Text, TrackAudioStartPrefix.Text,
                    TrackHeatOverAudioPath.Text, TrackRaceOverAudioPath.Text, TrackYellowFlagAudioPath.Text,
                    useTeams, numTeams, teamScoring,
                    fuelingUseAnalog, fuelingAnalogType,
                    fuelingAnalogTranferExcess, fuelCapacity, fuelRate,
                    fuelingAnalogEndRace, fuelPitDelay,
                    fuelPitDelayMax, fuelStartLevel, fuelMaxTime, fuelMaxPerLap,
                    raceModel_.FuelIndicatorPrefixURI,
                    raceModel_.XamlShowImages ? 1 : 0, raceModel_.XamlSortHeats ? 1 : 0,
                    RepeatHeatCount.Value ?? 0,
                    onePointPerDriver,
                    seasonOverallCarryOverPCT,
                    SeasonPoints.Text, SeasonHeatPoints.Text, seasonBonusLap, seasonBonusLaneLap,
                    seasonBonusHeatLap, seasonOnePointPerDriver, adjustDriftLaps,
                    fuelingUseDigital, fuelingDigitalType, fuelingDigitalTranferExcess, fuelDigitalCapacity, fuelDigitalRate,
                    fuelingDigitalEndRace, fuelDigitalPitDelay, fuelDigitalPitDelayMax, fuelDigitalStartLevel, fuelDigitalUsage,
                    FuelDigtalMinFuel.Value ?? 0, FuelDigtalMaxThrottleLoss.Value ?? 0, FuelOofThrottlePct.Value ?? 0,
                    customBlackFlagType, blackFlagTimeStop, customFalseStartBlackFlagType, fsBlackFlagTimeStop,
                    blackFlagTolerance, fsBlackFlagTolerance, blackFlagDQLapPenalty, blackFlagDQTimePenalty, blackFlagPitPCT,
                    raceModel_.BlackFlagIndicatorPrefixURI, blackFlagYellowFlagPCT, BlackFlagRacingYellow,
                    blackFlagDelay, pitLaneThrottlePCT, falseStartThrottlePCT, addGhostCars,
                    bonusLedOverallLaps, bonusMostOverallLed, bonusLedHeatLaps, bonusMostHeatLed,
                    seasonBonusLedOverallLaps, seasonBonusMostOverallLed, seasonBonusLedHeatLaps, seasonBonusMostHeatLed,
                    BreakoutTime.Value ?? 0, BreakoutPartial.Value ?? 0, raceModel_.CnL,
                    raceModel_.TireWear, raceModel_.SafetyCar,
                    reverseHeats, GetTiebreakerValue(HeatTiebreaker.SelectedIndex, indexToValue_), GetTiebreakerValue(OverallTiebreaker.SelectedIndex, indexToValue_), pitAnywhere))
                {
                    Cursor = System.Windows.Input.Cursors.Arrow;
                    // The failure message points to a duplicate name, because this handler has no
                    // other way to tell why AddRace failed.
                    System.Windows.Forms.MessageBox.Show("Cannot create race...  Is the name unique?", "Database Error",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
                else
                {
                    // AddRace reports only success, so the new race's id is looked up by its name.
                    // That id is handed to InitRaceList so the refreshed list can locate the new
                    // entry.
                    long id;
                    db_.GetRaceId(RaceName.Text, out id);
                    // The selection is set from the row count of availableRacesSet_ as it stands
                    // before InitRaceList reloads it.
                    RaceListBox.SelectedIndex = availableRacesSet_.Tables[0].Rows.Count - 1;
                    InitRaceList(0, id);
                    dirty_ = false;
                    calloutDirty_ = false;
                    Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// Deletes the selected race after a Yes/No confirmation. It then removes its autosave
        /// directory and its stats folder, and reloads the list.
        /// </summary>
        private void RemoveCB(object sender, RoutedEventArgs e)
        {
            int idx = RaceListBox.SelectedIndex;

            if (idx < 0)
            {
                System.Windows.Forms.MessageBox.Show("Please select a race to remove", "Selection Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // The name is read while the row still exists. It is needed both for the confirmation
            // text and for the stats folder path built after removal.
            string raceName = Database.RowKeyToString(availableRacesSet_.Tables[0].Rows[idx], "Name");
            string text = "Are you sure you want to remove " + raceName + ".  This will invalidate any saved races and delete all associated stats as well as remove the race configuration";

            System.Windows.MessageBoxResult result = System.Windows.MessageBox.Show(text,
                "Warning", MessageBoxButton.YesNo,  System.Windows.MessageBoxImage.Warning);
            // Only an explicit No cancels. Any other result proceeds to removal.
            if (result == System.Windows.MessageBoxResult.No)
                return;

            long id = Database.RowKeyToLong(availableRacesSet_.Tables[0].Rows[idx], "RaceId");
            Cursor = System.Windows.Input.Cursors.Wait;
            // The database removal comes first. The folders are deleted only when it succeeds, so
            // a failed removal leaves the files untouched.
            if (!db_.RemoveRace(id))
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
                System.Windows.Forms.MessageBox.Show("Cannot remove race...  Does it exist?", "Database Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
            else
            {
                // The autosave directory is found through a race model built from the id, and it
                // is deleted recursively. The empty catch means a missing directory, or any other
                // error here, does not prevent the list refresh below.
                try
                {
                    var raceModel = RaceEventModel.CreateRaceEventModel(id);
                    var autosavedir = Race.GetAutoSaveDirectory(raceModel);
                    System.IO.Directory.Delete(autosavedir, true);
                }
                catch
                {
                }

                // Delete the stats that might be there...
                try
                {
                    // Stats live under the data folder in a subfolder named after the race. Errors
                    // are swallowed for the same reason as the autosave deletion.
                    string dir = App.GetDataFolder() + "/stats/" + raceName;
                    System.IO.Directory.Delete(dir, true);
                }
                catch
                {
                }

                // Both arguments are 0, so the reloaded list is not asked to locate any particular
                // race.
                InitRaceList(0, 0);
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Copies the loaded race's autostart and heat callouts into the first tables of
        /// calloutSet_ and heatCalloutSet_, with Uri as the first column and Time as the second.
        /// GetCalloutJSON later reads these same tables back when saving. With no race loaded, both
        /// tables are left as they are.
        /// </summary>
        private void UpdateCallouts()
        {
            if (raceModel_ == null)
                return;

            List < RaceConfig.RaceCallout > callouts = raceModel_.AutoStartCallouts;
            // The table is cleared even when the model's list is null. A race with no callouts
            // therefore shows an empty grid instead of the previous race's entries.
            calloutSet_.Tables[0].Rows.Clear();
            if (callouts != null)
            {
                for (int i = 0; i < callouts.Count; i++)
                {
                    calloutSet_.Tables[0].Rows.Add(new object[] {callouts[i].Uri, callouts[i].Time});
                }
            }

            // The callouts variable is reused for the heat list, and it goes through the same
            // clear-then-fill steps.
            callouts = raceModel_.HeatCallouts;
            heatCalloutSet_.Tables[0].Rows.Clear();
            if (callouts != null)
            {
                for (int i = 0; i < callouts.Count; i++)
                {
                    heatCalloutSet_.Tables[0].Rows.Add(new object[] { callouts[i].Uri, callouts[i].Time });
                }
            }
        }

        /// <summary>
        /// Rebuilds the heat preview for the selected track from the current raceModel_ settings.
        /// raceModel_ is dereferenced without a check, so callers must ensure it is set, as
        /// TrackListBox_SelectionChanged does.
        /// </summary>
        private void UpdateHeats()
        {
            DataSet heatSet = null;
            int idx = TrackListbox.SelectedIndex;
            // A preview is built only when a track is selected. A Custom rotation also needs at
            // least one custom heat file, and a CustomSeq rotation needs at least one sequence
            // entry. Otherwise heatSet stays null.
            if (idx >= 0 &&
                (raceModel_.RotationType != (int)RaceConfig.HeatScheduleType.Custom || (raceModel_.CustomHeatFiles.Count > 0))
                && (raceModel_.RotationType != (int)RaceConfig.HeatScheduleType.CustomSeq || (raceModel_.CustomSequence.Count > 0)))
            {
                long track_id = Database.RowKeyToLong(availableTracksSet_.Tables[0].Rows[idx], "TrackId");
                // HeatView works against the same db_ as the window. The model receives the
                // current drivers_ together with the race's rotation, step-up, grouping, repeat
                // and reverse settings.
                HeatView heatView = new HeatView(db_);
                heatSet = heatView.GetModel(startDir_, track_id, raceModel_.AudioPracticeBestLapPrefix, raceModel_.AudioPracticeLap, raceModel_.RotationType, raceModel_.RepeatHeatsCount,
                    raceModel_.AddGhostCars,
                    raceModel_.ScoringMethod,
                    raceModel_.OverallAccumulate, raceModel_.StepUp, raceModel_.StepUpCount,
                    raceModel_.CustomHeatFiles, raceModel_.CustomSequence, drivers_, null, false,
                    raceModel_.GroupUse, raceModel_.GroupMaxGroups, raceModel_.GroupBalanceSeeds, raceModel_.GroupEmptyLanes, raceModel_.GroupForceMultiple,
                    raceModel_.GroupRotateHeats,
                    raceModel_.ReverseHeats, false);
            }
            // Assigning a null heatSet empties the heat list, so an incomplete custom setup shows
            // no heats rather than stale ones.
            HeatListBox.DataContext = heatSet;
        }

        /// <summary>
        /// On every track change the analog fuel group is collapsed and disabled. The heat preview
        /// is then rebuilt if a race is loaded.
        /// </summary>
        private void TrackListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            FuelAnalogGroup.Visibility = System.Windows.Visibility.Collapsed;
            FuelAnalogGroup.IsEnabled = false;
            if (raceModel_ != null)
            {
                // The null check here satisfies UpdateHeats' need for a loaded raceModel_.
                UpdateHeats();
            }
        }
    }
}
