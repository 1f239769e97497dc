/*
 * A question page that edits a driver's minimum and maximum ghost-car start delay through two
 * value controls. Building the page resets both model values to zero, so any existing setting is
 * overwritten. Active then loads the controls from the model, and Deactivate writes them back only
 * when yes was chosen. HandleYes requires Active to have run first, because Active stores the
 * response handler.
 */
namespace RaceCoordinator {
    using System.Collections;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Interaction logic for GIDDriverGhostStartDelayMinMax.xaml
    /// </summary>
    public partial class GIDDriverGhostStartDelayMinMax : UserControl, GIDIQuestion {

        #region Member Variables

        private DriverModel model_;
        #endregion
        #region Constructors
        public GIDDriverGhostStartDelayMinMax(DriverModel driver) {
            model_ = driver;
            //
            // Required to initialize variables
            //
            InitializeComponent();
            // SetDefaults runs after InitializeComponent because it needs the DValue controls to
            // exist.
            SetDefaults();
            GID_DHeader.Text = Localization.Get("GID_DGhostStartDelayMinMaxHeader", "GID_DGhostStartDelayMinMaxHeader");
            GID_DLess.Text = Localization.Get("GID_DGhostStartDelayMinMaxLess", "GID_DGhostStartDelayMinMaxLess");
            GID_DLabel.Content = Localization.Get("GID_DGhostStartDelayMinLabel", "GID_DGhostStartDelayMinLabel");
            GID_DLabel2.Content = Localization.Get("GID_DGhostStartDelayMaxLabel", "GID_DGhostStartDelayMaxLabel");
        }
        #endregion

        #region Public Methods
        public void SetDefaults() {
            DValue.Value = 0;
            DValue2.Value = 0;
            // The control's Value is nullable, so the second .Value reads the number that was just
            // set.
            model_.GhostCarStartDelayMin = DValue.Value.Value;
            model_.GhostCarStartDelayMax = DValue2.Value.Value;
        }
        #endregion
        #region GIDIQuestion
        /* GIDIQuestion */
        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            // The controls are loaded from the model, not kept from an earlier visit, so any
            // unsaved edits are discarded on re-entry.
            DValue.Value = model_.GhostCarStartDelayMin;
            DValue2.Value = model_.GhostCarStartDelayMax;
            responseHandler_ = handler;
        }
        public void Deactivate(bool yesSelected) {
            if (yesSelected) {
                model_.GhostCarStartDelayMin = DValue.Value.Value;
                model_.GhostCarStartDelayMax = DValue2.Value.Value;
            }
        }
        public void HandleYes() {
            // Always advances with the same fixed arguments, whatever values were entered.
            responseHandler_.NextQuestion(true, true, 1);
        }
        public void HandleNo() {
        }
        public void HandleMore() {
        }
        /// <summary>
        /// This page is never skipped.
        /// </summary>
        public bool NeedsAsking() {
            return true;
        }
        #endregion
        #region Member Variables
        private GIDIQuestionResponseHandler responseHandler_;
        #endregion
    }
}
