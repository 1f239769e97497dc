using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace RaceCoordinator {
    /// <summary>
    /// Yes or No.  Non standard labels are offered.
    /// </summary>
    public partial class GIDRaceLapBased : UserControl, GIDIQuestion {
        private Database db_;
        private RaceConfig model_;
        private GIDDialogProperties yesProperties_;
        private GIDDialogProperties noProperties_;
        private bool needsAsking_;
        private GIDIQuestionResponseHandler responseHandler_;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="db">Our database</param>
        /// <param name="model">Object that the question refers to</param>
        /// <param name="yesProperties">Continuation properties for Yes button
        /// click</param>
        /// <param name="noProperties">Continuation properties for No button
        /// click</param>
        /// <param name="headerText">Show when question is active and not 'more' is
        /// active.
        /// </param>
        /// <param name="lessText">Show when question is not active or 'more' is
        /// active.
        /// </param>
        /// <param name="needsAsking">Expression asking whether this question is
        /// applicable (true) right now or not (false).
        /// </param>
        public GIDRaceLapBased(Database db,
            RaceConfig model,
            GIDDialogProperties yesProperties, GIDDialogProperties noProperties,
            string headerText, string lessText, bool needsAsking) {
            this.db_ = db;
            this.model_ = model;
            this.yesProperties_ = yesProperties;
            this.noProperties_ = noProperties;
            this.needsAsking_ = needsAsking;

            InitializeComponent();

            SetDefaults();

            // Set text once components constructed.
            Localization.Set(GID_DHeader, headerText);
            Localization.Set(GID_DLess, lessText);
        }

        #region GIDIQuestion Members
        /// <summary>
        /// Set our default value from the model object we are shadowing.
        /// </summary>
        public void SetDefaults() {
        }

        /// <summary>
        /// We have been made active, do any needed GUI activities.
        /// </summary>
        /// <param name="handler">Object to handle yes/no questions</param>
        /// <param name="opaque">If true, covers the display and so the yes/no
        /// buttons can be labelled.
        /// controls updates.</param>
        public void Active(Hashtable actionButtons,
            GIDIQuestionResponseHandler handler, bool opaque) {
            responseHandler_ = handler;
            if (opaque) {
                Button noButton = (Button)actionButtons["no"];
                noButton.Visibility = Visibility.Visible;
                noButton.Content = Localization.Get("GID_RTime", "GID_RTime");
                Button yesButton = (Button)actionButtons["yes"];
                yesButton.Content = Localization.Get("GID_RLap", "GID_RLap");
            }
        }

        /// <summary>
        /// We are exiting the dialog, so update any variables that need changing.
        /// </summary>
        /// <param name="yesSelected">Whether yes was selected</param>
        public void Deactivate(bool yesSelected) {
            return;
        }

        /// <summary>
        /// Perform the Yes action for the dialog.
        /// </summary>
        public void HandleYes() {
            responseHandler_.NextQuestion(yesProperties_.isYes_,
                yesProperties_.contineQuestionaire_,
                yesProperties_.GetSkipCount);
        }
        /// <summary>
        /// Perform the No action for the dialog.
        /// </summary>
        public void HandleNo() {
            responseHandler_.NextQuestion(noProperties_.isYes_,
                noProperties_.contineQuestionaire_,
                noProperties_.GetSkipCount);
        }
        /// <summary>
        /// Perform the More action for the dialog.  Not used.
        /// </summary>
        public void HandleMore() {
            return;
        }
        /// <summary>
        /// Determine whether this question needs prompting the customer for an
        /// answer or is fulfilled by the host machine - probably via the
        /// renderer.
        /// </summary>
        /// <returns></returns>
        public bool NeedsAsking() {
            return needsAsking_ && (model_.RotationType != (int)eRotationTypes.ROTATION_NONE &&
                model_.RotationType != (int)eRotationTypes.ROTATION_G);
        }
        #endregion
    }
}
