using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace RaceCoordinator {
    /// <summary>
    /// Yes or No.  Non standard labels are offered.
    /// </summary>
    public partial class GIDRaceAudioCallouts : UserControl, GIDIQuestion {
        private Database db_;
        private string startDir_;
        private RaceConfig model_;
        private bool forPractice_;
        private bool forAutoStart_;
        private bool needsAsking_;
        private GIDIMoreDialog moreFactory_;
        private GIDIQuestionResponseHandler responseHandler_;
        private DataSet calloutSet_;
        private GIDAudioValidator validator_;

        private static SortedDictionary<int, string> AUTOSTART_DEFAULTS = new SortedDictionary<int, string>() {
            {6, @"data\audio\english\woman\rs_5w.wav"},
            {11, @"data\audio\english\woman\rs_10w.wav"},
            {21, @"data\audio\english\woman\rs_20w.wav"},
            {31, @"data\audio\english\woman\rs_30w.wav" },
            {61, @"data\audio\english\woman\rs_60w.wav"},
            {121, @"data\audio\english\woman\rs_120w.wav"},
            {301, @"data\audio\english\woman\rs_300w.wav"}
        };

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="db">Our database</param>
        /// <param name="startDir">Start directory</param>
        /// <param name="model">Object that the question refers to</param>
        /// <param name="headerText">Show when question is active and not 'more' is
        /// active.
        /// </param>
        /// <param name="lessText">Show when question is not active or 'more' is
        /// active.
        /// </param>
        /// <param name="forPractice">True if for practice races, false if it is for a normal race.</param>
        /// <param name="forAutoStart">True if it is for auto start.</param>
        /// <param name="needsAsking">Expression asking whether this question is
        /// applicable (true) right now or not (false).
        /// </param>
        public GIDRaceAudioCallouts(Database db, string startDir,
            RaceConfig model, string headerText,
            string lessText, bool forPractice, bool forAutoStart, bool needsAsking) {
            this.db_ = db;
            this.startDir_ = startDir + "\\";
            this.validator_ = new GIDAudioValidator(this.startDir_);
            this.model_ = model;
            this.forPractice_ = forPractice;
            this.forAutoStart_ = forAutoStart;
            this.needsAsking_ = needsAsking;
            this.moreFactory_ = new GIDMoreTextFactory("GID_RAudioCalloutMoreWinTitle",
                "GID_RAudioCalloutMoreHeader", "GID_RAudioCalloutMore");

            calloutSet_ = new DataSet();
            DataTable table = new DataTable("Callouts");
            table.Columns.Add("Uri", typeof(string));
            table.Columns.Add("Value", typeof(int));
            calloutSet_.Tables.Add(table);

            InitializeComponent();

            SetDefaults();

            // Set text once components constructed.
            Localization.Set(GID_RHeader, headerText);
            Localization.Set(GID_RLess, lessText);
            Localization.Set(GID_RLabel, "GID_RAudioCalloutsLabel");
            Localization.Set(GID_RCalloutLabel, "GID_RAudioCalloutsCallout");
            
            Localization.Set(GID_RAdd, "GID_RAudioCalloutsAdd");
            Localization.Set(GID_RRemove, "GID_RAudioCalloutsRemove");
            Localization.Set(GID_RCalloutList, "GID_RAudioCalloutsList");
            GID_RCalloutListbox.DataContext = calloutSet_;
        }

        /// <summary>
        /// Add a callout if required, noting the half way point callout which
        /// is avoided.
        /// </summary>
        /// <param name="callout">Callout path</param>
        /// <param name="value">Value at which callout made.</param>
        /// <param name="half">Half way value.</param>
        private void AddHeatCallout(string callout, int value, int half) {
            if (model_.MaxTime > value) {
                if ((value < half - 5) || (value > half + 5)) {
                    // Don't want a callout for 5 seconds either way of the
                    // half way mark.
                    AddCallout(callout, value);
                }
            }
        }

        #region GIDIQuestion Members
        /// <summary>
        /// Set our default value from the model object we are shadowing.
        /// </summary>
        public void SetDefaults() {
            calloutSet_.Tables[0].Rows.Clear();
            if (forAutoStart_) {
                foreach (KeyValuePair<int, string> kvp in AUTOSTART_DEFAULTS) {
                    if (model_.HeatAutoStartTime > kvp.Key) {
                        AddCallout(kvp.Value, kvp.Key);
                    }
                }
                SetModel();
            } else if ((!forPractice_ && model_.RotationType != (int)eRotationTypes.ROTATION_NONE) ||
                (forPractice_  && model_.RotationType == (int)eRotationTypes.ROTATION_NONE)) {
                calloutSet_.Tables[0].Rows.Clear();
                if (model_.MaxLaps != 0) {
                    int half = model_.MaxLaps / 2 + 1;
                    AddCallout(@"data\audio\english\woman\heat_half_w.wav", half);
                } else if (model_.MaxTime != 0) {
                    int half = model_.MaxTime / 2 + 1;
                    AddHeatCallout(@"data\audio\english\woman\sl_5w.wav", 6, half);
                    AddHeatCallout(@"data\audio\english\woman\sl_10w.wav", 11, half);
                    AddHeatCallout(@"data\audio\english\woman\sl_15w.wav", 16, half);
                    AddHeatCallout(@"data\audio\english\woman\sl_20w.wav", 21, half);
                    AddHeatCallout(@"data\audio\english\woman\sl_25w.wav", 26, half);
                    AddHeatCallout(@"data\audio\english\woman\sl_30w.wav", 31, half);
                    AddHeatCallout(@"data\audio\english\woman\sl_60w.wav", 61, half);
                    AddHeatCallout(@"data\audio\english\woman\sl_120w.wav", 121, half);
                    AddHeatCallout(@"data\audio\english\woman\sl_180w.wav", 181, half);
                    AddHeatCallout(@"data\audio\english\woman\sl_240w.wav", 241, half);
                    AddHeatCallout(@"data\audio\english\woman\sl_300w.wav", 301, half);
                    AddCallout(@"data\audio\english\woman\heat_half_w.wav", half);
                }
                SetModel();
            }
        }

        private void AddCallout(string file, int value) {
            calloutSet_.Tables[0].Rows.Add(new Object[] { file, value });
        }

        private void SetModel() {
            if (forAutoStart_) {
                model_.AutoStartCallouts.Clear();
                for (int i = 0; i < calloutSet_.Tables[0].Rows.Count; i++) {
                    string uri = ((string)calloutSet_.Tables[0].Rows[i]["Uri"]);
                    int value = (int)calloutSet_.Tables[0].Rows[i]["Value"];
                    model_.AutoStartCallouts.Add(new RaceConfig.RaceCallout(startDir_, uri, value));
                }
            } else {
                model_.HeatCallouts.Clear();
                for (int i = 0; i < calloutSet_.Tables[0].Rows.Count; i++) {
                    string uri = ((string)calloutSet_.Tables[0].Rows[i]["Uri"]);
                    int value = (int)calloutSet_.Tables[0].Rows[i]["Value"];
                    model_.HeatCallouts.Add(new RaceConfig.RaceCallout(startDir_, uri, value));
                }
            }
        }

        /// <summary>
        /// We have been made active, do any needed GUI activities.
        /// </summary>
        /// <param name="handler">Object to handle yes/no questions</param>
        /// <param name="opaque">If true, covers the display and so more buttons
        /// can be shown.
        /// controls updates.</param>
        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            if (opaque) {
                Button moreButton = (Button)actionButtons["more"];
                moreButton.Visibility = Visibility.Visible;
            }
            if (model_.MaxLaps != 0) {
                Localization.Set(GID_RCalloutTime, "GID_RAudioCalloutsCalloutLap");
            } else {
                Localization.Set(GID_RCalloutTime, "GID_RAudioCalloutsCalloutTime");
            }
            responseHandler_ = handler;
        }

        /// <summary>
        /// We are exiting the dialog, so update any variables that need changing.
        /// </summary>
        /// <param name="yesSelected">Whether yes was selected</param>
        public void Deactivate(bool yesSelected) {
            if (yesSelected) {
                SetModel();
            }
        }

        /// <summary>
        /// Perform the Yes action for the dialog.
        /// </summary>
        public void HandleYes() {
            if (forPractice_) {
                responseHandler_.LastQuestionaire(true, 1);
            } else {
                responseHandler_.NextQuestion(true, true, 1);
            }
        }
        /// <summary>
        /// Perform the No action for the dialog.
        /// </summary>
        public void HandleNo() {
        }
        /// <summary>
        /// Perform the More action for the dialog.
        /// </summary>
        public void HandleMore() {
            GIDMoreDialog dlg = moreFactory_.Get();
            dlg.ShowDialog();
        }
        /// <summary>
        /// Determine whether this question needs prompting the customer for an
        /// answer or is fulfilled by the host machine - probably via the
        /// renderer.
        /// </summary>
        /// <returns></returns>
        public bool NeedsAsking() {
            if (forPractice_) {
                return needsAsking_ && (model_.RotationType == (int)eRotationTypes.ROTATION_NONE);
            } else if (forAutoStart_) {
                return needsAsking_ && (model_.HeatAutoStartTime > 0);
            } else {
                return needsAsking_;
            }
        }
        #endregion

        /// <summary>
        /// Present a Wav file selection dialog.
        /// </summary>
        /// <param name="text">Optional text box to put the result in.</param>
        /// <returns>The Wav file selected relative to our working directory,
        /// or null for none.
        /// </returns>
        private string BrowseWav(TextBox text) {
            string path = ElementUtils.BrowseImageFile(
                ".", Localization.Get("GID_WavFilter", "GID_WavFilter"),
                Localization.Get("GID_WavTitle", "GID_WavTitle"));
            if ((text != null) && (path != null)) {
                path = path.Replace(startDir_, "");
                text.Text = path;
                IAudioCallout callout = IAudioCallout.Create(startDir_, path, true);
            }
            return path;
        }

        private void CalloutAudioCB(object sender, MouseButtonEventArgs e) {
            BrowseWav(GID_RCalloutValue);
        }
        private void CalloutAddCB(object sender, RoutedEventArgs e) {
            if (!GID_RCalloutTimeValue.Value.HasValue) {
                return;
            }
            int value = GID_RCalloutTimeValue.Value.Value;
            if (validator_.Validate(null, GID_RCalloutValue.Text)) {
                calloutSet_.Tables[0].Rows.Add(new Object[] { GID_RCalloutValue.Text, value });
            }
        }
        private void CalloutRemoveCB(object sender, RoutedEventArgs e) {
            // Remove.
            while (GID_RCalloutListbox.SelectedItems.Count > 0) {
                DataRowView drv = (GID_RCalloutListbox.SelectedItems[0] as DataRowView);
                calloutSet_.Tables[0].Rows.Remove(drv.Row);
            }
        }
    }
}
