/*
 * Contract for the track hardware link: opening it, heartbeat checks, timers, per-lane lights and
 * driver displays, with events raised through EventCB_.
 */
using System;

namespace RaceCoordinator.Protocols
{
    /// <summary>
    /// This handler shape is for received data; the interface below raises ProtocolEventHandler
    /// instead.
    /// </summary>
    public delegate void DataReceivedEventHandler(object o, DataReceivedEventArgs e);

    public interface ICommunicationProtocol : IDisposable
    {
        event ProtocolEventHandler EventCB_;

        bool Open();
        void StartTimer(int lane);
        void StopTimer();

        bool Heartbeat();

        bool HasPrestaged { get; set; }
        bool HasStaged { get; set; }

        void MasterPower(bool on);
        void SetPrestagedLed(int lane, bool on);
        void SetStagedLed(int lane, bool on);
        /// <summary>
        /// index selects which start light of the lane to set.
        /// </summary>
        void SetStartLed(int lane, int index, bool on);
        void SetDQLed(int lane, bool on);
        void SetFalseStartLed(int lane, bool on);
        void SetWinnerLed(int lane, bool on);

        int GetNumSegments();

        void SetDriverState(int lane, byte state);
        void SetDriverET(int lane, double et);
        void SetDriverMPH(int lane, double mph);
    }

}
