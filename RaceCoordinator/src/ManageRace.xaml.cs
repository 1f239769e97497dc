/*
 * Builds the race-setup window. The constructor gives every input a default value and fills the
 * flag and fuel-curve dropdowns. It then calls the build-conditional setup methods and the Init
 * helpers, and finally loads the track and race lists with the chosen race selected. SetupDigital
 * and SetupAnalog hide or show controls depending on which compile symbol is defined, and
 * SetupAnalog also writes the black-flag and throttle defaults. Two dirty flags mark unsaved
 * input, and the closing handler reads them to ask before the window closes. The tiebreaker
 * helpers read and fill int-to-int dictionaries and return 0 for any key that is not present.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for ManageRace.xaml
    /// </summary>
    public partial class ManageRace : Window
    {
        #region ---Class Variables---
        /// <summary>
        /// Two int-to-int maps, one keyed by index and one keyed by value; AddToDictionary fills
        /// maps of this shape and the GetTiebreaker helpers read them.
        /// </summary>
        private Dictionary<int, int> indexToValue_ = new Dictionary<int,int>();
        private Dictionary<int, int> valueToIndex_ = new Dictionary<int,int>();
        
        private Database db_;
        private string startDir_;
        private WindowPlacementManager placementManager_;
        private List<RaceParticpant> drivers_;

        /// <summary>
        /// HandleWindowClosing asks for confirmation while this is true; the constructor leaves it
        /// false.
        /// </summary>
        private bool calloutDirty_;
        /// <summary>
        /// Same role as calloutDirty_ but for the race inputs as a whole; it is checked second when
        /// the window closes.
        /// </summary>
        private bool dirty_;

        private LineGraph lineGraph1_;
        private LineGraph lineGraph2_;
        private LineGraph digitalLineGraph_;
        private LineGraph tireLineGraph_;
        private LineGraph digitalFuelThrottleGraph_;

        private RaceConfig raceModel_;

        private DataSet availableTracksSet_;
        private DataSet availableRacesSet_;

        private DataSet calloutSet_;
        private DataSet heatCalloutSet_;

        private bool loaded_ = false;
        #endregion

        public ManageRace(Database db, string startDir, WindowPlacementManager placementManager, List<RaceParticpant> drivers, int defaultSelection)
        {
            // The race model receives the directory as given, while startDir_ below gets a
            // trailing backslash so file names can be appended to it directly.
            raceModel_ = new RaceConfig(db, startDir);

            db_ = db;
            startDir_ = startDir + "\\";
            placementManager_ = placementManager;
            drivers_ = drivers;

            // InitializeComponent creates the named controls from the XAML, so every control
            // access below must come after it.
            InitializeComponent();
            // Item order sets each entry's index, and SetupAnalog selects by using
            // RaceConfig.BLACK_FLAG_NONE as an index, so all three flag lists must keep this order
            // in step with RaceConfig's constants.
            BlackFlagType.Items.Add("Drive Through");
            BlackFlagType.Items.Add("Stop and Go");
            BlackFlagType.Items.Add("Timed Stop");
            BlackFlagType.Items.Add("None");

            FSBlackFlagType.Items.Add("Drive Through");
            FSBlackFlagType.Items.Add("Stop and Go");
            FSBlackFlagType.Items.Add("Timed Stop");
            FSBlackFlagType.Items.Add("None");

            SafetyCarBlackFlagType.Items.Add("Drive Through");
            SafetyCarBlackFlagType.Items.Add("Stop and Go");
            SafetyCarBlackFlagType.Items.Add("Timed Stop");
            SafetyCarBlackFlagType.Items.Add("None");

            BackgroundImage.Visibility = Visibility.Hidden;

            GroupEmpty.Content = "Allow Empty Ids";
            // Subscribing here routes every close request, including a Close() call from code,
            // through the unsaved-input prompts.
            Closing += HandleWindowClosing;
            
            // Initialize Text fields
            CallbuttonDelay.Text = "0.0";
            StartRandomDelay.Text = "0.0";
            RestartRandomDelay.Text = "0.0";
            StartRaceDelay.Text = "0";
            RestartDelay.Text = "0";

            FinishLaps.Text = "15";
            FinishTime.Text = "180";
            DriftTime.Text = "0.0";

            FalseStartLapPenalty.Text = "0.0";
            FalseStartTimePenalty.Text = "0.0";

            HeatAutoStartTime.Text = "0";
            HeatAutoAdvanceTime.Text = "0";

            // Initialize Points & Point Functions/Scoring
            Points.Text = "[20, 18, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1]";
            BonusFastestLap.Text = "0";
            BonusFastestLaneLap.Text = "0";
            BonusFastestHeatLap.Text = "0";
            LedOverallLaps.Text = "0";
            MostOverallLed.Text = "0";
            LedHeatLaps.Text = "0";
            MostHeatLed.Text = "0";

            BreakoutTime.Value = 0.0;
            BreakoutPartial.Value = 0;

            NumStepUp.Text = "1";
            LapPCT.Text = "0";

            GroupAdvancingDrivers.Text = "4";
            GroupMinAdvancing.Text = "1";

            DropHeats.Text = "0";

            TrackMinLapTime.Text = "0.0";

            NumTeams.Text = "2";

            // Points
            SeasonLapPCT.Text = "0";
            SeasonPoints.Text = "[20, 18, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1]";
            SeasonHeatPoints.Text = "[20, 18, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1]";
            SeasonBonusFastestLap.Text = "0";
            SeasonBonusFastestLaneLap.Text = "0";
            SeasonBonusFastestHeatLap.Text = "0";
            SeasonLedOverallLaps.Text = "0";
            SeasonMostOverallLed.Text = "0";
            SeasonLedHeatLaps.Text = "0";
            SeasonMostHeatLed.Text = "0";

            // Each callout set holds one table named Callouts with a string Uri column and a
            // double Time column, and the list box binds to the whole set through DataContext.
            calloutSet_ = new DataSet();
            DataTable calloutTable = new DataTable("Callouts");
            calloutTable.Columns.Add("Uri", typeof(string));
            calloutTable.Columns.Add("Time", typeof(double));
            calloutSet_.Tables.Add(calloutTable);
            CalloutTime.Text = "0.0";
            CalloutListbox.DataContext = calloutSet_;

            // The heat callouts get their own DataSet, so the heat list and the race list are
            // edited separately even though their table layout is identical.
            heatCalloutSet_ = new DataSet();
            calloutTable = new DataTable("Callouts");
            calloutTable.Columns.Add("Uri", typeof(string));
            calloutTable.Columns.Add("Time", typeof(double));
            heatCalloutSet_.Tables.Add(calloutTable);
            HeatCalloutTime.Text = "0.0";
            HeatCalloutListbox.DataContext = heatCalloutSet_;

            RoundRobin.IsChecked = true;

            AnalogFuelCurveType.Items.Add("Linear");
            AnalogFuelCurveType.Items.Add("Quadratic");
            AnalogFuelCurveType.Items.Add("Cubic");

            FuelAnalogMaxLapTime.Text = "6.95";
            FuelAnalogPitDelay.Text = "2.0";
            FuelAnalogPitDelayMax.Text = "2.0";
            FuelAnalogMaxPerLap.Text = "2.0";
            FuelAnalogRefuelRate.Text = "2.0";
            FuelAnalogMax.Text = "20.0";
            // The start level copies the max text, so the tank starts full: 20.0 here, and 200.0
            // for digital below.
            FuelAnalogStartLevel.Text = FuelAnalogMax.Text;

            FuelDigtalUsage.Text = "2.9";
            FuelDigtalPitDelay.Text = "2.0";
            FuelDigtalPitDelayMax.Text = "2.0";
            FuelDigtalRefuelRate.Text = "20.0";
            FuelDigtalMax.Text = "200.0";
            FuelDigtalStartLevel.Text = FuelDigtalMax.Text;
            PitLaneThrottlePCT.Text = "100.0";

            // SetupDigital and SetupAnalog carry Conditional attributes, so each call is dropped
            // at compile time unless its symbol is defined. With both symbols defined, SetupAnalog
            // runs second and its AddGhostCars and FilterGroup settings win.
            HideAnalogFuel();
            SetupDigital();
            SetupAnalog();

            SeasonLedGroup.Visibility = Visibility.Hidden;
            SeasonLedGroup.IsEnabled = false;

            InitRaceFilter();
            InitRankings();
            InitTiebreakers();
            InitAllowFinish();
            InitTrackList();

            // A negative selection is clamped to 0, so InitRaceList always receives a non-negative
            // starting index.
            if (defaultSelection < 0)
            {
                defaultSelection = 0;
            }
            InitRaceList(defaultSelection, 0);

            // Both flags are cleared only after all defaults and lists are loaded, so the closing
            // prompts start from a clean state.
            calloutDirty_ = false;
            dirty_ = false;
        }

        #region ---Lang Specific Settings---
        #region Digital
        /// <summary>
        /// Without WITH_DIGITAL defined at the call site, the compiler removes the constructor's
        /// call entirely and none of these controls are touched.
        /// </summary>
        [System.Diagnostics.Conditional("WITH_DIGITAL")]
        private void SetupDigital()
        {
            SingleLaneSoloAnyLane.Content = "Single Heat";
            SingleLaneSolo.Content = "Rally (Solo Heats)";

            SingleLane.IsEnabled = false;
            SingleLane.Visibility = Visibility.Hidden;

            DigitalPointsGroup.IsEnabled = false;
            DigitalPointsGroup.Visibility = Visibility.Hidden;

            OneBonusPerDriver.IsEnabled = false;
            OneBonusPerDriver.Visibility = Visibility.Hidden;

            DigitalSeasonGroup.IsEnabled = false;
            DigitalSeasonGroup.Visibility = Visibility.Hidden;

            SeasonOneBonusPerDriver.IsEnabled = false;
            SeasonOneBonusPerDriver.Visibility = Visibility.Hidden;

            TeamGroup.IsEnabled = false;
            TeamGroup.Visibility = Visibility.Hidden;
            AddGhostCars.Visibility = Visibility.Visible;
            AddGhostCars.IsEnabled = true;

            FilterGroup.Visibility = Visibility.Hidden;
            FilterGroup.IsEnabled = false;

            LapPenaltyGroup.Visibility = Visibility.Hidden;
            LapPenaltyGroup.IsEnabled = false;

            TimePenaltyGroup.Visibility = Visibility.Hidden;
            TimePenaltyGroup.IsEnabled = false;
        }
        #endregion Digital

        #region Analog
        /// <summary>
        /// Runs after SetupDigital when both symbols are defined. Besides hiding the black-flag and
        /// safety-car tabs, it writes default tolerances, throttle limits and delays.
        /// </summary>
        [System.Diagnostics.Conditional("WITH_ANALOG")]
        private void SetupAnalog()
        {
            BlackFlagTab.Visibility = Visibility.Hidden;
            BlackFlagTab.IsEnabled = false;
            
            BlackFlagGroup.Visibility = Visibility.Hidden;
            BlackFlagGroup.IsEnabled = false;

            SafetyCarTab.Visibility = Visibility.Hidden;
            SafetyCarTab.IsEnabled = false;
            // Checking SafetyCarDisabled keeps the safety car off even though its tab is hidden.
            SafetyCarDisabled.IsChecked = true;

            // The selected index comes from RaceConfig's constant, which lands on None only while
            // the item order added in the constructor matches it.
            BlackFlagType.SelectedIndex = RaceConfig.BLACK_FLAG_NONE;
            FSBlackFlagType.SelectedIndex = RaceConfig.BLACK_FLAG_NONE;
            TimedStopDuration.Text = "10";        
            FSTimedStopDuration.Text = "10";
            DQLapPenalty.Text = "0";            
            DQTimePenalty.Text = "0";            
            BlackFlagTolerance.Text = "3";
            FSBlackFlagTolerance.Text = "3";
            PitRowMaxThrottle.Text = "33";
            BlackFlagAutoControlRacingYellow.IsChecked = false;
            FalseStartThrottlePCT.Text = "5";
            YellowFlagMaxThrottle.Text = "50";
            BlackFlagDelay.Text = "5.0";

            AddGhostCars.Visibility = Visibility.Hidden;
            AddGhostCars.IsEnabled = false;
            FilterGroup.Visibility = Visibility.Visible;
            FilterGroup.IsEnabled = true;

            PitAnywhere.IsChecked = false;
            PitAnywhere.Visibility = Visibility.Hidden;
            PitAnywhere.IsEnabled = false;
        }
        #endregion Analog
        #endregion ---Lang Specific Settings---

        #region ---UI Funcs---
        private void HideAnalogFuel()
        {
            FuelAnalogGroup.Visibility = Visibility.Hidden;
            FuelAnalogGroup.IsEnabled = true;
        }
        #endregion ---UI Funcs---

        #region ---UI Event Handlers---
        /// <summary>
        /// Callout changes are asked about first. Answering No cancels the close and returns, so
        /// the race prompt is never shown. Answering Yes moves on to the race check, where No again
        /// cancels.
        /// </summary>
        private void HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs cArgs)
        {
            if (calloutDirty_)
            {
                string warning = "Callout Inputs have been changed. Close without updating/adding the altered callout?";
                MessageBoxResult result = MessageBox.Show(warning, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (result == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                    return;
                }
            }

            if (dirty_)
            {
                string warning = "Inputs have been changed. Close without updating/adding the altered race?";
                MessageBoxResult result = MessageBox.Show(warning, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (result == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                }
            }
        }
        #endregion ---UI Event Handlers---

        #region ----Comboboxes/Dropdowns---
        private void InitRankings()
        {
            HeatRanking.Items.Add("Lap");
            HeatRanking.Items.Add("Fastest Lap");
            HeatRanking.Items.Add("Total Time");
        }

        public const int TIEBREAKER_NONE = 0;
        public const int TIEBREAKER_AVG_LAP = 1;
        public const int TIEBREAKER_MEDIAN_LAP = 2;
        public const int TIEBREAKER_FASTEST_LAP = 3;
        public const int TIEBREAKER_TOTAL_TIME = 4;
        /// <summary>
        /// Looks up the value's position in the given map. TryGetValue leaves index at 0 when the
        /// key is missing, so an unknown value such as 9 maps to position 0.
        /// </summary>
        private int GetTiebreakerIndex(int value, Dictionary<int, int> dictionary)
        {
            int index = 0;
            dictionary.TryGetValue(value, out index);
            return index;
        }

        /// <summary>
        /// Reverse lookup of GetTiebreakerIndex on the other map; it also returns 0 for a missing
        /// key, which equals TIEBREAKER_NONE.
        /// </summary>
        private int GetTiebreakerValue(int index, Dictionary<int, int> dictionary)
        {
            int value = 0;
            dictionary.TryGetValue(index, out value);
            return value;
        }

        /// <summary>
        /// Keeps the first value added for a key: after (2, 4), a later AddToDictionary(d, 2, 5)
        /// leaves 2 mapped to 4 instead of throwing as Dictionary.Add would.
        /// </summary>
        private void AddToDictionary(Dictionary<int, int> dictionary, int key, int value)
        {
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, value);
            }
        }
        #endregion ----Comboboxes/Dropdowns---
    }
}
