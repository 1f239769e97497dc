namespace RaceCoordinator
{
    // A lap or segment crossing a protocol hands to the race: id_ is the 1-based lane/car
    [System.Serializable]
    public class LapData
    {
        public int id_;
        public CarLocation location_;
        public int segment_;
        public object context_;

        public LapData(int id, CarLocation location, int segment, object context)
        {
            id_ = id;
            location_ = location;
            segment_ = segment;
            context_ = context;
        }
    }
}
