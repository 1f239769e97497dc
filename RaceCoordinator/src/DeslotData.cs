namespace RaceCoordinator
{
    // A deslot reported by a protocol: lane_ is 1-based
    public class DeslotData
    {
        public int lane_;

        public DeslotData(int lane)
        {
            lane_ = lane;
        }
    }
}
