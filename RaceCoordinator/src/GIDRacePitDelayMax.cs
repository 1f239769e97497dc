/*
 * A question page for the maximum fuel pit start delay, covering either the analog or the digital
 * setting, chosen by a constructor flag. At construction, the maximum is seeded from the matching
 * minimum, and that minimum becomes the control's lower limit. Active loads the stored maximum,
 * and Deactivate saves it only on yes. Whether the page is asked is decided by an injected object.
 * The page can also show an optional extra dialog through the "more" button.
 */
namespace RaceCoordinator {
    using System.Collections;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Interaction logic for GIDRacePitDelayMax.xaml
    /// </summary>
    public partial class GIDRacePitDelayMax : UserControl, GIDIQuestion {

        #region Constructors
        public GIDRacePitDelayMax(RaceConfig model, bool isAnalog, GIDDialogProperties yesProperties, double max, double step, GIDIDialogNeedsAsking needsAsking, GIDIMoreDialog moreFactory = null) {
            model_ = model;
            isAnalog_ = isAnalog;
            yesProperties_ = yesProperties;
            needsAsking_ = needsAsking;
            moreFactory_ = moreFactory;
            //
            // Required to initialize variables
            //
            InitializeComponent();
            // A max of zero or below keeps the control's existing Maximum.
            if (max > 0) {
                DValue.Maximum = max;
            }
            DValue.Increment = step;
            SetDefaults();
            GID_DHeader.Text = Localization.Get("GID_RFuelPitDelayMaxHeader", "GID_RFuelPitDelayMaxHeader");
            GID_DLess.Text = Localization.Get("GID_RFuelPitDelayMaxLess", "GID_RFuelPitDelayMaxLess");
            GID_DLabel.Content = Localization.Get("GID_RFuelPitDelayMaxLabel", "GID_RFuelPitDelayMaxLabel");
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Seeds the maximum from the minimum and locks the control's lower bound to that value.
        /// Example: with an analog minimum of 2.5, the control shows 2.5, its Minimum becomes 2.5,
        /// and the model's maximum is set to 2.5.
        /// </summary>
        public void SetDefaults() {
            if (isAnalog_) {
                DValue.Value = model_.FuelAnalogPitStartDelayMin;
                model_.FuelAnalogPitStartDelayMax = DValue.Value.Value;
            }
            else {
                DValue.Value = model_.FuelDigitalPitStartDelayMin;
                model_.FuelDigitalPitStartDelayMax = DValue.Value.Value;
            }
            DValue.Minimum = DValue.Value.Value;
        }
        #endregion

        #region GIDIQuestion
        /* GIDIQuestion */
        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            // The "more" button is shown only when a factory exists and the page is opaque. The
            // action-button table must contain a "more" key holding a Button.
            if (moreFactory_ != null & opaque) {
                Button moreButton = (Button)actionButtons["more"];
                moreButton.Visibility = Visibility.Visible;
            }
            if (isAnalog_) {
                DValue.Value = model_.FuelAnalogPitStartDelayMax;
            }
            else {
                DValue.Value = model_.FuelDigitalPitStartDelayMax;
            }
            responseHandler_ = handler;
        }
        public void Deactivate(bool yesSelected) {
            if (yesSelected) {
                if (isAnalog_) {
                    model_.FuelAnalogPitStartDelayMax = DValue.Value.Value;
                }
                else {
                    model_.FuelDigitalPitStartDelayMax = DValue.Value.Value;
                }
            }
        }
        /// <summary>
        /// HandleYes is virtual, and the handler and yes-properties fields are protected, so a
        /// subclass can change how the questionnaire continues or skips.
        /// </summary>
        public virtual void HandleYes() {
            // The continue flag and skip count come from the yes-properties given at construction.
            responseHandler_.NextQuestion(true, yesProperties_.contineQuestionaire_, yesProperties_.GetSkipCount);
        }
        public void HandleNo() {
        }
        /// <summary>
        /// Does nothing when no factory was supplied.
        /// </summary>
        public void HandleMore() {
            if (moreFactory_ != null) {
                GIDMoreDialog dialog = moreFactory_.Get();
                dialog.ShowDialog();
            }
        }
        public bool NeedsAsking() {
            return needsAsking_.NeedsAsking();
        }
        #endregion

        #region Member Variables
        private RaceConfig model_;

        private bool isAnalog_;

        protected GIDDialogProperties yesProperties_;

        private GIDIDialogNeedsAsking needsAsking_;

        private GIDIMoreDialog moreFactory_;

        protected GIDIQuestionResponseHandler responseHandler_;
        #endregion
    }
}
