/*
 * Holds the settings of one race event: timing and finish rules, scoring tables and bonuses,
 * starts and penalties, groups and teams, fuel, flag images, audio, and the current roster and
 * heat list. A config is either built empty for a new race, or filled from one Races row by
 * InitFromDB, which also loads record stats through GetStats and callouts through SetupCallouts.
 * Create writes the settings back through Database.AddRace, turning lists into JSON-like strings
 * in which ~ stands in for double quotes. After a saved object is restored, PostLoad must be
 * called to supply the database again, reload the track and, if asked, rebuild callouts and
 * sounds. Init then attaches drivers and heats and may fill empty heat slots with ghost cars,
 * while helper methods derive team numbers, race-day XAML file names and fuel managers from the
 * stored settings.
 */
#define WITH_DIGITAL

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;

namespace RaceCoordinator
{
  /// <summary>
  /// Serializable so a config can be saved and restored as an object. After restoring, PostLoad
  /// must run: it reassigns the database and start directory, and it reloads the track from the
  /// kept race id.
  /// </summary>
  [Serializable]
  public class RaceConfig : IWIZModel
  {
    /// <summary>
    /// Schedule kinds are expressed with ManageHeat's rotation codes, so a value cast to int can be
    /// compared directly with the int RotationType.
    /// </summary>
    public enum HeatScheduleType
    {
      Custom = ManageHeat.CUSTOM_,
      CustomSeq = ManageHeat.ROUND_ROBIN_CUSTOM
    }

    /// <summary>
    /// Rotations of qualifier races that no heat rotation of ManageHeat builds.
    /// </summary>
    public class RotationTypes
    {
      /// <summary>
      /// These are plain int constants rather than enum members, so they can be assigned to the int
      /// RotationType and compared with it without a cast.
      /// </summary>
      public const int LCQ = 11;
      public const int BCD = 12;
    }

    /// <summary>
    /// The sub-configurations are created with defaults here, so they exist even for a new race.
    /// InitFromDB fills them from the same race row, and Create passes the objects whole to
    /// AddRace.
    /// </summary>
    private CrashNLearnConfig cnl_ = new CrashNLearnConfig();
    private TireWearConfig tireWear_ = new TireWearConfig();
    private SafetyCarConfig safetyCar_ = new SafetyCarConfig();
    public CrashNLearnConfig CnL
    {
      get { return cnl_; }
      set { cnl_ = value; }
    }
    public TireWearConfig TireWear
    {
      get { return tireWear_; }
      set { tireWear_ = value; }
    }
    public SafetyCarConfig SafetyCar
    {
      get { return safetyCar_; }
      set { safetyCar_ = value; }
    }
    public string BlackFlagIndicatorPrefixURI
    {
      get { return blackFlagIndicatorPrefixURI_; }
      set { blackFlagIndicatorPrefixURI_ = value; }
    }

    /// <summary>
    /// The black-flag settings are read from the race row in InitFromDB and passed to AddRace in
    /// Create. These properties only store and return the values and do no range checks.
    /// </summary>
    public int BlackFlagPenaltyType
    {
      get { return blackFlagPenaltyType_; }
      set { blackFlagPenaltyType_ = value; }
    }
    public int BlackFlagFalseStartPenaltyType
    {
      get { return blackFlagFalseStartPenaltyType_; }
      set { blackFlagFalseStartPenaltyType_ = value; }
    }
    public int BlackFlagFalseStartLapTolerance
    {
      get { return blackFlagFalseStartLapTolerance_; }
      set { blackFlagFalseStartLapTolerance_ = value; }
    }
    public double BlackFlagTime
    {
      get { return blackFlagTime_; }
      set { blackFlagTime_ = value; }
    }
    public double BlackFlagFalseStartTime
    {
      get { return blackFlagFalseStartTime_; }
      set { blackFlagFalseStartTime_ = value; }
    }
    public int BlackFlagLapTolerance
    {
      get { return blackFlagLapTolerance_; }
      set { blackFlagLapTolerance_ = value; }
    }
    public double BlackFlagDQLapPenalty
    {
      get { return blackFlagDQLapPenalty_; }
      set { blackFlagDQLapPenalty_ = value; }
    }
    public double BlackFlagDQTimePenalty
    {
      get { return blackFlagDQTimePenalty_; }
      set { blackFlagDQTimePenalty_ = value; }
    }
    public double BlackFlagPitThrottlePCT
    {
      get { return blackFlagPitThrottlePCT_; }
      set { blackFlagPitThrottlePCT_ = value; }
    }

    /// <summary>
    /// The property name and its backing field name differ; InitFromDB fills the field from the
    /// BlackFlagYellowFlagThrottlePCT column.
    /// </summary>
    public double BlackFlagYellowFlagThrottlePCT
    {
      get { return blackFlagYellowFlagPCT_; }
      set { blackFlagYellowFlagPCT_ = value; }
    }
    public bool BlackFlagAutoControlRacingYellow
    {
      get { return blackFlagAutoControlRacingYellow_; }
      set { blackFlagAutoControlRacingYellow_ = value; }
    }
    public double BlackFlagDelay
    {
      get { return blackFlagDelay_; }
      set { blackFlagDelay_ = value; }
    }
    public double FalseStartThrottlePCT
    {
      get { return falseStartThrottlePCT_; }
      set { falseStartThrottlePCT_ = value; }
    }

    // Flag meter flag images
    public string RedStartFlagImage
    {
      get { return redStartFlagImage_; }
      set { redStartFlagImage_ = value; }
    }
    public string YellowStartFlagImage
    {
      get { return yellowStartFlagImage_; }
      set { yellowStartFlagImage_ = value; }
    }
    public string GreenStartFlagImage
    {
      get { return greenStartFlagImage_; }
      set { greenStartFlagImage_ = value; }
    }
    public string RedFlagImage
    {
      get { return redFlagImage_; }
      set { redFlagImage_ = value; }
    }
    public string BlackFlagImage
    {
      get { return blackFlagImage_; }
      set { blackFlagImage_ = value; }
    }
    public string YellowFlagImage
    {
      get { return yellowFlagImage_; }
      set { yellowFlagImage_ = value; }
    }
    public string GreenFlagImage
    {
      get { return greenFlagImage_; }
      set { greenFlagImage_ = value; }
    }
    public string AutoRestartFlagImage
    {
      get { return autoRestartFlagImage_; }
      set { autoRestartFlagImage_ = value; }
    }
    public string WhiteFlagImage
    {
      get { return whiteFlagImage_; }
      set { whiteFlagImage_ = value; }
    }
    public string CheckeredFlagImage
    {
      get { return checkeredFlagImage_; }
      set { checkeredFlagImage_ = value; }
    }

    // Audio paths
    public string AudioPracticeBestLapPrefix
    {
      get { return audioPracticeBestLapPrefix_; }
      set { audioPracticeBestLapPrefix_ = value; }
    }
    public string AudioPracticeLap
    {
      get { return audioPracticeLap_; }
      set { audioPracticeLap_ = value; }
    }
    public string AudioStartPrefix
    {
      get { return audioStartPrefix_; }
      set { audioStartPrefix_ = value; }
    }
    public string HeatOverAudioPath
    {
      get { return heatOverAudioPath_; }
      set { heatOverAudioPath_ = value; }
    }
    public string RaceOverAudioPath
    {
      get { return raceOverAudioPath_; }
      set { raceOverAudioPath_ = value; }
    }
    public string YellowFlagAudioPath
    {
      get { return yellowFlagAudioPath_; }
      set { yellowFlagAudioPath_ = value; }
    }

    // Race Definition vars
    private Database db_;

    /// <summary>
    /// The base directory passed to IAudioCallout.Create, TrackModel.GetTrack and the DriverModel
    /// constructor. PostLoad replaces it with the install directory instead of keeping the restored
    /// value.
    /// </summary>
    private string startDir_;

