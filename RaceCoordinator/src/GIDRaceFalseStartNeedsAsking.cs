/*
 * Tells the questionnaire to ask this question only when the constructor flag is true and the
 * model's HotStart setting is on. The model is read fresh on each call.
 */
namespace RaceCoordinator {

    public class GIDRaceFalseStartNeedsAsking : GIDIDialogNeedsAsking {

        #region Member Variables

        private bool needsAsking_;
        private RaceConfig model_;
        #endregion
        #region Constructors
        public GIDRaceFalseStartNeedsAsking(RaceConfig model, bool needsAsking) {
            model_ = model;
            needsAsking_ = needsAsking;
        }
        #endregion

        #region Public Methods
        public bool NeedsAsking() {
            return needsAsking_ && model_.HotStart;
        }

        #endregion

    }
}
