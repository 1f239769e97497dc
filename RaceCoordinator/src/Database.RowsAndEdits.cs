/*
 * The row helpers every window uses to read a column of a DataRow (from the SQLite tables) or a
 * key of a Hashtable row (from the JSON backed stores). A missing column/key or a DBNull value
 * reads as the type's default (0, false, null). Also the per race stats and records tables and
 * the add/update/remove of races, tracks (with their LaneTable_id) and events (EventTable_id).
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SQLite;

namespace RaceCoordinator
{
    public partial class Database : IDisposable
    {
        public const string ID_KEY = "Id";

        /// <summary>
        /// Reads one column of a SQLite row as a plain object and folds three cases into null: no
        /// row, a column the table lacks, and a DBNull cell. Every DataRow RowKeyTo* helper goes
        /// through this, so a missing Length column and an empty Length cell both come out of
        /// RowKeyToDouble as 0.0.
        /// </summary>
        private static object RowValue(DataRow row, string key)
        {
            if (row == null || !row.Table.Columns.Contains(key) || row[key] == DBNull.Value)
            {
                return null;
            }
            return row[key];
        }

        /// <summary>
        /// This is the Hashtable twin of the DataRow reader. The key is checked for null first
        /// because Hashtable.ContainsKey throws ArgumentNullException on a null key, so here a null
        /// key just reads as absent. A key stored with a null or DBNull value also comes back as
        /// null.
        /// </summary>
        private static object RowValue(Hashtable row, string key)
        {
            if (row == null || key == null || !row.ContainsKey(key) || row[key] == DBNull.Value)
            {
                return null;
            }
            return row[key];
        }

        /// <summary>
        /// This method is public, so it also receives raw values that never went through RowValue,
        /// which is why DBNull is tested here as well. Convert.ToInt32 parses numeric strings and
        /// rounds doubles to the nearest even number on a tie, so 2.5 gives 2 and 3.5 gives 4. It
        /// throws on text that is not a number and on values outside the int range.
        /// </summary>
        public static int ObjectToInt(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }
            return Convert.ToInt32(value);
        }

        /// <summary>
        /// Only null is mapped to 0 here, because RowValue has already turned DBNull into null
        /// before the RowKeyTo* helpers call this or ObjectToDouble.
        /// </summary>
        private static long ObjectToLong(object value)
        {
            return value == null ? 0 : Convert.ToInt64(value);
        }

        private static double ObjectToDouble(object value)
        {
            return value == null ? 0.0 : Convert.ToDouble(value);
        }

        /// <summary>
        /// Strings are judged by their text, not by Convert. "1" and any casing of "true" (such as
        /// "TRUE" or "True") give true, while "0", "yes" and "" give false. Other values go through
        /// Convert.ToBoolean, where any nonzero number counts as true, so 2 gives true and 0 gives
        /// false. Null gives false.
        /// </summary>
        private static bool ObjectToBool(object value)
        {
            if (value is string)
            {
                return (string)value == "1" || string.Compare((string)value, "true", true) == 0;
            }
            return value != null && Convert.ToBoolean(value);
        }

        public static long RowKeyToLong(DataRow row, string key) { return ObjectToLong(RowValue(row, key)); }
        public static long RowKeyToLong(Hashtable row, string key) { return ObjectToLong(RowValue(row, key)); }
        public static int RowKeyToInt(DataRow row, string key) { return ObjectToInt(RowValue(row, key)); }
        public static int RowKeyToInt(Hashtable row, string key) { return ObjectToInt(RowValue(row, key)); }
        public static double RowKeyToDouble(DataRow row, string key) { return ObjectToDouble(RowValue(row, key)); }
        public static double RowKeyToDouble(Hashtable row, string key) { return ObjectToDouble(RowValue(row, key)); }
        public static bool RowKeyToBool(DataRow row, string key) { return ObjectToBool(RowValue(row, key)); }
        public static bool RowKeyToBool(Hashtable row, string key) { return ObjectToBool(RowValue(row, key)); }
        /// <summary>
        /// Unlike the numeric readers, a missing or empty value gives null rather than an empty
        /// string, so callers that need text must handle null; WriteLanes, for example, substitutes
        /// "Black" for FontColor.
        /// </summary>
        public static string RowKeyToString(DataRow row, string key) { return RowValue(row, key)?.ToString(); }
        public static string RowKeyToString(Hashtable row, string key) { return RowValue(row, key)?.ToString(); }

        /// <summary>
        /// An ArrayList already in the row is returned as that same instance, so adding to the
        /// result also changes the row. Any other ICollection is copied into a new list. Anything
        /// else gives a new empty list, including null, a missing key and a string, since a string
        /// is not an ICollection.
        /// </summary>
        public static ArrayList RowKeyToArrayList(Hashtable row, string key)
        {
            object value = RowValue(row, key);
            return value as ArrayList ?? (value is ICollection ? new ArrayList((ICollection)value) : new ArrayList());
        }

        /// <summary>
        /// Puts Hashtable rows into one table named tableName, a column for each key found in any
        /// row, so list boxes can bind to it like to the SQLite tables.
        /// </summary>
        public static DataTable ConvertRowsToDataTable(IList rows, string tableName)
        {
            DataTable table = new DataTable(tableName);
            // The first pass collects the union of keys across all rows, so a key that only the
            // third row has still gets a column before any row is added. Each element is cast to
            // Hashtable, so an element of any other type throws InvalidCastException. Columns
            // appear in the order their keys are first met and are typed object, because the
            // values of one key may differ in type between rows.
            foreach (Hashtable row in rows)
            {
                foreach (object key in row.Keys)
                {
                    // Keys are compared by their text, so an integer key 1 and a string key "1"
                    // share one column. When a single row has both, the entry enumerated later
                    // overwrites the earlier one.
                    if (!table.Columns.Contains(key.ToString()))
                    {
                        table.Columns.Add(key.ToString(), typeof(object));
                    }
                }
            }
            // The second pass fills the rows. A column for which a row has no key keeps its
            // default DBNull, which RowValue reads back as null. An empty list gives a table with
            // no columns and no rows.
            foreach (Hashtable row in rows)
            {
                DataRow dataRow = table.NewRow();
                foreach (DictionaryEntry entry in row)
                {
                    // A null value is stored as DBNull, so the cell reads exactly like a missing
                    // one.
                    dataRow[entry.Key.ToString()] = entry.Value ?? DBNull.Value;
                }
                table.Rows.Add(dataRow);
            }
            return table;
        }

        /// <summary>
        /// This reuses the command of the preceding INSERT and clears its parameters so the old
        /// ones are not attached to this query. last_insert_rowid is kept per connection, so it has
        /// to run on this connection right after the INSERT; if another insert runs first, it
        /// returns that row's id instead.
        /// </summary>
        private long LastInsertId(SQLiteCommand command)
        {
            command.Parameters.Clear();
            command.CommandText = "SELECT last_insert_rowid()";
            return Convert.ToInt64(command.ExecuteScalar());
        }

        /// <summary>
        /// Runs each statement on one command in the given order and returns true only if all of
        /// them succeed. The first exception stops the loop and returns false, and statements that
        /// already ran stay applied, since no transaction is opened here. In RemoveRace, for
        /// example, a failing DELETE means the two DROP statements never run.
        /// </summary>
        private bool ExecuteNonQueries(params string[] commands)
        {
            try
            {
                SQLiteCommand cmd = sqlite_.CreateCommand();
                foreach (string s in commands)
                {
                    cmd.CommandText = s;
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        #region Race stats and records

        /// <summary>
        /// One row per finished race run: the date, the saved race file (under data\stats) and
        /// the event, winner and score shown in the stats windows.
        /// </summary>
        private void CreateNewRaceStatTable(long raceId)
        {
            // Each race has its own stats table named after its id, so race 12 uses
            // RaceStatTable_12. Because of IF NOT EXISTS, a second call leaves an existing table
            // and its rows as they are.
            SQLiteCommand cmd = sqlite_.CreateCommand();
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS RaceStatTable_" + raceId.ToString() +
                "(StatId integer primary key not null, Date Text, StatFile Text, EventName Text, EventDate Text, Winner Text, Score Text)";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A single row holding the race's records as JSON: the record lap, the record score and
        /// the record lap of each lane.
        /// </summary>
        private void CreateRaceRecordsTable(long raceId)
        {
            SQLiteCommand cmd = sqlite_.CreateCommand();
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS RaceRecordsTable_" + raceId.ToString() +
                "(RecordLapTime Text, RecordScore Text, RecordLaneLapTimes Text)";
            cmd.ExecuteNonQuery();
            // Adds the one all-NULL row only when the table is empty, so calling this again never
            // adds a second row. UpdateRaceRecords, ResetRaceStats and ClearRaceLapRecords all
            // update without a WHERE clause and rely on this row being there; on an empty table
            // they would change nothing.
            cmd.CommandText = "INSERT INTO RaceRecordsTable_" + raceId.ToString() + " (RecordLapTime) SELECT NULL WHERE NOT EXISTS (SELECT 1 FROM RaceRecordsTable_" + raceId.ToString() + ")";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads every stat row of the race, with no ordering clause, through GetDataSet under the
        /// name Stats.
        /// </summary>
        public bool GetRaceStats(long raceId, out DataSet statData)
        {
            return GetDataSet("SELECT * FROM RaceStatTable_" + raceId.ToString(), "Stats", out statData);
        }

        /// <summary>
        /// The single records row read here holds NULL columns until the first UpdateRaceRecords
        /// and again after a reset.
        /// </summary>
        public bool GetRaceRecords(long raceId, out DataSet recordData)
        {
            return GetDataSet("SELECT * FROM RaceRecordsTable_" + raceId.ToString(), "Records", out recordData);
        }

        public bool UpdateRaceRecords(long raceId, string recordLap, string recordScore, string recordLaneLaps)
        {
            try
            {
                SQLiteCommand cmd = sqlite_.CreateCommand();
                // There is no WHERE clause, so this writes the single row that
                // CreateRaceRecordsTable provides. The values are bound as parameters, so JSON
                // text containing quotes is stored as it is. All three columns are replaced
                // together, so a caller that changes only the score must pass the current lap
                // values back in.
                cmd.CommandText = "UPDATE RaceRecordsTable_" + raceId.ToString() + " SET RecordLapTime=@lap, RecordScore=@score, RecordLaneLapTimes=@laneLaps";
                cmd.Parameters.AddWithValue("@lap", recordLap);
                cmd.Parameters.AddWithValue("@score", recordScore);
                cmd.Parameters.AddWithValue("@laneLaps", recordLaneLaps);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool AddRaceStats(long raceId, string date, string statFile, string eventName, string eventDate, string winner, string score)
        {
            try
            {
                SQLiteCommand cmd = sqlite_.CreateCommand();
                // The insert text is built in step with the values list. Each AddAddParameter call
                // gets a column, a separator (empty for the first column, a comma for the rest), a
                // parameter name and a value. What each call returns is appended to values, which
                // then becomes the values (...) part.
                string values = "";
                cmd.CommandText = "INSERT INTO RaceStatTable_" + raceId.ToString() + " (";
                values += AddAddParameter(cmd, values, "Date", "", "@date", date);
                values += AddAddParameter(cmd, values, "StatFile", ",", "@statFile", statFile);
                values += AddAddParameter(cmd, values, "EventName", ",", "@eventName", eventName);
                values += AddAddParameter(cmd, values, "EventDate", ",", "@eventDate", eventDate);
                values += AddAddParameter(cmd, values, "Winner", ",", "@winner", winner);
                values += AddAddParameter(cmd, values, "Score", ",", "@score", score);
                cmd.CommandText += ") values (" + values + ");";
                cmd.ExecuteNonQuery();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool DeleteRaceStats(long raceId, string date, string statFile)
        {
            try
            {
                SQLiteCommand cmd = sqlite_.CreateCommand();
                // Removes every row whose date and stat file both match, so duplicate rows are
                // removed together. No match still returns true, because zero affected rows is not
                // an error.
                cmd.CommandText = "DELETE FROM RaceStatTable_" + raceId.ToString() + " WHERE Date=@date AND StatFile=@statFile";
                cmd.Parameters.AddWithValue("@date", date);
                cmd.Parameters.AddWithValue("@statFile", statFile);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Drops every stat row of the race and its records.
        /// </summary>
        public bool ResetRaceStats(long raceId)
        {
            // The stat rows are deleted, but the records row is only set to NULL and kept, so
            // later UpdateRaceRecords calls still find a row to change.
            return ExecuteNonQueries("DELETE FROM RaceStatTable_" + raceId.ToString(),
                "UPDATE RaceRecordsTable_" + raceId.ToString() + " SET RecordLapTime=NULL, RecordScore=NULL, RecordLaneLapTimes=NULL");
        }

        /// <summary>
        /// Forgets the lap records (overall and per lane) so they can be found again from the stats.
        /// </summary>
        public bool ClearRaceLapRecords(long raceId)
        {
            // RecordScore is left unchanged; only the overall and per lane lap records go back to
            // NULL.
            return ExecuteNonQueries("UPDATE RaceRecordsTable_" + raceId.ToString() + " SET RecordLapTime=NULL, RecordLaneLapTimes=NULL");
        }
        #endregion

        #region Races, tracks and events

        /// <summary>
        /// Inserts the race with its name and track, gives it its stats and records tables and
        /// writes every other setting through UpdateRace.
        /// </summary>
        public bool AddRace(string name, long trackId, int rotationType, string customHeatFiles, string customSequence, int numToStepUp, 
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
            try
            {
                // The race row is inserted with only its name and track first, because the new
                // RaceId is needed to name the stats and records tables and to pass to UpdateRace,
                // which writes the name again along with every other setting.
                SQLiteCommand cmd = sqlite_.CreateCommand();
                cmd.CommandText = "INSERT INTO Races (Name, TrackId) values (@name, @trackId)";
                cmd.Parameters.AddWithValue("@name", name);
                cmd.Parameters.AddWithValue("@trackId", trackId);
                cmd.ExecuteNonQuery();
                long id = LastInsertId(cmd);

                // From here on the race row exists, so any failure has to undo it: the inner catch
                // removes the row and both tables, then returns false. A false result from
                // UpdateRace is turned into an exception so it takes the same path. The outer
                // catch covers only the insert and the id lookup, where there is nothing to undo
                // yet.
                try
                {
                    CreateNewRaceStatTable(id);
                    CreateRaceRecordsTable(id);
                    if (!UpdateRace(id, name, rotationType, customHeatFiles, customSequence, numToStepUp,
                        raceFilter, rankLap, rankFastestLap, rankTotalTime, overallAccumulate, overallScore,
                        overallCarryOverPCT, overallStepUp, heatPoints, bonusLap, bonusLaneLap, bonusHeatLap,
                        maxLaps, maxTime, allowFinish, allowLapFinish, allowLapFinishAutoSegment,
                        noFinishAutoSegment, driftTime, callbuttonDelay, heatAutoAdvanceTime, heatAutoStartTime,
                        heatAutoAdvanceWarmupTime, heatAutoStartWarmupTime, raceDayXAML, raceStartXAML,
                        startDelay, startRandomDelay, restartXAML, restartDelay, restartRandomDelay, hotStart,
                        falseStartRestart, startBehind, startCurrent, falseStartLapPenalty,
                        falseStartTimePenalty, groupUse, groupMaxGroups, groupMinAdvance, groupBalance,
                        groupEmpty, groupForceMultiple, groupSort, dropHeats, selfUpURI, selfEvenURI,
                        selfDownURI, raceUpURI, raceEvenURI, raceDownURI, trackUpURI, trackEvenURI, trackDownURI,
                        driftLapURI, minLapTime, autoStartCallout, heatCallout, redStartFlagImageURI,
                        yellowStartFlagImageURI, greenStartFlagImageURI, redFlagImageURI, blackFlagImageURI,
                        yellowFlagImageURI, greenFlagImageURI, autoRestartFlagImageURI, whiteFlagImageURI,
                        checkeredFlagImageURI, audioPracticeBestLapPrefix, audioPracticeLap,
                        audioStartCountdownPrefix, heatOverAudioURI, raceOverAudioURI, yellowFlagAudioURI,
                        useTeams, numTeams, balanceTeams, fuelUse, fuelType, fuelReset, fuelCapacity,
                        fuelRefuelRate, fuelEndRace, fuelPitStartDelay, fuelPitStartDelayMax, fuelStartLevel,
                        fuelLapTime, fuelUsePerLap, fuelIndicatorPrefixURI, xamlShowImages, xamlSortHeat,
                        repeatHeatCount, oneBonus, seasonCarryOverPCT, seasonPoints, seasonHeatPoints,
                        seasonBonusLap, seasonBonusLaneLap, seasonBonusHeatLap, seasonOneBonus, adjustDriftLap,
                        fuelDigitalUse, fuelDigitalType, fuelDigitalReset, fuelDigitalCapacity,
                        fuelDigitalRefuelRate, fuelDigitalEndRace, fuelDigitalPitStartDelay,
                        fuelDigitalPitStartDelayMax, fuelDigitalStartLevel, fuelDigitalUsage,
                        fuelDigitalMaxSpeedPCT, fuelDigitalMaxThrottleLossPCT, fuelOofThrottlePCT, blackFlagType,
                        blackFlagTime, blackFlagFalseStartType, blackFlagFalseStartTime, blackFlagTolerance,
                        blackFlagFalseStartTolerance, blackFlagDQLapPenalty, blackFlagDQTimePenalty,
                        blackFlagPitThrottlePCT, blackFlagMeterPrefix, blackFlagYellowFlagThrottlePCT,
                        blackFlagAutoControlRacingYellow, blackFlagDelay, pitThrottlePCT, falseStartThrottlePCT,
                        allowGhosts, bonusLedOverallLaps, bonusMostOverallLed, bonusLedHeatLaps,
                        bonusMostHeatLed, seasonBonusLedOverallLaps, seasonBonusMostOverallLed,
                        seasonBonusLedHeatLaps, seasonBonusMostHeatLed, breakoutTime, breakoutPartialLaps, cnl,
                        tireWear, safetyCar, reverseHeats, heatTiebreaker, overallTiebreaker, pitAnywhere))
                    {
                        throw new Exception();
                    }
                }
                catch
                {
                    // RemoveRace drops the tables with IF EXISTS, so the cleanup also works when
                    // the failure came before one or both tables were created.
                    RemoveRace(id);
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool RemoveRace(long id)
        {
            // The Races row is deleted first and the per race tables are dropped after it. Table
            // names are built from the id because SQLite cannot bind a table name as a parameter.
            return ExecuteNonQueries("DELETE FROM Races WHERE RaceId=" + id.ToString(),
                "DROP TABLE IF EXISTS RaceStatTable_" + id.ToString(),
                "DROP TABLE IF EXISTS RaceRecordsTable_" + id.ToString());
        }

        /// <summary>
        /// Writes the lanes of a track (Color, FontColor, Length) into its own LaneTable_id.
        /// </summary>
        private void WriteLanes(SQLiteCommand cmd, long trackId, DataSet laneData)
        {
            // The lanes are rewritten whole: the table is dropped and recreated, so lanes removed
            // in the editor disappear instead of mixing with old rows. The lane order is the row
            // order of the first table in laneData.
            string table = "LaneTable_" + trackId.ToString();
            // The command arrives still carrying the parameters of the Tracks INSERT or UPDATE;
            // clearing them keeps those parameters off the DROP and CREATE statements.
            cmd.Parameters.Clear();
            cmd.CommandText = "DROP TABLE IF EXISTS " + table;
            cmd.ExecuteNonQuery();
            cmd.CommandText = "CREATE TABLE " + table + "(Color Text, FontColor Text, Length double)";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "INSERT INTO " + table + " (Color, FontColor, Length) values (@color, @fontColor, @length)";
            // laneData must contain at least one table, since Tables[0] on an empty DataSet
            // throws; the calling AddTrack or UpdateTrack then returns false.
            foreach (DataRow row in laneData.Tables[0].Rows)
            {
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@color", RowKeyToString(row, "Color"));
                // A missing or DBNull FontColor is stored as "Black", a missing Color is stored as
                // NULL, and a missing Length is stored as 0.
                cmd.Parameters.AddWithValue("@fontColor", RowKeyToString(row, "FontColor") ?? "Black");
                cmd.Parameters.AddWithValue("@length", RowKeyToDouble(row, "Length"));
                cmd.ExecuteNonQuery();
            }
        }

        public bool AddTrack(string name, int numTicks, string imageURI, DataSet laneData, double scale, string interfaces)
        {
            try
            {
                SQLiteCommand cmd = sqlite_.CreateCommand();
                string values = "";
                cmd.CommandText = "INSERT INTO Tracks (";
                values += AddAddParameter(cmd, values, "Name", "", "@name", name);
                // NumLanes is not passed in but counted from the lane rows, so it matches what
                // WriteLanes writes: four lane rows give NumLanes 4 and four rows in
                // LaneTable_<id>.
                values += AddAddParameter(cmd, values, "NumLanes", ",", "@numLanes", laneData.Tables[0].Rows.Count);
                values += AddAddParameter(cmd, values, "NumTicks", ",", "@numTicks", numTicks);
                values += AddAddParameter(cmd, values, "ImageURI", ",", "@imageURI", imageURI);
                values += AddAddParameter(cmd, values, "Scale", ",", "@scale", scale);
                values += AddAddParameter(cmd, values, "Interfaces", ",", "@interfaces", interfaces);
                cmd.CommandText += ") values (" + values + ");";
                cmd.ExecuteNonQuery();
                // The new id has to be read before WriteLanes, because it names the lane table. It
                // is read on the same command and connection, right after the Tracks insert.
                WriteLanes(cmd, LastInsertId(cmd), laneData);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool UpdateTrack(long id, string name, int numTicks, string imageURI, DataSet laneData, double scale, string interfaces)
        {
            try
            {
                SQLiteCommand cmd = sqlite_.CreateCommand();
                cmd.CommandText = "UPDATE Tracks SET ";
                AddUpdateParameter(cmd, "", "Name", "@name", name);
                // As in AddTrack, NumLanes follows the row count of laneData rather than a passed
                // value.
                AddUpdateParameter(cmd, ",", "NumLanes", "@numLanes", laneData.Tables[0].Rows.Count);
                AddUpdateParameter(cmd, ",", "NumTicks", "@numTicks", numTicks);
                AddUpdateParameter(cmd, ",", "ImageURI", "@imageURI", imageURI);
                AddUpdateParameter(cmd, ",", "Scale", "@scale", scale);
                AddUpdateParameter(cmd, ",", "Interfaces", "@interfaces", interfaces);
                cmd.CommandText += " WHERE TrackId=" + id.ToString();
                cmd.ExecuteNonQuery();
                // The lane table is rebuilt on every update, even when only the name changed,
                // because WriteLanes always drops and recreates it.
                WriteLanes(cmd, id, laneData);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool RemoveTrack(long id)
        {
            // The track row is deleted before its lane table is dropped; if the DELETE throws, the
            // lane table is kept and false is returned.
            return ExecuteNonQueries("DELETE FROM Tracks WHERE TrackId=" + id.ToString(),
                "DROP TABLE IF EXISTS LaneTable_" + id.ToString());
        }

        /// <summary>
        /// Writes the races of an event, in running order, into its own EventTable_id: each
        /// race's RaceId and the NumDrivers it runs with.
        /// </summary>
        private void WriteEventRaces(SQLiteCommand cmd, long eventId, DataSet races)
        {
            // Uses the same drop-and-recreate approach as WriteLanes, so the event's race list is
            // replaced whole and the row order of races.Tables[0] becomes the running order. A
            // DataSet with no tables throws here, and the caller returns false.
            string table = "EventTable_" + eventId.ToString();
            cmd.Parameters.Clear();
            cmd.CommandText = "DROP TABLE IF EXISTS " + table;
            cmd.ExecuteNonQuery();
            cmd.CommandText = "CREATE TABLE " + table + "(RaceId integer, NumDrivers integer)";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "INSERT INTO " + table + " (RaceId, NumDrivers) values (@raceId, @numDrivers)";
            foreach (DataRow row in races.Tables[0].Rows)
            {
                cmd.Parameters.Clear();
                // RowKeyToLong turns a missing or DBNull RaceId or NumDrivers into 0 instead of
                // throwing.
                cmd.Parameters.AddWithValue("@raceId", RowKeyToLong(row, "RaceId"));
                cmd.Parameters.AddWithValue("@numDrivers", RowKeyToLong(row, "NumDrivers"));
                cmd.ExecuteNonQuery();
            }
        }

        public bool AddEvent(string name, int autoAdvance, DataSet races, out long id)
        {
            // id stays 0 if the Events insert or the id lookup fails. Once the row is in, id holds
            // its new key, so if writing the race list then throws, the method returns false with
            // that nonzero id.
            id = 0;
            try
            {
                SQLiteCommand cmd = sqlite_.CreateCommand();
                string values = "";
                cmd.CommandText = "INSERT INTO Events (";
                values += AddAddParameter(cmd, values, "Name", "", "@name", name);
                // NumRaces is counted from the race rows, so it matches the number of rows written
                // to EventTable_<id>.
                values += AddAddParameter(cmd, values, "NumRaces", ",", "@numRaces", races.Tables[0].Rows.Count);
                values += AddAddParameter(cmd, values, "AutoAdvance", ",", "@autoAdvance", autoAdvance);
                cmd.CommandText += ") values (" + values + ");";
                cmd.ExecuteNonQuery();
                // The id has to be read before WriteEventRaces, because it names EventTable_<id>.
                id = LastInsertId(cmd);
                WriteEventRaces(cmd, id, races);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool UpdateEvent(long id, string name, int autoAdvance, DataSet races)
        {
            try
            {
                SQLiteCommand cmd = sqlite_.CreateCommand();
                cmd.CommandText = "UPDATE Events SET ";
                AddUpdateParameter(cmd, "", "Name", "@name", name);
                // NumRaces is recounted from the new race list, because WriteEventRaces replaces
                // the old list completely.
                AddUpdateParameter(cmd, ",", "NumRaces", "@numRaces", races.Tables[0].Rows.Count);
                AddUpdateParameter(cmd, ",", "AutoAdvance", "@autoAdvance", autoAdvance);
                cmd.CommandText += " WHERE EventId=" + id.ToString();
                cmd.ExecuteNonQuery();
                WriteEventRaces(cmd, id, races);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool RemoveEvent(long id)
        {
            // The Events row is deleted first, then its race table; because of IF EXISTS, an event
            // with no race table still returns true.
            return ExecuteNonQueries("DELETE FROM Events WHERE EventId=" + id.ToString(),
                "DROP TABLE IF EXISTS EventTable_" + id.ToString());
        }
        #endregion
    }
}
