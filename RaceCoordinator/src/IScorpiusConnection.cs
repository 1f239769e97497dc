/*
 * Contract for a named-port connection that opens, reports heartbeat success, controls a timer
 * returning lists of times, and raises protocol events.
 */
using System.Collections.Generic;

namespace RaceCoordinator
{
    internal interface IScorpiusConnection
    {
        void Dispose();
        bool Open();

        void StartTimer();
        List<double> StopTimer();
        List<double> PauseTimer();
        double GetLapTime(byte carId);
        bool Heartbeat();
        string PortName { get; }
        event ProtocolEventHandler EventCB_;
    }
}
