/*
 * Contract for one race: it exposes the race's model, track, heat and drivers, takes hardware
 * events per lane (DQ, false start, reaction, segment and finish times), and drives state changes
 * and matchup progression.
 */
using System.Collections.Generic;

using RaceCoordinator;
using RaceCoordinator.Protocols;

namespace RaceCoordinator
{
    public interface IRace : System.ComponentModel.INotifyPropertyChanged
    {
        void Open();
        void Close();

        RaceModel Model { get; }

        Track TrackImpl { get; }

        HeatModel Heat { get; }

        List<RaceParticpant> Drivers { get;}

        double Time { get; set; }

        void StartTimers(int intervalMs);

        void StopTimers();

        /// <summary>
        /// Sets countdown step i to value for a single lane.
        /// </summary>
        void SetCountdown(int i, bool value, int lane);

        /// <summary>
        /// Every state change names a lane and a sync flag, so a transition can target one lane
        /// rather than the whole race.
        /// </summary>
        void ChangeState(RaceStates.IRaceState nextState, int lane, bool sync);

        void HandleCallbuttonCommand(int lane);

        bool CanShiftLanes { get; }

        void HandleShiftLanesCommand(int shift);

        bool CanRestartMatchup { get; }

        void HandleRestartMatchupCommand();

        MatchupModel GetNextMatchup();

        /// <summary>
        /// Takes a matchup such as one returned by GetNextMatchup, so callers can check it before
        /// switching.
        /// </summary>
        void NextMatchup(MatchupModel next);

        void EndHeat();

        bool IsHeatOver();

        bool IsPreRaceState { get; }
        void HandleDQ(int lane);
        void HandleFalseStart(int lane);
        void HandleReactionTime(int lane, double time);
        void HandleSegmentTime(int lane, double time, int segment);
        void HandleFinishTime(int lane, double time);

        void SendDriverState(int lane, byte state);
        /// <summary>
        /// Members prefixed Dbg inject prestage, stage and callbutton input per lane, or set flags
        /// directly.
        /// </summary>
        void DbgHasPrestage(bool value);
        void DbgHasStage(bool value);
        void DbgPrestage(int lane);
        void DbgStage(int lane);
        void DbgCallbutton(int lane);
    }
}
