/*
 * Keeps per-race tire wear settings in the Races table and turns a driver's tire health into a
 * brake reduction sent to every communication protocol for that driver's lane. TireWearConfig maps
 * its settings to database columns: the static UpdateDB_v1 and UpdateDB_v2 add those columns to
 * existing databases with defaults, InitFromDb reads them back, and UpdateDB and AddDB attach them
 * as parameters to update and insert commands. TireWearManager uses the config to send wear
 * values, to reset a driver to full health, and to run a pit-stop countdown that restores full
 * health after the recovery time is spent in the pits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace RaceCoordinator
{
    /// <summary>
    /// Settings are plain data; TireWearManager reads IsEnabled, MaxBrakePct, MaxBrakeLoss and
    /// RecoveryTime from it. MaxBrakePct and MaxBrakeLoss are stored as percentages and divided by
    /// 100 before use.
    /// </summary>
    [Serializable]
    public class TireWearConfig
    {
        private Boolean enabled_;
        private Boolean heatReset_;
        private Double maxBrakeLoss_;
        private Double maxBrakePct_;
        private Double wearRate_;
        private Double recoveryTime_;
        private String tireWearIndicatorPrefixURI_;

        public Boolean IsEnabled { get { return enabled_; } set { enabled_ = value; } }
        public Boolean HeatReset { get { return heatReset_; } set { heatReset_ = value; } }
        public Double MaxBrakeLoss { get { return maxBrakeLoss_; } set { maxBrakeLoss_ = value; } }
        public Double MaxBrakePct { get { return maxBrakePct_; } set { maxBrakePct_ = value; } }
        public Double WearRate { get { return wearRate_; } set { wearRate_ = value; } }
        public Double RecoveryTime { get { return recoveryTime_; } set { recoveryTime_ = value; } }
        public String IndicatorPrefixURI { get { return tireWearIndicatorPrefixURI_; } set { tireWearIndicatorPrefixURI_ = value; } }

        /// <summary>
        /// Column names in the Races table; they also form the SQL parameter names with an @
        /// prefix, so renaming one changes both the schema and the parameter.
        /// </summary>
        private static String ENABLED_DB = "TireWearEnabled";
        private static String RATE_DB = "TireWearRate";
        private static String MAX_BRAKE_LOSS_DB = "TireWearMaxBrakeLoss";
        private static String MAX_BRAKE_PCT_DB = "TireWearMaxBrakePct";
        private static String RECOVERY_TIME_DB = "TireWearRecoveryTime";
        private static String INDICTOR_PREFIX_DB = "TireWearIndicatorPrefixURI";
        private static String HEAT_RESET_DB = "TireWearReset";


        /// <summary>
        /// Adds the rate and brake columns and fills every existing row with defaults of 1, 75 and
        /// 20. SQLite's ALTER TABLE raises an error when the column already exists, so running this
        /// twice on the same database throws.
        /// </summary>
        public static void UpdateDB_v2(SQLiteCommand dbCommand)
        {
            dbCommand.CommandText = "ALTER TABLE Races ADD " + RATE_DB + " double";
            dbCommand.ExecuteNonQuery();
            dbCommand.CommandText = "UPDATE Races SET " + RATE_DB + "='1'";
            dbCommand.ExecuteNonQuery();

            dbCommand.CommandText = "ALTER TABLE Races ADD " + MAX_BRAKE_LOSS_DB + " double";
            dbCommand.ExecuteNonQuery();
            dbCommand.CommandText = "UPDATE Races SET " + MAX_BRAKE_LOSS_DB + "='75'";
            dbCommand.ExecuteNonQuery();

            dbCommand.CommandText = "ALTER TABLE Races ADD " + MAX_BRAKE_PCT_DB + " double";
            dbCommand.ExecuteNonQuery();
            dbCommand.CommandText = "UPDATE Races SET " + MAX_BRAKE_PCT_DB + "='20'";
            dbCommand.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds the enable, reset, recovery time and indicator prefix columns; existing rows get
        /// tire wear off, heat reset on, 5 for recovery time and the default image path prefix.
        /// </summary>
        public static void UpdateDB_v1(SQLiteCommand dbCommand)
        {
            dbCommand.CommandText = "ALTER TABLE Races ADD " + ENABLED_DB + " integer";
            dbCommand.ExecuteNonQuery();
            dbCommand.CommandText = "UPDATE Races SET " + ENABLED_DB + "='0'";
            dbCommand.ExecuteNonQuery();

            dbCommand.CommandText = "ALTER TABLE Races ADD " + HEAT_RESET_DB + " integer";
            dbCommand.ExecuteNonQuery();
            dbCommand.CommandText = "UPDATE Races SET " + HEAT_RESET_DB + "='1'";
            dbCommand.ExecuteNonQuery();

            dbCommand.CommandText = "ALTER TABLE Races ADD " + RECOVERY_TIME_DB + " double";
            dbCommand.ExecuteNonQuery();
            dbCommand.CommandText = "UPDATE Races SET " + RECOVERY_TIME_DB + "='5'";
            dbCommand.ExecuteNonQuery();

            dbCommand.CommandText = "ALTER TABLE Races ADD " + INDICTOR_PREFIX_DB + " Text";
            dbCommand.ExecuteNonQuery();
            dbCommand.CommandText = "UPDATE Races SET " + INDICTOR_PREFIX_DB + "='data\\images\\ui\\tirewear_'";
            dbCommand.ExecuteNonQuery();
        }

        public void InitFromDb(DataRow row)
        {
            // The integer columns hold 0 or 1, and any nonzero value reads as true.
            IsEnabled = (Database.RowKeyToLong(row, ENABLED_DB) != 0);
            HeatReset = (Database.RowKeyToLong(row, HEAT_RESET_DB) != 0);
            WearRate = Database.RowKeyToDouble(row, RATE_DB);
            MaxBrakeLoss = Database.RowKeyToDouble(row, MAX_BRAKE_LOSS_DB);
            MaxBrakePct = Database.RowKeyToDouble(row, MAX_BRAKE_PCT_DB);
            RecoveryTime = Database.RowKeyToDouble(row, RECOVERY_TIME_DB);
            IndicatorPrefixURI = Database.RowKeyToString(row, INDICTOR_PREFIX_DB);
        }

        public void UpdateDB(SQLiteCommand dbCommand)
        {            
            // Booleans are written as 1 or 0 to match the integer columns read by InitFromDb.
            Database.AddUpdateParameter(dbCommand, ",", ENABLED_DB, "@" + ENABLED_DB, IsEnabled ? 1 : 0);
            Database.AddUpdateParameter(dbCommand, ",", HEAT_RESET_DB, "@" + HEAT_RESET_DB, HeatReset ? 1 : 0);
            Database.AddUpdateParameter(dbCommand, ",", RATE_DB, "@" + RATE_DB, WearRate);
            Database.AddUpdateParameter(dbCommand, ",", MAX_BRAKE_LOSS_DB, "@" + MAX_BRAKE_LOSS_DB, MaxBrakeLoss);
            Database.AddUpdateParameter(dbCommand, ",", MAX_BRAKE_PCT_DB, "@" + MAX_BRAKE_PCT_DB, MaxBrakePct);
            Database.AddUpdateParameter(dbCommand, ",", RECOVERY_TIME_DB, "@" + RECOVERY_TIME_DB, RecoveryTime);
            Database.AddUpdateParameter(dbCommand, ",", INDICTOR_PREFIX_DB, "@" + INDICTOR_PREFIX_DB, IndicatorPrefixURI);
        }

        public String AddDB(SQLiteCommand dbCommand)
        {
            // Each call gets the text gathered so far and its return value is appended; the
            // combined text is returned to the caller.
            string addCols = "";

            addCols += Database.AddAddParameter(dbCommand, addCols, ENABLED_DB, ",", "@" + ENABLED_DB, IsEnabled ? 1 : 0);            
            addCols += Database.AddAddParameter(dbCommand, addCols, HEAT_RESET_DB, ",", "@" + HEAT_RESET_DB, HeatReset ? 1 : 0);
            addCols += Database.AddAddParameter(dbCommand, addCols, RATE_DB, ",", "@" + RATE_DB, WearRate);
            addCols += Database.AddAddParameter(dbCommand, addCols, MAX_BRAKE_LOSS_DB, ",", "@" + MAX_BRAKE_LOSS_DB, MaxBrakeLoss);
            addCols += Database.AddAddParameter(dbCommand, addCols, MAX_BRAKE_PCT_DB, ",", "@" + MAX_BRAKE_PCT_DB, MaxBrakePct);
            addCols += Database.AddAddParameter(dbCommand, addCols, RECOVERY_TIME_DB, ",", "@" + RECOVERY_TIME_DB, RecoveryTime);
            addCols += Database.AddAddParameter(dbCommand, addCols, INDICTOR_PREFIX_DB, ",", "@" + INDICTOR_PREFIX_DB, IndicatorPrefixURI);
            return addCols;
        }
        
    }

    // Holds the race's interfaces for a saved manager; the interfaces themselves are not saved
    [Serializable]
    public class ProtocolListContainer
    {
        /// <summary>
        /// Protocol objects are skipped during serialization, so a deserialized container holds
        /// null here.
        /// </summary>
        [NonSerialized]
        private List<ICommunicationProtocol> commList_;

        public ProtocolListContainer(List<ICommunicationProtocol> comm)
        {
            commList_ = comm;
        }

        public List<ICommunicationProtocol> CommList
        {
            // Null becomes a new empty list, so after deserialization SendWear loops over nothing
            // rather than failing.
            get { return commList_ != null ? commList_ : new List<ICommunicationProtocol>(); }
        }
    }

    [Serializable]
    public class TireWearManager
    {
        private TireWearConfig config_;
        private ProtocolListContainer protocols_;
        private Logger log_ = Logger.GetInstance();

        public TireWearManager(TireWearConfig config, List<ICommunicationProtocol> comm, Int32 numLanes)
        {
            config_ = config;
            protocols_ = new ProtocolListContainer(comm);       
        }

        #region Logging
        private void LogMsg(int level, String msg)
        {
            log_.LogMsg(level, "TireWear", msg);
        }
        #endregion

        public void ResetDriver(RaceParticpant driver, Int32 lane)
        {
            // -1 marks the pit recovery timer as not running; InPits starts it only from that
            // value.
            driver.TireWearRecoveryTime = -1.0;
            driver.TireWearPct = 100.0;
            SendWear(lane, 100.0);
        }

        public void SetDriver(RaceParticpant driver, Int32 lane)
        {
            if (lane >= 0)
            {
                SendWear(lane, driver.TireWearPct);
            }
        }

        public void SendWear(Int32 lane, Double healthPct)
        {
            if (config_.IsEnabled && lane >= 0)
            {
                // Health becomes a used fraction: 60 percent health gives 0.4, and full health
                // gives 0.
                Double healthFuelPct = 1.0 - (healthPct / 100.0);
                // The used fraction and the configured limits as fractions (MaxBrakePct 20 becomes
                // 0.2, MaxBrakeLoss 75 becomes 0.75) go to Simulation.LinearInterpolation, whose
                // result is the brake level sent out.
                Double brakeLevel = Simulation.LinearInterpolation(FuelCurveType.Linear,
                                                                                             healthFuelPct,
                                                                                             config_.MaxBrakePct / 100.0,
                                                                                             config_.MaxBrakeLoss / 100.0);
                LogMsg(5, (lane + 1).ToString() +") Calculation: [maxPct: " + config_.MaxBrakePct + ", maxLoss: " + config_.MaxBrakeLoss + ", pct: " + healthFuelPct + ", brakeLvl: " + brakeLevel);
            
                // We break by the brake level passed
                foreach(ICommunicationProtocol comm in protocols_.CommList)
                {
                    // Lanes are zero-based here, and the protocols receive lane + 1.
                    comm.SetBrakePCT(lane + 1, brakeLevel);
                }
            }
        }

        public void InPits(RaceParticpant driver, Int32 lane, Boolean inPits, Double dt)
        {
            // If they're in the pits 
            if (inPits)
            {
                // Start the timer, if it's not currently running and they are in the pits
                if (driver.TireWearRecoveryTime == -1.0)
                {
                    // If RecoveryTime is 0 or less, the timer never counts down, so health is not
                    // restored this way.
                    driver.TireWearRecoveryTime = config_.RecoveryTime;
                }

                // See if the driver's tire wear is recovereding
                if (driver.TireWearRecoveryTime > 0)
                {
                    // Counts down by the elapsed time dt; with RecoveryTime 5 and dt 0.1, health
                    // returns after about 50 calls.
                    driver.TireWearRecoveryTime -= dt;

                    // When the tire is recover we reset the driver health
                    if (driver.TireWearRecoveryTime <= 0)
                    {
                        // Clamping at 0 stops the countdown and keeps the timer from restarting
                        // while the driver stays in the pits, since only -1 starts it.
                        driver.TireWearRecoveryTime = 0.0;
                        driver.TireWearPct = 100.0;
                        SendWear(lane, 100.0);
                    }
                }
            }
            else
            {
                // Leaving the pits clears the timer, so a later stop starts a full countdown again
                // even if this one was cut short.
                driver.TireWearRecoveryTime = -1.0;
            }
        }
    }
}
