/*
 * Records a car's throttle samples against track location as one standing-start lap plus
 * rolling-lap data, saves them as JSON with CSV and summary side files, and later replays them as
 * a ghost car. Recording runs through RecordLocation, which sets location_, the lane and the
 * new-lap flag, and RecordThrottle, which appends a sample to the current lap and calls RecordLap
 * at each lap line. Before saving, CanSave fills each sample's next location and trims the rolling
 * data, once. Playback begins with StartPlayback and is then driven by repeated GetThrottleData
 * calls, which step through samples by elapsed time and use FastForward to resynchronise whenever
 * location_ reports a new position. Most public methods lock the instance, because the location
 * and throttle calls read and write the same fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Collections;
using Scorpius;

namespace RaceCoordinator
{
    public class DynamicGhostData
    {
        /// <summary>
        /// Joined with debugId_ in LogMsg to form the owner tag of every log line.
        /// </summary>
        private const string OWNER = "DynamicGhostDebug";
        private Logger log_;
        /// <summary>
        /// Written as the "version" field by ToJSON; FromJSON does not read it back.
        /// </summary>
        private const int VERSION = 1;

        /// <summary>
        /// Cached answer of the one-time check in CanSave.
        /// </summary>
        private bool canSave_;
        /// <summary>
        /// Set by RecordMissedLap and consumed by RecordLap at the next lap line, which then
        /// discards data instead of closing the lap.
        /// </summary>
        public bool curMissed_;
        /// <summary>
        /// Running count of RecordMissedLap calls; nothing here resets it.
        /// </summary>
        public int missed_;

        /// <summary>
        /// Lap cursor shared by recording and playback: 0 or less means standingStartLap_, n means
        /// rollingStartLaps_[n - 1]. RecordLap raises it when it adds the first rolling entry after
        /// a normal standing lap, and StartPlayback resets it to 0.
        /// </summary>
        public int lapCount_;

        /// <summary>
        /// Values of playbackState_: AHEAD marks playback having passed a location the car has not
        /// reported, DESLOT replaces the throttle with playbackSafeThrottle_, and DBG_STOP makes
        /// GetThrottleData return a zero-throttle sample.
        /// </summary>
        private const int PB_STATE_NORMAL = 0;
        private const int PB_STATE_FF = 1;
        private const int PB_STATE_AHEAD = 2;
        private const int PB_STATE_DESLOT = 3;
        private const int PB_STATE_DBG_STOP = 4;

        /// <summary>
        /// Makes the fix-up and pruning in CanSave run only on its first call.
        /// </summary>
        private bool firstSave_ = true;

        /* For Playback */
        private int rewindIdx_ = -1;
        /// <summary>
        /// Rewind point (lap, sample) saved when playback goes AHEAD, -1 when none; GetThrottleData
        /// jumps back to it before the next FastForward.
        /// </summary>
        private int rewindLapIdx_ = -1;
        /// <summary>
        /// Last location matched by FastForward; a location_ that differs from it triggers a new
        /// search.
        /// </summary>
        public int playbackLastLocation_ = -1;
        public int playbackLastKnownLocation_ = -1;
        /// <summary>
        /// Playback clock accumulated since StartPlayback or the last jump; compared with
        /// playbackAbsTime_ to decide when to step to the next sample.
        /// </summary>
        public double playbackTime_;
        /// <summary>
        /// Reset to the new sample's dt on every jump, then grows by each following sample's dt.
        /// </summary>
        public double playbackAbsTime_;     // time of booth transition relative to race start
        /// <summary>
        /// Sample index within the lap chosen by lapCount_.
        /// </summary>
        public int playbackThrottleIdx_;
        /// <summary>
        /// Set by FromJSON from a 0 to 1 fraction scaled to 0-255; 0 makes Deslot do nothing.
        /// </summary>
        public byte playbackSafeThrottle_;
        private int playbackState_;
        /// <summary>
        /// Started when playback goes AHEAD; its elapsed time is the positive deviation reported by
        /// the next successful FastForward.
        /// </summary>
        private RaceTimer playbackDeltaTimer_ = new RaceTimer();
        /* !For Playback */

        /* For Record */
        private RaceTimer timer_ = new RaceTimer();
        /// <summary>
        /// Sum of dt since the last lap line; it only appears in log messages.
        /// </summary>
        private double lapTime_;
        /// <summary>
        /// Makes FixRecordedStart act only once.
        /// </summary>
        private bool recordingFixed_;

        /// <summary>
        /// Last location other than -1 accepted by RecordLocation; the same location reported again
        /// is ignored until a different one arrives.
        /// </summary>
        public int lastValidLocation_ = -1;
        /// <summary>
        /// Current location, -1 when none; written by RecordLocation and also cleared by
        /// GetThrottleData after a failed search.
        /// </summary>
        public int location_ = -1;
        public bool leftLane_ = true;

        /// <summary>
        /// Set when location 0 is accepted and cleared by any other valid location; RecordThrottle
        /// consumes it on its next call to close the lap.
        /// </summary>
        public bool newLap_;
        /// <summary>
        /// The first lap line only clears this flag, so samples keep going to standingStartLap_
        /// across it.
        /// </summary>
        private bool reactionLap_ = true;

        /// <summary>
        /// Samples from the first throttle above zero until the lap line after the reaction lap.
        /// </summary>
        public DynamicGhostLapData standingStartLap_ = new DynamicGhostLapData();
        /// <summary>
        /// RecordLap only adds an entry while this list is empty, so one recording session puts
        /// every later lap into a single entry; a loaded file may hold several.
        /// </summary>
        public List<DynamicGhostLapData> rollingStartLaps_ = new List<DynamicGhostLapData>();
        /* !For Record */

        private double debugTotalPlaybackTime_;

        /// <summary>
        /// Appended to OWNER in log tags; -1 until SetDebugId is called.
        /// </summary>
        private int debugId_ = -1;

        /// <summary>
        /// Starts in the left lane unless type is one of the right-hand recorded or smart ghost
        /// types.
        /// </summary>
        public DynamicGhostData(int type)
        {
            log_ = Logger.GetInstance();
            if (type == GhostCarData.GHOST_CAR_TYPE_RECORDED_RIGHT || type == GhostCarData.GHOST_CAR_TYPE_SMART_RIGHT)
            {
                leftLane_ = false;
            }
            LogMsg(Logger.DATA, "T1 -- Setting left lane to " + leftLane_);
        }

        /// <summary>
        /// Only writes a log line when the object is finalized.
        /// </summary>
        ~DynamicGhostData()
        {
            LogMsg(Logger.DATA, "Destructor called");
        }

        /// <summary>
        /// Values for the forceLC argument of GetThrottleData: PLAYBACK sends the sample as
        /// recorded, REJECT makes ForceDataChange look ahead for a sample whose laneChange_ is 0,
        /// FORCE for one whose laneChange_ is 255.
        /// </summary>
        public static readonly int LANE_CHANGE_PLAYBACK = -1;
        public static readonly int LANE_CHANGE_REJECT = 0;
        public static readonly int LANE_CHANGE_FORCE = 1;

        /// <summary>
        /// Trims the last rolling entry at its final return to location 0. It scans from index 1,
        /// remembering the last location other than -1, and each time a 0 follows a different
        /// location it sets realLEnd to the index before; the last such point wins. Example:
        /// locations 0,1,2,3,0,1 give realLEnd 3, and samples are removed until three remain
        /// (indices 0 to 2).
        /// </summary>
        private void PruneSamples()
        {
            if (rollingStartLaps_ != null && rollingStartLaps_.Count > 0)
            {
                LogMsg(Logger.DATA, "Prunning extraneous recorded data");
                int realLEnd = -1;
                int lastSeenLoc = -1;
                // Starting at 1 means sample 0 never updates lastSeenLoc.
                for (int i = 1; i < rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count; ++i)
                {
                    if (rollingStartLaps_[rollingStartLaps_.Count - 1].samples_[i].location_ == 0 && lastSeenLoc != 0)
                    {
                        realLEnd = i - 1;
                    }

                    if (rollingStartLaps_[rollingStartLaps_.Count - 1].samples_[i].location_ != -1)
                    {
                        lastSeenLoc = rollingStartLaps_[rollingStartLaps_.Count - 1].samples_[i].location_;
                    }
                }

                // realLEnd stays -1 when no lap line follows index 0, and then nothing is removed.
                if (realLEnd >= 0)
                {
                    LogMsg(Logger.DATA, "Prunning from " + realLEnd + " to " + rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count);
                    // Removes from the end until Count equals realLEnd, so the sample at realLEnd
                    // and all after it go.
                    while (rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count > realLEnd)
                    {
                        rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.RemoveAt(rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count - 1);
                    }
                }
                else
                {
                    LogMsg(Logger.MAJOR, "Unable to prune rolling start data");
                }
            }
            else if (rollingStartLaps_ == null)
            {
                LogMsg(Logger.MAJOR, "rollingStartLaps is null, can not prune");
            }
            else
            {
                LogMsg(Logger.MAJOR, "No rolling start data to prune");
            }
        }

        /// <summary>
        /// Walks backwards so each sample's nextLocation_ gets the location of the nearest later
        /// sample whose location is 0 or more; samples after the last such one get 0. Example:
        /// locations 0,-1,3,-1 give nextLocation_ 3,3,0,0.
        /// </summary>
        private void FixSamples(List<DynamicGhostThrottleData> samples)
        {
            int lastSeen = 0;
            int lastSeenDups = -1;

            LogMsg(Logger.DATA, "Fixing samples: " + samples.Count);
            for (int i = samples.Count - 1; i >= 0; --i)
            {
                LogMsg(Logger.DATA, "   ---Fixing sample: " + i);

                samples[i].nextLocation_ = lastSeen;
                if (samples[i].location_ >= 0 && samples[i].location_ != lastSeenDups)
                {
                    lastSeen = samples[i].location_;
                }
            }

            LogMsg(Logger.DATA, "Done Fixing samples: " + samples.Count);
        }

        /// <summary>
        /// Builds the save text by string concatenation: version, the standing lap serialised with
        /// lap index 0 and each rolling entry with index i + 1, all through
        /// DynamicGhostLapData.ToJSON, whose CSV output is appended to csv in the same order. Each
        /// lap also adds its rows to summary through ToSummary, with true only for the standing
        /// lap.
        /// </summary>
        public string ToJSON(out string csv, List<DynamicGhostLapData> summary)
        {
            string json = "{";
            csv = "";

            json += "\"version\": " + VERSION;

            string tmp;
            json += ", \"standing\": " + standingStartLap_.ToJSON(out tmp, 0);
            standingStartLap_.ToSummary(summary, true);
            csv += tmp;

            tmp = "";
            json += ", \"rolling\": [";
            for (int i = 0; i < rollingStartLaps_.Count; ++i)
            {
                if (i != 0)
                {
                    json += ",";
                }

                json += rollingStartLaps_[i].ToJSON(out tmp, i + 1);
                rollingStartLaps_[i].ToSummary(summary, false);
                csv += tmp;
                tmp = "";
            }
            json += "]";

            json += "}";
            return json;
        }

        /// <summary>
        /// Returns null when the text does not decode to an object or when any lap fails to parse;
        /// the standing lap is parsed with index 0 and every rolling entry with index 1.
        /// safeThrottle is scaled by 255 and truncated to a byte, so 0.5 gives 127.
        /// </summary>
        public static DynamicGhostData FromJSON(
            string json, double safeThrottle, int type)
        {
            DynamicGhostData dg = null;
            object jsonObj = JSON.JsonDecode(json);
            Hashtable jsonTbl = jsonObj as Hashtable;

            if (jsonTbl != null)
            {
                dg = new DynamicGhostData(type);

                ArrayList jsonSSL = jsonTbl["standing"] as ArrayList;
                dg.standingStartLap_ = DynamicGhostLapData.FromJSON(jsonSSL, 0);
                if (dg.standingStartLap_ == null)
                {
                    return null;
                }

                ArrayList jsonRSL = jsonTbl["rolling"] as ArrayList;
                foreach (ArrayList jsonLap in jsonRSL)
                {
                    DynamicGhostLapData rsl = DynamicGhostLapData.FromJSON(jsonLap, 1);
                    if (rsl == null)
                    {
                        return null;
                    }
                    dg.rollingStartLaps_.Add(rsl);
                }
            }
            
            if (dg != null)
            {
                dg.playbackSafeThrottle_ = (byte)(safeThrottle * 255);
            }
            return dg;
        }

        public void SetDebugId(int id)
        {
            debugId_ = id;
        }

        /// <summary>
        /// Tags each message with OWNER followed by debugId_, e.g. DynamicGhostDebug3 after
        /// SetDebugId(3) or DynamicGhostDebug-1 before any call.
        /// </summary>
        public void LogMsg(int level, string msg)
        {
            log_.LogMsg(level, OWNER + debugId_, msg);
        }

        /// <summary>
        /// Flags the lap in progress so the next lap line in RecordLap discards data instead of
        /// closing the lap.
        /// </summary>
        public void RecordMissedLap()
        {
            lock (this)
            {
                curMissed_ = true;
                ++missed_;
            }
        }

        /// <summary>
        /// Called by RecordThrottle under its lock when a lap line was seen. The checks run in
        /// order: the reaction lap is skipped first, then a pending missed lap discards data, and
        /// only after both is the first rolling entry created.
        /// </summary>
        private void RecordLap()
        {
            lock (this)
            {
                if (reactionLap_)
                {
                    LogMsg(Logger.DATA, "Reaction lap, continue with standing start lap data");
                    reactionLap_ = false;
                    return;
                }

                if (curMissed_)
                {
                    LogMsg(Logger.MAJOR, "Missed lap detection caused recording to drop the lap data");
                    if (rollingStartLaps_.Count > 0)
                    {
                        LogMsg(Logger.MAJOR, "Wiping out rolling start lap " + rollingStartLaps_.Count);
                        // Since one session fills a single rolling entry, clearing it drops every
                        // lap recorded after the standing lap.
                        rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Clear();
                        curMissed_ = false;
                    }
                    else
                    {
                        LogMsg(Logger.MAJOR, "Wiping out the standing start lap and starting over <yikes>");
                        // With no rolling entry yet, the standing lap is dropped and an empty
                        // rolling entry added so later samples go there; curMissed_ stays set
                        // here, so the next lap line also empties that entry.
                        standingStartLap_.samples_.Clear();
                        rollingStartLaps_.Add(new DynamicGhostLapData());
                    }
                    return;
                }

                // A lap line before any standing sample, i.e. before the throttle ever rose above
                // zero, does not start the rolling data.
                if (rollingStartLaps_.Count == 0)
                {
                    if (standingStartLap_.samples_.Count == 0)
                    {
                        LogMsg(Logger.MAJOR, "Lap occurred but no samples in the standing start lap");
                        return;
                    }
                    rollingStartLaps_.Add(new DynamicGhostLapData());
                    // The only place recording changes lapCount_; StartPlayback later resets it.
                    ++lapCount_;
                }
            }
        }

        /// <summary>
        /// Once a location above 0 has been seen (lb &gt; 0), rewrites the lane of every
        /// standing-start sample to leftLane. RecordLocation only takes the lane from locations
        /// above 0 or from forceLane, so early standing samples carry the lane chosen in the
        /// constructor. Later calls do nothing.
        /// </summary>
        public void FixRecordedStart(int lb, bool leftLane)
        {
            if (!recordingFixed_ && lb > 0)
            {
                lock (this)
                {
                    recordingFixed_ = true;
                    for (int i = 0; i < standingStartLap_.samples_.Count; ++i)
                    {
                        standingStartLap_.samples_[i].leftLane_ = leftLane;
                    }
                }
            }
        }

        /// <summary>
        /// Feeds both recording and playback. A location equal to lastValidLocation_ is ignored, so
        /// after 0, -1, 0 the second 0 leaves location_ at -1 and does not start another lap.
        /// Location 0 sets newLap_, any other valid location clears it, and the lane is copied from
        /// leftLane only for locations above 0.
        /// </summary>
        public void RecordLocation(int location, bool leftLane, bool forceLane)
        {
            lock (this)
            {
                if (location != location_ || leftLane != leftLane_)
                {
                    LogMsg(Logger.DATA, "Setting location [was: " + location_ + ", to: " + location + "]");
                    if (location != -1)
                    {
                        LogMsg(Logger.DATA, "Setting lane [was: " + leftLane_ + ", to: " + leftLane + "]");
                    }
                }

                // forceLane applies the lane even when the location is ignored, 0 or -1.
                if (forceLane)
                {
                    leftLane_ = leftLane;
                    LogMsg(Logger.DATA, "T2 -- Setting left lane to " + leftLane_);
                }

                if (location == -1 || lastValidLocation_ != location)
                {
                    location_ = location;
                    if (location_ != -1)
                    {
                        if (location_ == 0)
                        {
                            LogMsg(Logger.DATA, "Setting new lap");
                            newLap_ = true;
                        }
                        else
                        {
                            LogMsg(Logger.DATA, "Clearing new lap");
                            newLap_ = false;
                        }

                        lastValidLocation_ = location;

                        if (location > 0)
                        {
                            leftLane_ = leftLane;
                            LogMsg(Logger.DATA, "T3 -- Setting left lane to " + leftLane_);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends one sample carrying the current location_ and leftLane_: to the standing lap
        /// until the first rolling entry exists, then to the last rolling entry. nextLocation_ is
        /// stored as -1 and filled later by FixSamples.
        /// </summary>
        public void RecordThrottle(byte throttle, byte laneChange, byte brake, byte lights,
            byte firmware, byte pearl, double deviation, int pbIndex)
        {
            double dt = 0;
            lock (this)
            {
                // The lap line is closed before the sample is stored, so this sample goes into the
                // lap RecordLap chose and lapTime_ restarts from 0.
                if (newLap_)
                {
                    LogMsg(Logger.DATA, "At LB0...  recording lap with time " + lapTime_);
                    RecordLap();
                    lapTime_ = 0;
                    newLap_ = false;
                }

                if (rollingStartLaps_.Count == 0)
                {
                    // Once the standing lap has its first sample, every later call is recorded,
                    // including zero throttle.
                    if (standingStartLap_.samples_.Count > 0)
                    {
                        dt = timer_.Time;
                        LogMsg(Logger.SPAM, "Recording SSL: [dt: " + dt + ", t: " + throttle +
                            " lb: " + location_ + ", ll: " + leftLane_ + ", lc: " + laneChange + ", lt: " + lapTime_ + ", pbi: " + pbIndex + "]");
                        standingStartLap_.samples_.Add(
                            new DynamicGhostThrottleData(throttle, location_, 
                            -1, leftLane_, laneChange, brake, lights, firmware, pearl, deviation, dt, pbIndex));
                    }
                    else if (throttle > 0)
                    {
                        LogMsg(Logger.SPAM, "Recording SSL[1]: [dt: " + dt + ", t: " + throttle +
                            " lb: " + location_ + ", ll: " + leftLane_ + ", lc: " + laneChange + ", lt: " + lapTime_ + ", pbi: " + pbIndex + "]");
                        timer_.Start();
                        standingStartLap_.samples_.Add(
                            new DynamicGhostThrottleData(throttle, location_, 
                            -1, leftLane_, laneChange, brake, lights, firmware, pearl, deviation, 0, pbIndex));
                    }
                }
                else
                {
                    dt = timer_.Time;

                    LogMsg(Logger.SPAM, "Recording RSL: [dt: " + dt + ", t: " + throttle +
                        " lb: " + location_ + ", ll: " + leftLane_ + ", lc: " + laneChange + ", lt: " + lapTime_ + ", pbi: " + pbIndex + "]");

                    // The first sample of an empty rolling entry is pinned to location 0, changing
                    // location_ itself, so the entry starts at the lap line even if the location
                    // has already gone back to -1.
                    if (rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count == 0 &&
                        location_ == -1)
                    {
                        LogMsg(Logger.SPAM, "   Forcing RSL location to 0");
                        location_ = 0;
                    }

                    rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Add(
                        new DynamicGhostThrottleData(throttle, location_, -1,
                        leftLane_, laneChange, brake, lights, firmware, pearl, deviation, dt, pbIndex));
                }
            }

            lapTime_ += dt;
        }

        /// <summary>
        /// The first call fills nextLocation_ on every lap, prunes the rolling data and sets
        /// canSave_ when the first rolling entry still has samples; later calls return that cached
        /// answer. Because it changes the data, samples recorded after the first call are neither
        /// fixed nor pruned.
        /// </summary>
        public bool CanSave()
        {
            lock (this)
            {
                
                if (firstSave_)
                {
                     LogMsg(Logger.DATA, "Can Save... ");
                    this.FixSamples(this.standingStartLap_.samples_);
                    for (int i = 0; i < rollingStartLaps_.Count; ++i)
                    {
                        LogMsg(Logger.DATA, "Can Save... Fixing RSL " + i);
                        FixSamples(rollingStartLaps_[i].samples_);
                    }
                    PruneSamples();
                    LogMsg(Logger.DATA, "Can Save... RSL is now " + rollingStartLaps_.Count);
                    if (rollingStartLaps_.Count > 0 &&
                        rollingStartLaps_[0].samples_.Count > 0)
                    {
                        LogMsg(Logger.DATA, "Can Save... TRUE RSL is now " + rollingStartLaps_[0].samples_.Count);
                        canSave_ = true;
                    }
                    firstSave_ = false;
                }
            }
            LogMsg(Logger.DATA, "Can Save... " + canSave_);
            return canSave_;
        }

        /// <summary>
        /// Writes four files from one ToJSON pass: the JSON at path, the CSV at path + ".csv", one
        /// line of short sample JSON per summary lap at path + ".sum.txt", and a spreadsheet at
        /// path + ".sum.xls" through RecordingSummary. Success returns early; an exception is
        /// logged and falls through to the not-enough-data message, which also covers an empty
        /// rolling list.
        /// </summary>
        public void Save(string path, bool playback)
        {
            if (this.CanSave())
            {
                lock (this)
                {
                    LogMsg(Logger.DATA, "Saving...");
                    if (rollingStartLaps_.Count > 0)
                    {
                        try
                        {
                            using (TextWriter tw = File.CreateText(path))
                            {
                                List<DynamicGhostLapData> summary = new List<DynamicGhostLapData>();
                                string csv;
                                string json = this.ToJSON(out csv, summary);
                                tw.Write(json);
                                tw.Close();

                                string csvPath = path + ".csv";
                                using (TextWriter tw2 = File.CreateText(csvPath))
                                {
                                    tw2.WriteLine(csv);
                                    tw2.Close();
                                }

                                string textPath = path + ".sum.txt";
                                using (TextWriter tw3 = File.CreateText(textPath))
                                {
                                    foreach (DynamicGhostLapData l in summary)
                                    {
                                        string str = "";
                                        foreach (DynamicGhostThrottleData d in l.samples_)
                                        {
                                            str += d.ToShortJSON() + " ";
                                        }
                                        tw3.WriteLine(str);
                                    }
                                    tw3.Close();
                                }

                                string xlPath = path + ".sum.xls";
                                // summary was filled by ToJSON above, so the text and spreadsheet
                                // files list the same laps.
                                RecordingSummary.SaveSummaryXLS(xlPath, playback, summary);
                                return;
                            }
                        }
                        catch (Exception e)
                        {
                            LogMsg(Logger.MAJOR, "Save threw an exception: " + e.Message);
                        }
                    }
                    LogMsg(Logger.MAJOR, "Not enough data for save: "
                        + standingStartLap_.samples_.Count + ", " + rollingStartLaps_.Count);
                }
            }
            else
            {
                LogMsg(Logger.MAJOR, "Can't Save...");
            }
        }

        /// <summary>
        /// Moves to the first standing-start sample and sets playbackAbsTime_ to its dt, so that
        /// sample plays until that much time has accumulated. It reads sample 0 directly, so the
        /// standing lap must not be empty. It does not take the lock or change playbackState_ or
        /// the rewind point.
        /// </summary>
        public void StartPlayback()
        {
            LogMsg(Logger.DATA, "Starting Playback");
            lapCount_ = 0;
            playbackTime_ = 0;
            playbackThrottleIdx_ = 0;
            playbackAbsTime_ = this.GetDeltaTime();
        }

        /// <summary>
        /// True at or past the last index of the lap, using the lapCount_ convention (0 or less for
        /// the standing lap, n for rollingStartLaps_[n - 1]).
        /// </summary>
        private bool IsLastSample(int lapCount, int throttleIdx)
        {
            if (lapCount <= 0)
            {
                return (throttleIdx >= standingStartLap_.samples_.Count - 1);
            }
            else
            {
                return (throttleIdx >= rollingStartLaps_[lapCount - 1].samples_.Count - 1);
            }
        }

        /// <summary>
        /// Indexes the lists directly, so a bad index throws instead of returning null as
        /// GetThrottleDataImpl does.
        /// </summary>
        private double GetDeltaTimeImpl(int lapCount, int playbackThrottleIdx)
        {
            if (lapCount <= 0)
            {
                return standingStartLap_.samples_[playbackThrottleIdx].dt_;
            }
            else
            {
                return rollingStartLaps_[lapCount - 1].samples_[playbackThrottleIdx].dt_;
            }
        }

        private double GetDeltaTime()
        {
            return this.GetDeltaTimeImpl(lapCount_, playbackThrottleIdx_);
        }

        /// <summary>
        /// Location of the current playback sample, -1 where none was recorded.
        /// </summary>
        private int GetLocation()
        {
            if (lapCount_ <= 0)
            {
                return standingStartLap_.samples_[playbackThrottleIdx_].location_;
            }
            else
            {
                return rollingStartLaps_[lapCount_ - 1].samples_[playbackThrottleIdx_].location_;
            }
        }

        /// <summary>
        /// Bounds-checked lookup that logs and returns null when the lap or index is out of range.
        /// In DESLOT with playbackSafeThrottle_ above 0 it returns a new sample with that throttle
        /// and deviation 0 but the recorded location, lane, lane change, brake and other fields,
        /// leaving the stored sample as it was. logCoast only controls the log line.
        /// </summary>
        private DynamicGhostThrottleData GetThrottleDataImpl(int lapCount, int sampleIdx, bool logCoast)
        {
            DynamicGhostThrottleData data = null;
            if (lapCount <= 0)
            {
                if (sampleIdx < 0 || sampleIdx >= standingStartLap_.samples_.Count)
                {
                    LogMsg(Logger.MAJOR, "GTDI sample index out of standing range (" + sampleIdx + " >= " + standingStartLap_.samples_.Count + ")");
                    return null;
                }

                LogMsg(Logger.SPAM, "Returning SSL [0, " + sampleIdx + "]");
                data = standingStartLap_.samples_[sampleIdx];
            }
            else
            {
                // Negative lapCount is handled by the standing branch, so only counts past the
                // list end need rejecting here.
                if (lapCount > rollingStartLaps_.Count)
                {
                    LogMsg(Logger.MAJOR, "GTDI lap count out of range (" + lapCount + " > " + rollingStartLaps_.Count + ")");
                    return null;
                }

                if (sampleIdx < 0 || sampleIdx >= rollingStartLaps_[lapCount - 1].samples_.Count)
                {
                    LogMsg(Logger.MAJOR, "GTDI sample index out of rolling start range (" + sampleIdx + " >= "
                        + rollingStartLaps_[lapCount - 1].samples_.Count + ")");
                    return null;
                }

                LogMsg(Logger.SPAM, "Returning RSL [" + lapCount_ + ", " + sampleIdx + "]");
                data = rollingStartLaps_[lapCount - 1].samples_[sampleIdx];
            }

            /* if we're in deslot mode we're overriding what the recording says to send */
            // allow braking
            if (playbackSafeThrottle_ > 0 && playbackState_ == PB_STATE_DESLOT)
            {
                if (logCoast)
                {
                    LogMsg(3, "Ghost state: " + playbackState_ + " causing coast speed of: " + playbackSafeThrottle_);
                }
                DynamicGhostThrottleData neutralData = new DynamicGhostThrottleData(playbackSafeThrottle_,
                    data.location_, data.nextLocation_, data.leftLane_, data.laneChange_, data.brake_, data.lights_,
                    data.firmware_, data.pearl_, 0, data.dt_, sampleIdx);
                data = neutralData;
            }

            return data;
        }

        /// <summary>
        /// Searches forward for the first sample whose lane and location match, moving to the next
        /// lap after each lap's last sample and wrapping from the last rolling entry back to entry
        /// 1, never to the standing lap. The search stops at the current sample or, when playback
        /// is still in the standing lap, at the last sample of the last rolling entry, which must
        /// then exist. On a match playback jumps there; the state returns to NORMAL whether or not
        /// a match is found.
        /// </summary>
        private bool FastForward(int location, bool leftLane, out double deviation)
        {
            LogMsg(Logger.DATA, "Fastforwarding to: " + location + ", " + leftLane);

            deviation = 0;
            // endLapIdx and startdx are the moving cursor; startLapIdx and endidx mark where the
            // search stops.
            int endLapIdx = lapCount_;
            int startLapIdx = lapCount_;
            int endidx = playbackThrottleIdx_;

            if (lapCount_ <= 0)
            {
                endLapIdx = 0;
                startLapIdx = rollingStartLaps_.Count;
                endidx = rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count - 1;
            }
            int startdx = playbackThrottleIdx_;

            // The search begins one sample past the current position, using the same lap step and
            // wrap as the loop below.
            if (this.IsLastSample(endLapIdx, startdx))
            {
                ++endLapIdx;
                startdx = 0;
                if (endLapIdx > rollingStartLaps_.Count)
                {
                    endLapIdx = 1;
                }
            }
            else
            {
                ++startdx;
            }

            LogMsg(Logger.SPAM, "Looking for FF: t:(" + startdx + ", " + endidx + ") and lc:(" + endLapIdx + ", " + startLapIdx + ")");
            double dtimeTotal = 0;
            // Ends when the cursor reaches the stop position, which is itself never compared.
            while ((startdx != endidx) || (endLapIdx != startLapIdx))
            {
                DynamicGhostThrottleData rd = this.GetThrottleDataImpl(endLapIdx, startdx, false);
                if (rd == null)
                {
                    LogMsg(Logger.MAJOR, "GTDI Failed, Trap 1");
                    break;
                }

                LogMsg(Logger.SPAM, "FF Checking [" + endLapIdx + ", " + startdx + "] with target [" + startLapIdx + ", " + endidx + "]");
                LogMsg(Logger.SPAM, "   rd.ll[" + rd.leftLane_ + "] == ll[" + leftLane +
                    "] && rd.loc[" + rd.location_ + "] == loc[" + location + "]");

                if ((rd.leftLane_ == leftLane) && (rd.location_ == location))
                {
                    LogMsg(Logger.DATA, "Found fastforward.  Was at tixd: [" + lapCount_ + ", " + playbackThrottleIdx_ + "] " +
                        "and now at [" + endLapIdx + ", " + startdx + "]");
                    // The jump restarts timing as StartPlayback does: playbackTime_ 0 and
                    // playbackAbsTime_ equal to the new sample's dt.
                    this.playbackThrottleIdx_ = startdx;
                    this.lapCount_ = endLapIdx;
                    this.playbackTime_ = 0;
                    this.playbackAbsTime_ = this.GetDeltaTime();

                    // In NORMAL the match lies ahead of playback, so deviation is minus the dt of
                    // the samples skipped, e.g. skipping samples with dt 0.1 and 0.2 gives -0.3.
                    // In AHEAD it is the time read from playbackDeltaTimer_; in DESLOT it stays 0.
                    if (this.playbackState_ == PB_STATE_NORMAL)
                    {
                        deviation = -dtimeTotal;
                        LogMsg(Logger.DATA, "Segment Deviation [" + lapCount_ + ", " + playbackThrottleIdx_ +
                            ", L:" + location + "]" + ": -" + dtimeTotal);
                    }
                    else if (playbackState_ == PB_STATE_DESLOT)
                    {
                        LogMsg(Logger.DATA, "Segment Deviation [" + lapCount_ + ", " + playbackThrottleIdx_ +
                            ", L:" + location + "]" + ": DESLOT");
                    }
                    else
                    {
                        deviation = this.playbackDeltaTimer_.Time;
                        LogMsg(Logger.DATA, "Segment Deviation [" + lapCount_ + ", " + playbackThrottleIdx_ +
                            ", L:" + location + "]" + ": +" + deviation);
                    }

                    LogMsg(Logger.DATA, "Playback State NORMAL");
                    this.playbackDeltaTimer_.Stop();
                    this.playbackState_ = PB_STATE_NORMAL;
                    return true;
                }
                // Only samples that did not match add to dtimeTotal.
                dtimeTotal += this.GetDeltaTimeImpl(endLapIdx, startdx);

                if (this.IsLastSample(endLapIdx, startdx))
                {
                    ++endLapIdx;
                    startdx = 0;
                    if (endLapIdx > rollingStartLaps_.Count)
                    {
                        LogMsg(Logger.SPAM, "Playback looping to first rolling start");
                        endLapIdx = 1;
                    }
                }
                else
                {
                    ++startdx;
                }
            }

            LogMsg(Logger.DATA, "Playback State *NORMAL");
            this.playbackDeltaTimer_.Stop();
            this.playbackState_ = PB_STATE_NORMAL;
            LogMsg(Logger.MAJOR, "Can't find segment to fast forward to");
            return false;
        }

        /// <summary>
        /// Switches to DESLOT only when playbackSafeThrottle_ is above 0. GetThrottleData then
        /// stops advancing time and GetThrottleDataImpl substitutes that throttle until FastForward
        /// runs, matched or not, or ForceDataChange jumps.
        /// </summary>
        public void Deslot()
        {
            LogMsg(Logger.DATA, "Deslot called with safe throttle of: " + playbackSafeThrottle_);
            if (playbackSafeThrottle_ > 0)
            {
                LogMsg(Logger.DATA, "Playback State DESLOT");
                playbackState_ = PB_STATE_DESLOT;
            }
        }

        /// <summary>
        /// Keeps the current sample when its laneChange_ already equals laneChange; otherwise walks
        /// ahead like FastForward for a sample that also matches location and lane, and jumps
        /// there. With no match the current sample is returned and the position is unchanged; null
        /// comes back only when the current sample can't be read.
        /// </summary>
        private DynamicGhostThrottleData ForceDataChange(int curLocation, bool curLeftLane, byte laneChange)
        {
            DynamicGhostThrottleData gtdSeen = this.GetThrottleDataImpl(lapCount_,
                playbackThrottleIdx_, false);
            if (gtdSeen == null)
            {
                LogMsg(Logger.MAJOR, "GTDI Failed, Trap 2");
                return null;
            }
            if (gtdSeen.laneChange_ == laneChange)
            {
                return gtdSeen;
            }

            int endLapIdx = lapCount_;
            int startLapIdx = lapCount_;
            int endidx = playbackThrottleIdx_;
            if (lapCount_ <= 0)
            {
                endLapIdx = 0;
                startLapIdx = rollingStartLaps_.Count;
                endidx = rollingStartLaps_[rollingStartLaps_.Count - 1].samples_.Count - 1;
            }
            int startdx = playbackThrottleIdx_;

            if (this.IsLastSample(endLapIdx, startdx))
            {
                ++endLapIdx;
                startdx = 0;
                if (endLapIdx > rollingStartLaps_.Count)
                {
                    endLapIdx = 1;
                }
            }
            else
            {
                ++startdx;
            }

            LogMsg(Logger.DATA, "Looking for FLC: t:(" + startdx + ", " + endidx + ") and lc:(" + endLapIdx + ", " + startLapIdx + ")");

            // Same walk and stop position as FastForward, but a match also needs laneChange_ equal
            // to the requested value.
            while ((startdx != endidx) || (endLapIdx != startLapIdx))
            {
                LogMsg(1, "FLC Checking [" + endLapIdx + ", " + startdx + "]");
                DynamicGhostThrottleData rd = this.GetThrottleDataImpl(endLapIdx, startdx, false);
                if (rd == null)
                {
                    LogMsg(Logger.MAJOR, "GTDI Failed, Trap 3");
                    break;
                }

                if ((rd.leftLane_ == curLeftLane) && (rd.location_ == curLocation) && (rd.laneChange_ == laneChange))
                {
                    LogMsg(Logger.DATA, "FLC found.  Was at tixd: [" + lapCount_ + ", " + playbackThrottleIdx_ + "] " +
                        "and now at [" + endLapIdx + ", " + startdx + "]");
                    this.playbackThrottleIdx_ = startdx;
                    this.lapCount_ = endLapIdx;
                    this.playbackTime_ = 0;
                    this.playbackAbsTime_ = this.GetDeltaTime();

                    LogMsg(Logger.DATA, "Playback State **NORMAL");
                    this.playbackDeltaTimer_.Stop();
                    this.playbackState_ = PB_STATE_NORMAL;
                    return rd;
                }

                if (this.IsLastSample(endLapIdx, startdx))
                {
                    ++endLapIdx;
                    startdx = 0;
                    if (endLapIdx > rollingStartLaps_.Count)
                    {
                        endLapIdx = 1;
                    }
                }
                else
                {
                    ++startdx;
                }
            }

            LogMsg(Logger.MINOR, "Can't find segment to force lane change to");
            return gtdSeen;
        }

        /// <summary>
        /// Reads leftLane_ under the same lock RecordLocation holds when it changes the lane.
        /// </summary>
        public bool GetLeftLane()
        {
            lock (this)
            {
                return this.leftLane_;
            }
        }

        /// <summary>
        /// One playback tick returning the sample to send now. A new location, where location_ is
        /// not -1 and differs from playbackLastLocation_, takes priority: any rewind point is
        /// applied, FastForward jumps to the matching sample and that sample is returned with its
        /// deviation, replaced through ForceDataChange unless forceLC is LANE_CHANGE_PLAYBACK.
        /// Otherwise elapsed time advances the position, except in DESLOT, and the current sample
        /// is returned.
        /// </summary>
        public DynamicGhostThrottleData GetThrottleData(int forceLC)
        {
            lock (this)
            {
                // Checked before the timer, so timer_ is neither started nor read while stopped.
                if (playbackState_ == PB_STATE_DBG_STOP)
                {
                    return new DynamicGhostThrottleData(0, -1, -1, false, 0, 0, 0, 0, 255, 0, 0, -1);
                }

                double dt = 0;
                // The first call only starts timer_, giving dt 0, so that tick does not step
                // playback.
                if (!timer_.IsStarted)
                {
                    timer_.Start();
                }
                else
                {
                    dt = timer_.Time;
                }

                debugTotalPlaybackTime_ += dt;
                LogMsg(Logger.DATA, "GetThrottleData: dt: " + dt + ", tot: " + debugTotalPlaybackTime_);

                if (this.location_ != -1 && this.location_ != this.playbackLastLocation_)
                {
                    // A rewind point exists only after playback went AHEAD; jumping back first
                    // lets FastForward, which searches from the sample after the current one, find
                    // the location playback has already passed without wrapping round a whole lap.
                    if (this.rewindLapIdx_ >= 0)
                    {
                        LogMsg(Logger.DATA, "Rewinding to [lidx: " + this.rewindLapIdx_ + ", " + this.rewindIdx_ + "]");
                        this.lapCount_ = this.rewindLapIdx_;
                        this.playbackThrottleIdx_ = this.rewindIdx_;
                        this.rewindIdx_ = -1;
                        this.rewindLapIdx_ = -1;
                    }

                    this.playbackLastKnownLocation_ = this.location_;
                    double devation;
                    // On success playbackLastLocation_ takes the matched location, so later ticks
                    // don't search for it again.
                    if (this.FastForward(this.location_, this.leftLane_, out devation))
                    {
                        this.playbackLastLocation_ = this.location_;
                        DynamicGhostThrottleData pbdata = this.GetThrottleDataImpl(lapCount_, playbackThrottleIdx_, false);
                        pbdata.devation_ = devation;

                        if (pbdata == null)
                        {
                            LogMsg(Logger.MAJOR, "GTDI Failed, Trap 4");
                        }

                        if (forceLC != LANE_CHANGE_PLAYBACK)
                        {
                            byte lcReject = 0;
                            if (forceLC == LANE_CHANGE_FORCE)
                            {
                                lcReject = Byte.MaxValue;
                            }

                            // Uses the matched sample's location and lane, so the lane-change
                            // search can only move to another sample at that same location.
                            pbdata = this.ForceDataChange(pbdata.location_, pbdata.leftLane_, lcReject);
                            pbdata.devation_ = devation;
                        }

                        return pbdata;
                    }
                    else if (playbackState_ == PB_STATE_DBG_STOP)
                    {
                        return new DynamicGhostThrottleData(0, -1, -1, false, 0, 0, 0, 0, 255, 0, 0, -1);
                    }
                    else
                    {
                        // Clearing location_ stops the failed search from repeating every tick;
                        // since RecordLocation ignores a repeat of lastValidLocation_, only a
                        // different location starts a new search.
                        this.location_ = -1;
                        // looks like we need to fast forward to the right location...
                    }
                }

                // In DESLOT the position stays frozen while the substituted throttle is served
                // from the current sample.
                if (playbackState_ != PB_STATE_DESLOT)
                {
                    playbackTime_ += dt;
                    // Each step adds the next sample's dt to playbackAbsTime_. Example: at sample
                    // 0 with dt 0.1 and following dts of 0.1, a tick bringing playbackTime_ to
                    // 0.25 steps to index 1 (end 0.2), then index 2 (end 0.3), and stops.
                    while (playbackTime_ > playbackAbsTime_)
                    {
                        bool lastDataSample = IsLastSample(lapCount_, playbackThrottleIdx_);
                        ++this.playbackThrottleIdx_;
                        LogMsg(Logger.DATA, "Advancing to [" + lapCount_ + ", " + playbackThrottleIdx_ + "] because " + playbackTime_ + " > " + playbackAbsTime_
                            + ", lastSample: " + lastDataSample);

                        if (!lastDataSample)
                        {
                            playbackAbsTime_ += GetDeltaTime();
                            int thisLocation = GetLocation();
                            // A sample at a location the car has not reported means playback has
                            // moved ahead of the car; if the delta timer isn't running, the
                            // previous index becomes the rewind point and AHEAD starts it, but
                            // stepping continues.
                            if (thisLocation != -1 && thisLocation != playbackLastLocation_)
                            {
                                LogMsg(Logger.DATA, "Playback data ahead of track data... holding at [" + lapCount_ + ", " + playbackThrottleIdx_ + 
                                    "] [rL: " + thisLocation + ", tLL: " + playbackLastLocation_ + "]");
                                if (!playbackDeltaTimer_.IsStarted)
                                {
                                    rewindLapIdx_ = lapCount_;
                                    rewindIdx_ = playbackThrottleIdx_ - 1;
                                    LogMsg(Logger.DATA, "Playback State AHEAD (car behind recording), setting up rewind at [" + rewindLapIdx_ + ", " + rewindIdx_ + "]");
                                    this.playbackState_ = PB_STATE_AHEAD;
                                    this.playbackDeltaTimer_.Start();
                                }
                            }
                        }
                        else
                        {
                            // After a lap's last sample playback wraps to sample 0 of rolling
                            // entry 1 without adding time, so the loop keeps stepping from there;
                            // the wrap also counts as running ahead.
                            if (!playbackDeltaTimer_.IsStarted)
                            {
                                rewindLapIdx_ = lapCount_;
                                rewindIdx_ = playbackThrottleIdx_ - 1;
                                LogMsg(Logger.DATA, "***Playback State AHEAD (car behind recording), setting up rewind at [" + rewindLapIdx_ + ", " + rewindIdx_ + "]");
                                this.playbackState_ = PB_STATE_AHEAD;
                                this.playbackDeltaTimer_.Start();
                            }
                            this.lapCount_ = 1;
                            this.playbackThrottleIdx_ = 0;
                        }
                    }
                }

                // Any out-of-range position comes back as null from this lookup after being
                // logged.
                return this.GetThrottleDataImpl(lapCount_, playbackThrottleIdx_, true);
            }
        }
    }
}
