/*
 * Holds the crash-and-learn race settings, which are stored as columns of the Races table, and
 * applies them to the drivers of a running heat. CrashNLearnConfig migrates the table through
 * UpdateDB_v1 to UpdateDB_v4, loads a row in InitFromDb, and hands each setting to the Database
 * helpers for updates and inserts. CrashNLearnManager counts deslots on each lane's participant,
 * adds lap and time penalties, flags disqualification, and runs a per-lane deslot timer that laps
 * and refuels reset. StartHeat must run before the other lane methods, since most of them index
 * the arrays it creates; GetUIString and the IsDQ overloads instead treat a missing heat as no
 * data.
 */
using System;
using System.Data;
using System.Data.SQLite;

namespace RaceCoordinator {
  /// <summary>
  /// Settings are plain properties; each column name doubles as an SQL parameter name when prefixed
  /// with '@', and booleans are kept in integer columns holding 1 or 0.
  /// </summary>
  [Serializable]
  public class CrashNLearnConfig {
    /// <summary>
    /// Column names in the Races table; InitFromDb, UpdateDB and AddDB all walk this same list in
    /// the same order.
    /// </summary>
    private static string ENABLED_DB = "CnLEnabled";
    private static string HEAT_RESET_DB = "CnLHeatReset";
    private static string HEAT_RESET_DQ_DB = "CnLHeatResetDQ";
    private static string MULTIPLE_DESLOTS_DB = "CnLMultipleDeslots";
    private static string YELLOW_ON_DESLOT_DB = "CnLYellowOnDeslot";
    private static string DESLOT_TIME_DB = "CnLDeslotTime";
    private static string MAX_DESLOTS_DB = "CnLMaxDeslots";
    private static string TIME_PENALTY_DB = "CnLTimePenalty";
    private static string LAP_PENALTY_DB = "CnLLapPenalty";
    private static string DQ_HEAT_SCORE_PCT_DB = "CnLDQHeatScorePct";
    private static string DQ_HEAT_OVERALL_SCORE_PCT_DB = "CnLDQHeatOverallScorePct";
    private static string DQ_OVERALL_SCORE_PCT_DB = "CnLDQOverallScorePct";

    private bool enabled_;
    private bool heatResetCrashes_;
    private bool heatResetDQ_;
    private bool multipleDeslots_;
    private bool yellowOnDeslot_;
    private double deslotTime_;
    private int maxDeslots_;
    private double timePenalty_;
    private int lapPenalty_;
    private double dqHeatScorePct_;
    private double dqHeatOverallScorePct_;
    private double dqOverallScorePct_;

    public bool IsEnabled {
      get { return enabled_; }
      set { enabled_ = value; }
    }

    public bool IsHeatResetCrashes {
      get { return heatResetCrashes_; }
      set { heatResetCrashes_ = value; }
    }

    public bool IsHeatResetDQ {
      get { return heatResetDQ_; }
      set { heatResetDQ_ = value; }
    }

    public bool IsMultipleDeslots {
      get { return multipleDeslots_; }
      set { multipleDeslots_ = value; }
    }

    public bool IsYellowOnDeslot {
      get { return yellowOnDeslot_; }
      set { yellowOnDeslot_ = value; }
    }

    public double DeslotTime {
      get { return deslotTime_; }
      set { deslotTime_ = value; }
    }

    public int MaxDeslots {
      get { return maxDeslots_; }
      set { maxDeslots_ = value; }
    }

    public double TimePenalty {
      get { return timePenalty_; }
      set { timePenalty_ = value; }
    }

    public int LapPenalty {
      get { return lapPenalty_; }
      set { lapPenalty_ = value; }
    }

    public double DQHeatScorPct {
      get { return dqHeatScorePct_; }
      set { dqHeatScorePct_ = value; }
    }

    public double DQHeatOverallScorPct {
      get { return dqHeatOverallScorePct_; }
      set { dqHeatOverallScorePct_ = value; }
    }

    public double DQOverallScorPct {
      get { return dqOverallScorePct_; }
      set { dqOverallScorePct_ = value; }
    }

