/*
 * Tells the questionnaire to ask this race question only when the constructor flag is true and the
 * model's YellowFlagDelay is above zero. A delay of zero suppresses it.
 */
namespace RaceCoordinator {

    public class GIDRaceBlackFlagYellowFlagPctNeedsAsking : GIDIDialogNeedsAsking {

        #region Member Variables

        private bool needsAsking_;
        private RaceConfig model_;
        #endregion
        #region Constructors
        public GIDRaceBlackFlagYellowFlagPctNeedsAsking(RaceConfig model, bool needsAsking) {
            model_ = model;
            needsAsking_ = needsAsking;
        }
        #endregion

        #region Public Methods

        public bool NeedsAsking() {
            return needsAsking_ && model_.YellowFlagDelay > 0;
        }
        #endregion

    }
}