    /// <summary>
    /// Zero marks a race with no loaded database row. The new-race constructor sets it to zero, and
    /// the catch in InitFromDB resets it to zero on any load failure. Init reports false while it
    /// is zero.
    /// </summary>
    private long raceId_;
    private TrackModel track_;
    /// <summary>
    /// Set by Init or by the Drivers setter and null until then, so NumDrivers and AssignTeams need
    /// one of these first. Init may append ghost-car participants to this same list object.
    /// </summary>
    private List<RaceParticpant> driverList_;
    private List<int> groupList_;
    private int groupExtras_;
    private int groupMax_;
    private List<HeatModel> heatList_;
    private bool rankLap_;
    private bool rankFastestLap_;
    private bool rankTotalTime_;
    private bool adjustDriftLap_;
    private bool overallScore_;
    private bool overallAccumulate_;
    /// <summary>
    /// The JSON text and its parsed form are kept separately. InitFromDB fills both, Create stores
    /// only the text, and the two setters do not keep each other in step.
    /// </summary>
    private String overallScoreListStr_;
    private List<int> overallScoreList_;
    private double overallLapCarryOverPCT_;
    private int overallScoreLapBonus_;
    private int overallScoreLaneLapBonus_;
    private int overallScoreHeatLapBonus_;
    private bool overallOneBonus_;
    private String seasonScoreListStr_;
    private List<int> seasonScoreList_;
    private String seasonHeatScoreListStr_;
    private List<int> seasonHeatScoreList_;
    /// <summary>
    /// Holds the percentage as stored in the row. SeasonLapCarryOverPCT divides it by 100 on read,
    /// while Create passes this raw field so that the stored value round-trips unchanged.
    /// </summary>
    private double seasonLapCarryOverPCT_;
    private int seasonScoreLapBonus_;
    private int seasonScoreLaneLapBonus_;
    private int seasonScoreHeatLapBonus_;
    private bool seasonOneBonus_;
    private int bonusLedOverallLaps_;
    private int bonusMostOverallLed_;
    private int bonusLedHeatLaps_;
    private int bonusMostHeatLed_;
    private int seasonBonusLedOverallLaps_;
    private int seasonBonusMostOverallLed_;
    private int seasonBonusLedHeatLaps_;
    private int seasonBonusMostHeatLed_;
    private bool overallStepUp_;
    private int maxLaps_;
    private int maxTime_;
    private bool allowFinish_;
    private bool allowLapFinish_;
    private bool allowLapFinishAutoSegment_;
    private bool noFinishAutoSegment_;
    private double driftTime_;
    private string raceFilter_;
    private string raceName_;
    private int heatAutoAdvanceTime_;
    private int heatAutoStartTime_;
    private int heatAutoAdvanceWarmupTime_;
    private int heatAutoStartWarmupTime_;
    private string xamlLaneValue1_;
    private string xamlLaneValue2_;
    private string raceDayXAML_;
    private bool xamlShowImages_;
    private bool xamlSortHeats_;
    private string raceStartXAML_;
    private int startDelay_;
    private double startRandomDelay_;
    private string restartXAML_;
    private int restartDelay_;
    private double restartRandomDelay_;
    private double yellowFlagDelay_;
    private bool hotStart_;
    private bool startBehind_;
    private bool startCurrent_;
    private bool falseStartRestart_;
    private double falseStartPenalty_;
    private double falseStartTimePenalty_;
    private bool allowGhosts_;
    private string blackFlagIndicatorPrefixURI_;
    private int blackFlagPenaltyType_;
    private int blackFlagFalseStartPenaltyType_;
    private int blackFlagFalseStartLapTolerance_;
    private double blackFlagTime_;
    private double blackFlagFalseStartTime_;
    private int blackFlagLapTolerance_;
    private double blackFlagDQLapPenalty_;
    private double blackFlagDQTimePenalty_;
    private double blackFlagPitThrottlePCT_;
    private double blackFlagYellowFlagPCT_;
    private bool blackFlagAutoControlRacingYellow_;
    private double blackFlagDelay_;
    private double falseStartThrottlePCT_;
    /// <summary>
    /// An int rotation code. Init compares it with ManageHeat.SINGLE_LANE_ and
    /// ManageHeat.SOLO_ANY_LANE_ to decide whether ghost cars may fill heats.
    /// </summary>
    private int rotationType_;
    private List<String> customHeatFiles_;
    private int stepUpCount_;
    /// <summary>
    /// The new-race constructor starts this at 1,2,3,4. The CustomSequenceStr setter replaces the
    /// whole list rather than editing it.
    /// </summary>
    private List<int> customSequence_;
    private int repeatCount_;
    private List<RaceConfig.RaceCallout> autoStartCallouts_;
    private List<RaceConfig.RaceCallout> heatCallouts_;
    private bool groupUse_;
    private int groupMaxGroups_;
    private int groupMinAdvancing_;
    private bool groupBalanceSeeds_;
    private bool groupEmptyLanes_;
    private bool groupForceMultiple_;
    private bool groupRotateHeats_;
    private bool teamUse_;
    private int teamCount_;
    private bool teamBalance_;

    private bool fuelUse_;
    private FuelCurveType fuelType_;
    private bool fuelReset_;
    private bool fuelEndHeat_;
    private double fuelMaxLapTime_;
    private double fuelMaxPerLap_;
    private double fuelPitDelay_;
    private double fuelPitDelayMax_;
    private double fuelCapacity_;
    private double fuelRefuelRate_;
    private double fuelStartLevel_;

    private bool fuelDigitalUse_;
    private FuelCurveType fuelDigitalType_;
    private bool fuelDigitalReset_;
    private bool fuelDigitalEndHeat_;
    private double fuelDigitalUsage_;
    private double fuelDigitalPitDelay_;
    private double fuelDigitalPitDelayMax_;
    private double fuelDigitalCapacity_;
    private double fuelDigitalRefuelRate_;
    private double fuelDigitalStartLevel_;
    private double fuelDigitalMaxSpeedPCT_;
    private double fuelDigitalMaxThrottleLossPCT_;
    private double pitThrottlePCT_;
    private double fuelOofThrottlePCT_;
    private bool pitAnywhere_;
    private string fuelIndicatorPrefixURI_;

    private int dropHeats_;

    private string perfSelfUpURI_;
    private string perfSelfEvenURI_;
    private string perfSelfDownURI_;
    private string perfHeatUpURI_;
    private string perfHeatEvenURI_;
    private string perfHeatDownURI_;
    private string perfTrackUpURI_;
    private string perfTrackEvenURI_;
    private string perfTrackDownURI_;
    private string driftLapURI_;

    private double minLapTime_;
    private double breakoutTime_;
    private int breakoutPartialLaps_;

    // Stats
    private double bestPerformance_;

    // Flag meter flag images
    private string redStartFlagImage_;
    private string yellowStartFlagImage_;
    private string greenStartFlagImage_;
    private string redFlagImage_;
    private string blackFlagImage_;
    private string yellowFlagImage_;
    private string greenFlagImage_;
    private string autoRestartFlagImage_;
    private string whiteFlagImage_;
    private string checkeredFlagImage_;

    // Audio paths
    private string audioPracticeBestLapPrefix_;
    private string audioPracticeLap_;
    private string audioStartPrefix_;

    private string heatOverAudioPath_;
    private string raceOverAudioPath_;
    private string yellowFlagAudioPath_;

    /// <summary>
    /// Created from the three audio paths by the loading constructor, and by PostLoad when
    /// loadAudio is true. The new-race constructor does not create them.
    /// </summary>
    private IAudioCallout heatOverSound_;
    private IAudioCallout raceOverSound_;
    private IAudioCallout yellowFlagSound_;

    /// <summary>
    /// Filled by GetStats. If any part of reading the records fails, all three are set to null
    /// together.
    /// </summary>
    private RaceOveralRecordHolder recordLap_;
    private List<RaceOveralRecordHolder> recordLaneLaps_;
    private RaceOveralRecordHolder recordScore_;

    private bool reverseHeats_;
    private int heatTiebreaker_;
    private int overallTiebreaker_;

    /// <summary>
    /// Builds an unsaved race: raceId_ stays 0, the custom sequence defaults to 1,2,3,4 and both
    /// callout lists start empty. The track, drivers, heats and records stay null until they are
    /// assigned, and no sounds are created.
    /// </summary>
    public RaceConfig(Database db, string startDir)
    {
      db_ = db;
      startDir_ = startDir;

      customHeatFiles_ = new List<string>();
      customSequence_ = new List<int>();
      customSequence_.Add(1);
      customSequence_.Add(2);
      customSequence_.Add(3);
      customSequence_.Add(4);
      autoStartCallouts_ = new List<RaceConfig.RaceCallout>();
      heatCallouts_ = new List<RaceConfig.RaceCallout>();

      raceId_ = 0;

      SetupDigital();
    }
    /// <summary>
    /// Loads race raceId from the database. The sounds are created after InitFromDB because they
    /// need the audio paths it reads. If loading fails the object still exists, with Id 0, a null
    /// Track and whatever fields were assigned before the failure.
    /// </summary>
    public RaceConfig(Database db, string startDir, long raceId)
    {
      db_ = db;
      startDir_ = startDir;

      InitFromDB(raceId);

      heatOverSound_ = IAudioCallout.Create(startDir_, heatOverAudioPath_, false);
      raceOverSound_ = IAudioCallout.Create(startDir_, raceOverAudioPath_, false);
      yellowFlagSound_ = IAudioCallout.Create(startDir_, yellowFlagAudioPath_, false);

      SetupDigital();
    }

    /// <summary>
    /// Sets the lane markers that GetRaceDayXamlFile appends to L and #L. As a Conditional method,
    /// calls to it compile only where WITH_ANALOG is defined.
    /// </summary>
    [Conditional("WITH_ANALOG")]
    private void SetupAnalog()
    {
      xamlLaneValue1_ = "L";
      xamlLaneValue2_ = "#L";
    }
    /// <summary>
    /// Sets the lane markers that GetRaceDayXamlFile appends: D after a lane count, or #D when
    /// there is none. The #define at the top keeps calls to this Conditional method. The
    /// constructors call it after loading, so the markers are set even when InitFromDB has failed.
    /// </summary>
    [Conditional("WITH_DIGITAL")]
    private void SetupDigital()
    {
      xamlLaneValue1_ = "D";
      xamlLaneValue2_ = "#D";
    }

