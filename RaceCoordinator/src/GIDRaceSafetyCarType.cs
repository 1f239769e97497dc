/*
 * A question page that picks the safety car mode from four radio buttons and stores it in a
 * SafetyCarConfig. Building the page sets the mode to Disabled, in both the controls and the
 * config. Active copies the config's current mode into the radio buttons, and Deactivate copies
 * the checked button back only on yes. HandleYes chooses one of two property sets, depending on
 * whether the car is disabled. That choice decides how the questionnaire continues.
 */
namespace RaceCoordinator {
    using System.Collections;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Interaction logic for GIDRaceSafetyCarType.xaml
    /// </summary>
    public partial class GIDRaceSafetyCarType : UserControl, GIDIQuestion {

        #region Constructors
        public GIDRaceSafetyCarType(SafetyCarConfig config, GIDDialogProperties enabledProperties, GIDDialogProperties disabledProperties, GIDNeedsAsking needsAsking) {
            config_ = config;
            enabledProperties_ = enabledProperties;
            disabledProperties_ = disabledProperties;
            needsAsking_ = needsAsking;
            InitializeComponent();
            // SetDefaults runs before the text is localized, and it already overwrites any CarType
            // in the config.
            SetDefaults();
            Localization.Set(GID_RHeader, "GID_RSafetyCarTypeHeader");
            Localization.Set(GID_RLess, "GID_RSafetyCarTypeLess");
            Localization.Set(SafetyCarDisabled, "GID_RSafetyCarDisabled");
            Localization.Set(SafetyCarReadyGo, "GID_RSafetyCarReadyGo");
            Localization.Set(SafetyCarSectorGo, "GID_RSafetyCarSectorGo");
            Localization.Set(SafetyCarSFGo, "GID_RSafetyCarSFGo");
        }
        #endregion

        #region GIDIQuestion
        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            responseHandler_ = handler;
            // Any mode other than the first three, including SFGo itself, selects the SFGo button.
            if (config_.CarType == SafetyCarConfig.SafetyCarType.Disabled) {
                SafetyCarDisabled.IsChecked = true;
            }
            else if (config_.CarType == SafetyCarConfig.SafetyCarType.ReadyGo) {
                SafetyCarReadyGo.IsChecked = true;
            }
            else if (config_.CarType == SafetyCarConfig.SafetyCarType.SectorGo) {
                SafetyCarSectorGo.IsChecked = true;
            }
            else {
                SafetyCarSFGo.IsChecked = true;
            }
        }
        public void Deactivate(bool yesSelected) {
            if (yesSelected) {
                // Buttons are tested in order. If none of the first three is checked, the result
                // is SFGo.
                if (SafetyCarDisabled.IsChecked.Value) {
                    config_.CarType = SafetyCarConfig.SafetyCarType.Disabled;
                }
                else if (SafetyCarReadyGo.IsChecked.Value) {
                    config_.CarType = SafetyCarConfig.SafetyCarType.ReadyGo;
                }
                else if (SafetyCarSectorGo.IsChecked.Value) {
                    config_.CarType = SafetyCarConfig.SafetyCarType.SectorGo;
                }
                else {
                    config_.CarType = SafetyCarConfig.SafetyCarType.SFGo;
                }
            }
        }
        public void HandleMore() {
        }
        public void HandleNo() {
        }
        public void HandleYes() {
            // Reads the radio buttons, not the config, so the choice takes effect even before
            // Deactivate saves it. Disabled leads into disabledProperties_, and every other mode
            // leads into enabledProperties_.
            if (SafetyCarDisabled.IsChecked.Value) {
                responseHandler_.NextQuestion(disabledProperties_.isYes_, disabledProperties_.contineQuestionaire_, disabledProperties_.GetSkipCount);
            } else {
                responseHandler_.NextQuestion(enabledProperties_.isYes_, enabledProperties_.contineQuestionaire_, enabledProperties_.GetSkipCount);
            }
        }
        public bool NeedsAsking() {
            return needsAsking_.NeedsAsking();
        }
        /// <summary>
        /// Resets both the UI and the config, so the radio button and the CarType stay in
        /// agreement.
        /// </summary>
        public void SetDefaults() {
            SafetyCarDisabled.IsChecked = true;
            config_.CarType = SafetyCarConfig.SafetyCarType.Disabled;
        }
        #endregion

        #region Member Variables

        private SafetyCarConfig config_;

        private GIDDialogProperties enabledProperties_;

        private GIDDialogProperties disabledProperties_;

        /// <summary>
        /// Unlike the other question pages, this field uses the concrete GIDNeedsAsking type rather
        /// than an interface.
        /// </summary>
        private GIDNeedsAsking needsAsking_;

        private GIDIQuestionResponseHandler responseHandler_;
        #endregion
    }
}
