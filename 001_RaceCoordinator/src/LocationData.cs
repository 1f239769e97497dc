namespace RaceCoordinator
{
    [System.Serializable]
    public class LocationData
    {
        public CarLocation location_;
        public object context_;

        public LocationData(CarLocation location, object context)
        {
            location_ = location;
            context_ = context;
        }
    }
}
