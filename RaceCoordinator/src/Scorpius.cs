/*
 * Holds the setup for a lane-brain timing layout, plus two small per-car data holders.
 * ScorpiusConfig can be built three ways: from defaults, from explicit values, or from a parsed
 * JSON Hashtable through FromJSON. ToJSON writes it back out as a JSON string. FromJSON turns the
 * "LaneBrainIds" array into a dictionary keyed by array position, dropping PaceCarLocation.UNUSED
 * entries, and ToJSON rebuilds a fixed 32-slot array from that dictionary. Optional keys that are
 * missing or of the wrong type leave their defaults in place.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;

namespace RaceCoordinator
{
    /// <summary>
    /// Marked serializable, and both fields are readonly, so the pair is fixed once the constructor
    /// has run.
    /// </summary>
    [Serializable]
    public class ScorpiusLocationContext
    {
        public readonly int lastLb_;
        public readonly bool leftLane_;

        public ScorpiusLocationContext( int lastLb, bool leftLane )
        {
            lastLb_ = lastLb;
            leftLane_ = leftLane;
        }
    }

    /// <summary>
    /// Pairs a PaceCarPitData with its own RaceTimer and a set of time values, all of which start
    /// at zero.
    /// </summary>
    public class ScorpiusPaceCarPitData
    {
        public PaceCarPitData pitData_;
        public RaceTimer timer_;
        public double pitStopTime_;
        public double pitBayStopTime_;
        public double startTime_;
        public double pitStopPrevSegmentTime_;

        public ScorpiusPaceCarPitData(PaceCarPitData pitData)
        {
            pitData_ = pitData;
            timer_ = new RaceTimer();
            pitStopTime_ = 0.0;
            pitBayStopTime_ = 0.0;
            startTime_ = 0.0;
            pitStopPrevSegmentTime_ = 0.0;
        }
    }

    public class ScorpiusConfig
    {
        private string name_;
        /// <summary>
        /// Keys are positions in the "LaneBrainIds" array and values are PaceCarLocation type
        /// codes; a position with no key is treated as unused when parsing.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, int> locationToType_;
        /// <summary>
        /// Holds one flag per position, indexed like the keys of locationToType_.
        /// </summary>
        private List<bool> segmentTimeLBs_;
        private bool missedLapDetection_;
        private bool reverseMissedLapDetection_;
        private bool dynamicThrottle_;
        private bool lapsSFOnly_;
        private bool lapsPitExit_;
        private bool lapsPitEnter_;
        private bool lapsPitBayEnter_;
        private double deslotTimeDelay_;


        public ScorpiusConfig(string name)
        {
            name_ = name;
            locationToType_ = new Dictionary<int, int>();
            segmentTimeLBs_ = new List<bool>();

            // A default config has only position 0 mapped, and it is mapped as the start/finish
            // line.
            locationToType_.Add(0, PaceCarLocation.START_FINISH_LINE);

            // The 32 default entries match the length FromJSON uses when "SegmentTimeLBs" is
            // absent.
            for (int i = 0; i < 32; ++i)
            {
                segmentTimeLBs_.Add(false);
            }
            missedLapDetection_ = false;
            reverseMissedLapDetection_ = false;
            dynamicThrottle_ = false;

            lapsSFOnly_ = true;
            lapsPitEnter_ = false;
            lapsPitExit_ = false;
            lapsPitBayEnter_ = false;

            deslotTimeDelay_ = 0.5;
        }

        /// <summary>
        /// Stores the given dictionary and list by reference, so later changes made by the caller
        /// show up in this config.
        /// </summary>
        public ScorpiusConfig(string name, Dictionary<int, int> locationToType, List<bool> segmentTimeLBs, bool missedLapDetection, 
            bool reverseMissedLapDetection, bool dynamicThrottle, bool lapsSFOnly, bool lapsPitEnter, bool lapsPitExit,
            bool lapsPitBayEnter, double deslotTimeDelay)
        {
            name_ = name;
            locationToType_ = locationToType;
            segmentTimeLBs_ = segmentTimeLBs;
            missedLapDetection_ = missedLapDetection;
            reverseMissedLapDetection_ = reverseMissedLapDetection;
            dynamicThrottle_ = dynamicThrottle;

            lapsSFOnly_ = lapsSFOnly;
            lapsPitEnter_ = lapsPitEnter;
            lapsPitExit_ = lapsPitExit;
            lapsPitBayEnter_ = lapsPitBayEnter;

            deslotTimeDelay_ = deslotTimeDelay;
        }


        /// <summary>
        /// Because of the Conditional attribute, call sites are compiled away unless WITH_SCORPIUS
        /// is defined. The dictionary and list are shared with the source, not duplicated.
        /// </summary>
        [Conditional("WITH_SCORPIUS")]
        public void Copy(ScorpiusConfig copy)
        {
            name_ = copy.name_;
            locationToType_ = copy.LocationToType;
            segmentTimeLBs_ = copy.GetSegmentTimeLBs;
            missedLapDetection_ = copy.MissedLapDetection;
            reverseMissedLapDetection_ = copy.ReverseMissedLapDetection;
            dynamicThrottle_ = copy.DynamicThrottle;

            lapsSFOnly_ = copy.lapsSFOnly_;
            lapsPitEnter_ = copy.lapsPitEnter_;
            lapsPitExit_ = copy.lapsPitExit_;
            lapsPitBayEnter_ = copy.lapsPitBayEnter_;

            deslotTimeDelay_ = copy.deslotTimeDelay_;
        }


        public string Name { get { return name_; } }

        /// <summary>
        /// Each element must be a boxed bool; anything else throws InvalidCastException, which
        /// FromJSON swallows in favour of the all-false default.
        /// </summary>
        private static List<bool> ConvertListToBoolArray( List<object> src )
        {
            List<bool> arr = new List<bool>();
            for ( int i = 0; i < src.Count; ++i )
            {
                arr.Add( (bool)src[ i ] );
            }

            return arr;
        }

        /// <summary>
        /// JSON numbers arrive as boxed doubles, so each is unboxed as double and then truncated
        /// toward zero, for example 2.9 becomes 2. A non-double element throws.
        /// </summary>
        private static List<int> ConvertListToArray(List<object> src)
        {
            List<int> arr = new List<int>();
            for (int i = 0; i < src.Count; ++i)
            {
                arr.Add((int)((double)src[i]));
            }

            return arr;
        }

        public bool LapsSFOnly { get { return lapsSFOnly_; }
            set { lapsSFOnly_ = value; } }

        public bool LapsPitEnter
        {
            get { return lapsPitEnter_; }
            set { lapsPitEnter_ = value; }
        }

        public bool LapsPitExit
        {
            get { return lapsPitExit_; }
            set { lapsPitExit_ = value; }
        }

        public bool LapsPitBayEnter
        {
            get { return lapsPitBayEnter_; }
            set { lapsPitBayEnter_ = value; }
        }


        /// <summary>
        /// The setter replaces the reference outright; nothing is merged into the existing map.
        /// </summary>
        public Dictionary<int, int> LocationToType { get { return locationToType_; }
            set { locationToType_ = value; } }


        public bool MissedLapDetection { get { return missedLapDetection_; }
            set { missedLapDetection_ = value; } }

        public bool DynamicThrottle { get { return dynamicThrottle_; }
            set { dynamicThrottle_ = value; } }


        public bool ReverseMissedLapDetection 
        { 
            get { return reverseMissedLapDetection_; } 
            set { reverseMissedLapDetection_ = value; } 
        }

        /// <summary>
        /// Returns the live list, so edits made through it change this config directly.
        /// </summary>
        public List<bool> GetSegmentTimeLBs
        {
            get { return segmentTimeLBs_; }
            set { segmentTimeLBs_ = value; }
        }

        public double DeslotTimeDelay
        {
            get { return deslotTimeDelay_; }
            set { deslotTimeDelay_ = value; }
        }


        /// <summary>
        /// "LaneBrainIds" must be present as a list of numbers. Unlike every later key, it has no
        /// try/catch, so a missing or malformed value throws out of FromJSON. A missing "Name"
        /// simply yields a null name.
        /// </summary>
        public static ScorpiusConfig FromJSON(Hashtable table)
        {
            string name = (string)table["Name"];

            List<object> laneBrainIds = ( List<object> )table[ "LaneBrainIds" ];
            List<int> laneBrainIdsArr = ConvertListToArray(laneBrainIds);
            Dictionary<int, int> locationToType = new Dictionary<int,int>();
            // Only non-UNUSED slots become keys, so [START, UNUSED, x] gives {0: START, 2: x} and
            // the original positions are kept.
            for (int i = 0; i < laneBrainIdsArr.Count; ++i)
            {
                // Duplicate keys cannot arise here, because each index i is added at most once.
                if (laneBrainIdsArr[i] != PaceCarLocation.UNUSED)
                {
                    locationToType.Add(i, laneBrainIdsArr[i]);
                }
            }

            // If the key is absent, is not a list, or holds non-bool items, the cast or conversion
            // throws, and the null left behind triggers the 32-false fallback.
            List<bool> segmentTimeLBs = null;
            try
            {
                segmentTimeLBs = ConvertListToBoolArray((List<object>)table["SegmentTimeLBs"]);
            }
            catch
            {
            }
            if (segmentTimeLBs == null)
            {
                segmentTimeLBs = new List<bool>();
                for (int i = 0; i < 32; ++i)
                {
                    segmentTimeLBs.Add(false);
                }
            }

            // A missing key reads as null, and unboxing null to double throws, so the catch keeps
            // the default. Numbers are truncated before the zero test, so 0.7 becomes 0 and gives
            // false.
            bool missedLapDetection = false;
            try
            {
                int value = (int)((double)table["MissedLapDetection"]);
                missedLapDetection = (value != 0);
            }
            catch
            {
            }

            bool dynamicThrottle = false;
            try
            {
                int value = (int)((double)table["DynamicThrottle"]);
                dynamicThrottle = (value != 0);
            }
            catch
            {
            }

            bool reverseMissedLapDetection = false;
            try
            {
                int value = (int)((double)table["ReverseMissedLapDetection"]);
                reverseMissedLapDetection = (value != 0);
            }
            catch
            {
            }

            bool lapsSFOnly = true;
            try
            {
                int value = (int)((double)table["LapsSFOnly"]);
                lapsSFOnly = (value != 0);
            }
            catch
            {
            }

            // When the key is absent, the fallback here is true, whereas the parameterless
            // constructor sets the three pit lap flags to false.
            bool lapsPitEnter = true;
            try
            {
                int value = (int)((double)table["LapsPitEnter"]);
                lapsPitEnter = (value != 0);
            }
            catch
            {
            }

            bool lapsPitExit = true;
            try
            {
                int value = (int)((double)table["LapsPitExit"]);
                lapsPitExit = (value != 0);
            }
            catch
            {
            }

            bool lapsPitBayEnter = true;
            try
            {
                int value = (int)((double)table["LapsPitBayEnter"]);
                lapsPitBayEnter = (value != 0);
            }
            catch
            {
            }

            // Must be a boxed double; any other boxed type fails the cast and 0.5 is kept.
            double deslotTimeDelay = 0.5;
            try
            {
                deslotTimeDelay = (double)table["DeslotTimeDelay"];
            }
            catch
            {
            }

            return new ScorpiusConfig(name, locationToType, segmentTimeLBs, missedLapDetection, reverseMissedLapDetection, dynamicThrottle,
                        lapsSFOnly, lapsPitEnter, lapsPitExit, lapsPitBayEnter, deslotTimeDelay);
        }

        /// <summary>
        /// Builds the JSON by string concatenation, in the same key names FromJSON reads. Booleans
        /// are written as 1/0 numbers, which FromJSON parses back through its nonzero test.
        /// "Interface" is emitted from the argument but is not read by FromJSON.
        /// </summary>
        public string ToJSON(int interfaceType)
        {
            // Backslashes are escaped before quotes, so the backslashes added in front of quotes
            // are not doubled a second time. Other control characters are written as they are.
            string s = "{\"Name\":\"" + (name_ ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\", \"Interface\":" + interfaceType.ToString();

            s += ", \"LapsSFOnly\":" + ( ( lapsSFOnly_ ) ? 1 : 0 ).ToString();
            s += ", \"LapsPitEnter\":" + ( ( lapsPitEnter_ ) ? 1 : 0 ).ToString();
            s += ", \"LapsPitExit\":" + ( ( lapsPitExit_ ) ? 1 : 0 ).ToString();
            s += ", \"LapsPitBayEnter\":" + ( ( lapsPitBayEnter_ ) ? 1 : 0 ).ToString();

            s += ", \"DeslotTimeDelay\":" + HCJSON.ConvertForeignDecimal(deslotTimeDelay_);

            s += ", \"DynamicThrottle\":" + ( (dynamicThrottle_) ? 1 : 0 ).ToString();
            s += ", \"MissedLapDetection\":" + ( (missedLapDetection_) ? 1 : 0 ).ToString();
            s += ", \"ReverseMissedLapDetection\":" + ( (reverseMissedLapDetection_) ? 1 : 0 ).ToString();

            s += ", \"LaneBrainIds\":[";
            // Always writes exactly 32 entries, for positions 0 to 31; dictionary keys outside
            // that range are not written.
            for (int i = 0; i < 32; ++i)
            {
                int value = PaceCarLocation.UNUSED;
                locationToType_.TryGetValue(i, out value);
                // The comma goes before every entry except the first, which avoids a trailing
                // comma.
                if (i != 0)
                {
                    s += ",";
                }
                s += value.ToString();
            }
            s += "]";
            s += ", \"SegmentTimeLBs\":[";
            // Unlike LaneBrainIds, this array's length follows the list, so a list longer or
            // shorter than 32 is written as it stands.
            for (int i = 0; i < segmentTimeLBs_.Count; ++i)
            {
                if (i != 0 )
                {
                    s += ",";
                }
                // bool.ToString gives "True" or "False"; lowering them produces the JSON literals
                // true and false, which read back as bools that ConvertListToBoolArray accepts.
                s += segmentTimeLBs_[ i ].ToString( ).ToLower( );

            }
            s += "]";

            s += "}";

            return s;
        }
    }

}
