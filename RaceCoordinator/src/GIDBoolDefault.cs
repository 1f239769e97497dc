/*
 * Holds a boolean fixed at construction and returns it unchanged from GetDefault.
 */
namespace RaceCoordinator {
    public class GIDBoolDefault : GIDIBoolDefault {
        private bool defaultValue_;

        public GIDBoolDefault(bool defaultValue) {
            defaultValue_ = defaultValue;
        }

        public bool GetDefault() {
            return defaultValue_;
        }
    }
}
