/*
 * Schema and data migrations for the SQLite race database, one step per method. Each UpdateTo
 * method runs its statements one at a time on a single command from sqlite_. It then writes its
 * minor number to every row of Versions and returns major 1 and that minor through out parameters.
 * Steps have to run in ascending order: each ALTER TABLE ADD throws if its column is already
 * present, and later steps read or reset columns that earlier ones added. Several steps also read
 * current rows through GetRaces or GetTracks and rewrite them. If anything fails outside an inner
 * catch, the user sees a warning naming the target version, a plain Exception is thrown, and
 * Versions keeps its old value because that update is always the last statement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.Caching;
using System.IO.Compression;
using System.Windows.Forms;

namespace RaceCoordinator
{
    public partial class Database : IDisposable
    {
        #region Version Updates
        /// <summary>
        /// Adds fuel settings to Races and sound settings to Drivers, giving every existing row a
        /// default, then moves the false start sound from Races to Drivers. Each ALTER is paired
        /// with an UPDATE because SQLite fills a newly added column with NULL in rows that already
        /// exist.
        /// </summary>
        private void UpdateToV1_34(out long major, out long minor)
        {
            try
            {
                // One command object serves every statement in the step. Setting CommandText
                // replaces the previous SQL, but parameters stay on the command until they are
                // cleared.
                SQLiteCommand command = sqlite_.CreateCommand();

                // Update Races Table
                command.CommandText = "ALTER TABLE Races ADD FuelUse integer";
                command.ExecuteNonQuery();
                // The quoted values still end up numeric. A column declared integer has integer
                // affinity, so '0' is stored as 0, and one declared double has real affinity, so
                // '200.0' further down is stored as 200.0.
                command.CommandText = "UPDATE Races SET FuelUse='0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelEndRace integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelEndRace='0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelReset integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelReset='0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelCapacity double";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelCapacity='200.0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelStartLevel double";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelStartLevel='200.0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelRefuelRate double";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelRefuelRate='20.0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelPitStartDelay double";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelPitStartDelay='2.0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelLapTime double";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelLapTime='6.95'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelUsePerLap double";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelUsePerLap='20.0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelIndicatorPrefixURI Text";
                command.ExecuteNonQuery();
                // The doubled backslashes in the C# literal reach SQLite as single ones. The
                // stored text is a relative path ending in fuel_, with no file extension.
                command.CommandText = "UPDATE Races SET FuelIndicatorPrefixURI='data\\images\\ui\\fuel_'";
                command.ExecuteNonQuery();

                // Update Drivers Table
                command.CommandText = "ALTER TABLE Drivers ADD FuelPitInURI Text";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Drivers SET FuelPitInURI='data\\audio\\english\\woman\\w_pitin.wav'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Drivers ADD FuelWarningSoundPrefix Text";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Drivers SET FuelWarningSoundPrefix='data\\audio\\english\\woman\\w_fuel_'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Drivers ADD StopAndGoPenaltySoundURI Text";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Drivers SET StopAndGoPenaltySoundURI='data\\audio\\english\\woman\\w_blackflag.wav'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Drivers ADD FalseStartSoundURI Text";
                // This column is added with no default here; one of the two branches below fills
                // it for every driver row.
                command.ExecuteNonQuery();

                // Previously FalseStartSoundURI was part of Races.
                // So, grab the first row of Races, if it exists, and update it in the Drivers table
                // otherwise set the default.
                DataSet ds;
                // Only the first table of ds, and its first row, are read below.
                GetRaces(out ds);
                // Both counts are checked, so a database with no races takes the default branch
                // instead of indexing a missing table or row. With several races, only the first
                // race's value is copied, and every driver gets that same path.
                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    command.CommandText = "UPDATE Drivers SET FalseStartSoundURI=@falseStartSoundUri";
                    // The path is bound as a parameter, so its backslashes and any quotes are
                    // passed as data rather than spliced into the SQL. RowKeyToString reads the
                    // named column from that row.
                    command.Parameters.AddWithValue("@falseStartSoundUri", RowKeyToString(ds.Tables[0].Rows[0], "FalseStartSoundURI"));
                    command.ExecuteNonQuery();
                    // Clearing removes @falseStartSoundUri from the shared command before it is
                    // reused for the Versions update.
                    command.Parameters.Clear();
                }
                else
                {
                    command.CommandText = "UPDATE Drivers SET FalseStartSoundURI='data\\audio\\english\\woman\\w_falsestart.wav'";
                    command.ExecuteNonQuery();
                }

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + 34;
                // The integer is concatenated into the SQL, giving UPDATE Versions SET Minor=34.
                // With no WHERE clause, every Versions row is set.
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                // The out parameters are assigned only on the success path. The catch always
                // throws, so C# definite assignment is satisfied without setting them there.
                minor = 34;
            }
            catch
            {
                // Any exception from the statements or from GetRaces lands here. The caller
                // receives a new Exception with no message and no inner exception, so only the
                // version number in this dialog shows which step failed.
                MessageBox.Show("Datbase Error.  Unable to update the database version to 34",
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Because of the throw, the caller never receives major and minor from a failed
                // step.
                throw new Exception();
            }
        }

        // Convert V1 parallel port config data to V2.
        // It just allocates space for the new base address
        // and copies the remaining fields.
        private void ConvertParallelV1ToV2(List<ParallelPortConfig_v1> v1, List<ParallelPortConfig_v2> v2)
        {
            // Items are appended to v2 without clearing it, in the same order as v1. If v2 starts
            // empty, the converted entry at index i comes from v1 index i. An empty v1 leaves v2
            // unchanged, and both lists must be non-null.
            foreach (ParallelPortConfig_v1 v in v1)
            {
                v2.Add(v.CreateV2());
            }
        }

        /// <summary>
        /// Rewrites each track's Interfaces value with its parallel port entries upgraded to v2. It
        /// sends one UPDATE per track row and leaves the schema unchanged.
        /// </summary>
        private void UpdateToV1_35(out long major, out long minor)
        {
            try
            {
                // We don't want to merge all the parallel ports together if there
                // are multiple cards.  So to leverage the track model interface
                // configuration code that uses v1 string format, we extract
                // the v1 configs from each track, used them to make the v2 parallel
                // configs and recreate the interface string and write it back out.

                SQLiteCommand command = sqlite_.CreateCommand();
                DataSet ds;
                // If GetTracks yields no tables, no track is touched, but version 35 is still
                // recorded.
                GetTracks(out ds);

                if (ds.Tables.Count > 0)
                {
                    // Each row is one track. Its TrackId is kept so the UPDATE below targets only
                    // that row.
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        // Get track ID
                        long trackId = RowKeyToLong(row, "TrackId");

                        // Get the current interface configs in v1
                        List<ParallelPortConfig_v1> parallelIn;
                        List<TrakmateConfig> trakmateIn;
                        List<WebCamConfig> webcamIn;
                        List<GamePortPortConfig> gameIn;
                        // The row's stored interface configuration comes back as four separate
                        // lists, one per board kind that the v1 format holds.
                        TrackModel.GetInterfaceConfigs_v1(row, out parallelIn, out trakmateIn, out webcamIn, out gameIn);

                        // Convert v1 to v2
                        List<ParallelPortConfig_v2> parallelOut = new List<ParallelPortConfig_v2>();
                        // parallelOut starts empty, so its entries line up one to one with
                        // parallelIn.
                        ConvertParallelV1ToV2(parallelIn, parallelOut);
                   
                        // Create the interface configuration string with this v2 info
                        // the other boards have no v2 so they are empty
                        List<SSDConfig> ssdIn = new List<SSDConfig>();
                        // Only the four lists read from the row carry data into the new string.
                        // Every other board kind is passed as an empty list, so the written
                        // Interfaces value holds nothing for those kinds.
                        List<DSxxxConfig> dsxxxIn = new List<DSxxxConfig>();
                        List<PhidgetConfig> phidgetIn = new List<PhidgetConfig>();
                        List<ScorpiusConfig> scorpiusIn = new List<ScorpiusConfig>();
                        List<SlotmasterConfig> slotmasterIn = new List<SlotmasterConfig>();
                        List<TitusConfig> titusIn = new List<TitusConfig>();
                        List<ArduinoConfig> arduinoIn = new List<ArduinoConfig>();
                        List<CarreraConfig> carreraIn = new List<CarreraConfig>();
                        string s = TrackModel.GetInterfaceString(parallelOut, trakmateIn, webcamIn, gameIn, ssdIn, dsxxxIn,
                             phidgetIn, scorpiusIn, slotmasterIn, titusIn, arduinoIn, carreraIn);

                        // Write it to db again...
                        command.CommandText = "UPDATE Tracks SET Interfaces=@interfaces WHERE TrackId LIKE " + trackId;
                        // The id is appended as text and matched with LIKE. Because it contains no
                        // wildcard, a track id of 5 matches TrackId 5 but not 15 or 50, so each
                        // loop pass rewrites one row.
                        command.Parameters.AddWithValue("@interfaces", s);
                        command.ExecuteNonQuery();
                        // Clearing is needed because the next loop pass adds @interfaces to the
                        // same command again.
                        command.Parameters.Clear();
                    }
                }

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + 35;
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                minor = 35;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 35",
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new Exception();
            }
        }

        /// <summary>
        /// Adds two display flags to Races. For each race whose RaceDayXAML contains a name like
        /// RaceDay_4L, it turns suffixes in that name into flag values and strips them from the
        /// stored text.
        /// </summary>
        private void UpdateToV1_36(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // Update Races Table
                command.CommandText = "ALTER TABLE Races ADD XamlShowImages integer";
                command.ExecuteNonQuery();
                // Every race starts with images off and heat sorting on. The loop below changes
                // these only for races whose stored name carried the matching suffix.
                command.CommandText = "UPDATE Races SET XamlShowImages='0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD XamlSortHeat integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET XamlSortHeat='1'";
                command.ExecuteNonQuery();

                DataSet ds;
                GetRaces(out ds);
                // Unlike 1.40 and 1.41, this step ignores the return value of GetRaces and checks
                // the table count instead.
                if (ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        string xaml = RowKeyToString(row, "RaceDayXAML");
                        // Matches RaceDay_ followed by exactly one digit and L, anywhere in the
                        // text, for example RaceDay_4L. RaceDay_12L does not match, so such a row
                        // keeps its defaults and its text.
                        string pattern = "RaceDay_[0-9]L";

                        // Remove xaml nonsense.
                        if (System.Text.RegularExpressions.Regex.IsMatch(xaml, pattern))
                        {
                            long raceId = RowKeyToLong(row, "RaceId");

                            // String.Replace removes every occurrence. Each suffix found triggers
                            // its own UPDATE on this race straight away, before the name itself is
                            // written back.
                            if (xaml.IndexOf("_static") >= 0)
                            {
                                xaml = xaml.Replace("_static", "");
                                command.CommandText = "UPDATE Races SET XamlSortHeat='0' WHERE RaceId LIKE " + raceId;
                                command.ExecuteNonQuery();
                            }
                            
                            if (xaml.IndexOf("_images") >= 0)
                            {
                                xaml = xaml.Replace("_images", "");
                                command.CommandText = "UPDATE Races SET XamlShowImages='1' WHERE RaceId LIKE " + raceId;
                                command.ExecuteNonQuery();
                            }

                            // _fuel is stripped from the name but sets no column.
                            if (xaml.IndexOf("_fuel") >= 0)
                            {
                                xaml = xaml.Replace("_fuel", "");
                            }

                            String digitBuilding = "RaceDay_";
                            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(pattern);
                            // Worked example: RaceDay_4L_static_images.xaml sets XamlSortHeat to 0
                            // and XamlShowImages to 1, and becomes RaceDay_4L.xaml. The regex then
                            // turns RaceDay_4L into RaceDay_, and dropping .xaml leaves RaceDay_
                            // as the stored value.
                            xaml = regex.Replace(xaml, digitBuilding);

                            xaml = xaml.Replace(".xaml", "");
                            
                            // The name is written back even when no suffix was present, because
                            // the digit and L are always stripped from a matching row.
                            command.CommandText = "UPDATE Races SET RaceDayXAML=@raceDayXaml WHERE RaceId LIKE " + raceId;
                            command.Parameters.AddWithValue("@raceDayXaml", xaml);
                            command.ExecuteNonQuery();
                            command.Parameters.Clear();
                        }
                    }

                }

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + 36;
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                minor = 36;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 36",
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new Exception();
            }
        }

        /// <summary>
        /// Schema-only step that adds two Races columns. Each is backfilled, so existing races read
        /// 0 and 1 rather than NULL.
        /// </summary>
        private void UpdateToV1_37(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Races ADD GroupSort integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET GroupSort='0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD RepeatHeatCount integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET RepeatHeatCount='1'";
                command.ExecuteNonQuery();

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + 37;
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                minor = 37;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 37",
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new Exception();
            }
        }

        /// <summary>
        /// Adds season scoring settings to Races. UpdateToSeasonDB later sets these same columns
        /// again and needs them to exist already.
        /// </summary>
        private void UpdateToV1_38(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Races ADD SeasonLapCarryOver double";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET SeasonLapCarryOver='0.0'";
                command.ExecuteNonQuery();

                command.CommandText = "ALTER TABLE Races ADD SeasonScoreTable Text";
                command.ExecuteNonQuery();
                // The score table is stored as bracketed text in a Text column: 18 values in
                // descending order, starting at 20.
                command.CommandText = "UPDATE Races SET SeasonScoreTable='[20, 18, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1]'";
                command.ExecuteNonQuery();

                command.CommandText = "ALTER TABLE Races ADD SeasonScoreLapBonus integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET SeasonScoreLapBonus='0'";
                command.ExecuteNonQuery();

                command.CommandText = "ALTER TABLE Races ADD SeasonScoreLaneLapBonus integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET SeasonScoreLaneLapBonus='0'";
                command.ExecuteNonQuery();

                command.CommandText = "ALTER TABLE Races ADD SeasonScoreHeatLapBonus integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET SeasonScoreHeatLapBonus='0'";
                command.ExecuteNonQuery();

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + 38;
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                minor = 38;
            }
            catch
            {
                // Joining the int to the text "1." gives 1.38, whereas the messages in the earlier
                // steps show only the minor number.
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1." + 38,
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new Exception();
            }
        }

        /// <summary>
        /// Creates the Seasons table, and throws if it already exists. SeasonId is an integer
        /// primary key, so SQLite assigns it as the row id when an insert omits it. Name is unique,
        /// so two seasons cannot share a name.
        /// </summary>
        private void UpdateToV1_39(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "CREATE TABLE Seasons (SeasonId integer primary key not null, Name Text Unique, Races Text, DropN integer)";
                command.ExecuteNonQuery();

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + 39;
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                minor = 39;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1." + 39,
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new Exception();
            }
        }

        private void UpdateToV1_40(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                DataSet ds;
                // Tables[0] is indexed only when GetRaces returns true. A false result skips the
                // loop but still records version 40.
                if (GetRaces(out ds))
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        // One table is created per race, keyed by RaceId. If any one of these
                        // calls fails, the whole step fails, unlike 1.41 below.
                        long raceId = RowKeyToLong(row, "RaceId");

                        // Create the new race results table for this race
                        CreateNewRaceStatTable(raceId);
                    }
                }

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + 40;
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                minor = 40;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1." + 40,
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new Exception();
            }
        }

        private void UpdateToV1_41(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                DataSet ds;
                if (GetRaces(out ds))
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        long raceId = RowKeyToLong(row, "RaceId");

                        // Create the new race records table for this race
                        try
                        {
                            // Each call has its own try, so a race whose table can't be created is
                            // skipped and the loop moves on. Version 41 is recorded even if every
                            // call fails.
                            CreateRaceRecordsTable(raceId);
                        }
                        catch
                        {
                            // It's possible the table couldn't get created as the data is corrupt.
                            // ignore it...
                        }
                    }
                }

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + 41;
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                minor = 41;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1." + 41,
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new Exception();
            }
        }

        /// <summary>
        /// Adds a per-heat score table with the same 18-value default as SeasonScoreTable, plus two
        /// bonus flags that default to 0.
        /// </summary>
        private void UpdateToV1_42(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Races ADD SeasonHeatScoreTable Text";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET SeasonHeatScoreTable='[20, 18, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1]'";
                command.ExecuteNonQuery();

                command.CommandText = "ALTER TABLE Races ADD OverallOneBonusPerDriver integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET OverallOneBonusPerDriver='0'";
                command.ExecuteNonQuery();

                command.CommandText = "ALTER TABLE Races ADD SeasonOneBonusPerDriver integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET SeasonOneBonusPerDriver='0'";
                command.ExecuteNonQuery();

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + 42;
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                minor = 42;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1." + 42,
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new Exception();
            }
        }

        /// <summary>
        /// Resets all eight season scoring columns of every race to the defaults set in 1.38 and
        /// 1.42, overwriting existing values, then records newVersion as the minor. It issues no
        /// ALTER, so if it runs before 1.42, the first statement naming a missing column throws and
        /// the step fails.
        /// </summary>
        private void UpdateToSeasonDB(int newVersion, out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "UPDATE Races SET SeasonLapCarryOver='0.0'";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET SeasonScoreTable='[20, 18, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1]'";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET SeasonScoreLapBonus='0'";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET SeasonScoreLaneLapBonus='0'";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET SeasonScoreHeatLapBonus='0'";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET SeasonHeatScoreTable='[20, 18, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1]'";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET OverallOneBonusPerDriver='0'";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET SeasonOneBonusPerDriver='0'";
                command.ExecuteNonQuery();

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + newVersion.ToString();
                // For example, newVersion 43 gives UPDATE Versions SET Minor=43 and sets minor to
                // 43; the int widens to the long out parameter without a cast.
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                minor = newVersion;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1." + newVersion.ToString(),
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new Exception();
            }
        }

        /// <summary>
        /// Adds one Races column, backfilled with 0 for every existing race.
        /// </summary>
        private void UpdateToV1_44(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Races ADD AdjustDriftLap integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET AdjustDriftLap='0'";
                command.ExecuteNonQuery();

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + 44;
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                minor = 44;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1." + 44,
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new Exception();
            }
        }

        /// <summary>
        /// Adds NumRaces to Seasons and backfills it with 0.
        /// </summary>
        private void UpdateToV1_46(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // The column may already exist when a database from a later version
                // is used with this version, so just wrap and eat it...

                try
                {
                    command.CommandText = "ALTER TABLE Seasons ADD NumRaces integer";
                    // If the column is already there, the ALTER throws and the UPDATE below is
                    // skipped, so existing NumRaces values are kept and the step still records 46.
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Seasons SET NumRaces='0'";
                    command.ExecuteNonQuery();
                }
                catch
                {
                    // whatever, it's lost on downgrade from V3
                }

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + 46;
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                minor = 46;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1." + 46,
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new Exception();
            }
        }

        private void UpdateToV1_47(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // FuelType is set to 0 for every race.
                command.CommandText = "ALTER TABLE Races ADD FuelType integer";              
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelType='0'";
                command.ExecuteNonQuery();

                // Add digital fuel display settings
                command.CommandText = "ALTER TABLE Races ADD FuelDigitalUse integer";              
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelDigitalUse='1'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelDigitalType integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelDigitalType='0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelDigitalEndRace integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelDigitalEndRace='0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelDigitalReset integer";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelDigitalReset='0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelDigitalCapacity double";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelDigitalCapacity='200.0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelDigitalStartLevel double";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelDigitalStartLevel='200.0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelDigitalRefuelRate double";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelDigitalRefuelRate='20.0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelDigitalPitStartDelay double";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelDigitalPitStartDelay='2.0'";
                command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD FuelDigitalUsage double";
                command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET FuelDigitalUsage='2.9'";
                command.ExecuteNonQuery();

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + 47;
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                minor = 47;
            }
            catch
            {
                // Like the 1.34 to 1.37 messages, this one gives the minor number without the 1.
                // prefix.
                MessageBox.Show("Datbase Error.  Unable to update the database version to 47",
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new Exception();
            }
        }
        #endregion
    }
}
