namespace RaceCoordinator
{
    /// <summary>
    /// One heat of a custom heat file: its group, step-up step and the driver index on each lane.
    /// </summary>
    public class CustomHeatConfigModel
    {
        private int group_;
        private int stepNumber_;
        private int[] drivers_;

        public CustomHeatConfigModel(int group, int stepNumber, int[] drivers)
        {
            group_ = group;
            stepNumber_ = stepNumber;
            drivers_ = drivers;
        }

        public int Group { get { return group_; } }
        public int StepNumber { get { return stepNumber_; } }
        public int[] Drivers { get { return drivers_; } }
    }
}