    /// <summary>
    /// Rebuilds both callout lists from the AutoStartCallout and HeatCallout columns. The stored
    /// text uses ~ where JSON needs double quotes, as GetCalloutJSON writes it, so ~ is turned back
    /// into a double quote before parsing. Example: {~uri~:~a\b.wav~,~time~:5} becomes an entry
    /// with uri a/b.wav and time 5. Each list is replaced, not appended to.
    /// </summary>
    private void SetupCallouts(DataRow row)
    {
      // Load autoStartCallouts_ from row
      String calloutStr = Database.RowKeyToString(row, "AutoStartCallout");
      // Changing backslashes to forward slashes keeps a Windows path such as a\b.wav from holding
      // a JSON backslash escape inside the string.
      calloutStr = calloutStr.Replace("~", "\"");
      calloutStr = calloutStr.Replace(@"\", "/");

      // A parse result that is not a list becomes null through the as-cast, and the ?? below
      // treats it as empty. Entries that are not objects are skipped.
      List<Object> tmpList = HCJSON.parseJSONString(calloutStr) as List<Object>;
      autoStartCallouts_ = new List<RaceConfig.RaceCallout>();

      foreach (Object obj in tmpList ?? new List<Object>())
      {
        Hashtable value = obj as Hashtable;
        if (value != null)
        {
          // The (double) unboxing needs the parser to return the time as a double. A missing time
          // unboxes null and throws; InitFromDB catches that exception, but PostLoad does not.
          autoStartCallouts_.Add(new RaceConfig.RaceCallout(startDir_,
                                                         value["uri"] as String,
                                                         (double)value["time"]));
        }
      }

      // Load heatCallouts_ from row
      calloutStr = Database.RowKeyToString(row, "HeatCallout");
      calloutStr = calloutStr.Replace("~", "\"");
      calloutStr = calloutStr.Replace(@"\", "/");

      tmpList = HCJSON.parseJSONString(calloutStr) as List<Object>;
      heatCallouts_ = new List<RaceConfig.RaceCallout>();

      foreach (Object obj in tmpList ?? new List<Object>())
      {
        Hashtable value = obj as Hashtable;
        if (value != null)
        {
          heatCallouts_.Add(new RaceConfig.RaceCallout(startDir_,
                                                         value["uri"] as String,
                                                         (double)value["time"]));
        }
      }
    }

    // If we are reloading this DB after a save, load it back up
    public void PostLoad(Database db, bool loadAudio)
    {
      // A restored object needs its database supplied again. startDir_ is taken from the install
      // directory, not the restored value, so audio and track lookups get the current installation
      // path.
      db_ = db;
      startDir_ = App.GetInstallDirectory();

      DataSet ds;
      // Uses the raceId_ kept in the restored object. If no race row is returned, the track and
      // callouts keep their restored values, and only the sounds, lane markers and stats are
      // refreshed.
      if (db_.GetRace(raceId_, out ds))
      {
        DataTable races = ds.Tables["Races"];
        DataRow row = races.Rows[0];

        long trackId = Database.RowKeyToLong(row, "TrackId");
        track_ = TrackModel.GetTrack(db_, startDir_, trackId);

        // Callouts are rebuilt only when asked, because each RaceCallout constructor creates an
        // audio resource.
        if (loadAudio)
        {
          SetupCallouts(row);
        }
      }

      if (loadAudio)
      {
        heatOverSound_ = IAudioCallout.Create(startDir_, heatOverAudioPath_, false);
        raceOverSound_ = IAudioCallout.Create(startDir_, raceOverAudioPath_, false);
        yellowFlagSound_ = IAudioCallout.Create(startDir_, yellowFlagAudioPath_, false);
      }

      SetupDigital();
      // Reloads the record holders for the same raceId_. GetStats has its own catch, which nulls
      // them on failure.
      GetStats();
    }

    // Init from DB
    private void InitFromDB(long raceId)
    {
      // Everything is read inside one try, so any exception, such as a failed cast of a parsed
      // list entry, goes to the catch below. That catch marks the race unloaded and keeps the
      // fields already assigned.
      try
      {
        DataSet ds;
        // Only the first row of the Races table is used. If GetRace returns false nothing is
        // assigned and raceId_ keeps its earlier value, which in the loading constructor is 0.
        if (db_.GetRace(raceId, out ds))
        {
          DataTable races = ds.Tables["Races"];
          DataRow row = races.Rows[0];

          // raceId_ is set first, so that GetStats, which is called further down, looks up the
          // records for this race.
          raceId_ = Database.RowKeyToLong(row, "RaceId");
          raceFilter_ = Database.RowKeyToString(row, "Filter");
          raceName_ = Database.RowKeyToString(row, "Name");
          maxTime_ = (int)Database.RowKeyToLong(row, "MaxTime");
          maxLaps_ = (int)Database.RowKeyToLong(row, "MaxLaps");
          // Flags are stored as integers, and any nonzero value reads as true.
          allowFinish_ = (int)Database.RowKeyToLong(row, "AllowFinish") != 0;
          allowLapFinish_ = (int)Database.RowKeyToLong(row, "AllowLapFinish") != 0;
          allowLapFinishAutoSegment_ = (int)Database.RowKeyToLong(row, "AllowLapFinishAutoSegment") != 0;
          noFinishAutoSegment_ = (int)Database.RowKeyToLong(row, "NoFinishAutoSegment") != 0;
          driftTime_ = Database.RowKeyToDouble(row, "DriftTime");

          cnl_.InitFromDb(row);
          tireWear_.InitFromDb(row);
          safetyCar_.InitFromDb(row);

          raceDayXAML_ = Database.RowKeyToString(row, "RaceDayXAML");
          xamlShowImages_ = (int)Database.RowKeyToLong(row, "XamlShowImages") != 0;
          xamlSortHeats_ = (int)Database.RowKeyToLong(row, "XamlSortHeat") != 0;
          raceStartXAML_ = Database.RowKeyToString(row, "RaceStartXAML");
          startDelay_ = (int)Database.RowKeyToLong(row, "StartDelay");
          startRandomDelay_ = Database.RowKeyToDouble(row, "StartRandomDelay");
          restartXAML_ = Database.RowKeyToString(row, "RestartXAML");
          restartDelay_ = (int)Database.RowKeyToLong(row, "RestartDelay");
          restartRandomDelay_ = Database.RowKeyToDouble(row, "RestartRandomDelay");
          // YellowFlagDelay is read from the CallbuttonDelay column.
          yellowFlagDelay_ = Database.RowKeyToDouble(row, "CallbuttonDelay");
          heatAutoAdvanceTime_ = (int)Database.RowKeyToLong(row, "HeatAutoAdvanceTime");
          heatAutoStartTime_ = (int)Database.RowKeyToLong(row, "HeatAutoStartTime");
          heatAutoAdvanceWarmupTime_ = (int)Database.RowKeyToLong(row, "HeatAutoAdvanceWarmupTime");
          heatAutoStartWarmupTime_ = (int)Database.RowKeyToLong(row, "HeatAutoStartWarmupTime");

          hotStart_ = (int)Database.RowKeyToLong(row, "HotStart") != 0;
          startBehind_ = (int)Database.RowKeyToLong(row, "StartBehind") != 0;
          startCurrent_ = (int)Database.RowKeyToLong(row, "StartCurrent") != 0;
          allowGhosts_ = (int)Database.RowKeyToLong(row, "AllowGhosts") != 0;
          falseStartRestart_ = (int)Database.RowKeyToLong(row, "FalseStartRestart") != 0;
          falseStartPenalty_ = Database.RowKeyToDouble(row, "FalseStart");
          falseStartTimePenalty_ = Database.RowKeyToDouble(row, "FalseStartTime");

          rankLap_ = (int)Database.RowKeyToLong(row, "RankLap") != 0;
          rankFastestLap_ = (int)Database.RowKeyToLong(row, "RankFastestLap") != 0;
          rankTotalTime_ = (int)Database.RowKeyToLong(row, "RankTotalTime") != 0;
          overallAccumulate_ = (int)Database.RowKeyToLong(row, "OverallAccumulate") != 0;
          overallLapCarryOverPCT_ = Database.RowKeyToDouble(row, "OverallLapCarryOver");
          heatTiebreaker_ = (int)Database.RowKeyToLong(row, "HeatTiebreaker");
          overallTiebreaker_ = (int)Database.RowKeyToLong(row, "OverallTiebreaker");

          adjustDriftLap_ = (int)Database.RowKeyToLong(row, "AdjustDriftLap") != 0;

          overallScore_ = (int)Database.RowKeyToLong(row, "OverallScore") != 0;
          // Score tables are JSON arrays of numbers. Each entry must come back from the parser as
          // a double and is truncated to int, so 6.5 becomes 6. Text that does not parse to an
          // array leaves the list empty, while an entry of another type throws into the catch.
          overallScoreListStr_ = Database.RowKeyToString(row, "OverallScoreTable").ToString();
          overallScoreList_ = new List<int>();

          List<Object> tmpList = HCJSON.parseJSONString(overallScoreListStr_) as List<Object>;
          if (tmpList != null)
          {
            for (int i = 0; i < tmpList.Count; ++i)
            {
              overallScoreList_.Add((int)(double)tmpList[i]);
            }
          }

          overallScoreLapBonus_ = (int)Database.RowKeyToLong(row, "OverallScoreLapBonus");
          // GetAnalogSetup is Conditional on WITH_ANALOG. Unless that symbol is defined, this call
          // is removed, and the lane-lap bonus, one-bonus-per-driver and team fields keep their
          // defaults.
          GetAnalogSetup(row);

          overallScoreHeatLapBonus_ = (int)Database.RowKeyToLong(row, "OverallScoreHeatLapBonus");

          overallStepUp_ = (int)Database.RowKeyToLong(row, "OverallStepUp") != 0;
          reverseHeats_ = (int)Database.RowKeyToLong(row, "ReverseHeats") != 0;

          seasonLapCarryOverPCT_ = Database.RowKeyToDouble(row, "SeasonLapCarryOver");
          seasonScoreListStr_ = Database.RowKeyToString(row, "SeasonScoreTable").ToString();
          seasonScoreList_ = new List<int>();
          tmpList = HCJSON.parseJSONString(seasonScoreListStr_) as List<Object>;
          if (tmpList != null)
          {
            for (int i = 0; i < tmpList.Count; ++i)
            {
              seasonScoreList_.Add((int)(double)tmpList[i]);
            }
          }
          seasonHeatScoreListStr_ = Database.RowKeyToString(row, "SeasonHeatScoreTable").ToString();
          seasonHeatScoreList_ = new List<int>();
          tmpList = HCJSON.parseJSONString(seasonHeatScoreListStr_) as List<Object>;
          if (tmpList != null)
          {
            for (int i = 0; i < tmpList.Count; ++i)
            {
              seasonHeatScoreList_.Add((int)(double)tmpList[i]);
            }
          }

          seasonScoreLapBonus_ = (int)Database.RowKeyToLong(row, "SeasonScoreLapBonus");
          seasonScoreHeatLapBonus_ = (int)Database.RowKeyToLong(row, "SeasonScoreHeatLapBonus");

          // LED BONUS
          bonusLedOverallLaps_ = (int)Database.RowKeyToLong(row, "BonusLedOverallLaps");
          bonusMostOverallLed_ = (int)Database.RowKeyToLong(row, "BonusMostOverallLed");
          bonusLedHeatLaps_ = (int)Database.RowKeyToLong(row, "BonusLedHeatLaps");
          bonusMostHeatLed_ = (int)Database.RowKeyToLong(row, "BonusMostHeatLed");
          seasonBonusLedOverallLaps_ = (int)Database.RowKeyToLong(row, "SeasonBonusLedOverallLaps");
          seasonBonusMostOverallLed_ = (int)Database.RowKeyToLong(row, "SeasonBonusMostOverallLed");
          seasonBonusLedHeatLaps_ = (int)Database.RowKeyToLong(row, "SeasonBonusLedHeatLaps");
          seasonBonusMostHeatLed_ = (int)Database.RowKeyToLong(row, "SeasonBonusMostHeatLed");

          rotationType_ = (int)Database.RowKeyToLong(row, "RotationType");
          repeatCount_ = (int)Database.RowKeyToLong(row, "RepeatHeatCount");

          // The file list gets the same ~ and backslash rewriting as the callouts. The foreach
          // needs a non-null list whose entries are strings; otherwise it throws into the catch
          // below.
          string customFilesStr = Database.RowKeyToString(row, "CustomRotationFiles");
          customFilesStr = customFilesStr.Replace("~", "\"");
          customFilesStr = customFilesStr.Replace(@"\", "/");

          List<Object> tmpCustomList = HCJSON.parseJSONString(customFilesStr) as List<Object>;
          customHeatFiles_ = new List<string>();
          foreach (string s in tmpCustomList)
          {
            customHeatFiles_.Add(s);
          }

          String sequenceStr = Database.RowKeyToString(row, "CustomSequence");
          // Goes through the CustomSequenceStr setter, which swallows its own parse errors. A bad
          // sequence then leaves an empty or partial list instead of failing the whole load.
          CustomSequenceStr = sequenceStr;

          // Callouts are loaded here with startDir_ already set by the constructor, and their
          // audio resources are created from that directory.
          SetupCallouts(row);

          stepUpCount_ = (int)Database.RowKeyToLong(row, "NumToStepUp");

          long trackId = Database.RowKeyToLong(row, "TrackId");
          track_ = TrackModel.GetTrack(db_, startDir_, trackId);

          groupUse_ = (int)Database.RowKeyToLong(row, "GroupUse") != 0;
          // Two columns differ from the property names: GroupMaxGroups comes from GroupAdvance,
          // and GroupRotateHeats comes from GroupSort.
          groupMaxGroups_ = (int)Database.RowKeyToLong(row, "GroupAdvance");
          groupMinAdvancing_ = (int)Database.RowKeyToLong(row, "GroupMinAdvance");
          groupBalanceSeeds_ = (int)Database.RowKeyToLong(row, "GroupBalance") != 0;
          groupEmptyLanes_ = (int)Database.RowKeyToLong(row, "GroupEmpty") != 0;
          groupForceMultiple_ = (int)Database.RowKeyToLong(row, "GroupForceMultiple") != 0;
          groupRotateHeats_ = (int)Database.RowKeyToLong(row, "GroupSort") != 0;

          dropHeats_ = (int)Database.RowKeyToLong(row, "DropHeats");

          perfSelfUpURI_ = Database.RowKeyToString(row, "PerfSelfUpURI");
          perfSelfEvenURI_ = Database.RowKeyToString(row, "PerfSelfEvenURI");
          perfSelfDownURI_ = Database.RowKeyToString(row, "PerfSelfDownURI");
          perfHeatUpURI_ = Database.RowKeyToString(row, "PerfHeatUpURI");
          perfHeatEvenURI_ = Database.RowKeyToString(row, "PerfHeatEvenURI");
          perfHeatDownURI_ = Database.RowKeyToString(row, "PerfHeatDownURI");
          perfTrackUpURI_ = Database.RowKeyToString(row, "PerfTrackRecordUpURI");
          perfTrackEvenURI_ = Database.RowKeyToString(row, "PerfTrackRecordEvenURI");
          perfTrackDownURI_ = Database.RowKeyToString(row, "PerfTrackRecordDownURI");
          driftLapURI_ = Database.RowKeyToString(row, "DriftLapURI");
          minLapTime_ = Database.RowKeyToDouble(row, "MinLapTime");
          breakoutTime_ = Database.RowKeyToDouble(row, "BreakoutTime");
          breakoutPartialLaps_ = (int)Database.RowKeyToLong(row, "BreakoutPartialLaps");

          bestPerformance_ = Database.RowKeyToDouble(row, "BestPerformance");

          audioPracticeBestLapPrefix_ = Database.RowKeyToString(row, "PracticeBestLapPrefix");
          audioPracticeLap_ = Database.RowKeyToString(row, "PracticeLap");
          audioStartPrefix_ = Database.RowKeyToString(row, "AudioStartCountdownPrefix");

          heatOverAudioPath_ = Database.RowKeyToString(row, "HeatOverSoundURI");
          raceOverAudioPath_ = Database.RowKeyToString(row, "RaceOverSoundURI");
          yellowFlagAudioPath_ = Database.RowKeyToString(row, "YellowFlagSoundURI");

          redStartFlagImage_ = Database.RowKeyToString(row, "RedStartFlagImageURI");
          yellowStartFlagImage_ = Database.RowKeyToString(row, "YellowStartFlagImageURI");
          greenStartFlagImage_ = Database.RowKeyToString(row, "GreenStartFlagImageURI");
          redFlagImage_ = Database.RowKeyToString(row, "RedFlagImageURI");
          blackFlagImage_ = Database.RowKeyToString(row, "BlackFlagImageURI");
          yellowFlagImage_ = Database.RowKeyToString(row, "YellowFlagImageURI");
          greenFlagImage_ = Database.RowKeyToString(row, "GreenFlagImageURI");
          autoRestartFlagImage_ = Database.RowKeyToString(row, "AutoRestartFlagImageURI");
          whiteFlagImage_ = Database.RowKeyToString(row, "WhiteFlagImageURI");
          checkeredFlagImage_ = Database.RowKeyToString(row, "CheckeredFlagImageURI");

          // Called mid-load. GetStats catches its own errors, so a missing or malformed records
          // row nulls the record holders without stopping the rest of InitFromDB.
          GetStats();

          fuelUse_ = (int)Database.RowKeyToLong(row, "FuelUse") != 0;
          int fuelType = (int)Database.RowKeyToLong(row, "FuelType");
          // The stored integer is cast straight to FuelCurveType, and an enum cast does not check
          // that the value is a defined member.
          fuelType_ = (FuelCurveType)fuelType;
          fuelReset_ = (int)Database.RowKeyToLong(row, "FuelReset") != 0;
          // FuelEndHeat is read from the FuelEndRace column; the digital flag below likewise comes
          // from FuelDigitalEndRace.
          fuelEndHeat_ = (int)Database.RowKeyToLong(row, "FuelEndRace") != 0;
          fuelMaxLapTime_ = Database.RowKeyToDouble(row, "FuelLapTime");
          fuelMaxPerLap_ = Database.RowKeyToDouble(row, "FuelUsePerLap");
          fuelPitDelay_ = Database.RowKeyToDouble(row, "FuelPitStartDelay");
          fuelPitDelayMax_ = Database.RowKeyToDouble(row, "FuelPitStartDelayMax");
          fuelCapacity_ = Database.RowKeyToDouble(row, "FuelCapacity");
          fuelRefuelRate_ = Database.RowKeyToDouble(row, "FuelRefuelRate");
          fuelStartLevel_ = Database.RowKeyToDouble(row, "FuelStartLevel");

          fuelDigitalUse_ = (int)Database.RowKeyToLong(row, "FuelDigitalUse") != 0;
          int fuelDigitalType = (int)Database.RowKeyToLong(row, "FuelDigitalType");
          fuelDigitalType_ = (FuelCurveType)fuelDigitalType;
          fuelDigitalReset_ = (int)Database.RowKeyToLong(row, "FuelDigitalReset") != 0;
          fuelDigitalEndHeat_ = (int)Database.RowKeyToLong(row, "FuelDigitalEndRace") != 0;
          fuelDigitalUsage_ = Database.RowKeyToDouble(row, "FuelDigitalUsage");
          fuelDigitalPitDelay_ = Database.RowKeyToDouble(row, "FuelDigitalPitStartDelay");
          fuelDigitalPitDelayMax_ = Database.RowKeyToDouble(row, "FuelDigitalPitStartDelayMax");
          fuelDigitalCapacity_ = Database.RowKeyToDouble(row, "FuelDigitalCapacity");
          fuelDigitalRefuelRate_ = Database.RowKeyToDouble(row, "FuelDigitalRefuelRate");
          fuelDigitalStartLevel_ = Database.RowKeyToDouble(row, "FuelDigitalStartLevel");
          fuelDigitalMaxSpeedPCT_ = Database.RowKeyToDouble(row, "FuelDigitalMaxSpeedPCT");
          fuelDigitalMaxThrottleLossPCT_ = Database.RowKeyToDouble(row, "FuelDigitalMaxThrottleLossPCT");
          pitThrottlePCT_ = Database.RowKeyToDouble(row, "PitThrottlePCT");
          fuelOofThrottlePCT_ = Database.RowKeyToDouble(row, "FuelOofThrottlePCT");
          fuelIndicatorPrefixURI_ = Database.RowKeyToString(row, "FuelIndicatorPrefixURI");
          pitAnywhere_ = (int)Database.RowKeyToLong(row, "PitAnywhere") != 0;

          //crash n learn
          blackFlagPenaltyType_ = (int)Database.RowKeyToLong(row, "BlackFlagPenaltyType");
          blackFlagTime_ = Database.RowKeyToDouble(row, "BlackFlagTime");
          blackFlagFalseStartPenaltyType_ = (int)Database.RowKeyToLong(row, "BlackFlagFalseStartPenaltyType");
          blackFlagFalseStartTime_ = Database.RowKeyToDouble(row, "BlackFlagFalseStartTime");
          blackFlagLapTolerance_ = (int)Database.RowKeyToLong(row, "BlackFlagLapTolerance");
          blackFlagFalseStartLapTolerance_ = (int)Database.RowKeyToLong(row, "BlackFlagFalseStartLapTolerance");
          blackFlagDQLapPenalty_ = Database.RowKeyToDouble(row, "BlackFlagDQLapPenalty");
          blackFlagDQTimePenalty_ = Database.RowKeyToDouble(row, "BlackFlagDQTimePenalty");
          blackFlagPitThrottlePCT_ = Database.RowKeyToDouble(row, "BlackFlagPitThrottlePCT");
          blackFlagYellowFlagPCT_ = Database.RowKeyToDouble(row, "BlackFlagYellowFlagThrottlePCT");

          // The indicator prefix is read from the BlackFlagMeterPrefixURI column, not a column
          // named like the property.
          blackFlagIndicatorPrefixURI_ = Database.RowKeyToString(row, "BlackFlagMeterPrefixURI");
          blackFlagYellowFlagPCT_ = Database.RowKeyToDouble(row, "BlackFlagYellowFlagThrottlePCT");
          blackFlagAutoControlRacingYellow_ = (int)Database.RowKeyToLong(row, "BlackFlagAutoControlRacingYellow") != 0;
          blackFlagDelay_ = Database.RowKeyToDouble(row, "BlackFlagDelay");
          falseStartThrottlePCT_ = Database.RowKeyToDouble(row, "FalseStartThrottlePCT");
        }
      }
      catch
      {
        // Only these two fields are reset. Fields assigned before the failure keep their loaded
        // values, the rest keep their defaults, and Init then returns false because raceId_ is 0.
        raceId_ = 0;
        track_ = null;
      }
    }

    /// <summary>
    /// Reads the team settings and the per-lane and one-bonus-per-driver scoring columns. Because
    /// the method is Conditional on WITH_ANALOG, its call in InitFromDB compiles only when that
    /// symbol is defined.
    /// </summary>
    [Conditional("WITH_ANALOG")]
    private void GetAnalogSetup(DataRow row)
    {
      overallScoreLaneLapBonus_ = (int)Database.RowKeyToLong(row, "OverallScoreLaneLapBonus");
      overallOneBonus_ = (int)Database.RowKeyToLong(row, "OverallOneBonusPerDriver") != 0;
      seasonScoreLaneLapBonus_ = (int)Database.RowKeyToLong(row, "SeasonScoreLaneLapBonus");
      seasonOneBonus_ = (int)Database.RowKeyToLong(row, "SeasonOneBonusPerDriver") != 0;

      teamUse_ = (int)Database.RowKeyToLong(row, "UseTeams") != 0;
      teamCount_ = (int)Database.RowKeyToLong(row, "NumTeams");
      teamBalance_ = (int)Database.RowKeyToLong(row, "BalanceTeams") != 0;
    }
    /// <summary>
    /// Loads the lap, score and per-lane lap records for raceId_ from the first row of the records
    /// table, where each column holds JSON text. ds is used whatever GetRaceRecords returns, so an
    /// absent row makes the indexing throw. Any exception sets all three holders to null. A lane
    /// list that parses to null gives an empty list instead.
    /// </summary>
    public void GetStats()
    {
      try
      {
        DataSet ds;
        db_.GetRaceRecords(raceId_, out ds);

        string dataStr = Database.RowKeyToString(ds.Tables[0].Rows[0], "RecordLapTime");
        Hashtable dataObj = (Hashtable)HCJSON.parseJSONString(dataStr);
        recordLap_ = RaceOveralRecordHolder.FromJSONObject(dataObj);

        dataStr = Database.RowKeyToString(ds.Tables[0].Rows[0], "RecordScore");
        dataObj = (Hashtable)HCJSON.parseJSONString(dataStr);
        recordScore_ = RaceOveralRecordHolder.FromJSONObject(dataObj);

        dataStr = Database.RowKeyToString(ds.Tables[0].Rows[0], "RecordLaneLapTimes");
        List<Object> dataList = (List<Object>)HCJSON.parseJSONString(dataStr);
        recordLaneLaps_ = new List<RaceOveralRecordHolder>();
        if (dataList != null)
        {
          // Each list entry is cast to Hashtable. An entry of another type throws, and the catch
          // then clears all three records, including the two already read above.
          foreach (Hashtable data in dataList)
          {
            recordLaneLaps_.Add(RaceOveralRecordHolder.FromJSONObject(data));
          }
        }
      }
      catch
      {
        recordLap_ = null;
        recordScore_ = null;
        recordLaneLaps_ = null;
      }
    }
    /// <summary>
    /// Can be null: the new-race constructor never calls GetStats, and a failed GetStats clears the
    /// record holders.
    /// </summary>
    public RaceOveralRecordHolder RecordLap
    {
      get { return recordLap_; }
    }
    public List<RaceOveralRecordHolder> RecordLaneLaps
    {
      get { return recordLaneLaps_; }
    }
    public RaceOveralRecordHolder RecordScore
    {
      get { return recordScore_; }
    }
    /// <summary>
    /// Serializes callouts in the stored form that SetupCallouts reads back, with ~ for each double
    /// quote. The time uses the invariant culture, so a decimal point is written whatever the
    /// locale. Example: one callout with Uri x.wav and Time 2.5 gives [{~uri~:~x.wav~,~time~:2.5}],
    /// and an empty list gives []. The Uri is inserted as it is.
    /// </summary>
    private String GetCalloutJSON(List<RaceConfig.RaceCallout> callouts)
    {
      String ret = "[";

      for (int i = 0; i < callouts.Count; ++i)
      {
        if (i != 0)
          ret += ",";

        ret += "{~uri~:~" +
        callouts[i].Uri +
        "~," +
        "~time~:" +
        callouts[i].Time.ToString(System.Globalization.CultureInfo.InvariantCulture) +
        "}";
      }
      ret += "]";

      return ret;
    }
    /// <summary>
    /// Writes the sequence as a JSON array without spaces, so 1,2,3,4 gives [1,2,3,4], and a null
    /// or empty sequence gives []. The CustomSequenceStr getter returns this text, and its setter
    /// parses it back.
    /// </summary>
    public String GetCustomSequenceString()
    {
      String ret = "[";

      if (CustomSequence != null)
      {
        for (int i = 0; i < CustomSequence.Count; ++i)
        {
          if (i != 0)
            ret += ",";
          ret += CustomSequence[i].ToString();
        }
      }
      ret += "]";

      return ret;
    }
    /// <summary>
    /// Quotes each file name with ~ and turns backslashes into forward slashes, so heats\a.txt
    /// gives [~heats/a.txt~]. InitFromDB later turns ~ back into double quotes. Unlike
    /// GetCustomSequenceString, this needs CustomHeatFiles to be non-null.
    /// </summary>
    private String GetCustomHeatsString()
    {
      String ret = "[";

      for (int i = 0; i < CustomHeatFiles.Count; ++i)
      {
        if (i != 0)
          ret += ",";
        ret += "~" + CustomHeatFiles[i] + "~";
      }
      ret += "]";
      ret = ret.Replace(@"\", "/");
      return ret;
    }

    /// <summary>
    /// Inserts a new race row from the current settings through AddRace and returns its result.
    /// Booleans go in as 1 or 0, lists as the ~-quoted strings built above, and the sub-configs as
    /// objects. Many adjacent arguments share a type, so a swapped pair would still compile; the
    /// order must match AddRace's parameters exactly. raceId_ is not changed here.
    /// </summary>
    public bool Create()
    {
      // FuelAnalogUse always reads false, so analog fuel use is stored as 0. The season carry-over
      // goes in as the raw field rather than through the property, which would divide it by 100.
      return db_.AddRace(RaceName,
                  Track.Id,
                  RotationType,
                  GetCustomHeatsString(),
                  GetCustomSequenceString(),
                  StepUpCount,
                  RaceFilter,
                  RankLap ? 1 : 0,
                  RankFastestLap ? 1 : 0,
                  RankTotalTime ? 1 : 0,
                  OverallAccumulate ? 1 : 0,
                  OverallScore ? 1 : 0,
                  OverallLapCarryOverPCT,
                  StepUp ? 1 : 0,
                  OverallScoreListStr,
                  OverallScoreLapBonus,
                  OverallScoreLaneLapBonus,
                  OverallScoreHeatLapBonus,
                  MaxLaps,
                  MaxTime,
                  AllowFinish ? 1 : 0,
                  AllowLapFinish ? 1 : 0,
                  AllowLapFinishAutoSegment ? 1 : 0,
                  NoFinishAutoSegment ? 1 : 0,
                  DriftTime,
                  YellowFlagDelay,
                  HeatAutoAdvanceTime,
                  HeatAutoStartTime,
                  HeatAutoAdvanceWarmupTime,
                  HeatAutoStartWarmupTime,
                  RaceDayXAML,
                  RaceStartXAML,
                  StartDelay,
                  StartRandomDelay,
                  RestartXAML,
                  RestartDelay,
                  RestartRandomDelay,
                  HotStart ? 1 : 0,
                  FalseStartRestart ? 1 : 0,
                  StartBehind ? 1 : 0,
                  StartCurrent ? 1 : 0,
                  FalseStartPenalty,
                  FalseStartTimePenalty,
                  GroupUse ? 1 : 0,
                  GroupMaxGroups,
                  GroupMinAdvancing,
                  GroupBalanceSeeds ? 1 : 0,
                  GroupEmptyLanes ? 1 : 0,
                  GroupForceMultiple ? 1 : 0,
                  GroupRotateHeats ? 1 : 0,
                  DropHeats,
                  PerfSelfUpURI,
                  PerfSelfEvenURI,
                  PerfSelfDownURI,
                  PerfHeatUpURI,
                  PerfHeatEvenURI,
                  PerfHeatDownURI,
                  PerfTrackUpURI,
                  PerfTrackEvenURI,
                  PerfTrackDownURI,
                  DriftLapURI,
                  MinLapTime,
                  GetCalloutJSON(AutoStartCallouts),
                  GetCalloutJSON(HeatCallouts),
                  RedStartFlagImage, YellowStartFlagImage, GreenStartFlagImage,
                  RedFlagImage, BlackFlagImage, YellowFlagImage, GreenFlagImage, AutoRestartFlagImage, WhiteFlagImage, CheckeredFlagImage,
                  AudioPracticeBestLapPrefix, AudioPracticeLap, AudioStartPrefix,
                  HeatOverAudioPath, RaceOverAudioPath, YellowFlagAudioPath,
                  TeamUse ? 1 : 0,
                  TeamCount,
                  TeamBalance ? 1 : 0,
                  FuelAnalogUse ? 1 : 0, FuelAnalogType, FuelAnalogReset ? 1 : 0,
                  FuelAnalogCapacity, FuelAnalogRefuelRate,
                  FuelAnalogEndHeat ? 1 : 0,
                  FuelAnalogPitStartDelayMin, FuelAnalogPitStartDelayMax, FuelAnalogStartLevel, FuelAnalogMaxLapTime, FuelAnalogMaxPerLap,
                  FuelIndicatorPrefixURI,
                  XamlShowImages ? 1 : 0,
                  XamlSortHeats ? 1 : 0,
                  RepeatHeatsCount,
                  OverallOneBonusPer ? 1 : 0, seasonLapCarryOverPCT_,
                      SeasonScoreListStr, SeasonHeatScoreListStr, SeasonScoreLapBonus,
                      SeasonScoreLaneLapBonus, SeasonScoreHeatLapBonus, SeasonOneBonusPer ? 1 : 0,
                      AdjustDriftLap ? 1 : 0,
                      FuelDigitalUse ? 1 : 0, FuelDigitalType, FuelDigitalReset ? 1 : 0,
                      FuelDigitalCapacity, FuelDigitalRefuelRate,
                      FuelDigitalEndHeat ? 1 : 0,
                      FuelDigitalPitStartDelayMin, FuelDigitalPitStartDelayMax, FuelDigitalStartLevel,
                      FuelDigitalUsage, FuelDigitalMaxSpeedPCT, FuelDigitalMaxThrottleLossPCT, FuelOofThrottlePCT,

                      // crash n learn
                      BlackFlagPenaltyType, BlackFlagTime, BlackFlagFalseStartPenaltyType, BlackFlagFalseStartTime, BlackFlagLapTolerance,
                      BlackFlagFalseStartLapTolerance, BlackFlagDQLapPenalty, BlackFlagDQTimePenalty, BlackFlagPitThrottlePCT,
                      BlackFlagIndicatorPrefixURI, BlackFlagYellowFlagThrottlePCT, BlackFlagAutoControlRacingYellow ? 1 : 0, BlackFlagDelay,
                      PitThrottlePCT, FalseStartThrottlePCT, AddGhostCars ? 1 : 0,
                      BonusLedOverallLaps, BonusMostOverallLed, BonusLedHeatLaps, BonusMostHeatLed,
                      SeasonBonusLedOverallLaps, SeasonBonusMostOverallLed, SeasonBonusLedHeatLaps, SeasonBonusMostHeatLed,
                      BreakoutTime, BreakoutPartialLaps, cnl_, tireWear_, safetyCar_, ReverseHeats ? 1 : 0,
                      HeatTiebreaker, OverallTiebreaker, PitAnywhere ? 1 : 0);
    }
    /// <summary>
    /// Attaches the roster, group layout and heat list by reference, so changes made here show in
    /// the caller's lists and the other way round. Returns true only when raceId_ is nonzero,
    /// meaning the config came from a race row that loaded without error. A new-race config returns
    /// false even though its lists were attached.
    /// </summary>
    public bool Init(List<RaceParticpant> driverList,
                     List<int> groups,
                     int groupExtras,
                     int groupMax,
                     List<HeatModel> heatList)
    {
      driverList_ = driverList;
      groupList_ = groups;
      groupExtras_ = groupExtras;
      groupMax_ = groupMax;
      heatList_ = heatList;

      // So we gotta handle ghost cars already in the list (that already fit the settings for Ghost Cars) + ghost cars they have to fill in with
      // Now update the roster and heat lists to match

      if (allowGhosts_)
      {
        // Ghost cars fill only single-lane and solo-any-lane rotations. Under other rotation
        // types, empty slots stay as they are.
        if (rotationType_ == ManageHeat.SINGLE_LANE_ ||
            rotationType_ == ManageHeat.SOLO_ANY_LANE_)
        {
          // As each ghost car is found, unavailable it from the list of ghost cars
          DriverModelView cars = new DriverModelView(db_);
          // Each rostered driver is marked used first, so that none of them can be picked as a
          // ghost car.
          foreach (RaceParticpant driverSel in driverList)
          {
            cars.UseDriver(driverSel.Driver.DriverId, null);
          }

          // Walks every heat slot in order. A slot whose driver id is 0 counts as empty and gets
          // the first available driver with a nonzero GhostCarType.
          foreach (HeatModel heatSel in heatList_)
          {
            for (int i = 0; i < heatSel.Drivers.Length; ++i)
            {
              if (heatSel.Drivers[i].Driver.Driver.DriverId == 0)
              {
                // The available set is fetched again for each empty slot, after the previous pick
                // has been marked used by its index.
                DataSet ds = cars.AvailableDrivers;
                for (int j = 0; j < ds.Tables[0].Rows.Count; j++)
                {
                  int tmpId = (int)Database.RowKeyToLong(ds.Tables[0].Rows[j], "DriverId");
                  // Negative ids are skipped. A DriverModel is constructed for each candidate row
                  // until one qualifies.
                  if (tmpId >= 0)
                  {
                    DriverModel tmpDriver = new DriverModel(db_, startDir_, tmpId, "GhostCar Error");
                    if (tmpDriver.GhostCarType != 0)
                    {
                      cars.UseDriverByIndex(j, -1);
                      // The new participant is numbered one past the current roster size, so it
                      // gets 6 when there are five drivers. It is appended to the roster before it
                      // is placed in the slot, and break then moves on to the next slot. If no
                      // candidate qualifies, the slot stays empty.
                      RaceParticpant particpant = new RaceParticpant(tmpDriver, null, driverList_.Count + 1);
                      driverList_.Add(particpant);

                      heatSel.Drivers[i].Driver = particpant;

                      break;
                    }
                  }
                }
              }
            }
          }
        }
      }

      if (raceId_ != 0)
        return true;

      return false;
    }

    public List<RaceParticpant> Drivers
    {
      get { return driverList_; }
      set { driverList_ = value; }
    }
    public int GroupMax
    {
      get { return groupMax_; }
      set { groupMax_ = value; }
    }
    public int GroupExtras
    {
      get { return groupExtras_; }
      set { groupExtras_ = value; }
    }
    public List<int> Groups
    {
      get { return groupList_; }
      set { groupList_ = value; }
    }
    // Custom ------------------
    public List<String> CustomHeatFiles
    {
      get { return customHeatFiles_; }
    }
    /// <summary>
    /// CustomHeatFiles returns this live list. Add allows duplicates, while Remove takes out only
    /// the first equal entry and does nothing when the file is absent.
    /// </summary>
    public void AddCustomFile(String file)
    {
      customHeatFiles_.Add(file);
    }
    public void RemoveCustomFile(String file)
    {
      customHeatFiles_.Remove(file);
    }

    public String CustomSequenceStr
    {
      get { return GetCustomSequenceString(); }
      // Always starts a fresh list, then adds each parsed number truncated to int, as long as the
      // parser returns numbers as doubles, which the foreach cast needs. Errors are swallowed:
      // unparsable text leaves an empty sequence, and a bad entry partway, as in [3,1,"x"], keeps
      // only the numbers before it.
      set
      {
        customSequence_ = new List<int>();
        try
        {
          List<Object> tmpList = HCJSON.parseJSONString(value) as List<Object>;
          if (tmpList != null)
          {
            foreach (double num in tmpList)
            {
              customSequence_.Add((int)num);
            }
          }
        }
        catch { }
      }
    }

    public List<int> CustomSequence
    {
      get { return customSequence_; }
    }

    public int RepeatHeatsCount
    {
      get { return repeatCount_; }
      set { repeatCount_ = value; }
    }
    public int RotationType
    {
      get { return rotationType_; }
      set { rotationType_ = value; }
    }

    /// <summary>
    /// Reads the roster count, so it throws until Init or the Drivers setter has supplied a list.
    /// </summary>
    public int NumDrivers
    {
      get { return driverList_.Count; }
    }
    public string RaceName
    {
      get { return raceName_; }
      set { raceName_ = value; }
    }
    public string RaceFilter
    {
      get { return raceFilter_; }
      set { raceFilter_ = value; }
    }
    public int MaxLaps
    {
      get { return maxLaps_; }
      set { maxLaps_ = value; }
    }
    public int MaxTime
    {
      get { return maxTime_; }
      set { maxTime_ = value; }
    }
    public int HeatAutoAdvanceTime
    {
      get { return heatAutoAdvanceTime_; }
      set { heatAutoAdvanceTime_ = value; }
    }
    public int HeatAutoStartTime
    {
      get { return heatAutoStartTime_; }
      set { heatAutoStartTime_ = value; }
    }
    public int HeatAutoAdvanceWarmupTime
    {
      get { return heatAutoAdvanceWarmupTime_; }
      set { heatAutoAdvanceWarmupTime_ = value; }
    }
    public int HeatAutoStartWarmupTime
    {
      get { return heatAutoStartWarmupTime_; }
      set { heatAutoStartWarmupTime_ = value; }
    }
    public TrackModel Track
    {
      get { return track_; }
      set { track_ = value; }
    }

    /// <summary>
    /// Read-only here, so Init is the only place that sets the heat list.
    /// </summary>
    public List<HeatModel> Heats
    {
      get { return heatList_; }
    }

    //----------------------------
    public bool AllowFinish
    {
      get { return allowFinish_; }
      set { allowFinish_ = value; }
    }
    public bool AllowLapFinish
    {
      get { return allowLapFinish_; }
      set { allowLapFinish_ = value; }
    }
    public bool AllowLapFinishAutoSegment
    {
      get { return allowLapFinishAutoSegment_; }
      set { allowLapFinishAutoSegment_ = value; }
    }
    public bool NoFinishAutoSegment
    {
      get { return noFinishAutoSegment_; }
      set { noFinishAutoSegment_ = value; }
    }
    public double DriftTime
    {
      get { return driftTime_; }
      set { driftTime_ = value; }
    }
    public string RaceDayXAML
    {
      get { return raceDayXAML_; }
      set { raceDayXAML_ = value; }
    }
    public bool XamlShowImages
    {
      get { return xamlShowImages_; }
      set { xamlShowImages_ = value; }
    }
    public bool XamlSortHeats
    {
      get { return xamlSortHeats_; }
      set { xamlSortHeats_ = value; }
    }
    public string RaceStartXAML
    {
      get { return raceStartXAML_; }
      set { raceStartXAML_ = value; }
    }
    public int StartDelay
    {
      get { return startDelay_; }
      set { startDelay_ = value; }
    }
    public double StartRandomDelay
    {
      get { return startRandomDelay_; }
      set { startRandomDelay_ = value; }
    }

    public string RestartXAML
    {
      get { return restartXAML_; }
      set { restartXAML_ = value; }
    }
    public int RestartDelay
    {
      get { return restartDelay_; }
      set { restartDelay_ = value; }
    }
    public double RestartRandomDelay
    {
      get { return restartRandomDelay_; }
      set { restartRandomDelay_ = value; }
    }
    public double YellowFlagDelay
    {
      get { return yellowFlagDelay_; }
      set { yellowFlagDelay_ = value; }
    }

    public bool StartBehind
    {
      get { return startBehind_; }
      set { startBehind_ = value; }
    }
    public bool StartCurrent
    {
      get { return startCurrent_; }
      set { startCurrent_ = value; }
    }
    /// <summary>
    /// Exposes allowGhosts_, the switch Init checks before it fills empty heat slots with ghost
    /// cars. Create stores it as 1 or 0.
    /// </summary>
    public bool AddGhostCars
    {
      get { return allowGhosts_; }
      set { allowGhosts_ = value; }
    }
    public bool HotStart
    {
      get { return hotStart_; }
      set { hotStart_ = value; }
    }
    public bool FalseStartRestart
    {
      get { return falseStartRestart_; }
      set { falseStartRestart_ = value; }
    }
    public double FalseStartPenalty
    {
      get { return falseStartPenalty_; }
      set { falseStartPenalty_ = value; }
    }
    public double FalseStartTimePenalty
    {
      get { return falseStartTimePenalty_; }
      set { falseStartTimePenalty_ = value; }
    }
    public bool ReverseHeats
    {
      get
      {
        return reverseHeats_;
      }
      set
      {
        reverseHeats_ = value;
      }
    }

    public bool StepUp
    {
      get { return overallStepUp_; }
      set { overallStepUp_ = value; }
    }
    public int StepUpCount
    {
      get { return stepUpCount_; }
      set { stepUpCount_ = value; }
    }

    /// <summary>
    /// Derives one code from the rank flags in fixed precedence: RankLap gives 0, otherwise
    /// RankFastestLap gives 1, otherwise 2. RankTotalTime is not consulted, so all flags false also
    /// gives 2, and RankLap wins when several flags are set.
    /// </summary>
    public int ScoringMethod
    {
      get
      {
        if (rankLap_)
        {
          return 0;
        }
        else if (rankFastestLap_)
        {
          return 1;
        }
        return 2;
      }
    }

    public int HeatTiebreaker
    {
      get { return heatTiebreaker_; }
      set { heatTiebreaker_ = value; }
    }
    public int OverallTiebreaker
    {
      get { return overallTiebreaker_; }
      set { overallTiebreaker_ = value; }
    }
    public bool RankLap
    {
      get { return rankLap_; }
      set { rankLap_ = value; }
    }
    public bool RankFastestLap
    {
      get { return rankFastestLap_; }
      set { rankFastestLap_ = value; }
    }
    public bool RankTotalTime
    {
      get { return rankTotalTime_; }
      set { rankTotalTime_ = value; }
    }
    public bool AdjustDriftLap
    {
      get { return adjustDriftLap_; }
      set { adjustDriftLap_ = value; }
    }
    public bool OverallScore
    {
      get { return overallScore_; }
      set { overallScore_ = value; }
    }
    public bool OverallAccumulate
    {
      get { return overallAccumulate_; }
      set { overallAccumulate_ = value; }
    }
    public string OverallScoreListStr
    {
      get { return overallScoreListStr_; }
      set { overallScoreListStr_ = value; }
    }
    public List<int> OverallScoreList
    {
      get { return overallScoreList_; }
      set { overallScoreList_ = value; }
    }
    public int OverallScoreLapBonus
    {
      get { return overallScoreLapBonus_; }
      set { overallScoreLapBonus_ = value; }
    }
    public int OverallScoreLaneLapBonus
    {
      get { return overallScoreLaneLapBonus_; }
      set { overallScoreLaneLapBonus_ = value; }
    }
    public int OverallScoreHeatLapBonus
    {
      get { return overallScoreHeatLapBonus_; }
      set { overallScoreHeatLapBonus_ = value; }
    }
    /// <summary>
    /// Returned exactly as stored, unlike SeasonLapCarryOverPCT, which scales its value by one
    /// hundredth.
    /// </summary>
    public double OverallLapCarryOverPCT
    {
      get { return overallLapCarryOverPCT_; }
      set { overallLapCarryOverPCT_ = value; }
    }
    public bool OverallOneBonusPer
    {
      get { return overallOneBonus_; }
      set { overallOneBonus_ = value; }
    }
    public string SeasonScoreListStr
    {
      get { return seasonScoreListStr_; }
      set { seasonScoreListStr_ = value; }
    }
    public string SeasonHeatScoreListStr
    {
      get { return seasonHeatScoreListStr_; }
      set { seasonHeatScoreListStr_ = value; }
    }
    public List<int> SeasonScoreList
    {
      get { return seasonScoreList_; }
      set { seasonScoreList_ = value; }
    }
    public List<int> SeasonHeatScoreList
    {
      get { return seasonHeatScoreList_; }
      set { seasonHeatScoreList_ = value; }
    }
    public int SeasonScoreLapBonus
    {
      get { return seasonScoreLapBonus_; }
      set { seasonScoreLapBonus_ = value; }
    }
    public int SeasonScoreLaneLapBonus
    {
      get { return seasonScoreLaneLapBonus_; }
      set { seasonScoreLaneLapBonus_ = value; }
    }
    public int SeasonScoreHeatLapBonus
    {
      get { return seasonScoreHeatLapBonus_; }
      set { seasonScoreHeatLapBonus_ = value; }
    }
    /// <summary>
    /// Reading divides the stored value by 100, so a stored 25 reads as 0.25. The setter takes the
    /// percentage form, so writing back a value just read would store 0.25, which would then read
    /// as 0.0025.
    /// </summary>
    public double SeasonLapCarryOverPCT
    {
      get { return seasonLapCarryOverPCT_ / 100.0; }
      set { seasonLapCarryOverPCT_ = value; }
    }
    public bool SeasonOneBonusPer
    {
      get { return seasonOneBonus_; }
      set { seasonOneBonus_ = value; }
    }
    public int BonusLedOverallLaps
    {
      get { return bonusLedOverallLaps_; }
      set { bonusLedOverallLaps_ = value; }
    }
    public int BonusMostOverallLed
    {
      get { return bonusMostOverallLed_; }
      set { bonusMostOverallLed_ = value; }
    }
    public int BonusLedHeatLaps
    {
      get { return bonusLedHeatLaps_; }
      set { bonusLedHeatLaps_ = value; }
    }
    public int BonusMostHeatLed
    {
      get { return bonusMostHeatLed_; }
      set { bonusMostHeatLed_ = value; }
    }
    public int SeasonBonusLedOverallLaps
    {
      get { return seasonBonusLedOverallLaps_; }
      set { seasonBonusLedOverallLaps_ = value; }
    }
    public int SeasonBonusMostOverallLed
    {
      get { return seasonBonusMostOverallLed_; }
      set { seasonBonusMostOverallLed_ = value; }
    }
    public int SeasonBonusLedHeatLaps
    {
      get { return seasonBonusLedHeatLaps_; }
      set { seasonBonusLedHeatLaps_ = value; }
    }
    public int SeasonBonusMostHeatLed
    {
      get { return seasonBonusMostHeatLed_; }
      set { seasonBonusMostHeatLed_ = value; }
    }
    /// <summary>
    /// The team settings are loaded from the row only by GetAnalogSetup, but Create still saves
    /// them and AssignTeams still uses them.
    /// </summary>
    public bool TeamUse
    {
      get { return teamUse_; }
      set { teamUse_ = value; }
    }
    public int TeamCount
    {
      get { return teamCount_; }
      set { teamCount_ = value; }
    }
    public bool TeamBalance
    {
      get { return teamBalance_; }
      set { teamBalance_ = value; }
    }

    public bool GroupUse
    {
      get { return groupUse_; }
      set { groupUse_ = value; }
    }
    public int GroupMinAdvancing
    {
      get { return groupMinAdvancing_; }
      set { groupMinAdvancing_ = value; }
    }
    public int GroupMaxGroups
    {
      get { return groupMaxGroups_; }
      set { groupMaxGroups_ = value; }
    }
    public bool GroupRotateHeats
    {
      get { return groupRotateHeats_; }
      set { groupRotateHeats_ = value; }
    }
    public bool GroupForceMultiple
    {
      get { return groupForceMultiple_; }
      set { groupForceMultiple_ = value; }
    }
    public bool GroupEmptyLanes
    {
      get { return groupEmptyLanes_; }
      set { groupEmptyLanes_ = value; }
    }
    public bool GroupBalanceSeeds
    {
      get { return groupBalanceSeeds_; }
      set { groupBalanceSeeds_ = value; }
    }

    /// <summary>
    /// The getter returns false whatever the setter stored in fuelUse_. As a result UseFuel follows
    /// FuelDigitalUse alone, CreateAnalogFuelManager returns null, and Create saves 0 for this
    /// flag.
    /// </summary>
    public bool FuelAnalogUse
    {
      get { return false; }
      set { fuelUse_ = value; }
    }
    public double FuelAnalogRefuelRate
    {
      get { return fuelRefuelRate_; }
      set { fuelRefuelRate_ = value; }
    }
    public double FuelAnalogStartLevel
    {
      get { return fuelStartLevel_; }
      set { fuelStartLevel_ = value; }
    }
    public double FuelAnalogCapacity
    {
      get { return fuelCapacity_; }
      set { fuelCapacity_ = value; }
    }
    public double FuelAnalogMaxLapTime
    {
      get { return fuelMaxLapTime_; }
      set { fuelMaxLapTime_ = value; }
    }
    public double FuelAnalogMaxPerLap
    {
      get { return fuelMaxPerLap_; }
      set { fuelMaxPerLap_ = value; }
    }
    public double FuelAnalogPitStartDelayMin
    {
      get { return fuelPitDelay_; }
      set { fuelPitDelay_ = value; }
    }
    public double FuelAnalogPitStartDelayMax
    {
      get { return fuelPitDelayMax_; }
      set { fuelPitDelayMax_ = value; }
    }
    public FuelCurveType FuelAnalogType
    {
      get { return fuelType_; }
      set { fuelType_ = value; }
    }
    public bool FuelAnalogReset
    {
      get { return fuelReset_; }
      set { fuelReset_ = value; }
    }
    public bool FuelAnalogEndHeat
    {
      get { return fuelEndHeat_; }
      set { fuelEndHeat_ = value; }
    }

    public bool FuelDigitalUse
    {
      get { return fuelDigitalUse_; }
      set { fuelDigitalUse_ = value; }
    }
    public double FuelDigitalRefuelRate
    {
      get { return fuelDigitalRefuelRate_; }
      set { fuelDigitalRefuelRate_ = value; }
    }
    public double FuelDigitalStartLevel
    {
      get { return fuelDigitalStartLevel_; }
      set { fuelDigitalStartLevel_ = value; }
    }
    public double FuelDigitalCapacity
    {
      get { return fuelDigitalCapacity_; }
      set { fuelDigitalCapacity_ = value; }
    }
    public double FuelDigitalUsage
    {
      get { return fuelDigitalUsage_; }
      set { fuelDigitalUsage_ = value; }
    }
    public double FuelDigitalPitStartDelayMin
    {
      get { return fuelDigitalPitDelay_; }
      set { fuelDigitalPitDelay_ = value; }
    }
    public double FuelDigitalPitStartDelayMax
    {
      get { return fuelDigitalPitDelayMax_; }
      set { fuelDigitalPitDelayMax_ = value; }
    }
    public FuelCurveType FuelDigitalType
    {
      get { return fuelDigitalType_; }
      set { fuelDigitalType_ = value; }
    }
    public bool FuelDigitalReset
    {
      get { return fuelDigitalReset_; }
      set { fuelDigitalReset_ = value; }
    }
    public bool FuelDigitalEndHeat
    {
      get { return fuelDigitalEndHeat_; }
      set { fuelDigitalEndHeat_ = value; }
    }
    public double FuelDigitalMaxSpeedPCT
    {
      get { return fuelDigitalMaxSpeedPCT_; }
      set { fuelDigitalMaxSpeedPCT_ = value; }
    }
    public double FuelDigitalMaxThrottleLossPCT
    {
      get { return fuelDigitalMaxThrottleLossPCT_; }
      set { fuelDigitalMaxThrottleLossPCT_ = value; }
    }
    public double PitThrottlePCT
    {
      get { return pitThrottlePCT_; }
      set { pitThrottlePCT_ = value; }
    }
    public double FuelOofThrottlePCT
    {
      get { return fuelOofThrottlePCT_; }
      set { fuelOofThrottlePCT_ = value; }
    }
    public string FuelIndicatorPrefixURI
    {
      get { return fuelIndicatorPrefixURI_; }
      set { fuelIndicatorPrefixURI_ = value; }
    }
    public bool PitAnywhere
    {
      get { return pitAnywhere_; }
      set { pitAnywhere_ = value; }
    }

    public int DropHeats
    {
      get { return dropHeats_; }
      set { dropHeats_ = value; }
    }

    public String PerfSelfUpURI
    {
      get { return perfSelfUpURI_; }
      set { perfSelfUpURI_ = value; }
    }
    /// <summary>
    /// Getter only: the three Even URIs get their values only from the database load, unlike their
    /// Up and Down neighbours.
    /// </summary>
    public String PerfSelfEvenURI
    {
      get { return perfSelfEvenURI_; }
    }
    public String PerfSelfDownURI
    {
      get { return perfSelfDownURI_; }
      set { perfSelfDownURI_ = value; }
    }
    public String PerfHeatUpURI
    {
      get { return perfHeatUpURI_; }
      set { perfHeatUpURI_ = value; }
    }
    public String PerfHeatEvenURI
    {
      get { return perfHeatEvenURI_; }
    }
    public String PerfHeatDownURI
    {
      get { return perfHeatDownURI_; }
      set { perfHeatDownURI_ = value; }
    }
    public String PerfTrackUpURI
    {
      get { return perfTrackUpURI_; }
      set { perfTrackUpURI_ = value; }
    }
    public String PerfTrackEvenURI
    {
      get { return perfTrackEvenURI_; }
    }
    public String PerfTrackDownURI
    {
      get { return perfTrackDownURI_; }
      set { perfTrackDownURI_ = value; }
    }
    public String DriftLapURI
    {
      get { return driftLapURI_; }
      set { driftLapURI_ = value; }
    }

    public double MinLapTime
    {
      get { return minLapTime_; }
      set { minLapTime_ = value; }
    }
    public double BreakoutTime
    {
      get { return breakoutTime_; }
      set { breakoutTime_ = value; }
    }
    public int BreakoutPartialLaps
    {
      get { return breakoutPartialLaps_; }
      set { breakoutPartialLaps_ = value; }
    }
    /// <summary>
    /// Loaded in InitFromDB only. There is no setter, and Create does not pass this value.
    /// </summary>
    public double BestPerformance
    {
      get { return bestPerformance_; }
    }

    /// <summary>
    /// Live lists that SetupCallouts rebuilds. Create serializes them with GetCalloutJSON.
    /// </summary>
    public List<RaceConfig.RaceCallout> AutoStartCallouts
    {
      get { return autoStartCallouts_; }
    }
    public List<RaceConfig.RaceCallout> HeatCallouts
    {
      get { return heatCallouts_; }
    }

    /// <summary>
    /// The new-race constructor does not create these sounds; the loading constructor and PostLoad
    /// with loadAudio true do.
    /// </summary>
    public IAudioCallout YellowFlagSound
    {
      get { return yellowFlagSound_; }
    }

    public IAudioCallout HeatOverSound
    {
      get { return heatOverSound_; }
    }
    public IAudioCallout RaceOverSound
    {
      get { return raceOverSound_; }
    }

    /// <summary>
    /// Deals drivers round-robin into TeamCount teams, but only as many as fill every team equally;
    /// the rest get -1. Example: 10 drivers and 3 teams give 0,1,2,0,1,2,0,1,2 and -1 for the
    /// tenth. With TeamUse false every driver gets -1 and TeamCount is not used. With TeamUse true,
    /// a TeamCount of 0 throws DivideByZeroException.
    /// </summary>
    public void AssignTeams()
    {
      for (int i = 0; i < Drivers.Count; ++i)
      {
        if (TeamUse && i < (Drivers.Count - (Drivers.Count % TeamCount)))
        {
          Drivers[i].Team = i % TeamCount;
        }
        else
        {
          Drivers[i].Team = -1;
        }
      }
    }

    /// <summary>
    /// Builds the file name in a fixed order: base name, then the lane count with the lane marker,
    /// or the no-count marker when numLanes is 0 or less. Next come _cnl, _fuel, _tires and
    /// _images, then _static when heats are not sorted, and finally .xaml. With the digital
    /// markers, RaceDay with 4 lanes, fuel only and sorting off gives RaceDay4D_fuel_static.xaml.
    /// </summary>
    String GetRaceDayXamlFile(String baseName,
                              int numLanes,
                              bool cnl,
                              bool fuelUse,
                              bool tireWear,
                              bool showImages,
                              bool sortHeats)
    {
      String file = baseName;
      if (numLanes > 0)
        file += numLanes.ToString() + xamlLaneValue1_;
      else
        file += xamlLaneValue2_;

      if (cnl)
      {
        file += "_cnl";
      }

      if (fuelUse)
      {
        file += "_fuel";
      }

      if (tireWear)
      {
        file += "_tires";
      }

      if (showImages)
      {
        file += "_images";
      }

      if (!sortHeats)
      {
        file += "_static";
      }

      file += ".xaml";

      return file;
    }

    /// <summary>
    /// Fills the last two flags from XamlShowImages and XamlSortHeats, so callers pass only the
    /// lane count and feature flags.
    /// </summary>
    public String GetRaceDayXamlFile(String baseName, int numLanes, bool cnl, bool fuelUse, bool tireWear)
    {
      return GetRaceDayXamlFile(baseName, numLanes, cnl, fuelUse, tireWear, XamlShowImages, XamlSortHeats);
    }

    /// <summary>
    /// 0 for an unsaved race or a failed load.
    /// </summary>
    public long Id
    {
      get { return raceId_; }
    }

    /// <summary>
    /// Digital fuel wins when it is enabled. The analog branch is reached only when digital is off,
    /// and because FuelAnalogUse reads false, the result in that case is null.
    /// </summary>
    public IFuelManager CreatePreferredFuelManager()
    {
      if (FuelDigitalUse)
        return CreateDigitalFuelManager();
      if (FuelAnalogUse)
        return CreateAnalogFuelManager();

      return null;
    }

    public bool UseFuel
    {
      get { return FuelAnalogUse || FuelDigitalUse; }
    }

    /// <summary>
    /// Returns null unless analog fuel is enabled, which FuelAnalogUse never reports.
    /// </summary>
    public FuelManager CreateAnalogFuelManager()
    {
      if (FuelAnalogUse)
      {
        return new FuelManager(FuelAnalogType,
                                FuelAnalogMaxLapTime,
                                FuelAnalogMaxPerLap,
                                FuelAnalogCapacity,
                                FuelAnalogRefuelRate,
                                FuelAnalogReset,
                                FuelAnalogEndHeat,
                                FuelAnalogStartLevel,
                                FuelAnalogPitStartDelayMin,
                                FuelAnalogPitStartDelayMax);
      }
      return null;
    }

    /// <summary>
    /// Returns a new manager on each call, or null when digital fuel is off.
    /// FuelDigitalMaxSpeedPCT, FuelDigitalMaxThrottleLossPCT and the throttle percentages are not
    /// passed to it.
    /// </summary>
    public DigitalFuelManager CreateDigitalFuelManager()
    {
      if (FuelDigitalUse)
      {
        return new DigitalFuelManager(FuelDigitalType,
                                      FuelDigitalUsage,
                                      FuelDigitalCapacity,
                                      FuelDigitalRefuelRate,
                                      FuelDigitalReset,
                                      FuelDigitalEndHeat,
                                      FuelDigitalStartLevel,
                                      FuelDigitalPitStartDelayMin,
                                      FuelDigitalPitStartDelayMax);
      }
      return null;
    }
    /// <summary>
    /// These are static readonly fields rather than const, so they cannot serve as case labels in a
    /// switch or as attribute arguments.
    /// </summary>
    public static readonly int BLACK_FLAG_DRIVE_THROUGH_ = 0;

    public static readonly int BLACK_FLAG_STOP_AND_GO_ = 1;

    public static readonly int BLACK_FLAG_TIMED_STOP_ = 2;

    public static readonly int BLACK_FLAG_NONE = 3;
    /// <summary>
    /// An audio cue tied to a time value. Its sound resource is created once, in the constructor,
    /// from the start directory and the URI.
    /// </summary>
    [Serializable]
    public class RaceCallout
    {
      private String uri_;
      private double time_;
      private double lap_;
      private IAudioCallout resource_;

      public RaceCallout(String startDir, String uri, double time)
      {
        uri_ = uri;
        time_ = time;
        // Lap takes the same value as time, and neither has a setter, so Lap and Time always
        // return the same number.
        lap_ = time;
        resource_ = IAudioCallout.Create(startDir, uri, false);
      }
      public String Uri
      {
        get { return uri_; }
      }
      public double Time
      {
        get { return time_; }
      }
      public double Lap
      {
        get { return lap_; }
      }
      public IAudioCallout Resource
      {
        get { return resource_; }
      }
    }
  }
}
