/*
 * Opens, upgrades and reads the race tool's local SQLite database, and builds parameterized insert
 * and update statements. InitDb opens the connection held in sqlite_, creates any missing tables,
 * reads the stored schema version, asks before race stats become unreadable, and then runs the
 * ordered upgrade chain. The read methods all go through GetDataSetTmp and GetDataSet, which fill
 * a fresh DataSet from a SELECT on that same connection. The write methods grow one SQLiteCommand
 * piece by piece with the AddAddParameter and AddUpdateParameter helpers. InitDb is the only place
 * the connection is opened, so every other method needs a Database it returned, and Dispose closes
 * that connection.
 */
using System;
using System.Data.SQLite;
using System.Data;
using System.Windows;

namespace RaceCoordinator
{
    public partial class Database : IDisposable
    {
        /// <summary>
        /// The finalizer passes false so that sqlite_ is not touched, because during finalization
        /// that managed object may already have been finalized itself.
        /// </summary>
        ~Database()
        {
            Dispose(false);
        }

        /// <summary>
        /// Closes the connection once and tells the GC to skip the finalizer, because nothing is
        /// left for it to do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is true only when called from Dispose(). The connection is closed
        /// only then, and the finalizer path merely marks the object as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // isDisposed_ makes repeated Dispose calls no-ops, so sqlite_.Close runs at most once.
            if (!isDisposed_)
            {
                if (disposing)
                {
                    sqlite_.Close();
                }
            }

            isDisposed_ = true;
        }

