/*
 * A yes/no question step about the driver's ghost car, wired like the other steps: Active stores
 * the handler that the answer methods call through, and Deactivate changes the shared DriverModel
 * only when yes was not selected. Yes and No call NextQuestion with different arguments, (false,
 * false, 0) and (true, true, 1).
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
    public partial class GIDDriverGhostDefault : UserControl, GIDIQuestion {
        private DriverModel model_;
        private GIDIQuestionResponseHandler responseHandler_;

        public GIDDriverGhostDefault(DriverModel model) {
            model_ = model;

            InitializeComponent();

            SetDefaults();

            GID_DHeader.Text = Localization.Get("GID_DGhostDefaultHeader", GID_DHeader.Text);
            GID_DLess.Text = Localization.Get("GID_DGhostDefaultLess", GID_DLess.Text);
        }

        public void SetDefaults() {
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            responseHandler_ = handler;
            if(opaque) {
                // With opaque set, the No button is shown and Yes is relabeled; both must be
                // Buttons stored under "no" and "yes".
                Button button = (Button) actionButtons["no"];
                button.Visibility = System.Windows.Visibility.Visible;
                Button ybutton = (Button) actionButtons["yes"];
                ybutton.Content = Localization.Get("GID_DialogYes", "Yes");
            }
        }

        public void Deactivate(bool yesSelected) {
            if(!yesSelected) {
                model_.GhostCarType = model_.GhostCarType = GhostCarTypes.NONE;
            }
        }

        public void HandleYes() {
            responseHandler_.NextQuestion(false, false, 0);
        }

        public void HandleNo() {
            responseHandler_.NextQuestion(true, true, 1);
        }

        public void HandleMore() {
        }

        public bool NeedsAsking() {
            return true;
        }
    }
}
