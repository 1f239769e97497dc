using System;
using System.Collections;
using System.Collections.Generic;

namespace RaceCoordinator
{
    /// <summary>
    /// One heat: the driver on each lane (index = lane), its group and step-up step, and the
    /// finishing order as drivers finish.
    /// </summary>
    [Serializable]
    public class HeatModel : ModelBase
    {
        private int number_;
        private int group_;
        private int stepNumber_;
        private HeatDrivers drivers_;
        private List<DriverHeatData> standings_;

        public HeatModel(int number)
        {
            number_ = number;
            SetDrivers(new DriverHeatData[0]);
        }

        public HeatModel(int group, int stepNumber, DriverHeatData[] driverData)
        {
            group_ = group;
            stepNumber_ = stepNumber;
            SetDrivers(driverData);
        }

        public override Hashtable ToHashtable()
        {
            return null;
        }

        /// <summary>
        /// Builds the heats a custom heat file lists. A driver index of -1 leaves the lane empty and
        /// -2 or below holds the lane for the driver stepping up from the step before. Returns null
        /// when a heat does not have one entry per lane.
        /// </summary>
        public static List<HeatModel> GetModel(Database db, string startDir, int numLanes, List<RaceParticpant> drivers,
            List<CustomHeatConfigModel> heatConfig, bool reverseHeats)
        {
            List<HeatModel> heats = new List<HeatModel>();
            foreach (CustomHeatConfigModel config in heatConfig)
            {
                if (config.Drivers.Length != numLanes)
                {
                    return null;
                }
                DriverHeatData[] driverData = new DriverHeatData[numLanes];
                for (int lane = 0; lane < numLanes; lane++)
                {
                    int driver = config.Drivers[lane];
                    RaceParticpant participant;
                    if (driver >= 0 && driver < drivers.Count)
                    {
                        participant = drivers[driver];
                    }
                    else if (driver <= -2)
                    {
                        participant = new RaceParticpant(new DriverModel(startDir, driver + 1, "Step Up"), null, -1);
                    }
                    else
                    {
                        participant = new RaceParticpant(new DriverModel(startDir, 0, "Empty"), null, -1);
                    }
                    driverData[lane] = new DriverHeatData(participant, config.StepNumber);
                }
                heats.Insert(reverseHeats ? 0 : heats.Count, new HeatModel(config.Group, config.StepNumber, driverData));
            }
            return heats;
        }

        public int Number
        {
            get { return number_; }
            set { number_ = value; }
        }

        public int Group
        {
            get { return group_; }
            set { group_ = value; }
        }

        public int StepNumber
        {
            get { return stepNumber_; }
            set { stepNumber_ = value; }
        }

        /// <summary>
        /// Setting the drivers empties the standings to one open place per lane.
        /// </summary>
        public HeatDrivers Drivers
        {
            get { return drivers_; }
            set
            {
                SetDrivers(value);
                NotifyPropertyChanged("Drivers");
            }
        }

        private void SetDrivers(HeatDrivers drivers)
        {
            drivers_ = drivers;
            standings_ = new List<DriverHeatData>();
            for (int i = 0; i < drivers_.Length; i++)
            {
                standings_.Add(null);
            }
        }

        public List<DriverHeatData> Standings
        {
            get { return standings_; }
        }

        /// <summary>
        /// A finisher takes the first open place; a disqualified driver or false start takes the
        /// last open place.
        /// </summary>
        public void DriverFinished(DriverHeatData driver)
        {
            if (driver.IsDQ)
            {
                int place = standings_.LastIndexOf(null);
                if (place >= 0)
                {
                    standings_[place] = driver;
                }
            }
            else
            {
                int place = standings_.IndexOf(null);
                if (place >= 0)
                {
                    standings_[place] = driver;
                }
            }
            NotifyPropertyChanged("Standings");
        }
    }

    /// <summary>
    /// The drivers of a heat by lane. It keeps the array it is given, so callers see one set of
    /// data whether they read it as an array (Length) or as a list (Count). Saved as its array.
    /// </summary>
    [Serializable]
    [Newtonsoft.Json.JsonObject]
    public class HeatDrivers : IEnumerable<DriverHeatData>
    {
        private DriverHeatData[] drivers_;

        public HeatDrivers(DriverHeatData[] drivers)
        {
            drivers_ = drivers;
        }

        public DriverHeatData this[int lane]
        {
            get { return drivers_[lane]; }
            set { drivers_[lane] = value; }
        }

        public int Length
        {
            get { return drivers_.Length; }
        }

        public int Count
        {
            get { return drivers_.Length; }
        }

        public static implicit operator HeatDrivers(DriverHeatData[] drivers)
        {
            return new HeatDrivers(drivers);
        }

        public static implicit operator HeatDrivers(List<DriverHeatData> drivers)
        {
            return new HeatDrivers(drivers.ToArray());
        }

        public static implicit operator DriverHeatData[](HeatDrivers drivers)
        {
            return drivers.drivers_;
        }

        public static implicit operator List<DriverHeatData>(HeatDrivers drivers)
        {
            return new List<DriverHeatData>(drivers.drivers_);
        }

        public IEnumerator<DriverHeatData> GetEnumerator()
        {
            return ((IEnumerable<DriverHeatData>)drivers_).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return drivers_.GetEnumerator();
        }
    }
}
