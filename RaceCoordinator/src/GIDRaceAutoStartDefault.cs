namespace RaceCoordinator {
    /// <summary>
    /// Derive values for the auto start time value.
    /// </summary>
    public class GIDRaceAutoStartDefault : GIDIIntDefault {
        private RaceConfig model_;

        public GIDRaceAutoStartDefault(RaceConfig model) {
            model_ = model;
        }
        public int GetDefault() {
            if (model_.RotationType == (int)eRotationTypes.ROTATION_G) {
                return 10;
            }
            return 0;
        }
   }
}
