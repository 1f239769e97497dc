/*
 * Carries one car event from a protocol to the race, filled in once by the constructor. The shown
 * protocols build it for pit entry (PitBayBase, from Main) and pit end.
 */
namespace RaceCoordinator
{
    // Car state a protocol hands to the race (pit bay, finish, throttle): lane_ is 1-based
    public class CarData
    {
        public int lane_;
        public CarLocation location_;
        /// <summary>
        /// Shown callers pass -1.
        /// </summary>
        public int segment_;
        public CarLocation prevLocation_;
        public bool canPit_;
        /// <summary>
        /// For a pit end, this is the lane's pit timer reading since pit entry; otherwise 0.
        /// </summary>
        public double time_;
        public double controllerThrottlePCT_;
        public double carThrottlePCT_;
        /// <summary>
        /// Shown callers pass null.
        /// </summary>
        public object context_;

        public CarData(int lane, CarLocation location, int segment, CarLocation prevLocation, bool canPit, double time, double controllerThrottlePCT, double carThrottlePCT, object context)
        {
            lane_ = lane;
            location_ = location;
            segment_ = segment;
            prevLocation_ = prevLocation;
            canPit_ = canPit;
            time_ = time;
            controllerThrottlePCT_ = controllerThrottlePCT;
            carThrottlePCT_ = carThrottlePCT;
            context_ = context;
        }
    }
}
