/*
 * Holds the settings for one lane's ghost car: its lane and type plus either a recording's text
 * read from a file with a throttle fraction, or smart-ghost throttle and lane-change timing. The
 * type constants are also used by DynamicGhostData to pick its starting lane, and are grouped by
 * IsRecordedGhost and IsSmartGhost.
 */
using System.IO;

namespace RaceCoordinator
{
    public class GhostCarData
    {
        public readonly int lane_;
        public readonly int type_;
        public readonly string recording_;
        public readonly double throttlePCT_;

        public readonly double lcTimeS_;
        public readonly double lcPCT_;
        public readonly bool resetLC_;
        public byte lc_ = (byte)0;
        public RaceTimer lcTime_;
        public double lcCurTime_;
        public double lcLCMoment_;


        /* For recording */
        public GhostCarData(int lane, int type, string file, double safeThrottlePCT)
        {
            lane_ = lane;
            type_ = type;
            try
            {
                // Any read failure leaves recording_ null and throttlePCT_ 0 instead of throwing.
                recording_ = File.ReadAllText(file);
                throttlePCT_ = safeThrottlePCT;
            }
            catch
            {
                recording_ = null;
                throttlePCT_ = 0;
            }
        }

        /* For smart ghosting */
        public GhostCarData(int lane, int type, double throttlePCT, double lcTimeS, double lcPCT, bool resetLC)
        {
            lane_ = lane;
            type_ = type;
            throttlePCT_ = throttlePCT;
            lcTimeS_ = lcTimeS;
            lcPCT_ = lcPCT;
            resetLC_ = resetLC;
            // Point within the lane-change time, e.g. lcTimeS 2.0 and lcPCT 0.25 give 0.5.
            lcLCMoment_ = lcTimeS_ * lcPCT;
        }

        public static bool IsRecordedGhost(int ghostType)
        {
            return ghostType == GHOST_CAR_TYPE_RECORDED_LEFT || ghostType == GHOST_CAR_TYPE_RECORDED_RIGHT;
        }

        public static bool IsSmartGhost(int ghostType)
        {
            return ghostType == GHOST_CAR_TYPE_SMART_LEFT || ghostType == GHOST_CAR_TYPE_SMART_RIGHT;
        }

        public const int GHOST_CAR_TYPE_NONE = 0;
        public const int GHOST_CAR_TYPE_CONSTANT = 1;
        public const int GHOST_CAR_TYPE_RECORDED_LEFT = 2;
        public const int GHOST_CAR_TYPE_RECORDED_RIGHT = 3;
        public const int GHOST_CAR_TYPE_SMART_LEFT = 4;
        public const int GHOST_CAR_TYPE_SMART_RIGHT = 5;
    }
}
