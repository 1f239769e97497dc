/*
 * Records a pace car's throttle samples lap by lap and plays them back in step with the lap
 * markers the car reports on the track. During recording, RecordLocation sets the current marker
 * and lane. Each RecordThrottle call then adds a sample, timed by timer_, to the standing-start
 * lap until the first counted lap boundary, and after that to the newest rolling-start lap.
 * CanSave post-processes the samples once, Save writes them out through ToJSON, and FromJSON
 * rebuilds an instance from that JSON. For playback, StartPlayback resets the position, and each
 * GetThrottleData tick advances through the samples by elapsed time, realigning with FastForward
 * whenever a new marker arrives. RecordLocation, RecordThrottle, GetThrottleData and the other
 * recording and playback entry points lock the instance, because they share location_, leftLane_
 * and timer_.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace RaceCoordinator
{
    /// <summary>
    /// Lap numbering is shared by recording and playback: a lap count of 0 or less means
    /// standingStartLap_, and a count n means rollingStartLaps_[n - 1].
    /// </summary>
    public class RecordedPaceCar
    {
        /// <summary>
        /// LogMsg uses OWNER followed by debugId_ as the log source, so with id 3 the source ends
        /// in "3".
        /// </summary>
        private const string OWNER = "DynamicGhostDebug";
        private Logger log_;        
        /// <summary>
        /// Values for the forceLC argument of GetThrottleData. PLAYBACK keeps each sample's
        /// recorded lane-change flag, REJECT looks for a sample whose flag is false, and FORCE
        /// looks for one whose flag is true.
        /// </summary>
        public static readonly int LANE_CHANGE_PLAYBACK = -1;
        public static readonly int LANE_CHANGE_REJECT = 0;
        public static readonly int LANE_CHANGE_FORCE = 1;

        /// <summary>
        /// Written as the "version" field by ToJSON; FromJSON does not read it back.
        /// </summary>
        private const int VERSION = 1;

        /// <summary>
        /// Values held in playbackState_. Every FastForward call ends in NORMAL. AHEAD marks
        /// playback that has run past the car's last marker and starts playbackDeltaTimer_. DESLOT,
        /// set by Deslot, stops time from advancing and substitutes the safe throttle. DBG_STOP
        /// makes GetThrottleData return a full stop.
        /// </summary>
        private const int PB_STATE_NORMAL = 0;
        private const int PB_STATE_FF = 1;
        private const int PB_STATE_AHEAD = 2;                
        private const int PB_STATE_DESLOT = 3;        
        private const int PB_STATE_DBG_STOP = 4;        

        /// <summary>
        /// CanSave does its fixing and pruning only while firstSave_ is true and caches the outcome
        /// in canSave_, so later calls, including the one made by Save, return that same answer.
        /// </summary>
        private bool firstSave_ = true;
        private bool canSave_;

        /// <summary>
        /// Set by RecordMissedLap. At the next lap boundary, RecordLap discards the lap in progress
        /// instead of opening a new one. missed_ only counts the calls.
        /// </summary>
        public bool curMissed_;
        public int missed_;

        /// <summary>
        /// During recording this counts the rolling laps that RecordLap opens; during playback it
        /// selects the lap being played, using the class's lap numbering.
        /// </summary>
        public int lapCount_;
        /// <summary>
        /// A sample stays current until playbackTime_, the time played so far, exceeds
        /// playbackAbsTime_, the running sum of sample dt values up to and including the current
        /// sample.
        /// </summary>
        public double playbackTime_;
        public double playbackAbsTime_;

        public int playbackThrottleIdx_;
        /// <summary>
        /// playbackLastLocation_ is the last marker that FastForward matched;
        /// playbackLastKnownLocation_ is the last marker it was asked to find, whether or not it
        /// matched.
        /// </summary>
        public int playbackLastLocation_ = -1;
        public int playbackLastKnownLocation_ = -1;
        /// <summary>
        /// Coast throttle on the 0 to 255 scale, set from FromJSON's safeThrottle; 0 disables
        /// deslot handling.
        /// </summary>
        public byte playbackSafeThrottle_;

        private int playbackState_;

        /// <summary>
        /// Runs only after playback goes AHEAD; its reading becomes the positive deviation when
        /// FastForward next matches a marker.
        /// </summary>
        private RaceTimer playbackDeltaTimer_ = new RaceTimer();
        /// <summary>
        /// Position saved when playback first runs ahead of the car; -1 means no rewind is pending.
        /// GetThrottleData jumps back to it before its next fast-forward.
        /// </summary>
        private int rewindIdx_ = -1;
        private int rewindLapIdx_ = -1;

        /// <summary>
        /// Shared by recording and playback. RecordThrottle starts it on the first non-zero
        /// standing-start throttle and GetThrottleData starts it on its first call; each later
        /// reading supplies the dt of a sample or of a tick.
        /// </summary>
        private RaceTimer timer_ = new RaceTimer();

        /// <summary>
        /// Sum of the dt values recorded since the last lap boundary; it appears only in log
        /// messages.
        /// </summary>
        private double lapTime_;
        /// <summary>
        /// lastValidLocation_ is the last non-negative marker that RecordLocation accepted.
        /// location_ is the current marker, which is -1 between markers or after a failed
        /// fast-forward.
        /// </summary>
        public int lastValidLocation_ = -1;
        public int location_ = -1;
        /// <summary>
        /// Lane bit, with true meaning left. It is set at construction, by forced updates, and by
        /// markers above 0.
        /// </summary>
        public bool leftLane_ = true;
        /// <summary>
        /// Set by the first effective FixRecordedStart call, so the standing-start lanes are
        /// rewritten only once.
        /// </summary>
        private bool recordingFixed_;
        /// <summary>
        /// Raised by RecordLocation at marker 0 and consumed by the next RecordThrottle call, which
        /// closes the lap through RecordLap.
        /// </summary>
        public bool newLap_;
        /// <summary>
        /// The first lap boundary after recording starts is absorbed, so the standing-start lap
        /// continues past it.
        /// </summary>
        private bool reactionLap_ = true;
        /// <summary>
        /// Sum of the playback tick dt values, used only in log messages.
        /// </summary>
        private double debugTotalPlaybackTime_;
        /// <summary>
        /// Samples taken before the first counted lap boundary; after that, each rolling lap holds
        /// one lap of samples.
        /// </summary>
        public PaceCarLapData standingStartLap_ = new PaceCarLapData();
        public List<PaceCarLapData> rollingStartLaps_ = new List<PaceCarLapData>();

        /// <summary>
        /// The lane starts as left unless PaceCarData.IsRightGhost reports a right ghost for this
        /// type.
        /// </summary>
        public RecordedPaceCar(int type)
        {
            log_ = Logger.GetInstance();

            // Scorpius arrives with the left lane set already
            if (PaceCarData.IsRightGhost(type))
                leftLane_ = false;

            LogMsg(5, "T1 -- Setting left lane to " + leftLane_.ToString());
        }

        /// <summary>
        /// Trims the tail of the last rolling lap. Scanning from index 1, pruneStart becomes one
        /// less than each index where the location turns to 0 from a different last valid location;
        /// lastLoc starts at -1, and samples at -1 do not change it. The last such value wins, and
        /// everything from it onward is removed. For example, locations [0,1,2,3,0,0] set
        /// pruneStart to 3 at index 4, which leaves [0,1,2]. If index 1 already reads 0 and no
        /// later return to 0 follows, pruneStart is 0 and the lap is emptied.
        /// </summary>
        private void PruneSamples()
        {
            if (rollingStartLaps_ == null || rollingStartLaps_.Count > 0)
            {
                LogMsg(5, "Prunning extraneous recorded data");
                int pruneStart = -1;
                int lastLoc = -1;
                for (int i = 1; i < rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count; ++i)
                {
                    if (rollingStartLaps_[rollingStartLaps_.Count - 1].samples_[i].location_ == 0 && lastLoc != 0)
                    {
                        pruneStart = i - 1;
                    }
                    if (rollingStartLaps_[rollingStartLaps_.Count - 1].samples_[i].location_ != -1)
                    {
                        lastLoc = rollingStartLaps_[rollingStartLaps_.Count - 1].samples_[i].location_;
                    }
                }
                // With no return to 0 found, the lap is kept unchanged.
                if (pruneStart >= 0)
                {
                    LogMsg(5, "Prunning from " + pruneStart.ToString() + " to " + rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count.ToString());
                    // Removes from the end until Count equals pruneStart, so the earlier indices
                    // stay in place.
                    while (rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count > pruneStart)
                        rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.RemoveAt(rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count - 1);
                }
                else
                    LogMsg(7, "Unable to prune rolling start data");
            }
            else if (rollingStartLaps_ == null)
                LogMsg(7, "rollingStartLaps is null, can not prune");
            else
                LogMsg(7, "No rolling start data to prune");
        }

        /// <summary>
        /// Walking backwards, each sample's nextLocation_ gets the location of the nearest later
        /// sample whose location is not negative, and the final sample gets 0. For example,
        /// locations [0,-1,1,-1,2] give [1,1,2,2,0]. Because lastLoc never changes, repeated
        /// locations also count, so [1,1,2] gives [1,2,0].
        /// </summary>
        private void FixSamples(List<PaceCarThrottleData> samples)
        {
            // This routine walks backwards through the sample set
            // and calculates the nextLocation value for each throttle data
            int nextLoc = 0;
            int lastLoc = -1;

            LogMsg(5, "Fixing samples: " + samples.Count.ToString());
            for (int i = samples.Count - 1; i >= 0; --i)
            {
                LogMsg(5, "   ---Fixing sample: " + i.ToString());
                samples[i].nextLocation_ = nextLoc;
                if (samples[i].location_ >= 0 && samples[i].location_ != lastLoc)
                    nextLoc = samples[i].location_;
            }
            LogMsg(5, "Done Fixing samples: " + samples.Count.ToString());
        }

        /// <summary>
        /// Builds {"version", "standing", "rolling":[...]} by concatenating strings. Each lap
        /// receives its number (0 for standing, 1 upward for rolling), and each lap's CSV is
        /// appended to csv. Each lap's ToSummary is called with summary in that same order, with
        /// true passed only for the standing lap.
        /// </summary>
        public string ToJSON(out string csv, List<PaceCarLapData> summary)
        {
            string result = "{";
            csv = "";

            result += "\"version\": " + VERSION.ToString();

            string lapCsv;
            result += ", \"standing\": " + standingStartLap_.ToJSON(out lapCsv, 0);
            standingStartLap_.ToSummary(summary, true);
            csv += lapCsv;
            lapCsv = "";

            result += ", \"rolling\": [";
            for (int i = 0; i < rollingStartLaps_.Count; ++i)
            {
                if (i != 0)
                    result += ",";
                result += rollingStartLaps_[i].ToJSON(out lapCsv, i + 1);
                rollingStartLaps_[i].ToSummary(summary, false);
                csv += lapCsv;
                lapCsv = "";
            }
            result += "]";

            result += "}";

            return result;
        }

        public static RecordedPaceCar FromJSON(string json, double safeThrottle, int type)
        {
            RecordedPaceCar result = null;

            // The whole text is lowercased before decoding, so every key and string value in the
            // table is lower case. If the text does not decode to a table, the result stays null.
            var o = JSON.JsonDecode(json.ToLower()) as Hashtable;
            if (o != null)
            {
                int recordingType = 0;
                try
                {
                    // Any failure reading this value, including a missing key, leaves
                    // recordingType at 0.
                    recordingType = (int)(double)o["recordingType"];
                }
                catch
                {
                }

                result = new RecordedPaceCar(type);
                var standing = o["standing"] as ArrayList;
                result.standingStartLap_ = PaceCarLapData.FromJSON(recordingType, standing, 0);
                // A standing lap or rolling lap that fails to parse makes the whole load return
                // null.
                if (result.standingStartLap_ == null)
                    return null;

                var rolling = o["rolling"] as ArrayList;
                foreach (ArrayList rsl in rolling)
                {
                    var lap = PaceCarLapData.FromJSON(recordingType, rsl, 1);
                    if (lap == null)
                        return null;

                    // Rolling laps with no samples are dropped, so playback never steps into an
                    // empty rolling lap loaded from JSON.
                    if (lap.samples_.Count > 0)
                        result.rollingStartLaps_.Add(lap);
                }
            }

            if (result != null)
                result.playbackSafeThrottle_ = (byte)(safeThrottle * 255.0);

            return result;
        }

        int debugId_ = -1;
        /// <summary>
        /// Appended to OWNER in the log source by LogMsg; it stays -1 until set.
        /// </summary>
        public void SetDebugId(int id)
        {
            debugId_ = id;
        }

        public void LogMsg(int level, string msg)
        {
            log_.LogMsg(level, OWNER + debugId_.ToString(), msg);
        }

        /// <summary>
        /// Only flags the lap; the data is discarded later, at the next lap boundary, by RecordLap.
        /// </summary>
        public void RecordMissedLap()
        {
            lock (this)
            {
                this.curMissed_ = true;
                ++this.missed_;
            }
        }

        /// <summary>
        /// Runs from RecordThrottle when a marker-0 boundary is pending. The first boundary only
        /// clears reactionLap_. After a missed lap, the last rolling lap is cleared and reused; if
        /// there are no rolling laps yet, the standing lap is cleared and a rolling lap is added. A
        /// boundary that arrives while the standing lap is empty is ignored. Otherwise a new
        /// rolling lap opens, and lapCount_ rises by one.
        /// </summary>
        private void RecordLap()
        {
            lock (this)
            {
                if (reactionLap_)
                {
                    LogMsg(5, "Reaction lap, continue with standing start lap data");
                    reactionLap_ = false;
                }
                else if (curMissed_)
                {
                    LogMsg(7, "Missed lap detection caused recording to drop the lap data");
                    if (rollingStartLaps_.Count > 0)
                    {
                        LogMsg(7, "Wiping out rolling start lap " + rollingStartLaps_.Count.ToString());
                        rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Clear();
                        curMissed_ = false;
                    }
                    else
                    {
                        LogMsg(7, "Wiping out the standing start lap and starting over <yikes>");
                        standingStartLap_.samples_.Clear();
                        rollingStartLaps_.Add(new PaceCarLapData());
                    }
                }
                else if (standingStartLap_.samples_.Count == 0)
                {
                    LogMsg(7, "Lap occurred but no samples in the standing start lap");
                }
                else
                {
                    rollingStartLaps_.Add(new PaceCarLapData());
                    ++this.lapCount_;
                }
            }
        }

        /// <summary>
        /// Only the first call with lb above 0 has an effect. It overwrites the lane of every
        /// standing-start sample with the given lane, since the lane bit read at marker 0 and
        /// before is not trusted.
        /// </summary>
        public void FixRecordedStart(int lb, bool leftLane)
        {
            if (!this.recordingFixed_ && lb > 0)
            {
                lock (this)
                {
                    this.recordingFixed_ = true;
                    for (int i = 0; i < standingStartLap_.samples_.Count; ++i)
                        standingStartLap_.samples_[i].leftLane_ = leftLane;
                }
            }
        }

        /// <summary>
        /// A value of -1 is always stored. A valid marker equal to lastValidLocation_ is ignored,
        /// so after 3, -1, 3 location_ stays -1 and newLap_ is untouched. Marker 0 raises newLap_
        /// and any other valid marker lowers it. With forceLane the lane is taken unconditionally;
        /// otherwise the lane changes only with markers above 0.
        /// </summary>
        public void RecordLocation(int location, bool leftLane, bool forceLane)
        {
            lock (this)
            {
                if (location != location_ || leftLane != leftLane_)
                {
                    LogMsg(5, "Setting location [was: " + location_.ToString() + ", to: " + location.ToString() + "]");
                    LogMsg(5, "Setting lane [was: " + leftLane_.ToString() + ", to: " + leftLane.ToString() + "]");
                }
                if (forceLane)
                {
                    leftLane_ = leftLane;
                    LogMsg(5, "T2 -- Setting left lane to " + leftLane_.ToString());
                }
                if (location == -1 || this.lastValidLocation_ != location)
                {
                    location_ = location;

                    if (location_ != -1)
                    {
                        if (location_ == 0)
                        {
                            LogMsg(5, "Setting new lap");
                            this.newLap_ = true;
                        }
                        else
                        {
                            LogMsg(5, "Clearing new lap");
                            this.newLap_ = false;
                        }

                        this.lastValidLocation_ = location;

                        // Can not trust the left lane at lane boundaries
                        // Only take the lane bit at higher lanes
                        if (location > 0)
                        {
                            leftLane_ = leftLane;
                            LogMsg(5, "T3 -- Setting left lane to " + leftLane_.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds at most one sample per call, at the current location_ and lane. A pending lap
        /// boundary is handled first, so the sample lands in the new lap. Before any rolling lap
        /// exists, calls are skipped until the first non-zero throttle, which starts timer_ and is
        /// stored with dt 0. Later samples store the timer_ reading as dt, which is also added to
        /// lapTime_.
        /// </summary>
        public void RecordThrottle(PaceCarRecordedData recordedData, double deviation, int pbIndex)
        {
            double dt = 0;
            lock (this)
            {
                if (this.newLap_)
                {
                    LogMsg(5, "At LB0...  recording lap with time " + lapTime_.ToString());
                    RecordLap();
                    lapTime_ = 0;
                    this.newLap_ = false;
                }

                if (rollingStartLaps_.Count == 0)
                {
                    if (standingStartLap_.samples_.Count > 0)
                    {
                        dt = timer_.Time;
                        LogMsg(2, "Recording SSL: [dt: " + dt.ToString() + ", t: " + recordedData.throttle_.ToString() +
                            " lb: " + location_.ToString() +
                            ", ll: " + leftLane_.ToString() +
                            ", lc: " + recordedData.laneChange_.ToString() +
                            ", lt: " + lapTime_.ToString() +
                            ", pbi: " + pbIndex.ToString() +
                            "]");
                        standingStartLap_.samples_.Add(new PaceCarThrottleData(recordedData, this.location_, -1, this.leftLane_, deviation, dt, pbIndex));
                    }
                    else if (recordedData.throttle_ > 0)
                    {
                        LogMsg(2, "Recording SSL[1]: [dt: " + dt.ToString() + ", t: " + recordedData.throttle_.ToString() +
                            " lb: " + location_.ToString() +
                            ", ll: " + leftLane_.ToString() +
                            ", lc: " + recordedData.laneChange_.ToString() +
                            ", lt: " + lapTime_.ToString() +
                            ", pbi: " + pbIndex.ToString() +
                            "]");

                        timer_.Start();
                        standingStartLap_.samples_.Add(new PaceCarThrottleData(recordedData, this.location_, -1, this.leftLane_, deviation, 0, pbIndex));
                    }
                }
                else
                {
                    dt = timer_.Time;

                    LogMsg(2, "Recording RSL: [dt: " + dt.ToString() + ", t: " + recordedData.throttle_.ToString() + 
                        " lb: " + location_.ToString() + 
                        ", ll: " + leftLane_.ToString() + 
                        ", lc: " + recordedData.laneChange_.ToString() + 
                        ", lt: " + lapTime_.ToString() + 
                        ", pbi: " + pbIndex.ToString() +
                        "]");

                    // A rolling lap that starts between markers gets marker 0. Because location_
                    // itself is changed, the samples that follow also record 0 until the next
                    // accepted marker.
                    if ( rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count == 0 && location_ == -1)
                    {
                        LogMsg(2, "   Forcing RSL location to 0");
                        location_ = 0;
                    }

                    rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Add(new PaceCarThrottleData(recordedData, this.location_, -1, this.leftLane_, deviation, dt, pbIndex));
                }
            }
            
            this.lapTime_ += dt;
        }

        /// <summary>
        /// The first call sets nextLocation_ in every lap, prunes the last rolling lap, and allows
        /// saving only if the first rolling lap still has samples. For example, a single rolling
        /// lap emptied by pruning leaves canSave_ false from then on.
        /// </summary>
        public bool CanSave()
        {
            lock (this)
            {
                if (firstSave_)
                {
                    LogMsg(5, "Can Save... ");
                    FixSamples(standingStartLap_.samples_);
                    for (int i = 0; i < rollingStartLaps_.Count; ++i)
                    {
                        LogMsg(5, "Can Save... Fixing RSL " + i.ToString());
                        FixSamples(rollingStartLaps_[i].samples_);
                    }

                    PruneSamples();

                    LogMsg(5, "Can Save... RSL is now " + rollingStartLaps_.Count.ToString());
                    if (rollingStartLaps_.Count > 0 && rollingStartLaps_[0].samples_.Count > 0)
                    {
                        LogMsg(5, "Can Save... TRUE RSL is now " + rollingStartLaps_[0].samples_.Count.ToString());
                        this.canSave_ = true;
                    }

                    firstSave_ = false;
                }
            }

            LogMsg(5, "Can Save... " + canSave_.ToString());

            return canSave_;
        }

        /// <summary>
        /// Writes four files from one ToJSON call: the JSON at path, the CSV at path + ".csv", one
        /// line of short JSON per summary lap at path + ".sum.txt", and a spreadsheet at path +
        /// ".sum.xls" through RecordingSummary. Any exception is logged and ends the save, so files
        /// written before it remain.
        /// </summary>
        public void Save(string path, bool playback)
        {
            if (CanSave())
            {
                lock (this)
                {
                    LogMsg(5, "Saving...");

                    if (rollingStartLaps_.Count > 0)
                    {
                        try
                        {
                            using (TextWriter tw = File.CreateText(path))
                            {
                                var summary = new List<PaceCarLapData>();

                                string csv;
                                string json = this.ToJSON(out csv, summary);
                                tw.Write(json);
                                tw.Close();

                                // CSV post processing
                                {
                                    string csvPath = path + ".csv";
                                    using (TextWriter w = File.CreateText(csvPath))
                                    {
                                        w.WriteLine(csv);
                                        w.Close();
                                    }
                                }

                                // Human parsable summary post processing
                                {
                                    string sumPath = path + ".sum.txt";
                                    using (TextWriter w = File.CreateText(sumPath))
                                    {
                                        foreach (var lap in summary)
                                        {
                                            string lapStr = "";
                                            foreach (var sample in lap.samples_)
                                            {
                                                lapStr += sample.ToShortJSON() + " ";
                                            }
                                            w.WriteLine(lapStr);
                                        }
                                        w.Close();
                                    }
                                }

                                // Excel post processing
                                {
                                    string excelPath = path + ".sum.xls";
                                    RecordingSummary.SaveSummaryXLS(excelPath, playback, summary);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            LogMsg(7, "Save threw an exception: " + e.Message);
                        }
                    }
                    else
                    {
                        LogMsg(7, "Not enough data for save: " + standingStartLap_.samples_.Count.ToString() + ", " + rollingStartLaps_.Count.ToString());
                    }                        
                }
            }
            else
                LogMsg(7, "Can't Save...");
        }

        /// <summary>
        /// Starts playback at the first standing-start sample, with that sample's dt as the end of
        /// its window. This reads standingStartLap_.samples_[0], so the standing lap must hold at
        /// least one sample.
        /// </summary>
        public void StartPlayback()
        {
            LogMsg(5, "Starting Playback");
            this.lapCount_ = 0;
            this.playbackTime_ = 0;
            this.playbackThrottleIdx_ = 0;
            this.playbackAbsTime_ = GetDeltaTime();
        }

        /// <summary>
        /// True when throttleIdx is at or past the lap's last index. An empty lap counts as ended,
        /// because Count - 1 is -1.
        /// </summary>
        private bool IsLastSample(int lapCount, int throttleIdx)
        {
            if (lapCount <= 0)
            {
                if (throttleIdx >= (standingStartLap_.samples_.Count - 1))
                    return true;
            }
            else
            {
                if (throttleIdx >= (rollingStartLaps_[lapCount - 1].samples_.Count - 1))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same lap numbering as the rest of the class and has no range check, so callers
        /// must pass a position inside the recording.
        /// </summary>
        private double GetDeltaTimeImpl(int lapCount, int playbackThrottleIdx)
        {
            if (lapCount <= 0)
                return standingStartLap_.samples_[playbackThrottleIdx].dt_;
            return rollingStartLaps_[lapCount - 1].samples_[playbackThrottleIdx].dt_;
        }

        private double GetDeltaTime()
        {
            return GetDeltaTimeImpl(this.lapCount_, this.playbackThrottleIdx_);
        }

        private int GetLocation()
        {
            if (this.lapCount_ <= 0)
                return standingStartLap_.samples_[this.playbackThrottleIdx_].location_;
            return rollingStartLaps_[this.lapCount_ - 1].samples_[this.playbackThrottleIdx_].location_;
        }

        /// <summary>
        /// Returns the sample at a position, or null (with a log message) for an index outside the
        /// lap or a lap number beyond the rolling laps. While in DESLOT with a non-zero safe
        /// throttle, it instead returns a new sample built from the recorded one, with the throttle
        /// set to playbackSafeThrottle_, deviation 0, and the index as its playback index; the
        /// stored sample is left as it is.
        /// </summary>
        private PaceCarThrottleData GetThrottleDataImpl(int lapCount, int sampleIdx, bool logCoast)
        {
            PaceCarThrottleData result;

            if (lapCount <= 0)
            {
                if (sampleIdx < 0 || sampleIdx >= standingStartLap_.samples_.Count)
                {
                    LogMsg(7, "GTDI sample index out of standing range (" + sampleIdx.ToString() + " >= " + standingStartLap_.samples_.Count.ToString() + ")");
                    return null;
                }

                LogMsg(2, "Returning SSL [0, " + sampleIdx.ToString() + "]");
                result = standingStartLap_.samples_[sampleIdx];
            }
            else
            {
                if (lapCount > rollingStartLaps_.Count)
                {
                    LogMsg(7, "GTDI lap count out of range (" + lapCount.ToString() + " > " + rollingStartLaps_.Count.ToString() + ")");
                    return null;
                }

                if (sampleIdx < 0 || sampleIdx >= rollingStartLaps_[lapCount - 1].samples_.Count)
                {
                    LogMsg(7, "GTDI sample index out of rolling start range (" + sampleIdx.ToString() + " >= " + rollingStartLaps_[lapCount - 1].samples_.Count.ToString() + ")");
                    return null;
                }

                LogMsg(2, "Returning RSL [" + lapCount_.ToString() + ", " + sampleIdx.ToString() + "]");
                result = rollingStartLaps_[lapCount - 1].samples_[sampleIdx];
            }

            if (playbackSafeThrottle_ > 0 && playbackState_ == PB_STATE_DESLOT)
            {
                if (logCoast)
                    LogMsg(3, "Ghost state: " + playbackState_.ToString() + " causing coast speed of: " + playbackSafeThrottle_.ToString());

                // Duplicate our recorded data with our new throttle response
                PaceCarRecordedData prd = result.recordedData_.Copy(playbackSafeThrottle_, result.recordedData_.brake_, result.recordedData_.laneChange_);

                // The only thing we can really affect here is the throttle.
                PaceCarThrottleData replacement = new PaceCarThrottleData(prd, result.location_, result.nextLocation_, result.leftLane_, 0.0, result.dt_, sampleIdx);

                result = replacement;
            }

            return result;
        }

        /// <summary>
        /// Searches forward from the sample after the current one for a sample with the given
        /// marker and lane. It wraps from the last rolling lap back to lap 1 and never revisits the
        /// standing lap. On a match, playback jumps to that sample. deviation is minus the summed
        /// dt of the skipped samples in NORMAL, 0 in DESLOT, and otherwise the playbackDeltaTimer_
        /// reading. The state ends NORMAL whether or not a match is found.
        /// </summary>
        private bool FastForward(int location, bool leftLane, out double deviation)
        {
            LogMsg(5, "Fastforwarding to: " + location.ToString() + ", " + leftLane.ToString());
            deviation = 0;

            int curLapCount = this.lapCount_;
            int targetLapCount = this.lapCount_;

            int targetPlaybackThrottleIdx = this.playbackThrottleIdx_;

            // Find the last rolling start
            if (this.lapCount_ <= 0)
            {
                // From the standing lap, the search stops just before the last sample of the last
                // rolling lap. From a rolling lap, it stops just before the starting position.
                // Either way, rollingStartLaps_ must not be empty.
                curLapCount = 0;
                targetLapCount = rollingStartLaps_.Count;
                targetPlaybackThrottleIdx = rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count - 1;
            }

            int idx = this.playbackThrottleIdx_;
            if (IsLastSample(curLapCount, idx))
            {
                ++curLapCount;
                idx = 0;
                if (curLapCount > rollingStartLaps_.Count)
                    curLapCount = 1;
            }
            else
                ++idx;

            LogMsg(2, "Looking for FF: t:(" + idx.ToString() + ", " + targetPlaybackThrottleIdx.ToString() + ") and lc:(" +
                curLapCount.ToString() + ", " + targetLapCount.ToString() + ")");

            double deviationTotal = 0;
            // The lap and index are compared together. A null from GetThrottleDataImpl, meaning an
            // index outside a lap, ends the search as a failure.
            while (idx != targetPlaybackThrottleIdx || curLapCount != targetLapCount)
            {
                LogMsg(2, "FF Checking [" + curLapCount.ToString() + ", " + idx.ToString() + "] with target [" + targetLapCount.ToString() + ", " + targetPlaybackThrottleIdx.ToString() + "]");
                PaceCarThrottleData rd = GetThrottleDataImpl(curLapCount, idx, false);
                if (rd == null)
                {
                    LogMsg(7, "GTDI Failed, Trap 1");
                    break;
                }

                LogMsg(2, "   rd.ll[" + rd.leftLane_.ToString() + "] == ll[" + leftLane.ToString() + "] && rd.loc[" + rd.location_.ToString() + "] == loc[" + location.ToString() + "]");
                if (rd.leftLane_ == leftLane && rd.location_ == location)
                {
                    LogMsg(5, "Found fastforward.  Was at tixd: [" + lapCount_.ToString() + ", " + this.playbackThrottleIdx_.ToString() + "] and now at [" + curLapCount.ToString() + ", " + idx.ToString() + "]");
                    this.playbackThrottleIdx_ = idx;
                    this.lapCount_ = curLapCount;
                    // The matched sample starts a fresh time window that lasts for its own dt.
                    this.playbackTime_ = 0;
                    this.playbackAbsTime_ = GetDeltaTime();

                    if (playbackState_ == PB_STATE_NORMAL)
                    {
                        deviation = -deviationTotal;
                        LogMsg(5, "Segment Deviation [" + lapCount_.ToString() + ", " + playbackThrottleIdx_.ToString() + ", L:" + location.ToString() + "]: -" + deviationTotal.ToString());
                    }
                    else if (playbackState_ == PB_STATE_DESLOT)
                    {
                        LogMsg(5, "Segment Deviation [" + lapCount_.ToString() + ", " + playbackThrottleIdx_.ToString() + ", L:" + location.ToString() + "]: DESLOT");
                    }
                    else
                    {
                        deviation = playbackDeltaTimer_.Time;
                        LogMsg(5, "Segment Deviation [" + lapCount_.ToString() + ", " + playbackThrottleIdx_.ToString() + ", L:" + location.ToString() + "]: +" + deviation.ToString());
                    }

                    LogMsg(5, "Playback State NORMAL");
                    playbackDeltaTimer_.Stop();
                    playbackState_ = PB_STATE_NORMAL;

                    return true;
                }

                // Only samples that did not match add to the total. For example, skipping samples
                // with dt 0.1 and 0.2 before a match gives a deviation of -0.3.
                deviationTotal += GetDeltaTimeImpl(curLapCount, idx);

                if (IsLastSample(curLapCount, idx))
                {
                    ++curLapCount;
                    idx = 0;
                    if (curLapCount > rollingStartLaps_.Count)
                    {
                        LogMsg(2, "Playback looping to first rolling start");
                        curLapCount = 1;
                    }
                }
                else
                    ++idx;
            }

            LogMsg(5, "Playback State *NORMAL");
            playbackDeltaTimer_.Stop();
            playbackState_ = PB_STATE_NORMAL;
            LogMsg(7, "Can't find segment to fast forward to");
            return false;
        }

        public void Deslot()
        {
            LogMsg(5, "Deslot called with safe throttle of: " + playbackSafeThrottle_.ToString());
            // Only use deslot if the safe coast speed is non-zero.  If there's
            // no data on it, we know we haven't recorded anything >= 6.25%
            if (playbackSafeThrottle_ > 0)
            {
                LogMsg(5, "Playback State DESLOT");
                // DESLOT lasts until the next FastForward, or a matching ForceDataChange, resets
                // the state to NORMAL. Until then, GetThrottleData stops advancing time and
                // returns the safe throttle.
                playbackState_ = PB_STATE_DESLOT;
            }
        }

        // This function can force forward/backward while scanning for our location boundary
        // It probably does too much for a simple API call now...
        private PaceCarThrottleData ForceDataChange(int curLocation, bool curLeftLane, bool laneChange)
        {
            // If the current sample's lane-change flag already equals laneChange, that sample is
            // returned. Otherwise the same range as in FastForward is searched for a sample with
            // the given marker, lane and flag; playback jumps there with a fresh window and NORMAL
            // state, and that sample is returned. If none is found, the position is unchanged. No
            // deviation is computed here.
            PaceCarThrottleData rd = GetThrottleDataImpl(this.lapCount_, this.playbackThrottleIdx_, false);
            if (rd == null)
            {
                LogMsg(7, "GTDI Failed, Trap 2");
                return null;
            }

            if (rd.recordedData_.laneChange_ == laneChange)
                return rd;

            int curLapCount = this.lapCount_;
            int targetLapCount = this.lapCount_;

            int targetPlaybackThrottleIdx = this.playbackThrottleIdx_;

            // Find the last rolling start
            if (this.lapCount_ <= 0)
            {
                curLapCount = 0;
                targetLapCount = rollingStartLaps_.Count;
                targetPlaybackThrottleIdx = rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count - 1;
            }

            int idx = this.playbackThrottleIdx_;
            if (IsLastSample(curLapCount, idx))
            {
                ++curLapCount;
                idx = 0;
                if (curLapCount > rollingStartLaps_.Count)
                    curLapCount = 1;
            }
            else
                ++idx;

            LogMsg(5, "Looking for FLC: t:(" + idx.ToString() + ", " + targetPlaybackThrottleIdx.ToString() + ") and lc:(" +
                curLapCount.ToString() + ", " + targetLapCount.ToString() + ")");

            while (idx != targetPlaybackThrottleIdx || curLapCount != targetLapCount)
            {
                LogMsg(1, "FLC Checking [" + curLapCount.ToString() + ", " + idx.ToString() + "]");
                PaceCarThrottleData rd2 = GetThrottleDataImpl(curLapCount, idx, false);
                if (rd2 == null)
                {
                    LogMsg(7, "GTDI Failed, Trap 3");
                    break;
                }

                if (rd2.leftLane_ == curLeftLane && rd2.location_ == curLocation && rd2.recordedData_.laneChange_ == laneChange)
                {
                    LogMsg(5, "FLC found.  Was at tixd: [" + lapCount_.ToString() + ", " + this.playbackThrottleIdx_.ToString() + "] and now at [" + curLapCount.ToString() + ", " + idx.ToString() + "]");
                    this.playbackThrottleIdx_ = idx;
                    this.lapCount_ = curLapCount;
                    this.playbackTime_ = 0;
                    this.playbackAbsTime_ = GetDeltaTime();

                    LogMsg(5, "Playback State **NORMAL");
                    playbackDeltaTimer_.Stop();
                    playbackState_ = PB_STATE_NORMAL;

                    return rd2;
                }

                if (IsLastSample(curLapCount, idx))
                {
                    ++curLapCount;
                    idx = 0;
                    if (curLapCount > rollingStartLaps_.Count)
                        curLapCount = 1;
                }
                else
                    ++idx;
            }

            // Fall back to normal playback, worst case
            LogMsg(6, "Can't find segment to force lane change to");
            // rd is still the sample at the position held before the search.
            return rd;
        }

        public bool GetLeftLane()
        {
            lock (this)
            {
                return this.leftLane_;
            }
        }
        
        /// <summary>
        /// One playback tick. The timer_ reading is this tick's dt; it is 0 on the first call,
        /// which starts the timer. A new marker triggers any pending rewind and then a FastForward,
        /// and a match returns the matched sample at once, with its deviation, possibly replaced by
        /// ForceDataChange according to forceLC. Otherwise time advances through the samples,
        /// unless in DESLOT, and the sample at the position reached is returned.
        /// </summary>
        public PaceCarThrottleData GetThrottleData(int forceLC)
        {
            lock (this)
            {
                if (playbackState_ == PB_STATE_DBG_STOP)
                    return PaceCarThrottleData.FullStop();

                double dt = 0;

                if (!timer_.IsStarted)
                {
                    timer_.Start();
                }
                else
                {
                    dt = timer_.Time;
                }

                debugTotalPlaybackTime_ += dt;
                
                LogMsg(5, "GetThrottleData: dt: " + dt.ToString() + ", tot: " + debugTotalPlaybackTime_.ToString());

                if (location_ != -1 && location_ != playbackLastLocation_)
                {
                    // Goes back to the sample that came just before the one whose marker the car
                    // had not yet reached, so the search starts from there.
                    if (rewindLapIdx_ >= 0)
                    {
                        LogMsg(5, "Rewinding to [lidx: " + rewindLapIdx_.ToString() + ", " + rewindIdx_.ToString() + "]");
                        lapCount_ = rewindLapIdx_;
                        playbackThrottleIdx_ = rewindIdx_;
                        rewindIdx_ = -1;
                        rewindLapIdx_ = -1;
                    }
                    playbackLastKnownLocation_ = this.location_;

                    double deviation;
                    if (FastForward(this.location_, this.leftLane_, out deviation))
                    {
                        playbackLastLocation_ = this.location_;
                        PaceCarThrottleData rd = GetThrottleDataImpl(this.lapCount_, playbackThrottleIdx_, false);
                        rd.devation_ = deviation;
                        if (rd == null)
                        {
                            LogMsg(7, "GTDI Failed, Trap 4");
                        }

                        // If the caller cares... try to do something about lane
                        // changes that don't match
                        if (forceLC != LANE_CHANGE_PLAYBACK)
                        {
                            // REJECT leaves lc false, and FORCE sets it to true.
                            bool lc = false;
                            if (forceLC == LANE_CHANGE_FORCE)
                                lc = true;

                            rd = ForceDataChange(rd.location_, rd.leftLane_, lc);
                            rd.devation_ = deviation;
                        }

                        return rd;
                    }
                    else
                    {
                        if (playbackState_ == PB_STATE_DBG_STOP)
                            return PaceCarThrottleData.FullStop();

                        // Clearing the marker stops the failed search from repeating on every
                        // tick; the next marker that RecordLocation accepts starts a new search.
                        this.location_ = -1;
                    }
                }

                // If we're not deslotted yet, keep updating the timing to match
                //  the current recording. The deslot state should be held until
                //  the next marker passes or we run out of data.
                if (playbackState_ != PB_STATE_DESLOT)
                {
                    // Advance the playback time
                    this.playbackTime_ += dt;

                    // Now, advance the sample pointer while the current time surpasses the absolute sample time
                    while (this.playbackTime_ > this.playbackAbsTime_)
                    {
                        // For example, with sample dt values 0, 0.05 and 0.1 starting at index 0,
                        // playbackAbsTime_ is 0. A tick of 0.03 moves to index 1 and raises it to
                        // 0.05. A further tick of 0.04, for a total of 0.07, moves to index 2 and
                        // raises it to 0.15.
                        bool lastSample = IsLastSample(this.lapCount_, this.playbackThrottleIdx_);

                        ++this.playbackThrottleIdx_;

                        LogMsg(5, "Advancing to [" + lapCount_.ToString() + ", " + playbackThrottleIdx_.ToString() + "] because "
                            + this.playbackTime_.ToString() + " > " + this.playbackAbsTime_.ToString() + ", lastSample: " + lastSample.ToString());

                        if (!lastSample)
                        {
                            this.playbackAbsTime_ += GetDeltaTime();
                            int curLocation = GetLocation();

                            // The new sample belongs to a marker the car has not reported yet, so
                            // playback is ahead. The first time this happens, the previous sample
                            // is kept as the rewind point, the state becomes AHEAD, and
                            // playbackDeltaTimer_ starts. Advancing continues, and the rewind is
                            // applied when the car reaches a new marker.
                            if (curLocation != -1 && curLocation != playbackLastLocation_)
                            {
                                LogMsg(5, "Playback data ahead of track data... holding at [" + lapCount_.ToString() + ", " + playbackThrottleIdx_.ToString() +
                                    "] [rL: " + curLocation.ToString() + ", tLL: " + playbackLastLocation_.ToString() + "]");
                                // Rewind back to the last ok value
                                if (!this.playbackDeltaTimer_.IsStarted)
                                {
                                    this.rewindLapIdx_ = this.lapCount_;
                                    this.rewindIdx_ = this.playbackThrottleIdx_ - 1;
                                    LogMsg(5, "Playback State AHEAD (car behind recording), setting up rewind at [" + rewindLapIdx_.ToString() + ", " + rewindIdx_.ToString() + "]");
                                    playbackState_ = PB_STATE_AHEAD;
                                    this.playbackDeltaTimer_.Start();
                                }
                            }
                        }
                        else
                        {
                            // Running past the end of a lap also sets up the rewind and the AHEAD
                            // state, with the lap's last sample as the rewind point. Playback then
                            // continues at the start of rolling lap 1, and the loop tests again
                            // against the unchanged playbackAbsTime_.
                            if (!this.playbackDeltaTimer_.IsStarted)
                            {
                                this.rewindLapIdx_ = this.lapCount_;
                                this.rewindIdx_ = this.playbackThrottleIdx_ - 1;
                                LogMsg(5, "***Playback State AHEAD (car behind recording), setting up rewind at [" + rewindLapIdx_.ToString() + ", " + rewindIdx_.ToString() + "]");
                                playbackState_ = PB_STATE_AHEAD;
                                this.playbackDeltaTimer_.Start();
                            }

                            this.lapCount_ = 1;
                            this.playbackThrottleIdx_ = 0;
                        }
                    }
                }

                // Coast logging is enabled only here. The result is null when the position lies
                // outside the recording.
                return GetThrottleDataImpl(this.lapCount_, this.playbackThrottleIdx_, true);
            }
        }
    }
}
