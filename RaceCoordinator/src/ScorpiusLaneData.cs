/*
 * Groups one lane's reported car, throttle, lane-change, brake and timing values into an object
 * whose fields are all set once by the constructor, except leftLane_, which stays writable.
 */
namespace RaceCoordinator
{
    public class ScorpiusLaneData
    {
        public readonly byte carId_;
        public readonly bool laneValid_;
        public readonly byte laneBrain_;
        public bool leftLane_;
        public readonly byte controllerThrottle_;
        public readonly byte carThrottle_;
        public readonly bool changeLane_;
        public readonly double time_;
        public readonly bool brake_;

        /// <summary>
        /// Copies each argument unchanged, without range checks.
        /// </summary>
        public ScorpiusLaneData(byte carId, bool laneValid, byte laneBrain, bool leftLane,
            byte controllerThrottle, byte carThrottle, bool changeLane, double time, bool brake)
        {
            carId_ = carId;
            laneValid_ = laneValid;
            laneBrain_ = laneBrain;
            leftLane_ = leftLane;
            controllerThrottle_ = controllerThrottle;
            carThrottle_ = carThrottle;
            changeLane_ = changeLane;
            time_ = time;
            brake_ = brake;
        }
    }
}
