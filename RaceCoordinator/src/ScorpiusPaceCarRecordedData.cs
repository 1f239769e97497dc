/*
 * Extends the pace car sample data with lights, firmware and pearl bytes and carries them through
 * comparisons, copies and full-stop values.
 */
using System;
using System.Collections;

namespace RaceCoordinator
{
    public class ScorpiusPaceCarRecordedData : PaceCarRecordedData
    {
        public readonly byte lights_;
        public readonly byte firmware_;
        public readonly byte pearl_;

        public ScorpiusPaceCarRecordedData(int throttle, int brake, bool laneChange, byte lights, byte firmware, byte pearl) : base(throttle, brake, laneChange)
        {
            this.lights_ = lights;
            this.firmware_ = firmware;
            this.pearl_ = pearl;
        }

        /// <summary>
        /// Equal only when the base fields match, rhs is also of this subclass, and all three extra
        /// bytes match.
        /// </summary>
        public override bool CompareTo(PaceCarRecordedData rhs)
        {
            var rhsSc = rhs as ScorpiusPaceCarRecordedData;
            return base.CompareTo(rhs) && rhsSc != null &&
                lights_ == rhsSc.lights_ &&
                firmware_ == rhsSc.firmware_ &&
                pearl_ == rhsSc.pearl_;
        }

        /// <summary>
        /// Replaces throttle, brake and lane change but keeps the extra bytes; RecordedPaceCar uses
        /// this to substitute the safe throttle.
        /// </summary>
        public override PaceCarRecordedData Copy(int throttle, int brake, bool laneChange)
        {
            return new ScorpiusPaceCarRecordedData(throttle, brake, laneChange, lights_, firmware_, pearl_);
        }

        /// <summary>
        /// Zero throttle, brake 255, no lane change, and all extra bytes 0.
        /// </summary>
        public static new PaceCarRecordedData FullStop()
        {
            return new ScorpiusPaceCarRecordedData(0, 255, false, 0, 0, 0);
        }

        /// <summary>
        /// Reads "t" and "b" as JSON numbers. "lc" may be a boolean or a number, which counts as
        /// true above 0. The extra bytes are set to 0.
        /// </summary>
        public static new ScorpiusPaceCarRecordedData FromJSON(Hashtable table)
        {
            int throttle = (int)(double)table[(object)"t"];
            var lcObj = table[(object)"lc"];
            bool lc;
            if (lcObj is bool)
                lc = (bool)lcObj;
            else
                lc = ((byte)(double)table[(object)"lc"]) > 0;

            int brake = (int)(double)table[(object)"b"];
            return new ScorpiusPaceCarRecordedData(throttle, brake, lc, 0, 0, 0);
        }
    }
}
