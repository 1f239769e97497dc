/*
 * Moves race settings between the RaceConfig held in raceModel_ and the window's controls.
 * RaceListBox_SelectionChanged builds a RaceConfig from the selected row's RaceId and calls
 * RaceModelChanged. That method writes every setting into the controls while loaded_ is false,
 * then refreshes the XAML, callout and heat views and selects the race's track. The change
 * handlers go the other way: they copy a control's value into raceModel_, regenerate heats with
 * UpdateHeats and set dirty_. The index-based selections depend on the item orders set up by
 * InitAllowFinish, InitTiebreakers and InitTrackList, so those must run first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Speech.Synthesis;
using System.Runtime.Caching;
using System.Data.SQLite;
using System.Speech.AudioFormat;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for ManageRace.xaml
    /// </summary>
    public partial class ManageRace : Window
    {
        /// <summary>
        /// Fills all controls from raceModel_. It assumes RaceFilter, AllowFinish, the tiebreaker
        /// boxes and availableTracksSet_ are already populated. It leaves dirty_ true, so a caller
        /// loading an unchanged race clears it afterwards.
        /// </summary>
        private void RaceModelChanged()
        {
            // The current loaded_ is saved and restored at the end instead of being forced to
            // true, so a caller that already cleared it keeps it false until that caller sets it.
            bool temp = loaded_;
            loaded_ = false;

            //
            // update the GUI with the values from the model (Race)
            //
            RaceName.Text = raceModel_.RaceName;

            // Index 0 (Unlimited) is the fallback. The match below is case-sensitive, so a stored
            // filter of gt does not select an item GT and leaves Unlimited selected.
            RaceFilter.SelectedIndex = 0;
            string filter = raceModel_.RaceFilter;
            
            for (int i = 0; i < RaceFilter.Items.Count; i++)
            {
                if (string.Compare(RaceFilter.Items[i] as string, filter, false) == 0)
                {
                    RaceFilter.SelectedIndex = i;
                    break;
                }
            }

            //
            // finish options
            //
            if (raceModel_.NoFinishAutoSegment)
            {
                // NoFinishAutoSegment is tested first and overrides the other flags. The indexes
                // follow the item order from InitAllowFinish, and AllowLapFinishAutoSegment only
                // matters when AllowFinish is true and AllowLapFinish is false.
                AllowFinish.SelectedIndex = 4;
            }
            else if (!raceModel_.AllowFinish)
            {
                AllowFinish.SelectedIndex = 0;
            }
            else if (!raceModel_.AllowLapFinish)
            {
                if (raceModel_.AllowLapFinishAutoSegment)
                {
                    AllowFinish.SelectedIndex = 2;
                }
                else
                {
                    AllowFinish.SelectedIndex = 1;
                }
            }
            else
            {
                AllowFinish.SelectedIndex = 3;
            }
            
            // A non-zero MaxLaps selects the lap limit; otherwise the race is shown as
            // time-limited. The box that is not in use is displayed as 0.
            if (raceModel_.MaxLaps != 0)
            {
                LapLimit.IsChecked = true;
                FinishLaps.Text = raceModel_.MaxLaps.ToString();
                FinishTime.Text = "0";    
            }
            else
            {
                TimeLimit.IsChecked= true;
                FinishLaps.Text = "0";    
                FinishTime.Text = raceModel_.MaxTime.ToString();                
            }            
            DriftTime.Text = raceModel_.DriftTime.ToString();

            // RankLap wins over RankFastestLap; with neither set, the third ranking entry is
            // chosen.
            if (raceModel_.RankLap)
            {
                HeatRanking.SelectedIndex = 0;
            }
            else if (raceModel_.RankFastestLap)
            {
                HeatRanking.SelectedIndex = 1;
            }
            else
            {
                HeatRanking.SelectedIndex = 2;
            }

            // valueToIndex_ was built from HeatTiebreaker's item count, and OverallTiebreaker was
            // filled in the same order, so one map serves both boxes.
            HeatTiebreaker.SelectedIndex = GetTiebreakerIndex(raceModel_.HeatTiebreaker, valueToIndex_);
            OverallTiebreaker.SelectedIndex = GetTiebreakerIndex(raceModel_.OverallTiebreaker, valueToIndex_);

            if (raceModel_.OverallScore)
            {
                UsePoints.IsChecked = true;
            }
            else
            {
                UsePoints.IsChecked= false;
            }

            BonusFastestLap.Text = raceModel_.OverallScoreLapBonus.ToString();
            BonusFastestLaneLap.Text = raceModel_.OverallScoreLaneLapBonus.ToString();
            BonusFastestHeatLap.Text = raceModel_.OverallScoreHeatLapBonus.ToString();
            OneBonusPerDriver.IsChecked = raceModel_.OverallOneBonusPer;
            if (raceModel_.OverallAccumulate)
            {
                Accumulate.IsChecked = true;
            }
            else
            {
                Accumulate.IsChecked= false;
            }

            LapPCT.Text = raceModel_.OverallLapCarryOverPCT.ToString();

            Points.Text = raceModel_.OverallScoreListStr;

            AdjustDriftLaps.IsChecked = raceModel_.AdjustDriftLap;
            

            // Season carry-over is displayed scaled by 100, so a stored 0.25 shows as 25, while
            // LapPCT above is shown unscaled.
            SeasonLapPCT.Text = (raceModel_.SeasonLapCarryOverPCT * 100.0).ToString();

            SeasonPoints.Text = raceModel_.SeasonScoreListStr;
            SeasonHeatPoints.Text = raceModel_.SeasonHeatScoreListStr;
            SeasonBonusFastestLap.Text = raceModel_.SeasonScoreLapBonus.ToString();
            SeasonBonusFastestLaneLap.Text = raceModel_.SeasonScoreLaneLapBonus.ToString();
            SeasonBonusFastestHeatLap.Text = raceModel_.SeasonScoreHeatLapBonus.ToString();
            SeasonOneBonusPerDriver.IsChecked = raceModel_.SeasonOneBonusPer;


            LedOverallLaps.Text = raceModel_.BonusLedOverallLaps.ToString();
            MostOverallLed.Text = raceModel_.BonusMostOverallLed.ToString();
            LedHeatLaps.Text = raceModel_.BonusLedHeatLaps.ToString();
            MostHeatLed.Text = raceModel_.BonusMostHeatLed.ToString();
            SeasonLedOverallLaps.Text = raceModel_.SeasonBonusLedOverallLaps.ToString();
            SeasonMostOverallLed.Text = raceModel_.SeasonBonusMostOverallLed.ToString();
            SeasonLedHeatLaps.Text = raceModel_.SeasonBonusLedHeatLaps.ToString();
            SeasonMostHeatLed.Text = raceModel_.SeasonBonusMostHeatLed.ToString();


            //
            // heats
            //
            int rotationType = raceModel_.RotationType;
            CustomSequenceText.Text = raceModel_.GetCustomSequenceString();
            // There is no default case, so an unrecognised rotation type leaves every rotation
            // radio as it was.
            switch (rotationType)
            {
                case ManageHeat.PRACTICE_:
                    Practice.IsChecked = true;
                    break;
                case ManageHeat.GHOST_CAR_RECORDING:
                    GhostCarRecording.IsChecked = true;
                    break;
                case ManageHeat.ROUND_ROBIN_:
                    RoundRobin.IsChecked = true;
                    break;
                case ManageHeat.ROUND_ROBIN_EURO:
                    RoundRobinEuro.IsChecked= true;
                    break;
                case ManageHeat.ROUND_ROBIN_FRIENDLY:
                    RoundRobinFriendly.IsChecked = true;
                    break;
                case ManageHeat.ROUND_ROBIN_CUSTOM:
                    CustomSequence.IsChecked = true;
                    break;
                case ManageHeat.SINGLE_LANE_:
                    SingleLane.IsChecked = true;
                    break;
                case ManageHeat.SOLO_:
                    SingleLaneSolo.IsChecked = true;
                    break;
                case ManageHeat.SOLO_ANY_LANE_:
                    SingleLaneSoloAnyLane.IsChecked = true;
                    break;
                case ManageHeat.CUSTOM_:
                    Custom.IsChecked = true;
                    break;
            }
            RepeatHeatCount.Value = raceModel_.RepeatHeatsCount;
            // Cleared first so files from a previously loaded race do not remain; a null file list
            // leaves it empty.
            CustomRotationList.Items.Clear();
            if (raceModel_.CustomHeatFiles != null)
            {
                foreach (string file in raceModel_.CustomHeatFiles)
                {
                    CustomRotationList.Items.Add(file);
                }
            }

            if (raceModel_.StepUp)
            {
                StepUp.IsChecked = true;
            }
            else
            {
                StepUp.IsChecked = false;
            }

            if (raceModel_.ReverseHeats)
            {
                ReverseHeats.IsChecked = true;
            }
            else
            {
                ReverseHeats.IsChecked = false;
            }
            NumStepUp.Text = raceModel_.StepUpCount.ToString();
           

            //
            //
            // remaining track log item
            BreakoutTime.Value = raceModel_.BreakoutTime;
            BreakoutPartial.Value = raceModel_.BreakoutPartialLaps;
            CallbuttonDelay.Text = raceModel_.YellowFlagDelay.ToString();
            HeatAutoAdvanceTime.Text = raceModel_.HeatAutoAdvanceTime.ToString();
            HeatAutoStartTime.Text = raceModel_.HeatAutoStartTime.ToString();
            AutoAdvanceWarmup.Value = raceModel_.HeatAutoAdvanceWarmupTime;
            AutoStartWarmup.Value = raceModel_.HeatAutoStartWarmupTime;
            HotStart.IsChecked = raceModel_.HotStart;
            StartBehind.IsChecked = raceModel_.StartBehind;
            StartCurrent.IsChecked = raceModel_.StartCurrent;
            AddGhostCars.IsChecked = raceModel_.AddGhostCars;

            FalseStartRestart.IsChecked = raceModel_.FalseStartRestart;
            FalseStartLapPenalty.Text = raceModel_.FalseStartPenalty.ToString();
            FalseStartTimePenalty.Text = raceModel_.FalseStartTimePenalty.ToString();

            // ****
            //
            //  PLXRPI specific, load page files
            //  We just record them here for display in
            //  lap counter  GUI
            //
            RaceDayXAMLPath.Text = raceModel_.RaceDayXAML;          
            ShowImagesXAML.IsChecked = raceModel_.XamlShowImages;
            SortHeatXAML.IsChecked = raceModel_.XamlSortHeats;

            RaceStartXAMLPath.Text = raceModel_.RaceStartXAML;
            RaceRestartXAMLPath.Text = raceModel_.RestartXAML;

            StartRaceDelay.Text = raceModel_.StartDelay.ToString();
            RestartDelay.Text = raceModel_.RestartDelay.ToString();
            StartRandomDelay.Text = raceModel_.StartRandomDelay.ToString();
            RestartRandomDelay.Text = raceModel_.RestartRandomDelay.ToString();

            //
            //
            CrashNLearnConfig cnl = raceModel_.CnL;
            UseCnL.IsChecked = cnl.IsEnabled;
            CrashHeatReset.IsChecked = cnl.IsHeatResetCrashes;
            CrashHeatResetDQ.IsChecked = cnl.IsHeatResetDQ;
            CrashMultipleDeslots.IsChecked = cnl.IsMultipleDeslots;
            YellowOnDeslot.IsChecked = cnl.IsYellowOnDeslot;
            CrashTime.Value = cnl.DeslotTime;
            MaxCrashes.Value = cnl.MaxDeslots;
            CnLLapPenalty.Value = cnl.LapPenalty;
            CnLTimePenalty.Value = cnl.TimePenalty;
            CnLDQHeatScorePCT.Value = cnl.DQHeatScorPct;
            CnLDQHeatOverallScorePCT.Value = cnl.DQHeatOverallScorPct;
            CnLDQOverallScorePCT.Value = cnl.DQOverallScorPct;
            //
            //
            TireWearConfig tw = raceModel_.TireWear;
            UseTireWear.IsChecked = tw.IsEnabled;
            TireWearReset.IsChecked = tw.HeatReset;
            TireWearRate.Value = tw.WearRate;
            TireWearMaxBrakes.Value = tw.MaxBrakePct;
            TireWearMaxBrakeLoss.Value = tw.MaxBrakeLoss;
            TireWearRecoveryTime.Value = tw.RecoveryTime;
            
            string fileName = tw.IndicatorPrefixURI + "0.png";
            SetupImage(fileName, TireWearIndicatorImage);

            //
            // Setup Safety car
            SafetyCarConfig sfc =  raceModel_.SafetyCar;
            // Any car type other than Disabled, ReadyGo or SectorGo falls through to the SFGo
            // radio.
            if (sfc.CarType == SafetyCarConfig.SafetyCarType.Disabled)
            {
                SafetyCarDisabled.IsChecked = true;
            }
            else if (sfc.CarType == SafetyCarConfig.SafetyCarType.ReadyGo)
            {
                SafetyCarReadyGo.IsChecked = true;
            }
            else if (sfc.CarType == SafetyCarConfig.SafetyCarType.SectorGo)
            {
                SafetyCarSectorGo.IsChecked = true;
            }
            else
            {
                SafetyCarSFGo.IsChecked = true;
            }
            RollingStart.IsChecked = sfc.RollingStart;
            SafetyCarProcessionThrottlePercentage.Value = sfc.ProcessionLeaderThrottlePercentage;

            // The stored number is used directly as a combo index, so this box's item order must
            // match the stored values. The same holds for AnalogFuelCurveType and the black-flag
            // type boxes below.
            SafetyCarBlackFlagType.SelectedIndex = sfc.BlackFlagType;
            SafetyCarBlackFlagTolerance.Value = sfc.BlackFlagLapTolerance;
            SafetyCarTimedStopDuration.Value = sfc.BlackFlagTime;
            SafetyPassedSegmentTolerance.Value = sfc.SegmentTolerance;
            RacingYellowAutoStartDelay.Value = sfc.AutoStartDelay;
            RacingYellowAutoRestartEnabled.IsChecked = sfc.AutoStartEnabled;
            RacingYellowAutoStartSegment.Value = sfc.AutoStartSegment;

            //
            // Setup groups
            GroupUseGroups.IsChecked = raceModel_.GroupUse;
            GroupAdvancingDrivers.Text = raceModel_.GroupMaxGroups.ToString();
            GroupMinAdvancing.Text = raceModel_.GroupMinAdvancing.ToString();

            GroupBalance.IsChecked = raceModel_.GroupBalanceSeeds;
            GroupEmpty.IsChecked = raceModel_.GroupEmptyLanes;
            GroupForceMultiple.IsChecked = raceModel_.GroupForceMultiple;
            GroupRotateHeats.IsChecked = raceModel_.GroupRotateHeats;

            //
            // setup teams
            UseTeams.IsChecked = raceModel_.TeamUse;
            NumTeams.Text = raceModel_.TeamCount.ToString();
            DropHeats.Text = raceModel_.DropHeats.ToString();

            //
            SetupImage(raceModel_.PerfSelfUpURI, SelfUp);
            SetupImage(raceModel_.PerfSelfDownURI, SelfDown);
            SetupImage(raceModel_.PerfHeatUpURI, RaceUp);
            SetupImage(raceModel_.PerfHeatDownURI, RaceDown);
            SetupImage(raceModel_.PerfTrackUpURI, TrackUp);
            SetupImage(raceModel_.PerfTrackDownURI, TrackDown);
            SetupImage(raceModel_.DriftLapURI, DriftLapImage);

            //
            //
            TrackMinLapTime.Text = raceModel_.MinLapTime.ToString();
            PracticeBestLapAudioPrefix.Text = raceModel_.AudioPracticeBestLapPrefix;            
            PracticeLapAudio.Text = raceModel_.AudioPracticeLap;            
            TrackAudioStartPrefix.Text = raceModel_.AudioStartPrefix;

            TrackHeatOverAudioPath.Text = raceModel_.HeatOverAudioPath;
            TrackRaceOverAudioPath.Text = raceModel_.RaceOverAudioPath;
            TrackYellowFlagAudioPath.Text = raceModel_.YellowFlagAudioPath;

            SetupImage(raceModel_.RedStartFlagImage, redStartFlagImage);
            SetupImage(raceModel_.YellowStartFlagImage, yellowStartFlagImage);
            SetupImage(raceModel_.GreenStartFlagImage, greenStartFlagImage);
            SetupImage(raceModel_.RedFlagImage, redFlagImage);
            SetupImage(raceModel_.BlackFlagImage, blackFlagImage);
            SetupImage(raceModel_.YellowFlagImage, yellowFlagImage);
            SetupImage(raceModel_.GreenFlagImage, greenFlagImage);
            SetupImage(raceModel_.AutoRestartFlagImage, autoRestartFlagImage);
            SetupImage(raceModel_.WhiteFlagImage, whiteFlagImage);
            SetupImage(raceModel_.CheckeredFlagImage, checkeredFlagImage);

            //
            //
            FuelAnalogUse.IsChecked = raceModel_.FuelAnalogUse;
            FuelAnalogReset.IsChecked = raceModel_.FuelAnalogReset;
            FuelAnalogEndRace.IsChecked = raceModel_.FuelAnalogEndHeat;

            FuelAnalogMaxLapTime.Text = raceModel_.FuelAnalogMaxLapTime.ToString();
            FuelAnalogMaxPerLap.Text = raceModel_.FuelAnalogMaxPerLap.ToString();
            FuelAnalogPitDelay.Text = raceModel_.FuelAnalogPitStartDelayMin.ToString();
            FuelAnalogPitDelayMax.Text = raceModel_.FuelAnalogPitStartDelayMax.ToString();
            FuelAnalogMax.Text = raceModel_.FuelAnalogCapacity.ToString();
            FuelAnalogRefuelRate.Text = raceModel_.FuelAnalogRefuelRate.ToString();
            FuelAnalogStartLevel.Text = raceModel_.FuelAnalogStartLevel.ToString();

            AnalogFuelCurveType.SelectedIndex = (int)raceModel_.FuelAnalogType;

            // Quadratic and Cubic have their own radios; every other curve type checks the Linear
            // radio.
            switch (raceModel_.FuelDigitalType)
            {
                case FuelCurveType.Quadratic:
                    FuelDigtalQuadratic.IsChecked = true;
                    break;
                case FuelCurveType.Cubic:
                    FuelDigtalCubic.IsChecked = true;
                    break;
                default:
                    FuelDigtalLinear.IsChecked = true;
                    break;
            }

            FuelDigtalUse.IsChecked = raceModel_.FuelDigitalUse;
            FuelDigtalReset.IsChecked = raceModel_.FuelDigitalReset;
            FuelDigtalEndRace.IsChecked = raceModel_.FuelDigitalEndHeat;
            FuelDigtalUsage.Text = raceModel_.FuelDigitalUsage.ToString();
            FuelDigtalPitDelay.Text = raceModel_.FuelDigitalPitStartDelayMin.ToString();
            FuelDigtalPitDelayMax.Text = raceModel_.FuelDigitalPitStartDelayMax.ToString();
            FuelDigtalMax.Text = raceModel_.FuelDigitalCapacity.ToString();
            FuelDigtalRefuelRate.Text = raceModel_.FuelDigitalRefuelRate.ToString();
            FuelDigtalStartLevel.Text = raceModel_.FuelDigitalStartLevel.ToString();
            FuelDigtalMinFuel.Value = raceModel_.FuelDigitalMaxSpeedPCT;
            FuelDigtalMaxThrottleLoss.Value = raceModel_.FuelDigitalMaxThrottleLossPCT;
            PitLaneThrottlePCT.Text = raceModel_.PitThrottlePCT.ToString(); 
            FuelOofThrottlePct.Value = raceModel_.FuelOofThrottlePCT;

            string fuelIndicatorFileName = raceModel_.FuelIndicatorPrefixURI + "0.png";
            SetupImage(fuelIndicatorFileName, fuelIndicatorImage);

            PitAnywhere.IsChecked = raceModel_.PitAnywhere;

            //
            // anti-cheat enforcement options
            string blackFlagIndicatorFileName = raceModel_.BlackFlagIndicatorPrefixURI + "0.png";
            SetupImage(blackFlagIndicatorFileName, blackFlagIndicatorImage);

            BlackFlagType.SelectedIndex = raceModel_.BlackFlagPenaltyType;
            FSBlackFlagType.SelectedIndex = raceModel_.BlackFlagFalseStartPenaltyType;

            TimedStopDuration.Text = raceModel_.BlackFlagTime.ToString();
            FSTimedStopDuration.Text = raceModel_.BlackFlagFalseStartTime.ToString();

            BlackFlagTolerance.Text = raceModel_.BlackFlagLapTolerance.ToString();
            FSBlackFlagTolerance.Text = raceModel_.BlackFlagFalseStartLapTolerance.ToString();

            DQLapPenalty.Text = raceModel_.BlackFlagDQLapPenalty.ToString();
            DQTimePenalty.Text = raceModel_.BlackFlagDQTimePenalty.ToString();

            //
            // timed stop throttle control
            PitRowMaxThrottle.Text = raceModel_.BlackFlagPitThrottlePCT.ToString();
            FalseStartThrottlePCT.Text = raceModel_.FalseStartThrottlePCT.ToString();
            YellowFlagMaxThrottle.Text = raceModel_.BlackFlagYellowFlagThrottlePCT.ToString();
            BlackFlagAutoControlRacingYellow.IsChecked = raceModel_.BlackFlagAutoControlRacingYellow;

            BlackFlagDelay.Text = raceModel_.BlackFlagDelay.ToString();

            //
            UpdateXamlFile();
            // These refreshes run only after every field is in place, so they work from the new
            // race's values.
            UpdateCallouts();
            UpdateHeats();

            //
            //
            long trackId = raceModel_.Track.Id;
            // Cleared first so that a TrackId with no matching row leaves no track selected. This
            // requires availableTracksSet_ to have been filled by InitTrackList.
            TrackListbox.SelectedIndex = -1;
            for (int i = 0; i < availableTracksSet_.Tables[0].Rows.Count; i++)
            {
                if (Database.RowKeyToLong(availableTracksSet_.Tables[0].Rows[i], "TrackId") == trackId)
                {
                    TrackListbox.SelectedIndex = i;
                    break;
                }
            }

            //
            TiresDirty(null, null);
            CnLDirty(null, null);
            
            //
            //
            dirty_ = true;      // UpdateHeats sets this .. so set it back to true...
            loaded_ = temp;
        }

        //
        //
        private void RaceListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Loads the race at the selected row. Index i is applied to availableRacesSet_
            // directly, so the list's items must be in the same order as that table's rows. A
            // cleared selection (index -1) is ignored.
            ListBox listView = sender as ListBox;
            if (listView != null)
            {
                int i = listView.SelectedIndex;
                if (i >= 0)
                {
                    // loaded_ stays false through the whole rebuild, because RaceModelChanged
                    // restores this false value; it becomes true only after the view is filled.
                    loaded_ = false;

                    raceModel_ = new RaceConfig(db_, startDir_, Database.RowKeyToLong(availableRacesSet_.Tables[0].Rows[i], "RaceId"));

                    RaceModelChanged();

                    // Keeps the newly selected race visible in the list.
                    RaceListBox.ScrollIntoView(RaceListBox.SelectedItem);

                    loaded_ = true;

                    // Called again now that loaded_ is true. The dirty flags are then cleared so a
                    // freshly loaded race is not marked as edited, even though RaceModelChanged
                    // set dirty_.
                    TiresDirty(null, null);
                    CnLDirty(null, null);
                    dirty_ = false;
                    calloutDirty_ = false;
                }
            }
        }

        //
        //
        private string BrowseXAML(TextBox text)
        {
            // Returns null when no file is chosen, leaving dirty_ and the text box untouched.
            string fileName = ElementUtils.BrowseImageFile(".", "xaml file (*.xaml)|*.xaml|All files (*.*)|*.*", "Select xaml file for the UI");
            if (fileName != null)
            {
                dirty_ = true;
                if (text != null)
                {
                    // Every occurrence of startDir_ is removed to store a relative path: with
                    // startDir_ C:\RC\ a pick of C:\RC\xaml\day.xaml becomes xaml\day.xaml. The
                    // returned value is stripped only when a text box is passed.
                    fileName = fileName.Replace(startDir_, "");
                    text.Text = fileName;
                }
            }
            return fileName;
        }

        //
        //
        private void RaceDayXAMLCB(object sender, MouseButtonEventArgs e)
        {
            BrowseXAML(RaceDayXAMLPath);
            // Copied from the text box even when the dialog is cancelled; in that case the model
            // just gets the current text back.
            raceModel_.RaceDayXAML = RaceDayXAMLPath.Text;
            UpdateXamlFile();
        }
        private void RaceDayXamlFileDirty(object sender, TextChangedEventArgs e)
        {
            // Typing a path updates the model and the XAML view immediately, not only after
            // browsing.
            raceModel_.RaceDayXAML = RaceDayXAMLPath.Text;
            UpdateXamlFile();
            dirty_ = true;            
        }
        private void RaceStartXAMLCB(object sender, MouseButtonEventArgs e)
        {
            // Only the text box changes here; this handler does not write raceModel_.
            BrowseXAML(RaceStartXAMLPath);
        }
        private void RaceRestartXAMLCB(object sender, MouseButtonEventArgs e)
        {
            BrowseXAML(RaceRestartXAMLPath);
        }
                
        //
        //
        private int GetRotationType()
        {
            // Radios are tested in a fixed priority order and the first checked one wins; with
            // none checked the result is CUSTOM_. HeatFormatChanged repeats this mapping, so the
            // two must change together.
            if (Practice.IsChecked.Value)
            {
                return ManageHeat.PRACTICE_;
            }
            else if (GhostCarRecording.IsChecked.Value)
            {
                return ManageHeat.GHOST_CAR_RECORDING;
            }
            else if (RoundRobin.IsChecked.Value)
            {
                return ManageHeat.ROUND_ROBIN_;
            }
            else if (RoundRobinEuro.IsChecked.Value)
            {
                return ManageHeat.ROUND_ROBIN_EURO;
            }
            else if (RoundRobinFriendly.IsChecked.Value)
            {
                return ManageHeat.ROUND_ROBIN_FRIENDLY;
            }
            else if (CustomSequence.IsChecked.Value)
            {
                return ManageHeat.ROUND_ROBIN_CUSTOM;
            }
            else if (SingleLane.IsChecked.Value)
            {
                return ManageHeat.SINGLE_LANE_;
            }
            else if (SingleLaneSolo.IsChecked.Value)
            {
                return ManageHeat.SOLO_;
            }
            else if (SingleLaneSoloAnyLane.IsChecked.Value)
            {
                return ManageHeat.SOLO_ANY_LANE_;
            }
            else 
            {
                // Custom            
                return ManageHeat.CUSTOM_;
            }
        }

        //
        //
        #region ICB - Extra

        //
        //
        private void NumStepUpChanged(Object sender, RoutedEventArgs args)
        {
            // raceModel_ is null until a race is loaded; dirty_ is set in either case.
            if (raceModel_ != null)
            {
                try
                {
                    // Non-numeric text such as 3a makes Convert.ToInt32 throw, and the empty catch
                    // then leaves StepUpCount and the heats unchanged.
                    raceModel_.StepUpCount = Convert.ToInt32(NumStepUp.Text);
                    UpdateHeats();
                }
                catch
                {                    
                }
            }
            dirty_ = true;            
        }
        private void StepUpChanged(Object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                raceModel_.StepUp = StepUp.IsChecked.Value;
                // Each toggle regenerates the heats straight away from the updated model.
                UpdateHeats();
            }
            dirty_ = true;
        }
        private void ReverseHeatsChanged(Object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                raceModel_.ReverseHeats = ReverseHeats.IsChecked.Value;
                UpdateHeats();
            }
            dirty_ = true;
        }
        private void HeatFormatChanged(Object sender, RoutedEventArgs args)
        {
            // CustomSequenceText is checked too, so the handler does nothing with the model before
            // that control exists.
            if (raceModel_ != null && CustomSequenceText != null)
            {
                //
                //
                if (Practice.IsChecked.Value)
                {
                    // Same priority order as GetRotationType; the first checked radio decides.
                    raceModel_.RotationType = ManageHeat.PRACTICE_;
                }
                else if (GhostCarRecording.IsChecked.Value)
                {
                    raceModel_.RotationType = ManageHeat.GHOST_CAR_RECORDING;
                }
                else if (RoundRobin.IsChecked.Value)
                {
                    raceModel_.RotationType = ManageHeat.ROUND_ROBIN_;
                }
                else if (RoundRobinEuro.IsChecked.Value)
                {
                    raceModel_.RotationType = ManageHeat.ROUND_ROBIN_EURO;
                }
                else if (RoundRobinFriendly.IsChecked.Value)
                {
                    raceModel_.RotationType = ManageHeat.ROUND_ROBIN_FRIENDLY;
                }
                else if (CustomSequence.IsChecked.Value)
                {
                    raceModel_.RotationType = ManageHeat.ROUND_ROBIN_CUSTOM;
                }
                else if (SingleLane.IsChecked.Value)
                {
                    raceModel_.RotationType = ManageHeat.SINGLE_LANE_;
                }
                else if (SingleLaneSolo.IsChecked.Value)
                {
                    raceModel_.RotationType = ManageHeat.SOLO_;
                }
                else if (SingleLaneSoloAnyLane.IsChecked.Value)
                {
                    raceModel_.RotationType = ManageHeat.SOLO_ANY_LANE_;
                }
                else
                {
                    // Custom            
                    raceModel_.RotationType = ManageHeat.CUSTOM_;
                }

                // The custom sequence text is copied on every format change, whichever rotation is
                // selected, before the heats are rebuilt.
                raceModel_.CustomSequenceStr = CustomSequenceText.Text;
                UpdateHeats();
            }
            dirty_ = true;
        }
        #endregion
    }
}
