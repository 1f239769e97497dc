/*
 * Asks this question only when the model's UseFuel setting and the constructor flag are both true.
 * The model is read on each call.
 */
namespace RaceCoordinator {

    public class GIDRaceFuelNeedsAsking : GIDIDialogNeedsAsking {

        #region Member Variables

        private bool needsAsking_;

        private RaceConfig model_;
        #endregion

        public GIDRaceFuelNeedsAsking(RaceConfig model, bool needsAsking) {
            model_ = model;
            needsAsking_ = needsAsking;
        }
        #region Public Methods

        public bool NeedsAsking() {
            return model_.UseFuel && needsAsking_;
        }
        #endregion

    }
}
