/*
 * Provides a CommunicationProtocol that does no I/O. Every call succeeds or does nothing, and the
 * timer calls return placeholder times sized by the device count. Subclasses keep their settings
 * in the protected fields and override only the operations their hardware supports, using these
 * defaults for the rest.
 */
using System.Collections.Generic;

namespace RaceCoordinator
{
    public class DefaultCommunicationProtocol : CommunicationProtocol, ICommunicationProtocol
    {
        /// <summary>
        /// Number of devices. It sizes the time lists returned by StopTimer and PauseTimer and is
        /// what GetMaxDevices reports.
        /// </summary>
        protected readonly int MaxDevices_;
        protected readonly bool SameLaneStartStop_;
        protected readonly bool PresentsHaveAlternatingStartLanes_;

        /// <summary>
        /// Holds the caller's dictionary reference, so later changes made through that reference
        /// are visible here; an empty map means no lane offsets.
        /// </summary>
        protected Dictionary<int, int> presentLaneOffsetMap_;

        public DefaultCommunicationProtocol(
            int maxDevices,
            bool sameLaneStartStop,
            bool presentsHaveAlternatingStartLanes,
            Dictionary<int, int> presentLaneOffsetMap
            ) : base(maxDevices, sameLaneStartStop, presentsHaveAlternatingStartLanes, presentLaneOffsetMap)
        {
            MaxDevices_ = maxDevices;
            SameLaneStartStop_ = sameLaneStartStop;
            PresentsHaveAlternatingStartLanes_ = presentsHaveAlternatingStartLanes;

            presentLaneOffsetMap_ = presentLaneOffsetMap;
        }

        #region CommunicationProtocol

        public virtual void Dispose()
        {
            StopPaceCars(true);
        }

        public virtual bool Open()
        {
            return true;
        }

        public virtual bool Heartbeat()
        {
            return true;
        }

        public virtual void SetPageUi(PageUi pageUi)
        {
        }

        public virtual int GetMaxDevices()
        {
            return MaxDevices_;
        }

        /// <summary>
        /// Always returns 0 and sets missingDevice to a placeholder name.
        /// </summary>
        public virtual int CanStartRace(out string missingDevice)
        {
            missingDevice = "unknown";
            return 0;
        }

        public virtual bool HasPerLaneRelays()
        {
            return false;
        }

        public virtual void PowerOn(int lane, bool force)
        {
        }

        public virtual void PowerOff(int lane, bool force)
        {
        }

        public virtual void StartTimer(
            List<LocationData> locationData,
            List<PaceCarData> ghostData,
            bool startBehind)
        {
            StartPaceCars(ghostData);
        }

        /// <summary>
        /// Returns two lists: the first holds one NoTime entry per device (four entries when
        /// MaxDevices_ is 4), and the second is left empty.
        /// </summary>
        public virtual List<double>[] StopTimer()
        {
            StopPaceCars(false);
            List<double>[] times = new List<double>[2];
            times[0] = new List<double>();
            times[1] = new List<double>();

            for (int index = 0; index < MaxDevices_; index++)
            {
                times[0].Add(Constants.NoTime);
            }

            return times;
        }

        /// <summary>
        /// Gives the same result shape as StopTimer: MaxDevices_ NoTime entries in the first list
        /// and an empty second list.
        /// </summary>
        public virtual List<double>[] PauseTimer()
        {
            StopPaceCars(false);
            List<double>[] times = new List<double>[2];
            times[0] = new List<double>();
            times[1] = new List<double>();

            for (int index = 0; index < MaxDevices_; index++)
            {
                times[0].Add(Constants.NoTime);
            }

            return times;
        }

        public virtual void SetLameDuck(bool enabled)
        {
        }

        public virtual void SetPitEnabled(bool enabled)
        {
        }

        public virtual void TriggerPitIn(CarLocation pitLocation)
        {
        }

        public virtual void TriggerPitOut(CarLocation pitLocation)
        {
        }

        public virtual void SetOffLamp(int index, bool on)
        {
        }

        public virtual void SetStagingLamp(int index, bool on)
        {
        }

        public virtual void SetGoLamp(int index, bool on)
        {
        }

        /// <summary>
        /// Nothing in this class raises the event; a subclass that overrides it raises its own.
        /// </summary>
        public virtual event ProtocolEventHandler EventCB_;

        #endregion CommunicationProtocol
    }
}
