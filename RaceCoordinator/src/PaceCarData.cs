/*
 * The data pace (ghost) cars are driven from and recorded into. A recorded lap is a list of
 * throttle samples, each tagged with the lane brain (location) the car was at, its lane and the
 * time since the sample before; JSON keys are lower case because RecordedPaceCar.FromJSON lowers
 * the whole document before parsing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace RaceCoordinator
{
    /// <summary>
    /// Lane brain types a track's lane brains are configured as (ScorpiusConfig.LocationToType),
    /// and UNKNOWN_ID for a car report without a lane brain.
    /// </summary>
    public static class PaceCarLocation
    {
        public const int UNKNOWN_ID = -1;
        public const int UNUSED = 0;
        public const int START_FINISH_LINE = 1;
        public const int PIT_ROW_ENTER = 2;
        public const int PIT_ROW_EXIT = 3;
        public const int LANE_CHANGER_NONE = 4;
        public const int LANE_CHANGER_L2R = 5;
        public const int LANE_CHANGER_R2L = 6;
        public const int LANE_CHANGER_L2R_R2L = 7;
        public const int PIT_BAY_1 = 8;
        /// <summary>
        /// Pit bay types run from 8 to 15, eight in all.
        /// </summary>
        public const int PIT_BAY_MAX = PIT_BAY_1 + 7;
    }

    /// <summary>
    /// A ghost car handed to StartTimer; lane_ is one-based.
    /// </summary>
    public class PaceCarData : GhostCarData
    {
        /// <summary>
        /// Both constructors forward every argument unchanged to GhostCarData.
        /// </summary>
        public PaceCarData(int lane, int type, string file, double safeThrottlePCT)
            : base(lane, type, file, safeThrottlePCT)
        {
        }

        public PaceCarData(int lane, int type, double throttlePCT, double lcTimeS, double lcPCT, bool resetLC)
            : base(lane, type, throttlePCT, lcTimeS, lcPCT, resetLC)
        {
        }

        public static bool IsRightGhost(int ghostType)
        {
            return ghostType == GHOST_CAR_TYPE_RECORDED_RIGHT || ghostType == GHOST_CAR_TYPE_SMART_RIGHT;
        }
    }

    /// <summary>
    /// How the race wants a pace car to use the pits; read by the protocol each time it sends the
    /// car's throttle.
    /// </summary>
    public class PaceCarPitData
    {
        /// <summary>
        /// No constructor sets these, so a new instance has every flag false and every delay and
        /// level at 0 until the race fills them in.
        /// </summary>
        public bool shouldPit_;
        public bool forcePit_;
        public bool shouldDriveThrough_;
        public bool forceStop_;
        public bool forceStart_;
        public double forceStartDelaySeconds_;
        public double startDelaySeconds_;
        public double pitSegmentTime_;
        public double pitStopDelaySeconds_;
        public double pitBayStopDelaySeconds_;
        public double pitLaneThrottleLevel_;
        public double pitApproachThrottlLevel_;
    }

    /// <summary>
    /// One car report: lane_ is the zero-based car id, location_ the lane brain.
    /// </summary>
    public class PaceCarLaneData
    {
        /// <summary>
        /// These are readonly and set once by the constructor, so a report cannot change after it
        /// is made.
        /// </summary>
        public readonly int lane_;
        public readonly int location_;
        public readonly bool leftLane_;
        public readonly byte controllerThrottle_;
        public readonly byte carThrottle_;
        public readonly bool isPitLapboard_;
        public readonly double time_;
        public readonly bool changeLane_;

        public PaceCarLaneData(int lane, int location, bool leftLane, byte controllerThrottle, byte carThrottle, bool isPitLapboard, double time, bool changeLane)
        {
            lane_ = lane;
            location_ = location;
            leftLane_ = leftLane;
            controllerThrottle_ = controllerThrottle;
            carThrottle_ = carThrottle;
            isPitLapboard_ = isPitLapboard;
            time_ = time;
            changeLane_ = changeLane;
        }
    }

    /// <summary>
    /// What a driver's controller sent: throttle and brake 0 to 255, and the lane change button.
    /// </summary>
    public class PaceCarRecordedData
    {
        /// <summary>
        /// Throttle and brake are held as ints and are not range-checked here, so values outside 0
        /// to 255 pass through as given.
        /// </summary>
        public readonly int throttle_;
        public readonly int brake_;
        public readonly bool laneChange_;

        public PaceCarRecordedData(int throttle, int brake, bool laneChange)
        {
            throttle_ = throttle;
            brake_ = brake;
            laneChange_ = laneChange;
        }

        /// <summary>
        /// Tests field-by-field equality, not ordering; a null rhs gives false rather than
        /// throwing.
        /// </summary>
        public virtual bool CompareTo(PaceCarRecordedData rhs)
        {
            return rhs != null && throttle_ == rhs.throttle_ && brake_ == rhs.brake_ && laneChange_ == rhs.laneChange_;
        }

        /// <summary>
        /// Builds a fresh instance from the given values and ignores this one's fields; being
        /// virtual, a derived type can override it to return its own kind.
        /// </summary>
        public virtual PaceCarRecordedData Copy(int throttle, int brake, bool laneChange)
        {
            return new PaceCarRecordedData(throttle, brake, laneChange);
        }

        /// <summary>
        /// Throttle 0 with brake at its top value of 255 and no lane change.
        /// </summary>
        public static PaceCarRecordedData FullStop()
        {
            return new PaceCarRecordedData(0, 255, false);
        }

        public static PaceCarRecordedData FromJSON(Hashtable table)
        {
            // Each value is unboxed as a double, so the table must hold boxed doubles and bools; a
            // missing key or any other boxed type throws. Fractions are dropped toward zero, so a
            // throttle of 127.9 becomes 127.
            return new PaceCarRecordedData((int)(double)table["t"], (int)(double)table["b"], (bool)table["lc"]);
        }
    }

    /// <summary>
    /// One recorded sample.
    /// </summary>
    public class PaceCarThrottleData
    {
        /// <summary>
        /// dt_ is the time since the sample before, and a location_ of -1 matches
        /// PaceCarLocation.UNKNOWN_ID.
        /// </summary>
        public PaceCarRecordedData recordedData_;
        public int location_;
        public int nextLocation_;
        public bool leftLane_;
        public double devation_;
        public double dt_;
        public int pbIndex_;

        public PaceCarThrottleData(PaceCarRecordedData recordedData, int location, int nextLocation, bool leftLane, double deviation, double dt, int pbIndex)
        {
            recordedData_ = recordedData;
            location_ = location;
            nextLocation_ = nextLocation;
            leftLane_ = leftLane;
            devation_ = deviation;
            dt_ = dt;
            pbIndex_ = pbIndex;
        }

        public static PaceCarThrottleData FullStop()
        {
            // Location, next location and pbIndex of -1 put this sample outside any lane brain, so
            // ToSummary skips it.
            return new PaceCarThrottleData(ScorpiusPaceCarRecordedData.FullStop(), -1, -1, false, 0, 0, -1);
        }

        public string ToJSON()
        {
            // Built by hand with the invariant culture so doubles always use a dot; doubled braces
            // are literal braces, and bools are written as lower-case JSON literals. For example,
            // throttle 200, brake 0, location 1, next 2, left lane, dt 0.05, deviation 0 and
            // pbIndex -1 give {"t": 200, "b": 0, "lc": false, "l": 1, "nl": 2, "ll": true, "dt":
            // 0.05, "d": 0, "pbi": -1}.
            return String.Format(CultureInfo.InvariantCulture,
                "{{\"t\": {0}, \"b\": {1}, \"lc\": {2}, \"l\": {3}, \"nl\": {4}, \"ll\": {5}, \"dt\": {6}, \"d\": {7}, \"pbi\": {8}}}",
                recordedData_.throttle_, recordedData_.brake_, recordedData_.laneChange_ ? "true" : "false",
                location_, nextLocation_, leftLane_ ? "true" : "false", dt_, devation_, pbIndex_);
        }

        public string ToShortJSON()
        {
            // A compact trace form: location 3 on the right lane with dt 0.125 gives [3 R 0.125].
            return String.Format(CultureInfo.InvariantCulture, "[{0} {1} {2:0.000}]", location_, leftLane_ ? "L" : "R", dt_);
        }

        public static PaceCarThrottleData FromJSON(int recordingType, Hashtable table)
        {
            // Recording type 0 reads the controller values with ScorpiusPaceCarRecordedData and
            // any other type uses the base reader. "d" and "pbi" are optional and default to 0 and
            // -1, while the location, lane and dt keys must be present or the call throws.
            PaceCarRecordedData rd = (recordingType == 0) ? ScorpiusPaceCarRecordedData.FromJSON(table) : PaceCarRecordedData.FromJSON(table);
            return new PaceCarThrottleData(rd, (int)(double)table["l"], (int)(double)table["nl"], (bool)table["ll"],
                                           table.ContainsKey("d") ? (double)table["d"] : 0.0, (double)table["dt"],
                                           table.ContainsKey("pbi") ? (int)(double)table["pbi"] : -1);
        }
    }

    /// <summary>
    /// One lap of samples: lap 0 is the standing start, later laps are rolling starts.
    /// </summary>
    public class PaceCarLapData
    {
        /// <summary>
        /// Samples are kept in recorded order, and each dt_ is relative to the one before it.
        /// </summary>
        public List<PaceCarThrottleData> samples_ = new List<PaceCarThrottleData>();

        public string ToJSON(out string csv, int lap)
        {
            // One pass builds both the JSON array and headerless CSV rows of lap, sample index,
            // throttle, brake, location, left lane and dt. The bool column goes through ToString,
            // so it reads True or False, unlike the JSON. An empty lap gives "[]" and an empty
            // csv.
            string json = "[";
            csv = "";
            for (int i = 0; i < samples_.Count; ++i)
            {
                PaceCarThrottleData s = samples_[i];
                if (i != 0)
                {
                    json += ",";
                }
                json += s.ToJSON();
                csv += String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6}\n",
                                     lap, i, s.recordedData_.throttle_, s.recordedData_.brake_, s.location_, s.leftLane_, s.dt_);
            }
            return json + "]";
        }

        /// <summary>
        /// Adds one lap to summary holding a sample per lane brain passed, each with the time
        /// taken since the previous one.
        /// </summary>
        public void ToSummary(List<PaceCarLapData> summary, bool standing)
        {
            PaceCarLapData lap = new PaceCarLapData();
            double dt = 0;
            int lastLocation = -1;
            foreach (PaceCarThrottleData s in samples_)
            {
                // dt keeps summing across skipped samples, so a kept sample carries all the time
                // since the last kept one. With (location, dt) samples (1, 0.1), (1, 0.2), (-1,
                // 0.3), (2, 0.4), the summary holds (1, 0.1) and (2, 0.9); any time after the last
                // kept sample is dropped.
                dt += s.dt_;
                if (s.location_ >= 0 && s.location_ != lastLocation)
                {
                    // The kept entry shares the recorded data object of the first sample at that
                    // location rather than copying it.
                    lap.samples_.Add(new PaceCarThrottleData(s.recordedData_, s.location_, s.nextLocation_, s.leftLane_, s.devation_, dt, s.pbIndex_));
                    lastLocation = s.location_;
                    dt = 0;
                }
            }
            summary.Add(lap);
        }

        /// <summary>
        /// Returns null when the lap is missing or a sample cannot be read.
        /// </summary>
        public static PaceCarLapData FromJSON(int recordingType, ArrayList samples, int lap)
        {
            if (samples == null)
            {
                return null;
            }
            PaceCarLapData result = new PaceCarLapData();
            try
            {
                // A failing cast on any element, including one that is not a Hashtable, throws
                // here, and the catch turns the whole lap into null, never a partial lap.
                foreach (Hashtable sample in samples)
                {
                    result.samples_.Add(PaceCarThrottleData.FromJSON(recordingType, sample));
                }
            }
            catch (Exception)
            {
                return null;
            }
            return result;
        }
    }
}

namespace Scorpius
{
    using RaceCoordinator;

    /// <summary>
    /// One sample of DynamicGhostData: the bytes sent to the car and where it was.
    /// </summary>
    public class DynamicGhostThrottleData
    {
        /// <summary>
        /// Unlike PaceCarThrottleData, the controller values are held directly as bytes rather than
        /// in a PaceCarRecordedData.
        /// </summary>
        public byte throttle_;
        public int location_;
        public int nextLocation_;
        public bool leftLane_;
        public byte laneChange_;
        public byte brake_;
        public byte lights_;
        public byte firmware_;
        public byte pearl_;
        public double devation_;
        public double dt_;
        public int pbIndex_;

        public DynamicGhostThrottleData(byte throttle, int location, int nextLocation, bool leftLane, byte laneChange, byte brake,
                                        byte lights, byte firmware, byte pearl, double deviation, double dt, int pbIndex)
        {
            throttle_ = throttle;
            location_ = location;
            nextLocation_ = nextLocation;
            leftLane_ = leftLane;
            laneChange_ = laneChange;
            brake_ = brake;
            lights_ = lights;
            firmware_ = firmware;
            pearl_ = pearl;
            devation_ = deviation;
            dt_ = dt;
            pbIndex_ = pbIndex;
        }

        public string ToJSON()
        {
            // Writes the same keys FromJSON reads, so a sample survives a write and a read when
            // the parser yields doubles for numbers and bools for true and false. Formatting
            // follows the same invariant-culture rules as PaceCarThrottleData.ToJSON.
            return String.Format(CultureInfo.InvariantCulture,
                "{{\"t\": {0}, \"l\": {1}, \"nl\": {2}, \"ll\": {3}, \"lc\": {4}, \"b\": {5}, \"lt\": {6}, \"fw\": {7}, \"p\": {8}, \"d\": {9}, \"dt\": {10}, \"pbi\": {11}}}",
                throttle_, location_, nextLocation_, leftLane_ ? "true" : "false", laneChange_, brake_, lights_, firmware_, pearl_, devation_, dt_, pbIndex_);
        }

        public string ToShortJSON()
        {
            return String.Format(CultureInfo.InvariantCulture, "[{0} {1} {2:0.000}]", location_, leftLane_ ? "L" : "R", dt_);
        }

        public static DynamicGhostThrottleData FromJSON(Hashtable t)
        {
            // Every key is required here, including "d" and "pbi", so a sample missing any of them
            // throws; the doubles are truncated toward zero on their way to bytes and ints.
            return new DynamicGhostThrottleData((byte)(double)t["t"], (int)(double)t["l"], (int)(double)t["nl"], (bool)t["ll"],
                                                (byte)(double)t["lc"], (byte)(double)t["b"], (byte)(double)t["lt"], (byte)(double)t["fw"],
                                                (byte)(double)t["p"], (double)t["d"], (double)t["dt"], (int)(double)t["pbi"]);
        }
    }

    /// <summary>
    /// Holds one lap of DynamicGhostThrottleData with the same JSON, CSV, summary and loading rules
    /// as PaceCarLapData.
    /// </summary>
    public class DynamicGhostLapData
    {
        public List<DynamicGhostThrottleData> samples_ = new List<DynamicGhostThrottleData>();

        public string ToJSON(out string csv, int lap)
        {
            string json = "[";
            csv = "";
            for (int i = 0; i < samples_.Count; ++i)
            {
                DynamicGhostThrottleData s = samples_[i];
                // The comma goes before every sample but the first, giving a valid JSON array; the
                // CSV rows use PaceCarLapData's columns, with the bytes written as numbers.
                json += (i != 0 ? "," : "") + s.ToJSON();
                csv += String.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5},{6}\n", lap, i, s.throttle_, s.brake_, s.location_, s.leftLane_, s.dt_);
            }
            return json + "]";
        }

        public void ToSummary(List<DynamicGhostLapData> summary, bool standing)
        {
            DynamicGhostLapData lap = new DynamicGhostLapData();
            double dt = 0;
            int lastLocation = -1;
            foreach (DynamicGhostThrottleData s in samples_)
            {
                // Merges samples the same way as PaceCarLapData.ToSummary: time is summed over
                // samples until a new non-negative location appears.
                dt += s.dt_;
                if (s.location_ >= 0 && s.location_ != lastLocation)
                {
                    lap.samples_.Add(new DynamicGhostThrottleData(s.throttle_, s.location_, s.nextLocation_, s.leftLane_, s.laneChange_, s.brake_,
                                                                  s.lights_, s.firmware_, s.pearl_, s.devation_, dt, s.pbIndex_));
                    lastLocation = s.location_;
                    dt = 0;
                }
            }
            summary.Add(lap);
        }

        public static DynamicGhostLapData FromJSON(ArrayList samples, int lap)
        {
            if (samples == null)
            {
                return null;
            }
            DynamicGhostLapData result = new DynamicGhostLapData();
            try
            {
                // Any sample that fails to read makes the whole lap null.
                foreach (Hashtable sample in samples)
                {
                    result.samples_.Add(DynamicGhostThrottleData.FromJSON(sample));
                }
            }
            catch (Exception)
            {
                return null;
            }
            return result;
        }
    }
}
