/*
 * A question step holding two numbers for the ghost car's lane changing, an attempt time and a
 * percentage, in two numeric controls tied to the shared DriverModel. SetDefaults runs in the
 * constructor and writes 2.0 and 33.0 into both the controls and the model; Active copies the
 * model into the controls, and Deactivate with yes selected copies the controls back.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
    public partial class GIDDriverLCTiming : UserControl, GIDIQuestion {
        private Database db_;
        private DriverModel model_;
        private GIDIQuestionResponseHandler responseHandler_;

        public GIDDriverLCTiming(Database db, DriverModel model) {
            db_ = db;
            model_ = model;

            InitializeComponent();

            SetDefaults();

            GID_DHeader.Text = Localization.Get("GID_DGhostLinearLaneChangingHeader", "GID_DGhostLinearLaneChangingHeader");
            GID_DLess.Text = Localization.Get("GID_DGhostLinearLaneChangingLess", "GID_DGhostLinearLaneChangingLess");
            GID_DLabel1.Content = Localization.Get("GID_DGhostLinearLaneChangingLabel1", "GID_DGhostLinearLaneChangingLabel1");
            GID_DLabel2.Content = Localization.Get("GID_DGhostLinearLaneChangingLabel2", "GID_DGhostLinearLaneChangingLabel2");
        }

        public void SetDefaults() {
            DValue1.Value = 2.0;
            DValue2.Value = 33.0;
            model_.GhostCarLCAttemptTime = (double) DValue1.Value;
            model_.GhostCarLCPercent = (double) DValue2.Value;
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            // Reloading from the model on each activation means values kept from an earlier pass
            // through this step reappear instead of the defaults.
            DValue1.Value = model_.GhostCarLCAttemptTime;
            DValue2.Value = model_.GhostCarLCPercent;
            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected) {
            // Without yes the model keeps its previous values, such as the 2.0 and 33.0 set by
            // SetDefaults.
            if(yesSelected) {
                model_.GhostCarLCAttemptTime = (double) DValue1.Value;
                model_.GhostCarLCPercent = (double) DValue2.Value;
            }
        }

        public void HandleYes() {
            responseHandler_.NextQuestion(true, true, 1);
        }

        public void HandleNo() {
        }

        public void HandleMore() {
        }

        public bool NeedsAsking() {
            return true;
        }
    }
}
