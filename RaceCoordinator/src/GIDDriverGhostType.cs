/*
 * Lets the user pick one of five ghost car types from a combo box and keeps the choice in
 * DriverModel.GhostCarType as the selected index plus one. SetDefaults stores the first entry at
 * construction, Active shows the model's current type, and HandleYes saves the selection and
 * advances through the stored handler.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
    public partial class GIDDriverGhostType : UserControl, GIDIQuestion {
        private DriverModel model_;
        private GIDIQuestionResponseHandler responseHandler_;

        public GIDDriverGhostType(DriverModel model) {
            model_ = model;

            InitializeComponent();

            // The order of these items fixes the stored numbers: the item at index i is saved as
            // type i + 1, so the third item (index 2) becomes 3, and Active subtracts one to
            // reselect it.
            GID_DComboBox.Items.Add(Localization.Get("GID_DGhostTypeConstantSpeed", "GID_DGhostTypeConstantSpeed"));
            GID_DComboBox.Items.Add(Localization.Get("GID_DGhostTypeRPathLLane", "GID_DGhostTypeRPathLLane"));
            GID_DComboBox.Items.Add(Localization.Get("GID_DGhostTypeRPathRLane", "GID_DGhostTypeRPathRLane"));
            GID_DComboBox.Items.Add(Localization.Get("GID_DGhostTypeSPathLLane", "GID_DGhostTypeSPathLLane"));
            GID_DComboBox.Items.Add(Localization.Get("GID_DGhostTypeSPathRLane", "GID_DGhostTypeSPathRLane"));
            GID_DComboBox.SelectedIndex = 0;

            SetDefaults();

            GID_DHeader.Text = Localization.Get("GID_DGhostTypeHeader", "GID_DGhostTypeHeader");
            GID_DLess.Text = Localization.Get("GID_DGhostTypeLess", "GID_DGhostTypeLess");
            GID_DLabel.Content = Localization.Get("GID_DGhostTypeLabel", "GID_DGhostTypeLabel");
        }

        public void SetDefaults() {
            model_.GhostCarType = GID_DComboBox.SelectedIndex + 1;
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            GID_DComboBox.SelectedIndex = model_.GhostCarType - 1;
            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected) {
        }

        public void HandleYes() {
            // Saved before the handler is called, so the type check below and whatever
            // NextQuestion does next both see the new value.
            model_.GhostCarType = GID_DComboBox.SelectedIndex + 1;

            // Be being 1 we will skip the next couple of question in HandleYes logic (in 
            // GroupIntelligentDeploy).
            if(model_.GhostCarType == GhostCarTypes.CONSTANT_SPEED)
                responseHandler_.NextQuestion(true, true, 4);
            else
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
