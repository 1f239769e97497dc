/*
 * Contract for one race state: the race calls Enter and Exit on transitions, forwards timer ticks
 * and per-lane hardware events, and asks whether the callbutton is enabled.
 */
using RaceCoordinator.Protocols;

namespace RaceCoordinator.RaceStates
{
    public interface IRaceState
    {
        /// <summary>
        /// Lets the state react to lost communication.
        /// </summary>
        void CommLost();

        void Enter();
        void Exit();
        bool IsCallbuttonEnabled();
        string GetInfo();
        /// <summary>
        /// Receives the current race time on each timer tick.
        /// </summary>
        void RaceTimerCB(double curTime);

        /// <summary>
        /// Callbutton
        /// </summary>
        void Callbutton(ProtocolLaneEvent cbEvent);

        /// <summary>
        /// Prestage
        /// </summary>
        void Prestaged(ProtocolLaneEvent prestageEvent);

        /// <summary>
        /// Stage
        /// </summary>
        void Staged(ProtocolLaneEvent stageEvent);

        /// <summary>
        /// Reaction Time
        /// </summary>
        void ReactionTime(ProtocolTimeEvent timeEvent);

        /// <summary>
        /// Segment time
        /// </summary>
        void SegmentTime(ProtocolTimeEvent timeEvent);

        /// <summary>
        /// Reach finish
        /// </summary>
        void FinishTime(ProtocolTimeEvent timeEvent);
    }
}
