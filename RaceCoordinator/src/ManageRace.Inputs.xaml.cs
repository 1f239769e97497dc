/*
 * Event handlers for the race management window that copy edited control values into raceModel_
 * and set dirty_. Some handlers also redraw a plot through DoPlot, call UpdateHeats, or refresh
 * the XAML preview through UpdateXamlFile; the fuel handlers in ManageRace.Fuel share DoPlot,
 * UpdateXamlFile and BrowseImageCB. Handlers guarded by loaded_ do nothing until that flag is set,
 * while the rest guard only against a null raceModel_. Browse helpers remove startDir_ from chosen
 * paths so the model stores relative paths, and image previews are loaded with the current
 * directory temporarily set to startDir_. Guided help saves the model as JSON before its dialog
 * runs and replaces raceModel_ with that copy when the questions are not completed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using System.Windows.Media.Imaging;
using System.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for ManageRace.xaml
    /// </summary>
    public partial class ManageRace : Window
    {
        /// <summary>
        /// Draws a single black line of width 1 on plotter from paired arrays, where point i is
        /// (xAxis[i], yAxis[i]), and returns the new LineGraph. The caller must keep that return
        /// value and pass it back as oldLineGraph on the next call, or the earlier line stays on
        /// the chart alongside the new one.
        /// </summary>
        private LineGraph DoTirePlot(ChartPlotter plotter, LineGraph oldLineGraph, double[] xAxis, double[] yAxis)
        {
            EnumerableDataSource<double> xSource = new EnumerableDataSource<double>(xAxis);
            EnumerableDataSource<double> ySource = new EnumerableDataSource<double>(yAxis);
            CompositeDataSource cSource = new CompositeDataSource(xSource, ySource);

            // On the first call the caller holds no graph yet, so oldLineGraph is null and nothing
            // is removed.
            if (oldLineGraph != null)
            {
                plotter.Children.Remove(oldLineGraph);
            }

            LineGraph lineGraph = plotter.AddLineGraph(cSource,
                Color.FromRgb(0, 0, 0),
                1);

            // The arrays already hold doubles, so both mappings are identity conversions that let
            // the composite source read one coordinate from each array.
            xSource.SetXMapping(x => Convert.ToDouble(x));
            ySource.SetYMapping(y => Convert.ToDouble(y));

            // The legend is hidden because each plot shows only one line, and FitToView rescales
            // the axes to the range of the new data.
            plotter.Legend.Visibility = Visibility.Hidden;
            plotter.Viewport.FitToView();

            return lineGraph;
        }

        /// <summary>
        /// Writes every safety car setting from its controls into raceModel_.SafetyCar, but only
        /// once loaded_ is true; before that the event is ignored and dirty_ is left unchanged.
        /// </summary>
        private void SafetyCarDirty(object sender, RoutedEventArgs args)
        {
            if (loaded_ == true)
            {
                SafetyCarConfig safetyCar = raceModel_.SafetyCar;
                // The radio buttons are tested in order Disabled, ReadyGo, SectorGo, and when none
                // of those three is checked the type falls through to SFGo.
                if (SafetyCarDisabled.IsChecked == true)
                {
                    safetyCar.CarType = SafetyCarConfig.SafetyCarType.Disabled;
                }
                else if (SafetyCarReadyGo.IsChecked == true)
                {
                    safetyCar.CarType = SafetyCarConfig.SafetyCarType.ReadyGo;
                }
                else if (SafetyCarSectorGo.IsChecked == true)
                {
                    safetyCar.CarType = SafetyCarConfig.SafetyCarType.SectorGo;
                }
                else
                {
                    safetyCar.CarType = SafetyCarConfig.SafetyCarType.SFGo;
                }
                safetyCar.ProcessionLeaderThrottlePercentage =  (double)SafetyCarProcessionThrottlePercentage.Value;

                safetyCar.RollingStart = RollingStart.IsChecked == true;

                // SelectedIndex is stored as a plain int, so with no selection the value written
                // is -1.
                safetyCar.BlackFlagType = SafetyCarBlackFlagType.SelectedIndex;
                safetyCar.BlackFlagLapTolerance = (int)SafetyCarBlackFlagTolerance.Value;

                safetyCar.BlackFlagTime = (double)SafetyCarTimedStopDuration.Value;
                safetyCar.SegmentTolerance = (int)SafetyPassedSegmentTolerance.Value;
                safetyCar.AutoStartDelay = (double)RacingYellowAutoStartDelay.Value;
                safetyCar.AutoStartEnabled = RacingYellowAutoRestartEnabled.IsChecked == true;
                safetyCar.AutoStartSegment = (int)RacingYellowAutoStartSegment.Value;
                dirty_ = true;
            }
        }

        /// <summary>
        /// Copies the tire wear settings into raceModel_.TireWear and redraws the brake loss curve,
        /// only after loaded_ is set.
        /// </summary>
        private void TiresDirty(object sender, RoutedEventArgs args)
        {
            if (loaded_ == true)
            {
                TireWearConfig tireWear = raceModel_.TireWear;
                tireWear.IsEnabled = UseTireWear.IsChecked == true;
                tireWear.HeatReset = TireWearReset.IsChecked == true;
                tireWear.WearRate = (double)TireWearRate.Value;
                tireWear.MaxBrakeLoss = (double)TireWearMaxBrakeLoss.Value;
                tireWear.MaxBrakePct = (double)TireWearMaxBrakes.Value;
                tireWear.RecoveryTime = (double)TireWearRecoveryTime.Value;

                // 101 points, one for each whole percent of wear from 0 to 100.
                double[] xPts = new double[101];
                double[] yPts = new double[101];

                // The loop bound is inclusive, so i runs 0..100 and fills every index of both
                // arrays.
                for (int i = 0; i <= 100; ++i)
                {
                    xPts[i] = i;
                    double maxBrakePct = (double) tireWear.MaxBrakePct;
                    // Percent inputs are turned into fractions before interpolation and the result
                    // is scaled back to percent; at i = 50 the call receives 0.5, MaxBrakePct/100
                    // and MaxBrakeLoss/100, and its result is multiplied by 100.
                    yPts[i] = Simulation.LinearInterpolation(FuelCurveType.Linear, ((double)i) / 100.0,
                        maxBrakePct / 100.0, tireWear.MaxBrakeLoss / 100.0) * 100.0;
                }

                // The returned graph is kept in tireLineGraph_ so the next redraw removes this
                // line.
                tireLineGraph_ = DoPlot(TirePlotter, tireLineGraph_, xPts, yPts);
                dirty_ = true;
            }
        }

        /// <summary>
        /// Copies every crash-and-learn control into raceModel_.CnL once loaded_ is set; no plot or
        /// heat update follows.
        /// </summary>
        private void CnLDirty(object sender, RoutedEventArgs args)
        {
            if (loaded_ == true)
            {
                CrashNLearnConfig cnl = raceModel_.CnL;
                cnl.IsEnabled = UseCnL.IsChecked == true;
                cnl.IsHeatResetCrashes = CrashHeatReset.IsChecked == true;
                cnl.IsHeatResetDQ = CrashHeatResetDQ.IsChecked == true;
                cnl.IsMultipleDeslots = CrashMultipleDeslots.IsChecked == true;
                cnl.IsYellowOnDeslot = YellowOnDeslot.IsChecked == true;
                cnl.DeslotTime = (double)CrashTime.Value;
                cnl.MaxDeslots = MaxCrashes.Value.Value;
                cnl.LapPenalty = (int)CnLLapPenalty.Value;
                cnl.TimePenalty = (double) CnLTimePenalty.Value;
                cnl.DQHeatScorPct = (double)CnLDQHeatScorePCT.Value;
                cnl.DQHeatOverallScorPct = (double)CnLDQHeatOverallScorePCT.Value;
                cnl.DQOverallScorPct = (double)CnLDQOverallScorePCT.Value;

                dirty_ = true;
            }
        }

        /// <summary>
        /// The name is copied only after loading, but dirty_ is set even before loaded_ is true.
        /// </summary>
        private void RaceNameChanged(object sender, RoutedEventArgs args)
        {
            if (loaded_ == true)
            { 
                raceModel_.RaceName = RaceName.Text;
            }
            dirty_ = true;
        }

        /// <summary>
        /// The UsePoints check box is copied into OverallScore; like RaceNameChanged, dirty_ is set
        /// whether or not loaded_ is true.
        /// </summary>
        private void InputDirty(object sender, RoutedEventArgs args)
        {
            if (loaded_ == true)
            {
                raceModel_.OverallScore = (bool)UsePoints.IsChecked;
            }
            dirty_ = true;
        }

        /// <summary>
        /// Builds the guided question list for the tab that is currently selected and runs it in a
        /// GIDDialog. Any tab not matched below returns without opening a dialog.
        /// </summary>
        private void GuidedHelp_Click(object sender, RoutedEventArgs e)
        {
            // These two locals are passed as flags to several question builders; the digital fuel
            // builder gets !modal, so it receives true while the others receive false.
            bool modal = false;
            bool onlyEditable = true;
            List <GIDQuestionaire> questionaires = new List<GIDQuestionaire>();
            List<GIDIQuestion> questions;

            TabItem item = Tabs.SelectedItem as TabItem;
            if (item == TireGroup)
            {
                questions = RaceDaySetup.GetGuidedTires(db_, startDir_, raceModel_, true, true, true);
            }
            else if (item == HeatGroup)
            {
                GIDNeedsAsking needsAsking = new GIDNeedsAsking(false);
                questions = RaceDaySetup.GetGuidedHeatRotations(db_, startDir_, raceModel_, placementManager_, true, needsAsking, true, true);
            }
            else if (item == CnLGroup)
            {
                questions = RaceDaySetup.GetGuidedCnL(db_, raceModel_, true, true);
            }
            else if (item == FuelAnalogGroup)
            {
                questions = RaceDaySetup.GetGuidedAnalogFuel(db_, raceModel_, startDir_, true, true, modal, false);
            }
            else if (item == FuelDigitalGroup)
            {
                questions = RaceDaySetup.GetGuidedDigitalFuel(db_, raceModel_, startDir_, true, true, !modal);
            }
            else if (item == AudioGroup)
            {
                questions = RaceDaySetup.GetGuidedAudio(db_, raceModel_, startDir_, true, true);
            }
            else if (item == SeasonPointsGroup)
            {
                questions = RaceDaySetup.GetGuidedSeason(db_, raceModel_, true, true, modal);
            }
            else if (item == GroupTab)
            {
                questions = RaceDaySetup.GetGuidedGroups(db_, raceModel_, true, true);
            }
            else if (item == BlackFlagTab)
            {
                questions = RaceDaySetup.GetGuidedBlackFlag(db_, raceModel_, true, true, onlyEditable);
            }
            else if (item == SafetyCarTab)
            {
                questions = RaceDaySetup.GetGuidedSafetyCar(db_, raceModel_, true, true, onlyEditable);
            }
            else if (item == PointsGroup)
            {
                questions = RaceDaySetup.GetGuidedPoints(db_, raceModel_, true, true, modal);
            }
            else if (item == ImageGroup)
            {
                questions = RaceDaySetup.GetGuidedImages(db_, startDir_, raceModel_,
                    true, true, onlyEditable, true);
            }
            else if (item == UiGroup)
            {
                // The UI tab combines two lists: start delay questions are appended after the race
                // day questions.
                questions = RaceDaySetup.GetGuidedRaceDay(db_, startDir_, raceModel_, true);
                questions.AddRange(RaceDaySetup.GetGuidedStartDelays(db_, startDir_, raceModel_, true, true));
            }
            else if (item == MainGroup)
            {
                // The main tab likewise appends auto-advance questions after the general ones.
                questions = RaceDaySetup.GetGuidedGeneral(db_, startDir_, raceModel_, true, true);
                questions.AddRange(RaceDaySetup.GetGuidedAutoAdvance(db_, startDir_, raceModel_, true));
            }
            else if (item == ScoringGroup)
            {
                questions = RaceDaySetup.GetGuidedScoring(db_, startDir_, raceModel_, true, true, true, modal);
            }
            else
            {
                return;
            }

            // Exactly one questionnaire is built, holding the questions of the selected tab.
            GIDQuestionaire questionaire = new GIDQuestionaire(questions);
            questionaires.Add(questionaire);

            string title = "GID_RExpertTitle";
            title = Localization.Get(title);
            // The dialog is given raceModel_ itself rather than a copy, so this JSON text is the
            // only state the model can be put back to if the user does not finish.
            System.IO.StringWriter temp = new System.IO.StringWriter();
            smg.Serializers.JSON.JsonFormatter formatter = new smg.Serializers.JSON.JsonFormatter();
            formatter.Serialize(temp, raceModel_);
            string raceModelSave = temp.ToString();

            GIDDialog guided = new GIDDialog(raceModel_, title, questionaires);
            guided.ShowDialog();
            // When every question is answered, the edited model is kept and RaceModelChanged is
            // called; otherwise the snapshot is restored.
            if (guided.QuestionsComplete() == true)
            {
                RaceModelChanged();
            }
            else
            {
                formatter = new smg.Serializers.JSON.JsonFormatter();
                TextReader deserStr = new StringReader(raceModelSave);
                Object obj = formatter.Deserialize(deserStr);
                RaceConfig restored = obj as RaceConfig;
                // The copy holds no database or track: load them back as a saved race does
                restored.PostLoad(db_, false);
                // If PostLoad left the copy without a track, the track object from the edited
                // model is reused.
                if (restored.Track == null)
                {
                    restored.Track = raceModel_.Track;
                }
                // The restored copy replaces the model reference, so any edits the dialog made to
                // the previous object are dropped.
                raceModel_ = restored;

            }
        }

        /// <summary>
        /// Opens the heat rotation editor for the track of the selected race. The list box index is
        /// used directly as a row index into the first table of availableRacesSet_, so list order
        /// must match row order.
        /// </summary>
        void RotationEditor_Click(object sender, RoutedEventArgs e)
        {
            int index = RaceListBox.SelectedIndex;
            if (index >= 0)
            {
                long trackID = Database.RowKeyToLong(availableRacesSet_.Tables[0].Rows[index], "TrackId");
                ManageHeat editor = new ManageHeat(db_, startDir_, trackID, placementManager_);
                // The editor is registered with placementManager_ under its key before it is shown
                // modally.
                placementManager_.AddWindow(editor, "SYSSETUP_ManageHeat", true);
                editor.ShowDialog();
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Please select a race so that the editor knows what track you would like to setup a heat rotation for.",
                    "Selection Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
        }
        /// <summary>
        /// Lets the user pick one or more text files and adds each one, as a path relative to
        /// startDir_, to both the model and CustomRotationList.
        /// </summary>
        void AddCustomFile_Click(object sender, RoutedEventArgs e)
        {
            string[] paths = ElementUtils.BrowseImageFiles(".", "txt files (*.txt)|*.txt|All files (*.*)|*.*",
                "Select custom heat file");
            if (paths != null)
            {
                foreach (string path in paths)
                {
                    // Replace removes every occurrence of startDir_, not only a leading one; a
                    // file outside startDir_ keeps its full path. For example, with startDir_
                    // "C:\Race\" the path "C:\Race\heats\a.txt" becomes "heats\a.txt".
                    string relPath = path.Replace(this.startDir_, "");
                    if (raceModel_ != null)
                    {
                        raceModel_.AddCustomFile(relPath);
                    }
                    // The list item is added even when raceModel_ is null, so the list can show
                    // files the model does not hold.
                    this.CustomRotationList.Items.Add(relPath);
                }
                // UpdateHeats runs once after all the chosen files are added, not once per file.
                UpdateHeats();
                dirty_ = true;
            }
        }

        /// <summary>
        /// Removes every selected file from the model and the list, one at a time from the front of
        /// the selection. The loop ends only because removing an item from Items also drops it from
        /// SelectedItems.
        /// </summary>
        void RemoveCustomFile_Click(object sender, RoutedEventArgs e)
        {
            while (CustomRotationList.SelectedItems.Count > 0)
            {
                string fileName = CustomRotationList.SelectedItems[0] as string;
                if (raceModel_ != null)
                {
                    raceModel_.RemoveCustomFile(fileName);
                }
                CustomRotationList.Items.Remove(fileName);
                dirty_ = true;
            }
        }

        /// <summary>
        /// Shows the image at imagePath in image, or clears it when the path is null.
        /// </summary>
        private void SetupImage(string imagePath, Image image)
        {
            if (imagePath != null)
            {
                ImageConverter converter = new ImageConverter();

                // The current directory is pointed at startDir_ only for the Convert call and then
                // put back, so a relative path from the model is taken from startDir_.
                string currentDir = Directory.GetCurrentDirectory();
                Directory.SetCurrentDirectory(startDir_);

                BitmapFrame frame = (BitmapFrame)converter.Convert(imagePath,
                    null, null, null);
                Directory.SetCurrentDirectory(currentDir);

                image.Source = frame;
            }
            else
            {
                image.Source = null;
            }
        }

        /// <summary>
        /// Lets the user pick an image, shows it in the given Image control and returns its path
        /// relative to startDir_, or null when nothing was chosen. dirty_ is set only when a file
        /// was picked; callers store the returned path in the model, and the indicator browsers in
        /// ManageRace.Fuel cut it at its last underscore.
        /// </summary>
        private string BrowseImageCB(Image image)
        {
            string relPath = ElementUtils.BrowseImageFile(".", "All files (*.*)|*.*|jpg files (*.jpg)|*.jpg|bmp files (*.bmp)|*.bmp|png files (*.png)|*.png|gif files (*.gif)|*.gif",
                "Select an image file");
            if (relPath != null)
            {
                relPath = relPath.Replace(this.startDir_, "");

                ImageConverter converter = new ImageConverter();
                string currentDir = Directory.GetCurrentDirectory();
                // Same directory switch as SetupImage, so the relative path just built resolves
                // against startDir_.
                Directory.SetCurrentDirectory(startDir_);
                BitmapFrame frame = (BitmapFrame) converter.Convert(relPath, null, null, null);
                Directory.SetCurrentDirectory(currentDir);
                image.Source = frame;

                dirty_ = true;
            }
            return relPath;
        }

        /// <summary>
        /// This and the following Perf handlers follow one pattern: preview in the named Image
        /// control, and write the relative path to the matching raceModel_ property only when a
        /// file was chosen.
        /// </summary>
        void BrowseSelfUpImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(SelfUp);
            if (relPath != null)
            {
                raceModel_.PerfSelfUpURI = relPath;
            }
        }

        void BrowseSelfDownImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(SelfDown);
            if (relPath != null)
            {
                raceModel_.PerfSelfDownURI = relPath;
            }
        }

        void BrowseRaceUpImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(RaceUp);
            if (relPath != null)
            {
                raceModel_.PerfHeatUpURI = relPath;
            }
        }

        void BrowseRaceDownImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(RaceDown);
            if (relPath != null)
            {
                raceModel_.PerfHeatDownURI = relPath;
            }
        }

        void BrowseTrackUpImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(TrackUp);
            if (relPath != null)
            {
                raceModel_.PerfTrackUpURI = relPath;
            }
        }

        void BrowseTrackDownImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(TrackDown);
            if (relPath != null)
            {
                raceModel_.PerfTrackDownURI = relPath;
            }
        }

        /// <summary>
        /// Puts the chosen wav path into TrackHeatOverAudioPath; the return value is not needed
        /// here.
        /// </summary>
        private void BrowseHeatOverAudioCB(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            BrowseWav(this.TrackHeatOverAudioPath);
        }

        /// <summary>
        /// Lets the user pick a wav file and writes its path into text. When text is null the path
        /// is returned as picked, without startDir_ removed, and nothing is written.
        /// </summary>
        private string BrowseWav(TextBox text)
        {
            string relPath = ElementUtils.BrowseImageFile(".", "wav files (*.wav)|*.wav|All files (*.*)|*.*",
                "Select an audio file");
            if (text != null && relPath != null)
            {
                relPath = relPath.Replace(this.startDir_, "");
                text.Text = relPath;

                IAudioCallout test = IAudioCallout.Create(this.startDir_, relPath, true);
            }
            return relPath;
        }

        private void BrowseRaceOverAudioCB(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            BrowseWav(this.TrackRaceOverAudioPath);
        }

        private void BrowseYellowFlagAudioCB(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            BrowseWav(this.TrackYellowFlagAudioPath);
        }

        /// <summary>
        /// Keeps only the prefix of the chosen file, up to and including its last underscore, in
        /// place of the full path BrowseWav wrote. For example "audio\best_3.wav" becomes
        /// "audio\best_"; a name with no underscore stays whole.
        /// </summary>
        private void BrowsePracticePrefixAudioCB(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            string path = BrowseWav(this.PracticeBestLapAudioPrefix);
            if (path != null)
            {
                int index = path.LastIndexOf('_');
                if (index >= 0)
                {
                    this.PracticeBestLapAudioPrefix.Text = path.Substring(0, index+1);
                }
            }
        }

        private void BrowsePracticeLapAudioCB(object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            BrowseWav(this.PracticeLapAudio);
        }

        /// <summary>
        /// Same prefix cut as the practice prefix handler, applied to TrackAudioStartPrefix.
        /// </summary>
        private void BrowseStartPrefixAudioCB(object sender,
             System.Windows.Input.MouseButtonEventArgs e)
        {
            string path = BrowseWav(this.TrackAudioStartPrefix);
            if (path != null)
            {
                int index = path.LastIndexOf('_');
                if (index >= 0)
                {
                    this.TrackAudioStartPrefix.Text = path.Substring(0, index+1);
                }
            }
        }

        /// <summary>
        /// Adds an autostart callout row from the file and time fields after the file passes
        /// GIDAudioValidator. A time that does not parse as a double throws into the catch, which
        /// shows a message and leaves the table unchanged.
        /// </summary>
        private void CalloutAddCB(object sender, RoutedEventArgs e)
        {
            try
            {
                GIDAudioValidator validator = new GIDAudioValidator(startDir_);
                if (!validator.Validate("Autostart Callout",
                    AutoStartCallout.Text))
                    return;

                // Values are given in the column order of the table: file first, then time in
                // seconds as a double.
                calloutSet_.Tables[0].Rows.Add(
                    new object[] {
                        AutoStartCallout.Text,
                        Convert.ToDouble(CalloutTime.Text) }
                    );
                // The browsed file is now stored as a row, so no pending callout remains.
                calloutDirty_ = false;
                dirty_ = true;
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Cannot add callout.  Are the file name and time correct?",
                    "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Removes the selected callout row, using the list index as the table row index; with no
        /// selection SelectedIndex is -1 and nothing happens.
        /// </summary>
        private void CalloutRemoveCB(object sender, RoutedEventArgs e)
        {
            int row = CalloutListbox.SelectedIndex;
            if (row >= 0)
            {
                calloutSet_.Tables[0].Rows.RemoveAt(row);
                dirty_ = true;
            }
        }

        /// <summary>
        /// Marks that a file has been browsed into the callout field but not yet added to the
        /// table.
        /// </summary>
        private void CalloutAudioCB(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string path = BrowseWav(AutoStartCallout);
            if (path != null)
            {
                calloutDirty_ = true;
            }
        }

        /// <summary>
        /// Loads the selected row back into the edit fields; since the fields now match a stored
        /// row, the pending flag is cleared.
        /// </summary>
        private void CalloutListbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = CalloutListbox.SelectedIndex;
            if (index >= 0)
            {
           	    AutoStartCallout.Text = Database.RowKeyToString(calloutSet_.Tables[0].Rows[index], "Uri");
                CalloutTime.Text = Database.RowKeyToDouble(calloutSet_.Tables[0].Rows[index], "Time").ToString();
                calloutDirty_ = false;
            }
        }

        /// <summary>
        /// Same as CalloutAddCB for heat callouts, writing to heatCalloutSet_; it clears the same
        /// calloutDirty_ flag that the autostart callouts use.
        /// </summary>
        private void HeatCalloutAddCB(object sender, RoutedEventArgs e)
        {
            try
            {
                GIDAudioValidator validator = new GIDAudioValidator(startDir_);
                if (!validator.Validate("Heat Callout",
                    HeatCallout.Text))
                    return;

                heatCalloutSet_.Tables[0].Rows.Add(
                    new object[] {
                        HeatCallout.Text,
                        Convert.ToDouble(HeatCalloutTime.Text) }
                    );
                calloutDirty_ = false;
                dirty_ = true;
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Cannot add callout.  Are the file name and time correct?",
                    "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Deletes the underlying DataRow of every selected item; the loop relies on each deletion
        /// also removing the item from SelectedItems.
        /// </summary>
        private void HeatCalloutRemoveCB(object sender, RoutedEventArgs e)
        {
            while (HeatCalloutListbox.SelectedItems.Count > 0)
            {
                System.Data.DataRowView row = this.HeatCalloutListbox.SelectedItems[0] as System.Data.DataRowView;
                heatCalloutSet_.Tables[0].Rows.Remove(row.Row);
                dirty_ = true;
            }

            // After the loop, any index still selected has its row removed by position as well.
            int index = HeatCalloutListbox.SelectedIndex;
            if (index >= 0)
            {
                heatCalloutSet_.Tables[0].Rows.RemoveAt(index);
                dirty_ = true;
            }
        }

        /// <summary>
        /// Unlike CalloutAudioCB, a browsed heat callout file sets dirty_ rather than
        /// calloutDirty_.
        /// </summary>
        private void HeatCalloutAudioCB(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string path = BrowseWav(HeatCallout);
            if (path != null)
            {
                dirty_ = true;
            }
        }

        /// <summary>
        /// Copies the selected heat callout row into its edit fields, reading the Uri and Time
        /// columns.
        /// </summary>
        private void HeatCalloutListbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int index = HeatCalloutListbox.SelectedIndex;
            if (index >= 0)
            {
                HeatCallout.Text = Database.RowKeyToString(heatCalloutSet_.Tables[0].Rows[index], "Uri");
                HeatCalloutTime.Text = Database.RowKeyToDouble(heatCalloutSet_.Tables[0].Rows[index], "Time").ToString();
                calloutDirty_ = false;
            }
        }

        private void TeamUseDirty(object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                raceModel_.TeamUse = (bool)UseTeams.IsChecked;
            }
            dirty_ = true;
        }

        private void TeamBalanceDirty(object sender, RoutedEventArgs args)
        {
        }

        /// <summary>
        /// Text that does not parse as an int is ignored and the model keeps its previous count,
        /// but dirty_ is still set.
        /// </summary>
        private void NumTeamsDirty(object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                try
                {
                    raceModel_.TeamCount = Convert.ToInt32(NumTeams.Text);
                }
                catch
                {
                }
            }
            dirty_ = true;
        }

        /// <summary>
        /// Copies the group flag into the model and then calls UpdateHeats; dirty_ is set even when
        /// raceModel_ is null.
        /// </summary>
        private void GroupUseDirty(object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                raceModel_.GroupUse = (bool)GroupUseGroups.IsChecked;
                UpdateHeats();
            }
            dirty_ = true;
        }

        private void GroupEmptyDirty(object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                raceModel_.GroupEmptyLanes = (bool)GroupEmpty.IsChecked;
                UpdateHeats();
            }
            dirty_ = true;
        }

        private void GroupBalanceDirty(object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                raceModel_.GroupBalanceSeeds = (bool)GroupBalance.IsChecked;
                UpdateHeats();
            }
            dirty_ = true;
        }

        /// <summary>
        /// The value from GroupAdvancingDrivers is stored into GroupMaxGroups. UpdateHeats sits
        /// inside the try, so it is skipped when parsing fails and any exception it throws is also
        /// swallowed.
        /// </summary>
        private void GroupAdvanceDirty(object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                try
                {
                    raceModel_.GroupMaxGroups = Convert.ToInt32(GroupAdvancingDrivers.Text);
                    UpdateHeats();
                }
                catch
                {
                }
            }
            dirty_ = true;
        }

        /// <summary>
        /// Same pattern as GroupAdvanceDirty, storing GroupMinAdvancing.
        /// </summary>
        private void GroupMinAdvancingDirty(object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                try
                {
                    raceModel_.GroupMinAdvancing = Convert.ToInt32(GroupMinAdvancing.Text);
                    UpdateHeats();
                }
                catch
                {
                }
            }
            dirty_ = true;
        }

        private void GroupForceMultipleDirty(object sender, RoutedEventArgs e)
        {
            if (raceModel_ != null)
            {
                try
                {
                    raceModel_.GroupForceMultiple = (bool)GroupForceMultiple.IsChecked;
                    UpdateHeats();
                }
                catch
                {
                }
            }
            dirty_ = true;
        }

        private void GroupRotateHeatsDirty(object sender, RoutedEventArgs e)
        {
            if (raceModel_ != null)
            {
                try
                {
                    raceModel_.GroupRotateHeats = (bool)GroupRotateHeats.IsChecked;
                    UpdateHeats();
                }
                catch
                {
                }
            }
            dirty_ = true;
        }

        /// <summary>
        /// The spinner value is cast to int and heats are regenerated; a failure anywhere in the
        /// try is swallowed.
        /// </summary>
        private void RepeatHeatCountDirty(object sender, RoutedEventArgs e)
        {
            if (raceModel_ != null)
            {
                try
                {
                    raceModel_.RepeatHeatsCount = (int) RepeatHeatCount.Value;
                    UpdateHeats();
                }
                catch
                {
                }
            }
            dirty_ = true;
        }

        /// <summary>
        /// Regenerates the example race day XAML shown in ExampleXAML from the path box and the
        /// current model. It reads raceModel_, its CnL and its TireWear without null checks, so all
        /// three must exist when it runs; ManageRace.Fuel calls it after the fuel use flags change.
        /// </summary>
        private void UpdateXamlFile()
        {
            if (this.ExampleXAML != null)
            {
                // Remove .xaml or lane number. This allows users to enter lane number.
                string text = this.RaceDayXAMLPath.Text;
                // Unlike the image prefix helpers, this cuts at the first underscore, keeping it;
                // "RaceDay_2.xaml" becomes "RaceDay_", while text with no underscore is passed
                // whole.
                int index = text.IndexOf('_');

                if (index >= 0)
                {
                    text = text.Substring(0, index + 1);
                }

                // Lane 0 is passed, together with the current crash-and-learn, fuel and tire wear
                // enable flags.
                string xamlInfo = this.raceModel_.GetRaceDayXamlFile(text, 0, raceModel_.CnL.IsEnabled, raceModel_.UseFuel, raceModel_.TireWear.IsEnabled);
                this.ExampleXAML.Text = xamlInfo;
            }
        }

        /// <summary>
        /// Stores the show-images flag, then refreshes the preview so it reflects the new value.
        /// </summary>
        private void ShowImagesXamlDirty(object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                raceModel_.XamlShowImages = (bool)ShowImagesXAML.IsChecked;
            }

            UpdateXamlFile();
            dirty_ = true;
        }

        /// <summary>
        /// Stores the sort-heats flag, then refreshes the preview in the same way.
        /// </summary>
        private void SortHeatXamlDirty(object sender, RoutedEventArgs args)
        {
            if (raceModel_ != null)
            {
                raceModel_.XamlSortHeats = (bool)SortHeatXAML.IsChecked;
            }

            UpdateXamlFile();
            dirty_ = true;
        }

        /// <summary>
        /// This and the following flag image handlers share one pattern: preview in the named Image
        /// control, and write the relative path to the matching raceModel_ property only when a
        /// file was chosen.
        /// </summary>
        private void BrowseRedFlagImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(redFlagImage);
            if (relPath != null)
            {
                raceModel_.RedFlagImage = relPath;
            }
        }

        private void BrowseBlackFlagImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(blackFlagImage);
            if (relPath != null)
            {
                raceModel_.BlackFlagImage = relPath;
            }
        }

        private void BrowseYellowFlagImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(yellowFlagImage);
            if (relPath != null)
            {
                raceModel_.YellowFlagImage = relPath;
            }
        }

        private void BrowseGreenFlagImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(greenFlagImage);
            if (relPath != null)
            {
                raceModel_.GreenFlagImage = relPath;
            }
        }

        private void BrowseAutoRestartImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(autoRestartFlagImage);
            if (relPath != null)
            {
                raceModel_.AutoRestartFlagImage = relPath;
            }
        }

        private void BrowseWhiteFlagImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(whiteFlagImage);
            if (relPath != null)
            {
                raceModel_.WhiteFlagImage = relPath;
            }
        }

        private void BrowseCheckeredFlagImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(checkeredFlagImage);
            if (relPath != null)
            {
                raceModel_.CheckeredFlagImage = relPath;
            }
        }

        private void BrowseRedStartFlagImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(redStartFlagImage);
            if (relPath != null)
            {
                raceModel_.RedStartFlagImage = relPath;
            }
        }

        private void BrowseYellowStartFlagImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(yellowStartFlagImage);
            if (relPath != null)
            {
                raceModel_.YellowStartFlagImage = relPath;
            }
        }

        private void BrowseGreenStartFlagImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(greenStartFlagImage);
            if (relPath != null)
            {
                raceModel_.GreenStartFlagImage = relPath;
            }
        }
        private void BrowseDriftLapImageCB(object sender, RoutedEventArgs e)
        {
            string relPath = BrowseImageCB(DriftLapImage);
            if (relPath != null)
            {
                raceModel_.DriftLapURI = relPath;
            }
        }

        /// <summary>
        /// Shared line plotter used by the fuel graphs in ManageRace.Fuel (11 points for digital,
        /// 101 for analog) and by the tire graph. It replaces oldLineGraph with a new black line
        /// built from the paired arrays, fits the view and returns the new graph, which the caller
        /// must store for the next redraw.
        /// </summary>
        private LineGraph DoPlot(ChartPlotter plotter, LineGraph oldLineGraph, double[] xAxis, double[] yAxis)
        {
            EnumerableDataSource<double> xSource = new EnumerableDataSource<double>(xAxis);
            EnumerableDataSource<double> ySource = new EnumerableDataSource<double>(yAxis);
            CompositeDataSource cSource = new CompositeDataSource(xSource, ySource);

            if (oldLineGraph != null)
            {
                // Removing the previous line keeps one curve per chart across repeated redraws.
                plotter.Children.Remove(oldLineGraph);
            }

            LineGraph lineGraph = plotter.AddLineGraph(cSource,
                Color.FromRgb(0, 0, 0),
                1);

            xSource.SetXMapping(x => Convert.ToDouble(x));
            ySource.SetYMapping(y => Convert.ToDouble(y));

            plotter.Legend.Visibility = Visibility.Hidden;
            plotter.Viewport.FitToView();

            return lineGraph;
        }
    }
}
