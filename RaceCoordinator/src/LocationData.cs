/*
 * A car location paired with whatever object a protocol attaches to it; StartTimer takes a list of
 * these.
 */
namespace RaceCoordinator
{
    [System.Serializable]
    public class LocationData
    {
        public CarLocation location_;
        public object protocolContext_;

        public LocationData(CarLocation location, object context)
        {
            location_ = location;
            protocolContext_ = context;
        }
    }
}
