/*
 * Writes one edited race configuration back to the Races table as a single SQL UPDATE. UpdateRace
 * takes every race setting as an argument and starts the command text with "UPDATE Races SET ". It
 * then calls AddUpdateParameter once per column, in a fixed order, to add that column and its
 * value to the command. It also hands the same command to the crash-and-learn, tire-wear and
 * safety-car config objects so they can add their own columns. Finally it appends a WHERE clause
 * on the race id and runs the statement, reporting success or failure as a bool rather than
 * throwing.
 */
using System;
using System.Data.SQLite;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Collections.Concurrent;

namespace RaceCoordinator
{
    public partial class Database : IDisposable
    {
        /// <summary>
        /// Returns true once the UPDATE has executed, and false if anything inside the try throws.
        /// It returns true even when no row has a matching RaceId, because the affected-row count
        /// from ExecuteNonQuery is never checked. The argument order does not match the order in
        /// which columns are written, and several arguments go to columns with different names, so
        /// match each argument through its AddUpdateParameter call, not by its position.
        /// </summary>
        public bool UpdateRace(long id, 
             string name, int rotationType, string customHeatFiles, string customSequence, int numToStepUp, 
             string raceFilter, int rankLap, int rankFastestLap, int rankTotalTime, int overallAccumulate, int overallScore, double overallCarryOverPCT, int overallStepUp,
             string heatPoints, int bonusLap, int bonusLaneLap, int bonusHeatLap, int maxLaps, int maxTime,
             int allowFinish, int allowLapFinish, int allowLapFinishAutoSegment, int noFinishAutoSegment,
             double driftTime, double callbuttonDelay, int heatAutoAdvanceTime, int heatAutoStartTime,
             int heatAutoAdvanceWarmupTime, int heatAutoStartWarmupTime,
             string raceDayXAML, string raceStartXAML, int startDelay, double startRandomDelay, string restartXAML, 
             int restartDelay, double restartRandomDelay,
             int hotStart, int falseStartRestart, int startBehind, int startCurrent, 
             double falseStartLapPenalty, double falseStartTimePenalty,
             int groupUse, int groupMaxGroups, int groupMinAdvance, int groupBalance, int groupEmpty, int groupForceMultiple, int groupSort,
             int dropHeats,
             string selfUpURI, string selfEvenURI, string selfDownURI,
             string raceUpURI, string raceEvenURI, string raceDownURI,
             string trackUpURI, string trackEvenURI, string trackDownURI,
             string driftLapURI, double minLapTime,
             string autoStartCallout, string heatCallout,
             string redStartFlagImageURI, string yellowStartFlagImageURI, string greenStartFlagImageURI,
             string redFlagImageURI, string blackFlagImageURI, string yellowFlagImageURI, string greenFlagImageURI, string autoRestartFlagImageURI,
             string whiteFlagImageURI, string checkeredFlagImageURI,
             string audioPracticeBestLapPrefix, string audioPracticeLap, string audioStartCountdownPrefix,
             string heatOverAudioURI, string raceOverAudioURI, string yellowFlagAudioURI,
             int useTeams, int numTeams, int balanceTeams,
             int fuelUse, FuelCurveType fuelType, int fuelReset, double fuelCapacity, double fuelRefuelRate,
             int fuelEndRace, double fuelPitStartDelay, double fuelPitStartDelayMax, double fuelStartLevel, 
             double fuelLapTime, double fuelUsePerLap, string fuelIndicatorPrefixURI,
             int xamlShowImages, int xamlSortHeat, 
             int repeatHeatCount, int oneBonus,
             double seasonCarryOverPCT, string seasonPoints, string seasonHeatPoints,
             int seasonBonusLap, int seasonBonusLaneLap, int seasonBonusHeatLap, int seasonOneBonus, int adjustDriftLap,
             int fuelDigitalUse, FuelCurveType fuelDigitalType, int fuelDigitalReset, double fuelDigitalCapacity,
             double fuelDigitalRefuelRate, int fuelDigitalEndRace, double fuelDigitalPitStartDelay, double fuelDigitalPitStartDelayMax,
             double fuelDigitalStartLevel, double fuelDigitalUsage, double fuelDigitalMaxSpeedPCT, double fuelDigitalMaxThrottleLossPCT,
             double fuelOofThrottlePCT, int blackFlagType, double blackFlagTime, int blackFlagFalseStartType, double blackFlagFalseStartTime,
             int blackFlagTolerance, int blackFlagFalseStartTolerance, double blackFlagDQLapPenalty, double blackFlagDQTimePenalty,
             double blackFlagPitThrottlePCT, string blackFlagMeterPrefix, double blackFlagYellowFlagThrottlePCT,
             int blackFlagAutoControlRacingYellow, double blackFlagDelay, double pitThrottlePCT,
             double falseStartThrottlePCT, int allowGhosts,
             int bonusLedOverallLaps, int bonusMostOverallLed, int bonusLedHeatLaps, int bonusMostHeatLed,
             int seasonBonusLedOverallLaps, int seasonBonusMostOverallLed, int seasonBonusLedHeatLaps, int seasonBonusMostHeatLed,
             double breakoutTime, int breakoutPartialLaps,
             CrashNLearnConfig cnl, TireWearConfig tireWear, SafetyCarConfig safetyCar,
             int reverseHeats, int heatTiebreaker, int overallTiebreaker, int pitAnywhere)
        {
            // The bare catch turns every exception into a false result, so callers get no detail.
            // This includes a closed or missing connection, a failure inside AddUpdateParameter,
            // or a null cnl, tireWear or safetyCar object.
            try
            {

                // The command is created from the class's shared sqlite_ connection, which must
                // already be open for ExecuteNonQuery to succeed. The using block disposes the
                // command on both the success and the exception path.
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // Every later call appends to this text, so the statement is built only in this
                // one order: the SET prefix first, then the column assignments, then the WHERE
                // clause.
                cmd.CommandText = "UPDATE Races SET ";
                // Only this first call passes an empty separator. Every later call passes a comma,
                // which keeps the SET list free of a leading comma. If columns are reordered, the
                // column that comes first must be the one with the empty separator.
                AddUpdateParameter(cmd, "", "Name", "@name", name);
                AddUpdateParameter(cmd, ",", "Filter", "@raceFilter", raceFilter);
                AddUpdateParameter(cmd, ",", "AllowFinish", "@allowFinish", allowFinish);
                AddUpdateParameter(cmd, ",", "AllowLapFinish", "@allowLapFinish", allowLapFinish);
                AddUpdateParameter(cmd, ",", "AllowLapFinishAutoSegment", "@allowLapFinishAutoSegment", allowLapFinishAutoSegment);
                AddUpdateParameter(cmd, ",", "NoFinishAutoSegment", "@noFinishAutoSegment", noFinishAutoSegment);
                AddUpdateParameter(cmd, ",", "CallbuttonDelay", "@callbuttonDelay", callbuttonDelay);
                AddUpdateParameter(cmd, ",", "HeatAutoAdvanceTime", "@heatAutoAdvanceTime", heatAutoAdvanceTime);
                AddUpdateParameter(cmd, ",", "HeatAutoStartTime", "@heatAutoStartTime", heatAutoStartTime);
                AddUpdateParameter(cmd, ",", "HeatAutoAdvanceWarmupTime", "@heatAutoAdvanceWarmupTime", heatAutoAdvanceWarmupTime);
                AddUpdateParameter(cmd, ",", "HeatAutoStartWarmupTime", "@heatAutoStartWarmupTime", heatAutoStartWarmupTime);
                AddUpdateParameter(cmd, ",", "RaceDayXAML", "@raceDayXAML", raceDayXAML);
                AddUpdateParameter(cmd, ",", "RaceStartXAML", "@raceStartXAML", raceStartXAML);
                AddUpdateParameter(cmd, ",", "StartDelay", "@startDelay", startDelay);
                AddUpdateParameter(cmd, ",", "StartRandomDelay", "@startRandomDelay", startRandomDelay);
                AddUpdateParameter(cmd, ",", "RestartXAML", "@restartXAML", restartXAML);
                AddUpdateParameter(cmd, ",", "RestartDelay", "@restartDelay", restartDelay);
                AddUpdateParameter(cmd, ",", "RestartRandomDelay", "@restartRandomDelay", restartRandomDelay);
                AddUpdateParameter(cmd, ",", "MaxLaps", "@maxLaps", maxLaps);
                AddUpdateParameter(cmd, ",", "MaxTime", "@maxTime", maxTime);
                // The FalseStart column receives the lap penalty, and FalseStartTime, on the next
                // line, receives the time penalty.
                AddUpdateParameter(cmd, ",", "FalseStart", "@falseStartLapPenalty", falseStartLapPenalty);
                AddUpdateParameter(cmd, ",", "FalseStartTime", "@falseStartTimePenalty", falseStartTimePenalty);
                AddUpdateParameter(cmd, ",", "FalseStartRestart", "@falseStartRestart", falseStartRestart);
                AddUpdateParameter(cmd, ",", "HotStart", "@hotStart", hotStart);
                AddUpdateParameter(cmd, ",", "RankLap", "@rankLap", rankLap);
                AddUpdateParameter(cmd, ",", "RankFastestLap", "@rankFastestLap", rankFastestLap);
                AddUpdateParameter(cmd, ",", "OverallAccumulate", "@overallAccumulate", overallAccumulate);
                AddUpdateParameter(cmd, ",", "OverallScore", "@overallScore", overallScore);
                // The overall carry-over percentage goes to the OverallLapCarryOver column. The
                // season version, SeasonLapCarryOver, is written further down.
                AddUpdateParameter(cmd, ",", "OverallLapCarryOver", "@overallCarryOverPCT", overallCarryOverPCT);
                // The heatPoints argument goes to OverallScoreTable. SeasonScoreTable and
                // SeasonHeatScoreTable are written separately, from seasonPoints and
                // seasonHeatPoints.
                AddUpdateParameter(cmd, ",", "OverallScoreTable", "@heatPoints", heatPoints);
                // The rotation settings are grouped here: the rotation type, the custom heat files
                // and NumToStepUp. customSequence is written much later, next to the audio
                // columns.
                AddUpdateParameter(cmd, ",", "RotationType", "@rotationType", rotationType);
                AddUpdateParameter(cmd, ",", "CustomRotationFiles", "@customHeatFiles", customHeatFiles);
                AddUpdateParameter(cmd, ",", "NumToStepUp", "@numToStepUp", numToStepUp);
                AddUpdateParameter(cmd, ",", "RankTotalTime", "@rankTotalTime", rankTotalTime);
                AddUpdateParameter(cmd, ",", "StartBehind", "@startBehind", startBehind);
                AddUpdateParameter(cmd, ",", "StartCurrent", "@startCurrent", startCurrent);
                AddUpdateParameter(cmd, ",", "GroupUse", "@groupUse", groupUse);
                // The groupMaxGroups argument is stored in the GroupAdvance column, so the column
                // name and the argument name differ.
                AddUpdateParameter(cmd, ",", "GroupAdvance", "@groupMaxGroups", groupMaxGroups);
                AddUpdateParameter(cmd, ",", "GroupMinAdvance", "@groupMinAdvance", groupMinAdvance);
                AddUpdateParameter(cmd, ",", "GroupBalance", "@groupBalance", groupBalance);
                AddUpdateParameter(cmd, ",", "GroupEmpty", "@groupEmpty", groupEmpty);
                AddUpdateParameter(cmd, ",", "GroupForceMultiple", "@groupForceMultiple", groupForceMultiple);
                AddUpdateParameter(cmd, ",", "GroupSort", "@groupSort", groupSort);
                AddUpdateParameter(cmd, ",", "DropHeats", "@dropHeats", dropHeats);
                // These three self-performance audio URIs are followed by the heat and
                // track-record sets, each with Up, Even and Down variants.
                AddUpdateParameter(cmd, ",", "PerfSelfUpURI", "@selfUpURI", selfUpURI);
                AddUpdateParameter(cmd, ",", "PerfSelfEvenURI", "@selfEvenURI", selfEvenURI);
                AddUpdateParameter(cmd, ",", "PerfSelfDownURI", "@selfDownURI", selfDownURI);
                // The race* arguments go to the PerfHeat* columns, not to columns with "Race" in
                // their names.
                AddUpdateParameter(cmd, ",", "PerfHeatUpURI", "@raceUpURI", raceUpURI);
                AddUpdateParameter(cmd, ",", "PerfHeatEvenURI", "@raceEvenURI", raceEvenURI);
                AddUpdateParameter(cmd, ",", "PerfHeatDownURI", "@raceDownURI", raceDownURI);
                AddUpdateParameter(cmd, ",", "PerfTrackRecordUpURI", "@trackUpURI", trackUpURI);
                AddUpdateParameter(cmd, ",", "PerfTrackRecordEvenURI", "@trackEvenURI", trackEvenURI);
                AddUpdateParameter(cmd, ",", "PerfTrackRecordDownURI", "@trackDownURI", trackDownURI);
                AddUpdateParameter(cmd, ",", "DriftLapURI", "@driftLapURI", driftLapURI);
                // The minimum lap time is stored next to the drift-lap audio URI. driftTime itself
                // goes to the DriftTime column further down, and adjustDriftLap is written later
                // still.
                AddUpdateParameter(cmd, ",", "MinLapTime", "@minLapTime", minLapTime);
                AddUpdateParameter(cmd, ",", "AutoStartCallout", "@autoStartCallout", autoStartCallout);
                AddUpdateParameter(cmd, ",", "HeatCallout", "@heatCallout", heatCallout);
                // OverallStepUp is set here, among the callout and flag-image columns, away from
                // the other Overall* columns.
                AddUpdateParameter(cmd, ",", "OverallStepUp", "@overallStepUp", overallStepUp);
                AddUpdateParameter(cmd, ",", "RedStartFlagImageURI", "@redStartFlagImageURI", redStartFlagImageURI);
                AddUpdateParameter(cmd, ",", "YellowStartFlagImageURI", "@yellowStartFlagImageURI", yellowStartFlagImageURI);
                AddUpdateParameter(cmd, ",", "GreenStartFlagImageURI", "@greenStartFlagImageURI", greenStartFlagImageURI);
                // Only the best-lap prefix is written at this point. The matching audioPracticeLap
                // argument is written near the end as the PracticeLap column.
                AddUpdateParameter(cmd, ",", "PracticeBestLapPrefix", "@audioPracticeBestLapPrefix", audioPracticeBestLapPrefix);
                AddUpdateParameter(cmd, ",", "AudioStartCountdownPrefix", "@audioStartCountdownPrefix", audioStartCountdownPrefix);
                AddUpdateParameter(cmd, ",", "RedFlagImageURI", "@redFlagImageURI", redFlagImageURI);
                AddUpdateParameter(cmd, ",", "BlackFlagImageURI", "@blackFlagImageURI", blackFlagImageURI);
                AddUpdateParameter(cmd, ",", "YellowFlagImageURI", "@yellowFlagImageURI", yellowFlagImageURI);
                AddUpdateParameter(cmd, ",", "GreenFlagImageURI", "@greenFlagImageURI", greenFlagImageURI);
                AddUpdateParameter(cmd, ",", "AutoRestartFlagImageURI", "@autoRestartFlagImageURI", autoRestartFlagImageURI);
                AddUpdateParameter(cmd, ",", "WhiteFlagImageURI", "@whiteFlagImageURI", whiteFlagImageURI);
                AddUpdateParameter(cmd, ",", "CheckeredFlagImageURI", "@checkeredFlagImageURI", checkeredFlagImageURI);
                AddUpdateParameter(cmd, ",", "HeatOverSoundURI", "@heatOverAudioURI", heatOverAudioURI);
                AddUpdateParameter(cmd, ",", "RaceOverSoundURI", "@raceOverAudioURI", raceOverAudioURI);
                AddUpdateParameter(cmd, ",", "YellowFlagSoundURI", "@yellowFlagAudioURI", yellowFlagAudioURI);
                // Lap, lane-lap and heat-lap bonuses go to the OverallScore*Bonus columns. The
                // season counterparts follow after the fuel block.
                AddUpdateParameter(cmd, ",", "CustomSequence", "@customSequence", customSequence);
                AddUpdateParameter(cmd, ",", "OverallScoreLapBonus", "@bonusLap", bonusLap);
                AddUpdateParameter(cmd, ",", "OverallScoreLaneLapBonus", "@bonusLaneLap", bonusLaneLap);
                AddUpdateParameter(cmd, ",", "OverallScoreHeatLapBonus", "@bonusHeatLap", bonusHeatLap);
                AddUpdateParameter(cmd, ",", "DriftTime", "@driftTime", driftTime);
                AddUpdateParameter(cmd, ",", "UseTeams", "@useTeams", useTeams);
                AddUpdateParameter(cmd, ",", "NumTeams", "@numTeams", numTeams);
                AddUpdateParameter(cmd, ",", "BalanceTeams", "@balanceTeams", balanceTeams);
                // The analog fuel block starts here. Its curve type is an enum, so it is turned
                // into a number before it is stored.
                AddUpdateParameter(cmd, ",", "FuelUse", "@fuelUse", fuelUse);

                // Maps the analog curve to the integers 0, 1 and 2. For example,
                // FuelCurveType.Quadratic stores 1. A value outside these three cases adds nothing
                // for FuelType, so that column keeps whatever value it already had.
                switch (fuelType)
                {
                    // Each case adds the same FuelType column with a different code. At most one
                    // case runs, so the column appears in the SET list at most once.
                    case FuelCurveType.Linear:
                        AddUpdateParameter(cmd, ",", "FuelType", "@fuelType", 0);
                        break;
                    case FuelCurveType.Quadratic:
                        AddUpdateParameter(cmd, ",", "FuelType", "@fuelType", 1);
                        break;
                    case FuelCurveType.Cubic:
                        AddUpdateParameter(cmd, ",", "FuelType", "@fuelType", 2);
                        break;
                }

                // The comma separator still follows the switch even when no FuelType entry was
                // added. The SET list stays valid because the previous column, FuelUse, is always
                // written.
                AddUpdateParameter(cmd, ",", "FuelReset", "@fuelReset", fuelReset);
                AddUpdateParameter(cmd, ",", "FuelCapacity", "@fuelCapacity", fuelCapacity);
                AddUpdateParameter(cmd, ",", "FuelRefuelRate", "@fuelRefuelRate", fuelRefuelRate);
                AddUpdateParameter(cmd, ",", "FuelEndRace", "@fuelEndRace", fuelEndRace);
                AddUpdateParameter(cmd, ",", "FuelPitStartDelay", "@fuelPitStartDelay", fuelPitStartDelay);
                AddUpdateParameter(cmd, ",", "FuelPitStartDelayMax", "@fuelPitStartDelayMax", fuelPitStartDelayMax);
                AddUpdateParameter(cmd, ",", "FuelStartLevel", "@fuelStartLevel", fuelStartLevel);
                AddUpdateParameter(cmd, ",", "FuelLapTime", "@fuelLapTime", fuelLapTime);
                AddUpdateParameter(cmd, ",", "FuelUsePerLap", "@fuelUsePerLap", fuelUsePerLap);
                AddUpdateParameter(cmd, ",", "FuelIndicatorPrefixURI", "@fuelIndicatorPrefixURI", fuelIndicatorPrefixURI);
                AddUpdateParameter(cmd, ",", "XamlShowImages", "@xamlShowImages", xamlShowImages);
                AddUpdateParameter(cmd, ",", "XamlSortHeat", "@xamlSortHeat", xamlSortHeat);
                AddUpdateParameter(cmd, ",", "RepeatHeatCount", "@repeatHeatCount", repeatHeatCount);
                AddUpdateParameter(cmd, ",", "OverallOneBonusPerDriver", "@oneBonus", oneBonus);
                // The season scoring columns mirror the overall ones: carry-over percentage, point
                // tables, lap bonuses and the one-bonus-per-driver flag.
                AddUpdateParameter(cmd, ",", "SeasonLapCarryOver", "@seasonCarryOverPCT", seasonCarryOverPCT);
                AddUpdateParameter(cmd, ",", "SeasonScoreTable", "@seasonPoints", seasonPoints);
                AddUpdateParameter(cmd, ",", "SeasonHeatScoreTable", "@seasonHeatPoints", seasonHeatPoints);
                AddUpdateParameter(cmd, ",", "SeasonScoreLapBonus", "@seaonBonusLap", seasonBonusLap);
                AddUpdateParameter(cmd, ",", "SeasonScoreLaneLapBonus", "@seasonBonusLaneLap", seasonBonusLaneLap);
                AddUpdateParameter(cmd, ",", "SeasonScoreHeatLapBonus", "@seasonBonusHeatLap", seasonBonusHeatLap);
                AddUpdateParameter(cmd, ",", "SeasonOneBonusPerDriver", "@seasonOneBonus", seasonOneBonus);
                AddUpdateParameter(cmd, ",", "AdjustDriftLap", "@adjustDriftLap", adjustDriftLap);

                // The digital fuel block repeats the analog fuel layout with its own columns. It
                // adds extra speed and throttle percentages.
                AddUpdateParameter(cmd, ",", "FuelDigitalUse", "@fuelDigitalUse", fuelDigitalUse);
                // The digital curve is mapped to the same 0, 1, 2 codes as the analog curve, but
                // each code is passed as text. An unmatched enum value again leaves
                // FuelDigitalType unchanged.
                switch (fuelDigitalType)
                {
                    case FuelCurveType.Linear:
                        AddUpdateParameter(cmd, ",", "FuelDigitalType", "@fuelDigitalType", "0");
                        break;
                    case FuelCurveType.Quadratic:
                        AddUpdateParameter(cmd, ",", "FuelDigitalType", "@fuelDigitalType", "1");
                        break;
                    case FuelCurveType.Cubic:
                        AddUpdateParameter(cmd, ",", "FuelDigitalType", "@fuelDigitalType", "2");
                        break;
                }
                AddUpdateParameter(cmd, ",", "FuelDigitalReset", "@fuelDigitalReset", fuelDigitalReset);
                AddUpdateParameter(cmd, ",", "FuelDigitalCapacity", "@fuelDigitalCapacity", fuelDigitalCapacity);
                AddUpdateParameter(cmd, ",", "FuelDigitalRefuelRate", "@fuelDigitalRefuelRate", fuelDigitalRefuelRate);
                AddUpdateParameter(cmd, ",", "FuelDigitalEndRace", "@fuelDigitalEndRace", fuelDigitalEndRace);
                AddUpdateParameter(cmd, ",", "FuelDigitalPitStartDelay", "@fuelDigitalPitStartDelay", fuelDigitalPitStartDelay);
                AddUpdateParameter(cmd, ",", "FuelDigitalPitStartDelayMax", "@fuelDigitalPitStartDelayMax", fuelDigitalPitStartDelayMax);
                AddUpdateParameter(cmd, ",", "FuelDigitalStartLevel", "@fuelDigitalStartLevel", fuelDigitalStartLevel);
                AddUpdateParameter(cmd, ",", "FuelDigitalUsage", "@fuelDigitalUsage", fuelDigitalUsage);
                AddUpdateParameter(cmd, ",", "FuelDigitalMaxSpeedPCT", "@fuelDigitalMaxSpeedPCT", fuelDigitalMaxSpeedPCT);
                AddUpdateParameter(cmd, ",", "FuelDigitalMaxThrottleLossPCT", "@fuelDigitalMaxThrottleLossPCT", fuelDigitalMaxThrottleLossPCT);
                // FuelOofThrottlePCT has no Digital prefix, but it is written right after the
                // digital fuel columns.
                AddUpdateParameter(cmd, ",", "FuelOofThrottlePCT", "@fuelOofThrottlePCT", fuelOofThrottlePCT);
                // The black-flag settings come in pairs: the normal penalty type, time and lap
                // tolerance, then their false-start versions.
                AddUpdateParameter(cmd, ",", "BlackFlagPenaltyType", "@blackFlagType", blackFlagType);
                AddUpdateParameter(cmd, ",", "BlackFlagTime", "@blackFlagTime", blackFlagTime);
                AddUpdateParameter(cmd, ",", "BlackFlagFalseStartPenaltyType", "@blackFlagFalseStartType", blackFlagFalseStartType);
                AddUpdateParameter(cmd, ",", "BlackFlagFalseStartTime", "@blackFlagFalseStartTime", blackFlagFalseStartTime);
                AddUpdateParameter(cmd, ",", "BlackFlagLapTolerance", "@blackFlagTolerance", blackFlagTolerance);
                AddUpdateParameter(cmd, ",", "BlackFlagFalseStartLapTolerance", "@blackFlagFalseStartTolerance", blackFlagFalseStartTolerance);
                AddUpdateParameter(cmd, ",", "BlackFlagDQLapPenalty", "@blackFlagDQLapPenalty", blackFlagDQLapPenalty);
                AddUpdateParameter(cmd, ",", "BlackFlagDQTimePenalty", "@blackFlagDQTimePenalty", blackFlagDQTimePenalty);
                AddUpdateParameter(cmd, ",", "BlackFlagPitThrottlePCT", "@blackFlagPitThrottlePCT", blackFlagPitThrottlePCT);
                // The blackFlagMeterPrefix argument goes to a column with a URI suffix,
                // BlackFlagMeterPrefixURI.
                AddUpdateParameter(cmd, ",", "BlackFlagMeterPrefixURI", "@blackFlagMeterPrefix", blackFlagMeterPrefix);
                AddUpdateParameter(cmd, ",", "BlackFlagYellowFlagThrottlePCT", "@blackFlagYellowFlagThrottlePCT", blackFlagYellowFlagThrottlePCT);
                AddUpdateParameter(cmd, ",", "BlackFlagAutoControlRacingYellow", "@blackFlagAutoControlRacingYellow", blackFlagAutoControlRacingYellow);
                AddUpdateParameter(cmd, ",", "BlackFlagDelay", "@blackFlagDelay", blackFlagDelay);
                // The general pit and false-start throttle percentages are stored here, separate
                // from BlackFlagPitThrottlePCT above.
                AddUpdateParameter(cmd, ",", "PitThrottlePCT", "@pitThrottlePCT", pitThrottlePCT);
                AddUpdateParameter(cmd, ",", "FalseStartThrottlePCT", "@falseStartThrottlePCT", falseStartThrottlePCT);
                AddUpdateParameter(cmd, ",", "AllowGhosts", "@allowGhosts", allowGhosts);
                // Four overall lap-leader bonuses are written, then four season versions in the
                // same order: led overall laps, most overall led, led heat laps, most heat led.
                AddUpdateParameter(cmd, ",", "BonusLedOverallLaps", "@bonusLedOverallLaps", bonusLedOverallLaps);
                AddUpdateParameter(cmd, ",", "BonusMostOverallLed", "@bonusMostOverallLed", bonusMostOverallLed);
                AddUpdateParameter(cmd, ",", "BonusLedHeatLaps", "@bonusLedHeatLaps", bonusLedHeatLaps);
                AddUpdateParameter(cmd, ",", "BonusMostHeatLed", "@bonusMostHeatLed", bonusMostHeatLed);
                AddUpdateParameter(cmd, ",", "SeasonBonusLedOverallLaps", "@seasonBonusLedOverallLaps", seasonBonusLedOverallLaps);
                AddUpdateParameter(cmd, ",", "SeasonBonusMostOverallLed", "@seasonBonusMostOverallLed", seasonBonusMostOverallLed);
                AddUpdateParameter(cmd, ",", "SeasonBonusLedHeatLaps", "@seasonBonusLedHeatLaps", seasonBonusLedHeatLaps);
                AddUpdateParameter(cmd, ",", "SeasonBonusMostHeatLed", "@seasonBonusMostHeatLed", seasonBonusMostHeatLed);
                // The breakout time and partial-lap flag are the last flat columns before the
                // config objects add theirs.
                AddUpdateParameter(cmd, ",", "BreakoutTime", "@breakoutTime", breakoutTime);
                AddUpdateParameter(cmd, ",", "BreakoutPartialLaps", "@breakoutPartialLaps", breakoutPartialLaps);

                // The three config objects get the same command in the middle of the SET list, so
                // whatever they add appears before ReverseHeats. Because of that order, any column
                // they add must start with its own separator, as the calls after them pass a
                // comma. A null object throws here, and the method returns false.
                cnl.UpdateDB(cmd);
                tireWear.UpdateDB(cmd);
                safetyCar.UpdateDB(cmd);

                AddUpdateParameter(cmd, ",", "ReverseHeats", "@reverseHeats", reverseHeats);
                AddUpdateParameter(cmd, ",", "HeatTiebreaker", "@heatTiebreaker", heatTiebreaker);
                AddUpdateParameter(cmd, ",", "OverallTiebreaker", "@overallTiebreaker", overallTiebreaker);
                // The audioPracticeLap argument is written near the end, as the PracticeLap
                // column, not next to its prefix column above.
                AddUpdateParameter(cmd, ",", "PracticeLap", "@audioPracticeLap", audioPracticeLap);
                AddUpdateParameter(cmd, ",", "PitAnywhere", "@pitAnywhere", pitAnywhere);

                // The id is added as text, not as a parameter, so id 42 gives "... WHERE RaceId
                // LIKE 42". This clause must be added after every SET column, because text added
                // later would land after the WHERE.
                cmd.CommandText += " WHERE RaceId LIKE " + id.ToString();

                // The whole UPDATE runs as one statement, so either all the listed columns are
                // written or the exception path returns false.
                cmd.ExecuteNonQuery();

                // Returning inside the using block still disposes the command before control
                // leaves the method.
                return true;
                }
            }
            catch
            {
                // A failed update leaves no trace apart from this false result, so callers must
                // check it to know whether the row changed.
                return false;
            }
        }
    }
}