        /// <summary>
        /// Returns a ready Database whose schema is upgraded to the newest minor version. It
        /// returns null only when the user declines the stats-loss warning. The version is read
        /// from Versions before any upgrade runs, and the upgrade steps run in ascending order,
        /// each one gated on the minor version left by the step before it.
        /// </summary>
        public static Database InitDb(string path)
        {
            Database db = new Database();
            // The file name is fixed and path is expected without a trailing separator. For
            // example, path "X" gives "X\srms.db".
            string dbPath = path + "\\srms.db";
            System.IO.Directory.CreateDirectory(path);

            // Opening the connection creates the database file when it is absent, so an empty file
            // is indistinguishable from a missing one here. The Drivers probe below makes that
            // distinction.
            db.sqlite_ = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;New=True;Compress=True;");
            db.sqlite_.Open();
            SQLiteCommand sqlite_cmd = db.sqlite_.CreateCommand();

            // majVers and minVers start at 0, so if the version cannot be read at all the chain
            // below treats the database as 1.0 and runs every step.
            bool isNewDb = false;
            long majVers = 0, minVers = 0;

            try
            {
                // Unlike the other tables, Drivers is created without IF NOT EXISTS, so this
                // statement throws on any existing database. isNewDb is therefore set only when
                // the table really was created, and the empty catch turns the failure into
                // "existing database".
                sqlite_cmd.CommandText = "CREATE TABLE Drivers(DriverId integer primary key not null, Name Text Unique, Nickname Text Unique, ImageURI Text, LapSoundURI Text, BestLapSoundURI Text, BestHeatLapSoundURI Text)";
                sqlite_cmd.ExecuteNonQuery();
                isNewDb = true;
            }
            catch
            {
            }

            sqlite_cmd.CommandText = "CREATE TABLE IF NOT EXISTS Tracks(TrackId integer primary key not null, Name Text Unique, NumLanes integer, ImageURI Text, NumTicks integer)";
            sqlite_cmd.ExecuteNonQuery();

            sqlite_cmd.CommandText = "CREATE TABLE IF NOT EXISTS Cars(CarId integer primary key not null, Name Text, Number Text, Type Text , ImageURI Text)";
            sqlite_cmd.ExecuteNonQuery();
            
            sqlite_cmd.CommandText = "CREATE TABLE IF NOT EXISTS Races(RaceId integer primary key not null, Name Text unique, Filter Text , TrackId integer, AllowFinish integer, CallbuttonDelay double, StartDelay integer, MaxLaps integer, MaxTime integer, FalseStart double, FalseStartRestart integer, HotStart integer, RaceDayXAML Text, RaceStartXAML Text, RestartXAML Text, RestartDelay integer, StartRandomDelay double, RestartRandomDelay double)";
            sqlite_cmd.ExecuteNonQuery();

            // Versions is meant to hold a single row. It is written only by the insert for new
            // databases, and it is read back from row 0 only.
            sqlite_cmd.CommandText = "CREATE TABLE IF NOT EXISTS Versions(Major integer, Minor integer)";
            sqlite_cmd.CommandText = "CREATE TABLE IF NOT EXISTS Versions(Major integer, Minor integer)";
            sqlite_cmd.ExecuteNonQuery();

            sqlite_cmd.CommandText = "CREATE TABLE IF NOT EXISTS Events(EventId integer primary key not null, Name Text Unique, NumRaces integer)";
            sqlite_cmd.ExecuteNonQuery();

            try
            {
                if (isNewDb)
                {
                    // A brand-new database is stamped 1.0 even though the tables above carry only
                    // the oldest columns, so every upgrade step from UpdateToV1_1 onward still
                    // runs to add the later schema.
                    sqlite_cmd.CommandText = "INSERT INTO Versions (Major, Minor) values (1,0)";
                    sqlite_cmd.ExecuteNonQuery();
                    majVers = 1; minVers = 0;

                }
                else
                {
                    DataSet versionSet;
                    // GetDataSetTmp returns a null DataSet on failure, and an empty Versions table
                    // has no row 0. Either way the next line throws into the catch below with
                    // majVers and minVers still at 0.
                    db.GetDataSetTmp(null, "Versions", out versionSet);
                    majVers = RowKeyToLong(versionSet.Tables[0].Rows[0], "Major");
                    minVers = RowKeyToLong(versionSet.Tables[0].Rows[0], "Minor");
                }

                // A stored major version below 1 is rewritten to 1 in the table and in memory
                // after the warning, so the 1.x chain below still applies. The minor version is
                // left as stored.
                if (majVers < 1)
                {
                    System.Windows.Forms.MessageBox.Show("Datbase Version Error.  Must be 1.0 or higher.  It is likely you will have major problems running RC.  Delete the 'rc.db' file or update it to the proper version.", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    sqlite_cmd.CommandText = "UPDATE Versions SET Major=1";
                    sqlite_cmd.ExecuteNonQuery();
                    majVers = 1;
                }
            }
            catch
            {
                // Only a warning is shown and startup continues with whatever version values were
                // reached before the failure, which for a failed read is 0.0.
                System.Windows.Forms.MessageBox.Show("Unable to get proper database version", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }


            // This check runs before any upgrade step. It reads the stats of the first race in
            // name order, and only when at least one race exists. A database with no races skips
            // the prompt entirely.
            DataSet races;
            if (db.GetRaces(out races))
            {
                if (races.Tables.Count > 0)
                {
                    if (races.Tables[0].Rows.Count > 0)
                    {
                        long raceId = RowKeyToLong(races.Tables[0].Rows[0], "RaceId");
                        DataSet stats;
                        // GetRaceStats failing on an existing race is treated as the sign that
                        // stored stats are unreadable under the current schema. A successful read
                        // skips the prompt.
                        if (!db.GetRaceStats(raceId, out stats))
                        {
                            string msg;
                            msg = "*****WARNING: Running this version of race coordinator make all previous race stats inaccessible.  Race race and driver configurations will remain in tact, but all previous race stats will be lost.  Do you wish to continue and lose all your previous stats?";
                            MessageBoxResult res = MessageBox.Show(msg, "WARNING", MessageBoxButton.YesNo, MessageBoxImage.Question);

                            // Any answer other than Yes aborts startup: InitDb returns null before
                            // any upgrade runs, so the file keeps its old schema and callers must
                            // handle a null result.
                            if (res != MessageBoxResult.Yes)
                            {
                                msg = "Uninstall this version of RC, and re-install version 1.4.5.0.  Then export any race stats you wish to preserve before upgrading to this version";
                                MessageBox.Show(msg, "Instructions", MessageBoxButton.OK, MessageBoxImage.Warning);
                                db.Dispose();
                                return null;
                            }
                        }
                    }
                }
            }

            // Only major version 1, or lower after the correction above, is upgraded. A database
            // stamped 2 or higher skips every step and is returned as stored.
            if (majVers <= 1)
            {
                // minVersOrig keeps the minor version as it was read, before the steps below
                // overwrite minVers through their out parameters. The ghost-driver step at the end
                // needs the starting version, not the final one.
                long minVersOrig = minVers;
                // Each step writes the version it leaves into majVers and minVers, and only
                // minVers gates the next step. For example, a database read as 1.42 fails every
                // test up to 42 and starts at UpdateToSeasonDB(43, …), and each later test sees
                // the value that step wrote. A new step belongs at the end of this list with the
                // next number.
                if(minVers < 1) db.UpdateToV1_1(out majVers, out minVers);
                if(minVers < 2) db.UpdateToV1_2(out majVers, out minVers);
                if(minVers < 3) db.UpdateToV1_3(out majVers, out minVers);
                if(minVers < 4) db.UpdateToV1_4(out majVers, out minVers);
                if(minVers < 5) db.UpdateToV1_5(out majVers, out minVers);
                if(minVers < 6) db.UpdateToV1_6(out majVers, out minVers);
                if(minVers < 7) db.UpdateToV1_7(out majVers, out minVers);
                if(minVers < 8) db.UpdateToV1_8(out majVers, out minVers);
                if(minVers < 9) db.UpdateToV1_9(out majVers, out minVers);
                if(minVers < 10) db.UpdateToV1_10(out majVers, out minVers);
                if(minVers < 11) db.UpdateToV1_11(out majVers, out minVers);
                if(minVers < 12) db.UpdateToV1_12(out majVers, out minVers);
                if(minVers < 13) db.UpdateToV1_13(out majVers, out minVers);
                if(minVers < 14) db.UpdateToV1_14(out majVers, out minVers);
                if(minVers < 15) db.UpdateToV1_15(out majVers, out minVers);
                if(minVers < 16) db.UpdateToV1_16(out majVers, out minVers);
                if(minVers < 17) db.UpdateToV1_17(out majVers, out minVers);
                if(minVers < 18) db.UpdateToV1_18(out majVers, out minVers);
                if(minVers < 19) db.UpdateToV1_19(out majVers, out minVers);
                if(minVers < 20) db.UpdateToV1_20(out majVers, out minVers);
                if (minVers < 21) db.UpdateToV1_21(out majVers, out minVers);
                if (minVers < 22) db.UpdateToV1_22(out majVers, out minVers);
                if (minVers < 23) db.UpdateToV1_23(out majVers, out minVers);
                if (minVers < 24) db.UpdateToV1_24(out majVers, out minVers);
                if (minVers < 25) db.UpdateToV1_25(out majVers, out minVers);
                if (minVers < 26) db.UpdateToV1_26(out majVers, out minVers);
                if (minVers < 27) db.UpdateToV1_27(out majVers, out minVers);
                if (minVers < 28) db.UpdateToV1_28(out majVers, out minVers);
                if (minVers < 29) db.UpdateToV1_29(out majVers, out minVers);
                if (minVers < 30) db.UpdateToV1_30(out majVers, out minVers);
                if (minVers < 31) db.UpdateToV1_31(out majVers, out minVers);
                if (minVers < 32) db.UpdateToV1_32(out majVers, out minVers);
                if (minVers < 33) db.UpdateToV1_33(out majVers, out minVers);
                if (minVers < 34) db.UpdateToV1_34(out majVers, out minVers);
                if (minVers < 35) db.UpdateToV1_35(out majVers, out minVers);
                if (minVers < 36) db.UpdateToV1_36(out majVers, out minVers);
                if (minVers < 37) db.UpdateToV1_37(out majVers, out minVers);
                if (minVers < 38) db.UpdateToV1_38(out majVers, out minVers);
                if (minVers < 39) db.UpdateToV1_39(out majVers, out minVers);
                if (minVers < 40) db.UpdateToV1_40(out majVers, out minVers);
                if (minVers < 41) db.UpdateToV1_41(out majVers, out minVers);
                if (minVers < 42) db.UpdateToV1_42(out majVers, out minVers);
                // UpdateToSeasonDB is used for two steps and is told its target minor version, 43
                // here and 45 below, instead of having one method per version.
                if (minVers < 43) db.UpdateToSeasonDB(43, out majVers, out minVers);
                if (minVers < 44) db.UpdateToV1_44(out majVers, out minVers);
                if (minVers < 45) db.UpdateToSeasonDB(45, out majVers, out minVers);
                if (minVers < 46) db.UpdateToV1_46(out majVers, out minVers);
                if (minVers < 47) db.UpdateToV1_47(out majVers, out minVers);
                if (minVers < 48) db.UpdateToV1_48(out majVers, out minVers);
                if (minVers < 49) db.UpdateToV1_49(out majVers, out minVers);
                if (minVers < 50) db.UpdateToV1_50(out majVers, out minVers);
                if (minVers < 51) db.UpdateToV1_51(out majVers, out minVers);
                if (minVers < 52) db.UpdateToV1_52(out majVers, out minVers);
                if (minVers < 53) db.UpdateToV1_53(out majVers, out minVers);
                if (minVers < 54) db.UpdateToV1_54(out majVers, out minVers);
                if (minVers < 55) db.UpdateToV1_55(out majVers, out minVers);
                if (minVers < 56) db.UpdateToV1_56(out majVers, out minVers);
                if (minVers < 57) db.UpdateToV1_57(out majVers, out minVers);
                if (minVers < 58) db.UpdateToV1_58(out majVers, out minVers);
                // No test uses 59 here or 67 further down, so after the step gated on 58 the next
                // one considered is the step gated on 60, and after 66 the step gated on 68.
                if (minVers < 60) db.UpdateToV1_60(out majVers, out minVers);
                if (minVers < 61) db.UpdateToV1_61(out majVers, out minVers);
                if (minVers < 62) db.UpdateToV1_62(out majVers, out minVers);
                if (minVers < 63) db.UpdateToV1_63(out majVers, out minVers);
                if (minVers < 64) db.UpdateToV1_64(out majVers, out minVers);
                if (minVers < 65) db.UpdateToV1_65(out majVers, out minVers);
                if (minVers < 66) db.UpdateToV1_66(out majVers, out minVers);
                if (minVers < 68) db.UpdateToV1_68(out majVers, out minVers);
                if (minVers < 69) db.UpdateToV1_69(out majVers, out minVers);
                if (minVers < 70) db.UpdateToV1_70(out majVers, out minVers);
                if (minVers < 71) db.UpdateToV1_71(out majVers, out minVers);
                if (minVers < 72) db.UpdateToV1_72(out majVers, out minVers);
                if (minVers < 73) db.UpdateToV1_73(out majVers, out minVers);
                if (minVers < 74) db.UpdateToV1_74(out majVers, out minVers);
                if (minVers < 75) db.UpdateToV1_75(out majVers, out minVers);
                if (minVers < 76) db.UpdateToV1_76(out majVers, out minVers);
                if (minVers < 77) db.UpdateToV1_77(out majVers, out minVers);
                if (minVers < 78) db.UpdateToV1_78(out majVers, out minVers);
                if (minVers < 79) db.UpdateToV1_79(out majVers, out minVers);
                if (minVers < 80) db.UpdateToV1_80(out majVers, out minVers);
                if (minVers < 81) db.UpdateToV1_81(out majVers, out minVers);
                if (minVers < 82) db.UpdateToV1_82(out majVers, out minVers);
                if (minVers < 83) db.UpdateToV1_83(out majVers, out minVers);
                if (minVers < 84) db.UpdateToV1_84(out majVers, out minVers);
                if (minVers < 85) db.UpdateToV1_85(out majVers, out minVers);
                if (minVers < 86) db.UpdateToV1_86(out majVers, out minVers);
                if (minVers < 87) db.UpdateToV1_87(out majVers, out minVers);
                if (minVers < 88) db.UpdateToV1_88(out majVers, out minVers);
                if (minVers < 89) db.UpdateToV1_89(out majVers, out minVers);
                if (minVers < 90) db.UpdateToV1_90(out majVers, out minVers);
                if (minVers < 91) db.UpdateToV1_91(out majVers, out minVers);
                if (minVers < 92) db.UpdateToV1_92(out majVers, out minVers);
                if (minVers < 93) db.UpdateToV1_93(out majVers, out minVers);
                if (minVers < 94) db.UpdateToV1_94(out majVers, out minVers);
                if (minVers < 95) db.UpdateToV1_95(out majVers, out minVers);
                if (minVers < 96) db.UpdateToV1_96(out majVers, out minVers);
                if (minVers < 97) db.UpdateToV1_97(out majVers, out minVers);
                if (minVers < 98) db.UpdateToV1_98(out majVers, out minVers);
                if (minVers < 99) db.UpdateToV1_99(out majVers, out minVers);
                if (minVers < 100) db.UpdateToV1_100(out majVers, out minVers);
                if (minVers < 101) db.UpdateToV1_101(out majVers, out minVers);
                if (minVers < 102) db.UpdateToV1_102(out majVers, out minVers);
                if (minVers < 103) db.UpdateToV1_103(out majVers, out minVers);
                if (minVers < 104) db.UpdateToV1_104(out majVers, out minVers);
                if (minVers < 105) db.UpdateToV1_105(out majVers, out minVers);
                if (minVers < 106) db.UpdateToV1_106(out majVers, out minVers);
                if (minVers < 107) db.UpdateToV1_107(out majVers, out minVers);
                if (minVers < 108) db.UpdateToV1_108(out majVers, out minVers);
                if (minVers < 109) db.UpdateToV1_109(out majVers, out minVers);
                if (minVers < 110) db.UpdateToV1_110(out majVers, out minVers);
                if (minVers < 111) db.UpdateToV1_111(out majVers, out minVers);
                if (minVers < 112) db.UpdateToV1_112(out majVers, out minVers);
                if (minVers < 113) db.UpdateToV1_113(out majVers, out minVers);

                // This step runs after the whole chain, and only for databases that started below
                // minor 59. It is gated on the minor version read at startup, so it runs even
                // though minVers has since moved past 59.
                if (minVersOrig < 59) db.UpdateVersionToGhostDrivers();
            }
            // The returned object keeps the connection open. Whoever takes it must call Dispose to
            // close the file.
            return db;
        }

        /// <summary>
        /// Runs any SELECT on the shared connection into a new DataSet, naming the filled table
        /// srcTable. Callers read Tables[0]. Any exception gives false with data set to null, so
        /// callers must test the result before touching data.
        /// </summary>
        private bool GetDataSet(string commandText, string srcTable, out DataSet data)
        {
            try
            {
                SQLiteDataAdapter da = new SQLiteDataAdapter(commandText, this.sqlite_);
                // AddWithKey also loads the primary key of the table, so the filled DataTable
                // knows its key column, such as DriverId or RaceId.
                da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                data = new DataSet();
                da.Fill(data, srcTable);
                return true;
            }
            catch 
            {
                data = null;
                return false;
            }
        }
        /// <summary>
        /// Builds "SELECT * FROM name" and adds "order by sortKey" when sortKey is not null. For
        /// example, ("Name", "Races") gives "SELECT * FROM Races order by Name". Both strings are
        /// pasted into the SQL text, so they must be table and column names written in code, not
        /// user input.
        /// </summary>
        private bool GetDataSetTmp(string sortKey, string name, out DataSet data)
        {
            string cmdText = "SELECT * FROM " + name;
            if (sortKey != null) cmdText += " order by " + sortKey;
            return GetDataSet(cmdText, name, out data);
        }

        /// <summary>
        /// Races come back sorted by Name, which is why the stats check in InitDb looks at the
        /// alphabetically first race.
        /// </summary>
        public bool GetRaces(out DataSet raceData)
        {
            return GetDataSetTmp("Name", "Races", out raceData);
        }

        public bool GetCars(out DataSet carData)
        {
            return GetDataSetTmp("Name", "Cars", out carData);
        }

        /// <summary>
        /// The statement has no WHERE clause, so it writes the new Settings value into every row of
        /// Global. Global is treated as a single-row table, and GetSettings reads row 0 only. Any
        /// exception yields false.
        /// </summary>
        public bool UpdateSettings(string newSettings)
        {
            try
            {
                SQLiteCommand sqlite_cmd = this.sqlite_.CreateCommand();
                // The trailing space is needed because AddUpdateParameter appends
                // "Settings=@newSettings" directly, giving "UPDATE Global SET
                // Settings=@newSettings".
                sqlite_cmd.CommandText = "UPDATE Global SET ";

                Database.AddUpdateParameter(sqlite_cmd, "", "Settings", "@newSettings", newSettings);
                sqlite_cmd.ExecuteNonQuery();

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the Settings column of the first Global row. It has no failure result, so an
        /// unreadable or empty Global table reaches the caller as an exception instead of as false.
        /// </summary>
        public string GetSettings()
        {
            DataSet globalData;
            this.GetDataSetTmp(null, "Global", out globalData);

            return Database.RowKeyToString(globalData.Tables[0].Rows[0], "Settings");
        }

        /// <summary>
        /// Loads all drivers sorted by Name. When allowRMSDrivers is false, it strips rows whose
        /// Name starts with "Car Id" from the returned table. The return value reflects only the
        /// SELECT, not the filtering.
        /// </summary>
        public bool GetDrivers(bool allowRMSDrivers, out DataSet driverData)
        {
            bool retVal = GetDataSetTmp("Name", "Drivers", out driverData);
            if (!allowRMSDrivers)
            {
                // The loop walks backwards so that RemoveAt does not shift the rows still to be
                // visited. A forward loop would skip the row after each one removed.
                for (int i = driverData.Tables[0].Rows.Count - 1; i >= 0; i--)
                {
                    string name = Database.RowKeyToString(driverData.Tables[0].Rows[i], "Name");
                    if (name.StartsWith("Car Id"))
                    {
                        // RemoveAt takes the row out of the collection instead of marking it
                        // deleted, so it simply disappears from the caller's DataSet.
                        driverData.Tables[0].Rows.RemoveAt(i);
                    }
                }
            }
            return retVal;
        }

        public bool GetEvents(out DataSet eventData)
        {
            return GetDataSetTmp("Name", "Events", out eventData);
        }

        public bool GetTracks(out DataSet trackData)
        {
            return GetDataSetTmp("Name", "Tracks", out trackData);
        }

        public bool GetSeasons(out DataSet seasonData)
        {
            return GetDataSetTmp("Name", "Seasons", out seasonData);
        }

        static public string AddAddParameter(SQLiteCommand command, 
                                            String valueStr,
                                            string columnName, 
                                            string prefix, 
                                            string parameterName, 
                                            int parameterValue)
        {
            SQLiteParameter par;
            par = new SQLiteParameter(parameterName, parameterValue);
            command.Parameters.Add(par);
            command.CommandText += prefix + columnName;
            return prefix + parameterName;
        }
        /// <summary>
        /// This overload is the same as the int version but binds a Double, used for the ghost car
        /// percentages, delays and speeds.
        /// </summary>
        static public string AddAddParameter(SQLiteCommand command, 
                                            String valueStr,
                                            string columnName, 
                                            string prefix,
                                            string parameterName,
                                            Double parameterValue)
        {
            SQLiteParameter par;
            par = new SQLiteParameter(parameterName, parameterValue);
            command.Parameters.Add(par);
            command.CommandText += prefix + columnName;
            return prefix + parameterName;
        }
        /// <summary>
        /// This overload is the same as the int version but binds a string, used for names, sound
        /// paths and image paths.
        /// </summary>
        static public string AddAddParameter(SQLiteCommand command, 
                                            String valueStr,
                                            string columnName, 
                                            string prefix, 
                                            string parameterName, 
                                            string parameterValue)
        {
            SQLiteParameter par;
            par = new SQLiteParameter(parameterName, parameterValue);
            command.Parameters.Add(par);
            command.CommandText += prefix + columnName;
            return prefix + parameterName;
        }
        /// <summary>
        /// Inserts one driver row with every configurable column in a single statement, and returns
        /// false on any exception. Failures include a Name or Nickname that already exists, since
        /// both columns are Unique, or a column that the upgrade steps have not yet added.
        /// </summary>
        public bool AddDriver(string name, 
                              string nickname, 
                              string imageURI, 
                              string personalBestLapAudioPath,
                              string personalBestHeatLapAudioPath,
                              string personalLapAudioPath,
                              string recordLapAudioPath,
                              string recordLaneLapAudioPath,
                              string newRaceLeaderAudioPath,
                              string newHeatLeaderAudioPath,
                              string bestLapAudioPath,
                              string bestLaneLapAudioPath,
                              string bestHeatLapAudioPath,
                              string falseStartAudioPath,
                              string fuelPitInAudioPath,
                              string fuelWarningPrefix,
                              string stopGoPenaltyAudioPath,
                              string minLaptimeAudioPath,
                              string breakoutTimeAudioPath,
                              int throttlePCT,
                              string racingStateImageURI,
                              string pauseStateImageURI,
                              string lastLapStateImageURI,
                              string finishedStateImageURI,
                              string dqStateImageURI,
                              string pitStateImageURI,
                              string deslotStateImageURI,
                              string outOfOrderStateImageURI,
                              int controller,
                              int ghostCarType,
                              double ghostCarThrottlePCT,
                              double ghostCarLCAttemptTime,
                              double ghostCarLCPercent,
                              int ghostCarResetLc,
                              string ghostCarFile,
                              double ghostCarSafeThrottlePCT,
                              int ghostCarIsReal,
                              int ghostCarIsSafetyCar,
                              double ghostCarPitStopDelay,
                              double ghostCarPitBayStopDelay,
                              double ghostCarPitStopFuelLevelPCT,
                              double ghostCarStartDelayMin,
                              double ghostCarStartDelayMax,
                              double ghostCarPitApproachSpeed)
        {
            try
            {
                SQLiteCommand sqlite_cmd = this.sqlite_.CreateCommand();
                // valueStr collects the placeholders returned by each AddAddParameter call, for
                // example "@name,@nickname,@imageURI". It becomes the VALUES list, in the same
                // order as the column list growing in CommandText.
                string valueStr = "";

                sqlite_cmd.CommandText = "INSERT INTO Drivers (";

                // Only this first call passes an empty prefix, so the column list and the VALUES
                // list both start without a leading comma. Every later call passes ",".
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "Name", "", "@name", name);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "Nickname", ",", "@nickname", nickname);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "ImageURI", ",", "@imageURI", imageURI);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "BestLapSoundURI", ",", "@personalBestLapAudioPath", personalBestLapAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "BestHeatLapSoundURI", ",", "@personalBestHeatLapAudioPath", personalBestHeatLapAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "LapSoundURI", ",", "@personalLapAudioPath", personalLapAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "NewRecordLapSoundURI", ",", "@recordLapAudioPath", recordLapAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "NewRecordLaneLapSoundURI", ",", "@recordLaneLapAudioPath", recordLaneLapAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "NewRaceLeaderSoundURI", ",", "@newRaceLeaderAudioPath", newRaceLeaderAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "NewHeatLeaderSoundURI", ",", "@newHeatLeaderAudioPath", newHeatLeaderAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "NewBestLapSoundURI", ",", "@bestLapAudioPath", bestLapAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "NewBestLaneLapSoundURI", ",", "@bestLaneLapAudioPath", bestLaneLapAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "NewBestHeatLapSoundURI", ",", "@bestHeatLapAudioPath", bestHeatLapAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "FalseStartSoundURI", ",", "@falseStartAudioPath", falseStartAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "StopAndGoPenaltySoundURI", ",", "@stopGoPenaltyAudioPath", stopGoPenaltyAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "MinLapTimeSoundURI", ",", "@minLaptimeAudioPath", minLaptimeAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "BreakoutTimeSoundURI", ",", "@breakoutTimeAudioPath", breakoutTimeAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "FuelWarningSoundPrefix", ",", "@fuelWarningPrefix", fuelWarningPrefix);
                // Parameter names need only be unique within this command and need not match the
                // column or argument names. "@fuelPitInURI" binds fuelPitInAudioPath into
                // FuelPitInURI.
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "FuelPitInURI", ",", "@fuelPitInURI", fuelPitInAudioPath);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "ThrottlePCT", ",", "@throttlePCT", throttlePCT);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "RacingStateImageURI", ",", "@racingStateImageURI", racingStateImageURI);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "PauseStateImageURI", ",", "@pauseStateImageURI", pauseStateImageURI);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "LastLapStateImageURI", ",", "@lastLapStateImageURI", lastLapStateImageURI);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "FinishedStateImageURI", ",", "@finishedStateImageURI", finishedStateImageURI);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "DQStateImageURI", ",", "@dqStateImageURI", dqStateImageURI);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "PitStateImageURI", ",", "@pitStateImageURI", pitStateImageURI);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "DeslotStateImageURI", ",", "@deslotStateImageURI", deslotStateImageURI);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "OutOfOrderStateImageURI", ",", "@outOfOrderStateImageURI", outOfOrderStateImageURI);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "Controller", ",", "@controller", controller);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarType", ",", "@ghostCarType", ghostCarType);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarThrottlePCT", ",", "@ghostCarThrottlePCT", ghostCarThrottlePCT);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarLCPercent", ",", "@ghostCarLCPercent", ghostCarLCPercent);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarLCAttemptTime", ",", "@ghostCarLCAttemptTime", ghostCarLCAttemptTime);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarResetLC", ",", "@ghostCarResetLc", ghostCarResetLc);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarFile", ",", "@ghostCarFile", ghostCarFile);
                // The placeholder name is used exactly as returned by AddAddParameter, so its
                // spelling affects nothing as long as it is unique in the command.
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarSafeThrottlePCT", ",", "@ghostCarTSafehrottlePCT", ghostCarSafeThrottlePCT);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarIsReal", ",", "@ghostCarIsReal", ghostCarIsReal);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarIsSafetyCar", ",", "@ghostCarIsSafetyCar", ghostCarIsSafetyCar);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarPitStopDelay", ",", "@ghostCarPitStopDeley", ghostCarPitStopDelay);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarPitBayStopDelay", ",", "@ghostCarPitBayStopDeley", ghostCarPitBayStopDelay);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarPitStopFuelLevelPCT", ",", "@ghostCarPitStopFuelLevelPCT", ghostCarPitStopFuelLevelPCT);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarStartDelayMin", ",", "@ghostCarStartDelayMin", ghostCarStartDelayMin);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarStartDelayMax", ",", "@ghostCarStartDelayMax", ghostCarStartDelayMax);
                valueStr += AddAddParameter(sqlite_cmd, valueStr, "GhostCarPitApproachSpeed",   ",", "@ghostCarPitApproachSpeed", ghostCarPitApproachSpeed);

                // This closes the column list and appends the collected placeholders, producing
                // "INSERT INTO Drivers (Name,Nickname,…) values (@name,@nickname,…);".
                sqlite_cmd.CommandText += ") values (" + valueStr + ");";
                sqlite_cmd.ExecuteNonQuery();

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Appends "prefix column=parameter" to an UPDATE's SET list and binds the value. The
        /// caller passes "" for the first assignment and "," for the rest, and supplies any WHERE
        /// clause itself. The three overloads differ only in the type of the bound value.
        /// </summary>
        static public void AddUpdateParameter(SQLiteCommand command, 
                                              string prefix, 
                                              string columnName, 
                                              string parameterName, 
                                              int parameterValue)
        {
            SQLiteParameter par;
            par = new SQLiteParameter(parameterName, parameterValue);
            command.Parameters.Add(par);
            command.CommandText += prefix + columnName + "=" + parameterName;
        }
        /// <summary>
        /// This overload is the same as the int version but binds a Double.
        /// </summary>
        static public void AddUpdateParameter(SQLiteCommand command,
                                              string prefix,
                                              string columnName,
                                              string parameterName,
                                              Double parameterValue)
        {
            SQLiteParameter par;
            par = new SQLiteParameter(parameterName, parameterValue);
            command.Parameters.Add(par);
            command.CommandText += prefix + columnName + "=" + parameterName;
        }
        /// <summary>
        /// This overload is the same as the int version but binds a string. UpdateSettings uses it
        /// for its single assignment.
        /// </summary>
        static public void AddUpdateParameter(SQLiteCommand command, 
                                              string prefix,
                                              string columnName, 
                                              string parameterName, 
                                              string parameterValue)
        {
            SQLiteParameter par;
            par = new SQLiteParameter(parameterName, parameterValue);
            command.Parameters.Add(par);
            command.CommandText += prefix + columnName + "=" + parameterName;
        }
    }
}