    /// <summary>
    /// Adds the heat-reset-DQ column and sets it to 1 for every existing race; unlike UpdateDB_v1,
    /// a failure here reaches the caller.
    /// </summary>
    public static void UpdateDB_v4(SQLiteCommand dbCommand)
    {
      dbCommand.CommandText = "ALTER TABLE Races ADD " + HEAT_RESET_DQ_DB + " integer";
      dbCommand.ExecuteNonQuery();
      dbCommand.CommandText = "UPDATE Races SET " + HEAT_RESET_DQ_DB + "='1'";
      dbCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds the multiple-deslots column, set to 1 for existing rows.
    /// </summary>
    public static void UpdateDB_v3(SQLiteCommand dbCommand) {
      dbCommand.CommandText = "ALTER TABLE Races ADD " + MULTIPLE_DESLOTS_DB + " integer";
      dbCommand.ExecuteNonQuery();
      dbCommand.CommandText = "UPDATE Races SET " + MULTIPLE_DESLOTS_DB + "='1'";
      dbCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds the three DQ score percentage columns, each set to 100 for existing rows.
    /// </summary>
    public static void UpdateDB_v2(SQLiteCommand dbCommand)
    {
      dbCommand.CommandText = "ALTER TABLE Races ADD " + DQ_HEAT_SCORE_PCT_DB + " double";
      dbCommand.ExecuteNonQuery();
      dbCommand.CommandText = "UPDATE Races SET " + DQ_HEAT_SCORE_PCT_DB + "='100'";
      dbCommand.ExecuteNonQuery();
      
      dbCommand.CommandText = "ALTER TABLE Races ADD " + DQ_HEAT_OVERALL_SCORE_PCT_DB + " double";
      dbCommand.ExecuteNonQuery();
      dbCommand.CommandText = "UPDATE Races SET " + DQ_HEAT_OVERALL_SCORE_PCT_DB + "='100'";
      dbCommand.ExecuteNonQuery();
      
      dbCommand.CommandText = "ALTER TABLE Races ADD " + DQ_OVERALL_SCORE_PCT_DB + " double";
      dbCommand.ExecuteNonQuery();
      dbCommand.CommandText = "UPDATE Races SET " + DQ_OVERALL_SCORE_PCT_DB + "='100'";
      dbCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds the first set of columns, all set to 0, so existing races start with the feature off
    /// and no penalties.
    /// </summary>
    public static void UpdateDB_v1(SQLiteCommand dbCommand) {
      // Any exception, such as SQLite rejecting a column that already exists, is swallowed, and
      // the statements after it in this method do not run.
      try {
        dbCommand.CommandText = "ALTER TABLE Races ADD " + ENABLED_DB + " integer";
        dbCommand.ExecuteNonQuery();
        dbCommand.CommandText = "UPDATE Races SET " + ENABLED_DB + "='0'";
        dbCommand.ExecuteNonQuery();

        dbCommand.CommandText = "ALTER TABLE Races ADD " + YELLOW_ON_DESLOT_DB + " integer";
        dbCommand.ExecuteNonQuery();
        dbCommand.CommandText = "UPDATE Races SET " + YELLOW_ON_DESLOT_DB + "='0'";
        dbCommand.ExecuteNonQuery();

        dbCommand.CommandText = "ALTER TABLE Races ADD " + HEAT_RESET_DB + " integer";
        dbCommand.ExecuteNonQuery();
        dbCommand.CommandText = "UPDATE Races SET " + HEAT_RESET_DB + "='0'";
        dbCommand.ExecuteNonQuery();

        dbCommand.CommandText = "ALTER TABLE Races ADD " + DESLOT_TIME_DB + " double";
        dbCommand.ExecuteNonQuery();
        dbCommand.CommandText = "UPDATE Races SET " + DESLOT_TIME_DB + "='0'";
        dbCommand.ExecuteNonQuery();

        dbCommand.CommandText = "ALTER TABLE Races ADD " + LAP_PENALTY_DB + " integer";
        dbCommand.ExecuteNonQuery();
        dbCommand.CommandText = "UPDATE Races SET " + LAP_PENALTY_DB + "='0'";
        dbCommand.ExecuteNonQuery();

        dbCommand.CommandText = "ALTER TABLE Races ADD " + TIME_PENALTY_DB + " double";
        dbCommand.ExecuteNonQuery();
        dbCommand.CommandText = "UPDATE Races SET " + TIME_PENALTY_DB + "='0'";
        dbCommand.ExecuteNonQuery();

        dbCommand.CommandText = "ALTER TABLE Races ADD " + MAX_DESLOTS_DB + " integer";
        dbCommand.ExecuteNonQuery();
        dbCommand.CommandText = "UPDATE Races SET " + MAX_DESLOTS_DB + "='0'";
        dbCommand.ExecuteNonQuery();
      } catch {
      }
    }
    
    /// <summary>
    /// Integer flags read as true for any nonzero value; the long values for LapPenalty and
    /// MaxDeslots are cast to int.
    /// </summary>
    public void InitFromDb(DataRow row) {
      IsEnabled = Database.RowKeyToLong(row, ENABLED_DB) != 0;
      IsYellowOnDeslot = Database.RowKeyToLong(row, YELLOW_ON_DESLOT_DB) != 0;
      IsHeatResetCrashes = Database.RowKeyToLong(row, HEAT_RESET_DB) != 0;
      IsHeatResetDQ = Database.RowKeyToLong(row, HEAT_RESET_DQ_DB) != 0;
      IsMultipleDeslots = Database.RowKeyToLong(row, MULTIPLE_DESLOTS_DB) != 0;
      DeslotTime = Database.RowKeyToDouble(row, DESLOT_TIME_DB);
      LapPenalty = (int)Database.RowKeyToLong(row, LAP_PENALTY_DB);
      TimePenalty = Database.RowKeyToDouble(row, TIME_PENALTY_DB);
      MaxDeslots = (int)Database.RowKeyToLong(row, MAX_DESLOTS_DB);
      DQHeatScorPct = Database.RowKeyToDouble(row, DQ_HEAT_SCORE_PCT_DB);
      DQHeatOverallScorPct = Database.RowKeyToDouble(row, DQ_HEAT_OVERALL_SCORE_PCT_DB);
      DQOverallScorPct = Database.RowKeyToDouble(row, DQ_OVERALL_SCORE_PCT_DB);
    }

    /// <summary>
    /// Each setting goes to Database.AddUpdateParameter with its column, an '@'-prefixed parameter
    /// name and ',' as separator; booleans become 1 or 0 to match the integer columns and the
    /// nonzero test in InitFromDb.
    /// </summary>
    public void UpdateDB(SQLiteCommand dbCommand) {
      Database.AddUpdateParameter(dbCommand, ",", ENABLED_DB, "@" + ENABLED_DB, IsEnabled ? 1 : 0);
      Database.AddUpdateParameter(dbCommand, ",", YELLOW_ON_DESLOT_DB, "@" + YELLOW_ON_DESLOT_DB, IsYellowOnDeslot ? 1 : 0);
      Database.AddUpdateParameter(dbCommand, ",", HEAT_RESET_DB, "@" + HEAT_RESET_DB, IsHeatResetCrashes ? 1 : 0);
      Database.AddUpdateParameter(dbCommand, ",", HEAT_RESET_DQ_DB, "@" + HEAT_RESET_DQ_DB, IsHeatResetDQ ? 1 : 0);
      Database.AddUpdateParameter(dbCommand, ",", MULTIPLE_DESLOTS_DB, "@" + MULTIPLE_DESLOTS_DB, IsMultipleDeslots ? 1 : 0);
      Database.AddUpdateParameter(dbCommand, ",", DESLOT_TIME_DB, "@" + DESLOT_TIME_DB, DeslotTime);
      Database.AddUpdateParameter(dbCommand, ",", LAP_PENALTY_DB, "@" + LAP_PENALTY_DB, LapPenalty);
      Database.AddUpdateParameter(dbCommand, ",", TIME_PENALTY_DB, "@" + TIME_PENALTY_DB, TimePenalty);
      Database.AddUpdateParameter(dbCommand, ",", MAX_DESLOTS_DB, "@" + MAX_DESLOTS_DB, MaxDeslots);
      Database.AddUpdateParameter(dbCommand, ",", DQ_HEAT_SCORE_PCT_DB, "@" + DQ_HEAT_SCORE_PCT_DB, DQHeatScorPct);
      Database.AddUpdateParameter(dbCommand, ",", DQ_HEAT_OVERALL_SCORE_PCT_DB, "@" + DQ_HEAT_OVERALL_SCORE_PCT_DB, DQHeatOverallScorPct);
      Database.AddUpdateParameter(dbCommand, ",", DQ_OVERALL_SCORE_PCT_DB, "@" + DQ_OVERALL_SCORE_PCT_DB, DQOverallScorPct);
    }

    /// <summary>
    /// The text built so far is passed into each AddAddParameter call and whatever it returns is
    /// appended, so the result is the concatenation of the twelve returns, in the same column order
    /// as UpdateDB.
    /// </summary>
    public string AddDB(SQLiteCommand dbCommand) {
      string retVal = "";

      retVal += Database.AddAddParameter(dbCommand, retVal, ENABLED_DB, ",", "@" + ENABLED_DB, IsEnabled ? 1 : 0);
      retVal += Database.AddAddParameter(dbCommand, retVal, YELLOW_ON_DESLOT_DB, ",", "@" + YELLOW_ON_DESLOT_DB, IsYellowOnDeslot ? 1 : 0);
      retVal += Database.AddAddParameter(dbCommand, retVal, HEAT_RESET_DB, ",", "@" + HEAT_RESET_DB, IsHeatResetCrashes ? 1 : 0);
      retVal += Database.AddAddParameter(dbCommand, retVal, HEAT_RESET_DQ_DB, ",", "@" + HEAT_RESET_DQ_DB, IsHeatResetDQ ? 1 : 0);
      retVal += Database.AddAddParameter(dbCommand, retVal, MULTIPLE_DESLOTS_DB, ",", "@" + MULTIPLE_DESLOTS_DB, IsMultipleDeslots ? 1 : 0);
      retVal += Database.AddAddParameter(dbCommand, retVal, DESLOT_TIME_DB, ",", "@" + DESLOT_TIME_DB, DeslotTime);
      retVal += Database.AddAddParameter(dbCommand, retVal, LAP_PENALTY_DB, ",", "@" + LAP_PENALTY_DB, LapPenalty);
      retVal += Database.AddAddParameter(dbCommand, retVal, TIME_PENALTY_DB, ",", "@" + TIME_PENALTY_DB, TimePenalty);
      retVal += Database.AddAddParameter(dbCommand, retVal, MAX_DESLOTS_DB, ",", "@" + MAX_DESLOTS_DB, MaxDeslots);
      retVal += Database.AddAddParameter(dbCommand, retVal, DQ_HEAT_SCORE_PCT_DB, ",", "@" + DQ_HEAT_SCORE_PCT_DB, DQHeatScorPct);
      retVal += Database.AddAddParameter(dbCommand, retVal, DQ_HEAT_OVERALL_SCORE_PCT_DB, ",", "@" + DQ_HEAT_OVERALL_SCORE_PCT_DB, DQHeatOverallScorPct);
      retVal += Database.AddAddParameter(dbCommand, retVal, DQ_OVERALL_SCORE_PCT_DB, ",", "@" + DQ_OVERALL_SCORE_PCT_DB, DQOverallScorPct);

      return retVal;
    }
  };

  /// <summary>
  /// Deslot counts are kept on each DriverHeatData's Driver rather than in this class, which is why
  /// StartHeat can reset them at the start of a heat.
  /// </summary>
  [Serializable]
  public class CrashNLearnManager {
    private CrashNLearnConfig config_;
    /// <summary>
    /// When false, time penalties are added to the driver's PenaltyTime here; when true,
    /// HandleDeslot returns them to the caller instead and AdjustDeslot applies none.
    /// </summary>
    private bool perLaneTrackPower_;
    private DriverHeatData[] curDrivers_;
    /// <summary>
    /// When true, SetDeslotTime writes every lane's timer at once.
    /// </summary>
    private bool singleLaneSolo_;
    /// <summary>
    /// Deslot timer per lane, indexed like curDrivers_; Deslot, PauseHeat and UpdateDeslotTimes
    /// treat a value at or above DeslotTime as a lane in its deslot period.
    /// </summary>
    private double[] deslotTimes_;

    public CrashNLearnManager(CrashNLearnConfig config, bool perLaneTrackPower, bool singleLaneSolo) {
      config_ = config;
      perLaneTrackPower_ = perLaneTrackPower;
      singleLaneSolo_ = singleLaneSolo;
    }

    public void StartHeat(DriverHeatData[] drivers) {
      curDrivers_ = drivers;
      // Timers start at 0 for every lane, one slot per driver.
      deslotTimes_ = new double[curDrivers_.Length];

      // The DQ reset runs before the crash reset, so with both options on, a driver cleared by the
      // first loop is no longer DQ and the second loop clears everyone else; e.g. with MaxDeslots
      // 3, counts 3 and 2 both end at 0. With only the crash reset, the count-3 driver keeps its
      // DQ. When the feature is off IsDQ is always false, so the DQ loop changes nothing and the
      // crash loop clears all counts.
      if (config_.IsHeatResetDQ) {
        foreach (var driver in curDrivers_) {
          if (IsDQ(driver.Driver)) driver.Driver.DeslotCount = 0;
        }
      }
      if (config_.IsHeatResetCrashes) {
        foreach (var driver in curDrivers_) {
          if (!IsDQ(driver.Driver)) driver.Driver.DeslotCount = 0;
        }
      }
      // DQ flags are recomputed after both resets so they reflect the cleared counts.
      for (int i = 0; i < curDrivers_.Length; i++) {
        curDrivers_[i].IsDQ = IsDQ(i);
      }
    }

    /// <summary>
    /// A manual correction clamps the change so the count stays between 0 and MaxDeslots, with no
    /// upper bound when MaxDeslots is 0. It then scales the lap and time penalties by the clamped
    /// delta, so a negative delta removes them. E.g. count 2, max 3, delta +3 gives 5, so delta
    /// becomes 1 and the count 3; count 1, delta -3 gives -2, so delta becomes -1 and the count 0.
    /// The deslot timer is not touched.
    /// </summary>
    public void AdjustDeslot(int lane, int delta) {
      if (config_.IsEnabled) {
        int newDeslotCount = curDrivers_[lane].Driver.DeslotCount + delta;

        if (newDeslotCount < 0) {
          // Can't go below zero, remove the delta
          delta -= newDeslotCount;              
        }
        else if (config_.MaxDeslots > 0 && newDeslotCount > config_.MaxDeslots) {
          // Can't go above max, remove the delta
          delta -= (newDeslotCount - config_.MaxDeslots);
        }

        curDrivers_[lane].Driver.DeslotCount += delta;
        curDrivers_[lane].PenaltyLaps += config_.LapPenalty * delta;
        if (!perLaneTrackPower_) {
          curDrivers_[lane].PenaltyTime += config_.TimePenalty * delta;
        }

        curDrivers_[lane].IsDQ = IsDQ(lane);
      }
    }

    /// <summary>
    /// Once a driver has reached a nonzero MaxDeslots, further deslots are not counted and return
    /// 0. Otherwise it counts one, adds the lap penalty and sets the lane timer. It returns the
    /// time penalty the caller must apply, which is 0 when this class has already added it to
    /// PenaltyTime.
    /// </summary>
    private double HandleDeslot(int lane, bool callButton) {
      if (config_.MaxDeslots == 0 || curDrivers_[lane].Driver.DeslotCount < config_.MaxDeslots) {
        curDrivers_[lane].Driver.DeslotCount += 1;
        curDrivers_[lane].PenaltyLaps += config_.LapPenalty;

        // In multiple-deslot mode the timer is set to DeslotTime only for a yellow-on-deslot race
        // or a call-button deslot, and cleared otherwise. In single-deslot mode it is always set,
        // which makes Deslot ignore checked deslots until a lap or refuel clears it.
        if (config_.IsMultipleDeslots) {
          if (config_.IsYellowOnDeslot || callButton) {
            SetDeslotTime(lane, config_.DeslotTime);
            Logger.GetInstance().LogMsg(1, "CnL", "Handling deslot, setting deslotTime to " + config_.DeslotTime + " for " + lane);
          } else {
            Logger.GetInstance().LogMsg(1, "CnL", "Handling deslot, setting deslotTime to 0 for " + lane);
            SetDeslotTime(lane, 0);
          }
        } else {
          SetDeslotTime(lane, config_.DeslotTime);
          Logger.GetInstance().LogMsg(1, "CnL", "*Handling deslot, setting deslotTime to " + config_.DeslotTime + " for " + lane);
        }
        // Refreshing the flag here means the deslot that brings the count to MaxDeslots is the one
        // that marks the driver DQ.
        curDrivers_[lane].IsDQ = IsDQ(lane);

        if (!perLaneTrackPower_) {
          curDrivers_[lane].PenaltyTime += config_.TimePenalty;
          return 0.0;
        }
        return config_.TimePenalty;
      }

      return 0.0;
    }

    /// <summary>
    /// Returns an empty string when the feature is off or no heat has started, "DQ" for a
    /// disqualified lane, and the deslot count otherwise.
    /// </summary>
    public string GetUIString(int lane) {
      if (config_.IsEnabled && curDrivers_ != null) {
        if (IsDQ(lane)) {
          return "DQ";
        }
        return curDrivers_[lane].Driver.DeslotCount.ToString();
      }
      return "";
    }

    public void PauseHeat() {
      // Reset deslot timers immediately if we're in multi-deslot mode
      if (config_.IsYellowOnDeslot && config_.IsMultipleDeslots) {
        // Only lanes whose timer has reached DeslotTime are cleared; lanes still counting keep
        // their partial time.
        for (int i = 0; i < deslotTimes_.Length; i++) {
          if (deslotTimes_[i] >= config_.DeslotTime) {
            Logger.GetInstance().LogMsg(1, "CnL", "Handling PauseHeat, setting deslotTime to 0 for " + i);
            SetDeslotTime(i, 0.0);
          }
        }
      }
    }

    /// <summary>
    /// A MaxDeslots of 0 means no limit, so no one is DQ; otherwise reaching the limit already
    /// disqualifies, e.g. limit 3 and count 3.
    /// </summary>
    public bool IsDQ(RaceParticpant driver) {
      if (config_.IsEnabled && driver.DeslotCount >= config_.MaxDeslots && config_.MaxDeslots > 0) {
        return true;
      }
      return false;
    }

    public bool IsDQ(int lane) {
      // Returns false before StartHeat rather than throwing.
      return curDrivers_ != null && IsDQ(curDrivers_[lane].Driver);
    }

    /// <summary>
    /// Searches the heat by DriverId and answers for the first matching lane; a driver not in the
    /// current heat is reported as not DQ.
    /// </summary>
    public bool IsDQ(long driverId) {
      if (curDrivers_ != null) {
        for (int i = 0; i < curDrivers_.Length; i++) {
          if (curDrivers_[i].Driver.Driver.DriverId == driverId) {
            return IsDQ(i);
          }
        }
      }
      return false;
    }

    /// <summary>
    /// In single-lane solo mode every lane's timer gets the same value, not only the given lane's.
    /// </summary>
    private void SetDeslotTime(int lane, double time) {
      if (singleLaneSolo_) {
        for (int i = 0; i < deslotTimes_.Length; i++) {
          deslotTimes_[i] = time;
        }
      } else {
        deslotTimes_[lane] = time;
      }
    }

    public void HandleRefuel(int lane) {
      SetDeslotTime(lane, 0);
      Logger.GetInstance().LogMsg(1, "CnL", "Handling Refuel, setting deslotTime to 0 for " + lane);

    }

    /// <summary>
    /// A lap clears the lane's timer, ending its deslot period so that a later deslot can be
    /// counted again.
    /// </summary>
    public void HandleLap(int lane) {
      SetDeslotTime(lane, 0);
      Logger.GetInstance().LogMsg(1, "CnL", "Handling lap, setting deslotTime to 0 for " + lane);
    }

    /// <summary>
    /// With checkMultiple set and multiple deslots off, a deslot that arrives while the lane timer
    /// is at or past DeslotTime is ignored, e.g. a second crash before the next lap when DeslotTime
    /// is 2. With DeslotTime 0 the test 0 &gt;= 0 holds, so every checked deslot is ignored in that
    /// mode.
    /// </summary>
    public double Deslot(int lane, bool checkMultiple, bool callbutton) {
      if (config_.IsEnabled) {
        if (checkMultiple && !config_.IsMultipleDeslots && deslotTimes_[lane] >= config_.DeslotTime) {
          return 0;
        }
        return HandleDeslot(lane, callbutton);
      }
      return 0;
    }

    /// <summary>
    /// Adds time only while the timer is below DeslotTime and returns true just on the call that
    /// crosses it. E.g. DeslotTime 1.0 and steps of 0.4 give 0.4, 0.8 and 1.2, true on the third
    /// call; later calls return false until a lap, refuel or pause resets the timer. A DeslotTime
    /// of 0 turns the timer off.
    /// </summary>
    public bool UpdateDeslotTimes(int lane, double deltaTime) {
      if (config_.IsEnabled && config_.DeslotTime > 0 && deslotTimes_[lane] < config_.DeslotTime) {
        deslotTimes_[lane] += deltaTime;
        Logger.GetInstance().LogMsg(1, "CnL", "UDT: [l: " + lane + ", dt: " + deltaTime + ", dst: " + deslotTimes_[lane] + "]");
        if (deslotTimes_[lane] >= config_.DeslotTime) {
          Logger.GetInstance().LogMsg(1, "CnL", "Deslot detected for " + lane + "[" + deslotTimes_[lane] + " >= " + config_.DeslotTime + "]");
          return true;
        }
      }
      return false;
    }
  };
}
