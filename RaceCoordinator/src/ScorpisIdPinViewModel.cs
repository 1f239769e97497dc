/*
 * Keeps three observable lists of pin entries (throttle in, throttle out and car in) for display,
 * and routes zero-based numeric ids from callers to the Throttle value of the matching entry. The
 * constructor fixes the contents of each list once. The setters only change Throttle on existing
 * entries and never add or remove items, so bound views see property changes rather than
 * collection changes.
 */
using System.Collections.ObjectModel;

namespace RaceCoordinator
{
    public class ScorpisIdPinViewModel
    {
        readonly ObservableCollection<ScorpiusIdPin> throttleIn_ = new ObservableCollection<ScorpiusIdPin>();
        readonly ObservableCollection<ScorpiusIdPin> throttleOut_ = new ObservableCollection<ScorpiusIdPin>();
        readonly ObservableCollection<ScorpiusIdPin> carIn_ = new ObservableCollection<ScorpiusIdPin>();

        public ObservableCollection<ScorpiusIdPin> ThrottleIn
        {
            get { return throttleIn_; }
        }

        public ObservableCollection<ScorpiusIdPin> ThrottleOut
        {
            get { return throttleOut_; }
        }

        public ObservableCollection<ScorpiusIdPin> CarIn
        {
            get { return carIn_; }
        }

        /// <summary>
        /// Each list gets entries with Ids "1" to maxDrivers, plus a trailing "24" entry when
        /// maxDrivers is below 24. With maxDrivers 6, each list holds 7 entries: Ids "1" to "6",
        /// then "24".
        /// </summary>
        public ScorpisIdPinViewModel(int maxDrivers)
        {
            for (int i = 1; i <= maxDrivers; i++)
            {
                throttleIn_.Add(new ScorpiusIdPin { Id = i.ToString() });
            }
            if (maxDrivers < 24)
            {
                throttleIn_.Add(new ScorpiusIdPin { Id = "24" });
            }

            for (int i = 1; i <= maxDrivers; i++)
            {
                throttleOut_.Add(new ScorpiusIdPin { Id = i.ToString() });
            }
            if (maxDrivers < 24)
            {
                throttleOut_.Add(new ScorpiusIdPin { Id = "24" });
            }

            for (int i = 1; i <= maxDrivers; i++)
            {
                carIn_.Add(new ScorpiusIdPin { Id = i.ToString() });
            }
            if (maxDrivers < 24)
            {
                carIn_.Add(new ScorpiusIdPin { Id = "24" });
            }
        }

        /// <summary>
        /// id is a zero-based index, so id 0 updates the entry with Id "1". Ids at or past the list
        /// size are ignored.
        /// </summary>
        public void SetThrottleIn(int id, int throttle)
        {
            //Hack for Scorpius delta pace car pin number.
            if (id == 23)
            {
                // With maxDrivers 6 the list holds 7 entries, so id 23 becomes index 6, the extra
                // "24" entry.
                id = throttleIn_.Count - 1;
            }

            if (id < throttleIn_.Count)
            {
                throttleIn_[id].Throttle = throttle;
            }
        }

        /// <summary>
        /// Id 23 is not remapped here. With fewer than 23 drivers it lies past the end of the list
        /// and is ignored; with maxDrivers 6, 23 is not below the count of 7.
        /// </summary>
        public void SetThrottleOut(int id, int throttle)
        {
            if (id < throttleOut_.Count)
            {
                throttleOut_[id].Throttle = throttle;
            }
        }

        public void SetCarIn(int id, int throttle)
        {
            //Hack for Scorpius delta pace car pin number.
            if (id == 23)
            {
                id = carIn_.Count - 1;
            }

            if (id < carIn_.Count)
            {
                carIn_[id].Throttle = throttle;
            }
        }
    }
}
