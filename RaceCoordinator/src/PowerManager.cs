/*
 * Keeps the last power state sent for the master supply and for each lane, and sends power on or
 * off commands to every communication interface only when the requested state differs from that
 * cached value (lanes can also be forced). UpdateWarmups chooses from the race state and elapsed
 * time whether power is off or on, giving a warmup period before an automatic heat start or
 * advance. Master and Lane update their cache after sending, so repeating the same request sends
 * nothing.
 */
using System.Collections.Generic;

namespace RaceCoordinator {
    public class PowerManager {
        private List<ICommunicationProtocol> interfaces_;
        private RaceConfig raceModel_;

        /// <summary>
        /// Each state is 1 for on, 0 for off, or -1 for not yet sent; -1 matches neither check, so
        /// the first call always sends.
        /// </summary>
        private int masterOn_;
        private int[] laneOn_;

        public PowerManager(List<ICommunicationProtocol> interfaces, RaceConfig raceModel) {
            interfaces_ = interfaces;
            raceModel_ = raceModel;

            masterOn_ = -1;
            laneOn_ = new int[raceModel.Track.Lanes.Length];
            for (int ii = 0; ii < laneOn_.Length; ii++) {
                laneOn_[ii] = -1;
            }
        }

        public bool Master(bool on) {
            foreach (var i in interfaces_) {
                if (on && masterOn_ != 1) {
                    i.PowerOn(-1, false);
                }
                else if (!on && masterOn_ != 0) {
                    i.PowerOff(-1, false);
                }
            }
            masterOn_ = on ? 1 : 0;
            return true;
        }

        // force will send the command regardless of our last sent setting
        public bool Lane(bool on, int lane, bool force) {
            // A lane of -1 means every lane; indices at or beyond the lane count are skipped
            // without error.
            int start = lane;
            int end = lane + 1;
            if (lane == -1) {
                start = 0;
                end = raceModel_.Track.Lanes.Length;
            }
            for (int l = start; l < end; l++) {
                if (l < laneOn_.Length) {
                    foreach (var i in interfaces_) {
                        if (on && (laneOn_[l] != 1 || force)) {
                            i.PowerOn(l, force);
                        }
                        else if (!on && (laneOn_[l] != 0 || force)) {
                            i.PowerOff(l, force);
                        }
                    }
                    // The cache is set even when there are no interfaces to send to.
                    laneOn_[l] = on ? 1 : 0;
                }
            }
            return true;
        }

        // raceTime should be in seconds
        public void UpdateWarmups(Race.RaceState state, double raceTime) {
            // force power off
            if (state == Race.RaceState.RaceOver) {
                // Only the master is switched off here; lane states are left as last sent.
                Master(false);
                return;
            }

            if (state == Race.RaceState.HeatOver) {
                // Both times must be positive for a warmup; otherwise power stays off.
                if (raceModel_.HeatAutoAdvanceTime > 0 && raceModel_.HeatAutoAdvanceWarmupTime > 0) {
                    double timeTilAdvance = raceModel_.HeatAutoAdvanceTime - raceTime;
                    if (timeTilAdvance < raceModel_.HeatAutoAdvanceTime - raceModel_.HeatAutoAdvanceWarmupTime) {
                        Master(false);
                    }
                    else {
                        Master(true);
                        Lane(true, -1, false); // no need to force since we're sure it's been power off once
                    }
                }
                else {
                    Master(false);
                }
            }
            else {
                if (raceModel_.HeatAutoStartTime > 0 && raceModel_.HeatAutoStartWarmupTime > 0) {
                    double timeTilStart = raceModel_.HeatAutoStartTime - raceTime;
                    // Example: start time 60 and warmup 15; at raceTime 40 the 20 seconds left
                    // exceed 15, so power is off, while at 50 the 10 seconds left turn master and
                    // all lanes on.
                    if (timeTilStart > raceModel_.HeatAutoStartWarmupTime) {
                        Master(false);
                    }
                    else {
                        Master(true);
                        Lane(true, -1, false); // no need to force since we're sure it's been power off once
                    }
                }
                else {
                    Master(false);
                }
            }
        }
    }
}
