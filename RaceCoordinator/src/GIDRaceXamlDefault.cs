namespace RaceCoordinator
{
    /// <summary>
    /// The race-day view file that fits the race's lap counting, fuel and tire options.
    /// </summary>
    public class GIDRaceXamlDefault : GIDITextDefault
    {
        private RaceConfig model_;

        public GIDRaceXamlDefault(RaceConfig model)
        {
            model_ = model;
        }

        public string GetDefault()
        {
            return model_.GetRaceDayXamlFile("data\\xaml\\RaceDay_", 0, model_.CnL.IsEnabled, model_.UseFuel, model_.TireWear.IsEnabled);
        }
    }

    /// <summary>
    /// One default for a practice (no rotation) and another for every other race.
    /// </summary>
    public class GIDRacePracticeDefaults : GIDITextDefault
    {
        private RaceConfig model_;
        private string practiceDefault_;
        private string raceDefault_;

        public GIDRacePracticeDefaults(RaceConfig model, string practiceDefault, string raceDefault)
        {
            model_ = model;
            practiceDefault_ = practiceDefault;
            raceDefault_ = raceDefault;
        }

        public string GetDefault()
        {
            return model_.RotationType == (int)eRotationTypes.ROTATION_NONE ? practiceDefault_ : raceDefault_;
        }
    }
}
