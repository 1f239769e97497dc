namespace RaceCoordinator {
    /// <summary>
    /// Dervice values for the accumulate question on the details page
    /// of GID for types of race.
    /// </summary>
    public class GIDRaceAccumulateDefault : GIDIBoolDefault {
        private RaceConfig model_;

        public GIDRaceAccumulateDefault(RaceConfig model) {
            model_ = model;
        }
        public bool GetDefault() {
            if (model_.StepUp) {
                return true;
            }
            if (model_.RankFastestLap) {
                // Best lap, no need for accumulation.
                return false;
            }
            return true;
        }
   }
}
