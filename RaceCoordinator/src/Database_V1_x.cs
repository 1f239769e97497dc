/*
 * Migrates a SQLite race database schema one minor version at a time, up to 1.18. Each
 * UpdateToV1_N method creates a command on the shared connection, adds columns to the Races or
 * Tracks table, and usually fills existing rows with a starting value. It then writes N into the
 * Minor column of Versions and returns 1 and N through its out parameters. A few steps also
 * rewrite existing data: 1.6 raises every track's NumTicks, 1.12 copies MinLapTime from each
 * race's track, and 1.15 turns Timed races into Overall races. Later steps rely on columns added
 * by earlier ones, and any failure shows a message box and throws a new Exception.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Forms;

namespace RaceCoordinator
{
    public partial class Database : IDisposable
    {
        private bool isDisposed_;
        /// <summary>
        /// The one connection every migration creates its commands from. It must already be open,
        /// since ExecuteNonQuery fails on a closed SQLiteConnection.
        /// </summary>
        private SQLiteConnection sqlite_;

        /// <summary>
        /// Adds HeatAutoStartTime to Races, sets it to 0 on every existing race, then records minor
        /// version 1.
        /// </summary>
        private void UpdateToV1_1(out long major, out long minor)
        {
            try
            {
                // One command object serves every statement, and each statement overwrites
                // CommandText. The using block disposes the command even when a statement throws.
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // ADD PER RACE PARAMETER
                // HeatAutoStartTime
                cmd.CommandText = "ALTER TABLE Races ADD HeatAutoStartTime integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET HeatAutoStartTime='0'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=1";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 1;
                }
            }
            catch
            {
                // MessageBox.Show is modal, so the migration waits here until the user closes the
                // box before the exception is raised.
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.1", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                // A new, empty Exception is thrown, so the SQLite error and its message are not
                // passed up; callers only learn that the step failed. These statements run without
                // a transaction, so columns added before a failure remain while Minor keeps its
                // old value. Running the step again would then stop at that ALTER TABLE, because
                // SQLite rejects a duplicate column name.
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds six ranking and overall-scoring columns to Races. Each is seeded on existing races
        /// by its own UPDATE: RankLap 1, RankFastestLap 0, OverallAccumulate 1, OverallScore 0,
        /// OverallLapCarryOver 0.0 and OverallScoreTable a list. The step then records minor
        /// version 2.
        /// </summary>
        private void UpdateToV1_2(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // ADD PER RACE PARAMETERS
                // RankLap
                cmd.CommandText = "ALTER TABLE Races ADD RankLap integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET RankLap='1'";
                cmd.ExecuteNonQuery();
                // RankFastestLap
                cmd.CommandText = "ALTER TABLE Races ADD RankFastestLap integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET RankFastestLap='0'";
                cmd.ExecuteNonQuery();
                // OverallAccumulate
                cmd.CommandText = "ALTER TABLE Races ADD OverallAccumulate integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET OverallAccumulate='1'";
                cmd.ExecuteNonQuery();
                // OverallScore
                cmd.CommandText = "ALTER TABLE Races ADD OverallScore integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET OverallScore='0'";
                cmd.ExecuteNonQuery();
                // OverallLapCarryOver
                cmd.CommandText = "ALTER TABLE Races ADD OverallLapCarryOver double";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET OverallLapCarryOver='0.0'";
                cmd.ExecuteNonQuery();
                // OverallScoreTable
                cmd.CommandText = "ALTER TABLE Races ADD OverallScoreTable Text";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET OverallScoreTable='[20, 18, 16, 15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1]'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=2";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 2;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.2", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds NumToStepUp (seeded 1), RankTotalTime (seeded 0) and FalseStartTime (seeded 0) to
        /// Races, then records minor version 3.
        /// </summary>
        private void UpdateToV1_3(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // ADD PER RACE PARAMETERS
                // NumToStepUp
                cmd.CommandText = "ALTER TABLE Races ADD NumToStepUp integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET NumToStepUp='1'";
                cmd.ExecuteNonQuery();
                // RankTotalTime
                cmd.CommandText = "ALTER TABLE Races ADD RankTotalTime integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET RankTotalTime='0'";
                cmd.ExecuteNonQuery();
                // FalseStartTime
                cmd.CommandText = "ALTER TABLE Races ADD FalseStartTime double";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET FalseStartTime='0'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=3";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 3;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.3", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds sixteen columns to Tracks and seeds each one on every existing track, then records
        /// minor version 4. The columns are two Trakmate settings, three LPT call-button and
        /// inversion settings, eight lane indexes, a relay index, a port address and an interface
        /// type.
        /// </summary>
        private void UpdateToV1_4(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // ADD PER TRACK PARAMETERS
                // TrakmateCOMPort
                cmd.CommandText = "ALTER TABLE Tracks ADD TrakmateCOMPort integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET TrakmateCOMPort='1'";
                cmd.ExecuteNonQuery();
                // TrakmateRelayNO
                cmd.CommandText = "ALTER TABLE Tracks ADD TrakmateRelayNO integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET TrakmateRelayNO='1'";
                cmd.ExecuteNonQuery();
                // LPTCallbuttonIndex
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTCallbuttonIndex integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTCallbuttonIndex='9'";
                cmd.ExecuteNonQuery();
                // LPTGlobalInvertLanes
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTGlobalInvertLanes integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTGlobalInvertLanes='0'";
                cmd.ExecuteNonQuery();
                // LPTGlobalInvertRelays
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTGlobalInvertRelays integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTGlobalInvertRelays='0'";
                cmd.ExecuteNonQuery();
                // LPTLane1Index
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTLane1Index integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTLane1Index='0'";
                cmd.ExecuteNonQuery();
                // LPTLane2Index
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTLane2Index integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTLane2Index='1'";
                cmd.ExecuteNonQuery();
                // LPTLane3Index
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTLane3Index integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTLane3Index='2'";
                cmd.ExecuteNonQuery();
                // LPTLane4Index
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTLane4Index integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTLane4Index='3'";
                cmd.ExecuteNonQuery();
                // LPTLane5Index
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTLane5Index integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTLane5Index='4'";
                cmd.ExecuteNonQuery();
                // LPTLane6Index
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTLane6Index integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTLane6Index='5'";
                cmd.ExecuteNonQuery();
                // LPTLane7Index
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTLane7Index integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTLane7Index='6'";
                cmd.ExecuteNonQuery();
                // LPTLane8Index
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTLane8Index integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTLane8Index='7'";
                cmd.ExecuteNonQuery();
                // LPTRelayIndex
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTRelayIndex integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTRelayIndex='0'";
                cmd.ExecuteNonQuery();
                // LPTPortAddress
                cmd.CommandText = "ALTER TABLE Tracks ADD LPTPortAddress integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET LPTPortAddress='888'";
                cmd.ExecuteNonQuery();
                // InterfaceType
                cmd.CommandText = "ALTER TABLE Tracks ADD InterfaceType integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET InterfaceType='0'";
                cmd.ExecuteNonQuery();


                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=4";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 4;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.4", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds RotationType to Races, seeded 1 on every existing race, then records minor version
        /// 5. Step 1.15 later compares this column with RotationOptions values, so the numbers
        /// stored here must follow that enum.
        /// </summary>
        private void UpdateToV1_5(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // ADD PER RACE PARAMETER
                // RotationType
                cmd.CommandText = "ALTER TABLE Races ADD RotationType integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET RotationType='1'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=5";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 5;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.5", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Raises NumTicks by one on every track, adds StartCurrent (seeded 0) to Races, then
        /// records minor version 6.
        /// </summary>
        private void UpdateToV1_6(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // INCREMENT THE NUMBER OF TICKS OF EACH TRACK
                //
                // Get all Tracks:
                DataSet trackData;
                // GetTracks fills a DataSet with the tracks, and only its first table is read.
                // With no tables the tick loop is skipped and the step goes straight on to the
                // Races column.
                GetTracks(out trackData);
                if (trackData.Tables.Count > 0)
                {
                    foreach (DataRow r in trackData.Tables[0].Rows)
                    {
                        // The track's key is read so the UPDATE below changes only that track's
                        // row.
                        long key = RowKeyToLong(r, "TrackId");

                        // The stored long is narrowed to int before the addition, so the value is
                        // written back as an int.
                        int numTicks = (int)RowKeyToLong(r, "NumTicks");
                        // Example: a track stored with NumTicks 4 is written back with 5. This
                        // loop runs before the ALTER TABLE below, so if the step failed after the
                        // loop and were run again, every track would be raised a second time.
                        numTicks += 1;
                        // The values are joined into the SQL text. LIKE without wildcards compares
                        // TrackId's text with the digits of key, so it matches the one row whose
                        // id equals key.
                        cmd.CommandText = "UPDATE Tracks SET NumTicks='" + numTicks.ToString() + "' WHERE TrackId LIKE " + key.ToString();
                        cmd.ExecuteNonQuery();
                    }
                }

                // ADD PER RACE PARAMETER
                // StartCurrent
                cmd.CommandText = "ALTER TABLE Races ADD StartCurrent integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET StartCurrent='0'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=6";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 6;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.6", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds three group columns to Races: GroupUse seeded 0, GroupAdvance seeded 4 and
        /// GroupBalance seeded 1. It then records minor version 7.
        /// </summary>
        private void UpdateToV1_7(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // ADD PER RACE PARAMETER
                // GroupUse
                cmd.CommandText = "ALTER TABLE Races ADD GroupUse integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET GroupUse='0'";
                cmd.ExecuteNonQuery();
                // GroupAdvance
                cmd.CommandText = "ALTER TABLE Races ADD GroupAdvance integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET GroupAdvance='4'";
                cmd.ExecuteNonQuery();
                // GroupBalance
                cmd.CommandText = "ALTER TABLE Races ADD GroupBalance integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET GroupBalance='1'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=7";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 7;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.7", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds CustomRotationFiles to Races as text and records minor version 8.
        /// </summary>
        private void UpdateToV1_8(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {
                // ADD PER RACE PARAMETER
                // CustomRotationFiles
                cmd.CommandText = "ALTER TABLE Races ADD CustomRotationFiles Text";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET CustomRotationFiles='[]'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=8";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 8;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.8", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds DropHeats to Races, seeded 0 on every existing race, then records minor version 9.
        /// </summary>
        private void UpdateToV1_9(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {
                // ADD PER RACE PARAMETER
                // DropHeats
                cmd.CommandText = "ALTER TABLE Races ADD DropHeats integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET DropHeats='0'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=9";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 9;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.9", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds Scale to Tracks as a double, then records minor version 10.
        /// </summary>
        private void UpdateToV1_10(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {
                // ADD PER Track PARAMETER
                // Scale
                cmd.CommandText = "ALTER TABLE Tracks ADD Scale double";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Tracks SET Scale='64'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=10";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 10;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.10", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds nine Perf…URI text columns to Races, then records minor version 11.
        /// </summary>
        private void UpdateToV1_11(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {
                // ADD PER Race PARAMETER
                cmd.CommandText = "ALTER TABLE Races ADD PerfSelfUpURI Text";
                // No UPDATE follows any of these ALTERs, so races that existed before this step
                // hold NULL in all nine columns. Any reader of these columns will meet NULL for
                // those races.
                cmd.ExecuteNonQuery();
                cmd.CommandText = "ALTER TABLE Races ADD PerfSelfEvenURI Text";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "ALTER TABLE Races ADD PerfSelfDownURI Text";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "ALTER TABLE Races ADD PerfHeatUpURI Text";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "ALTER TABLE Races ADD PerfHeatEvenURI Text";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "ALTER TABLE Races ADD PerfHeatDownURI Text";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "ALTER TABLE Races ADD PerfTrackRecordUpURI Text";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "ALTER TABLE Races ADD PerfTrackRecordEvenURI Text";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "ALTER TABLE Races ADD PerfTrackRecordDownURI Text";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=11";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 11;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.11", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds MinLapTime to Races, fills it for each race from the race's own track, then records
        /// minor version 12.
        /// </summary>
        private void UpdateToV1_12(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // Add new field.
                cmd.CommandText = "ALTER TABLE Races ADD MinLapTime double";
                // No blanket UPDATE seeds this column, so any race the copy below does not reach
                // keeps NULL.
                cmd.ExecuteNonQuery();

                // Now copy inherited parameters from tracks to all existing races.
                try
                {
                    DataSet raceData;
                    // GetRaces is called after the ALTER TABLE, so the rows it returns already
                    // include the new, still-NULL MinLapTime column.
                    GetRaces(out raceData);
                    if (raceData.Tables.Count > 0)
                    {
                        foreach (DataRow r in raceData.Tables[0].Rows)
                        {
                            long raceKey = RowKeyToLong(r, "RaceId");
                            // Each race row carries the key of its track, which picks the track
                            // whose MinLapTime is copied.
                            long trackKey = RowKeyToLong(r, "TrackId");
                            DataSet trackData;
                            // GetTrack sits outside the per-race try. If it throws, the rest of
                            // the loop is abandoned instead of only this race being skipped.
                            GetTrack(trackKey, out trackData);

                            // Read values.
                            try
                            {
                                // Reads the first row of the track's first table. If the track has
                                // no row, this throws and lands in the per-race catch, which
                                // leaves this race NULL.
                                double mlt = RowKeyToDouble(trackData.Tables[0].Rows[0], "MinLapTime");
                                // The lap time is bound as a parameter, while the race key is
                                // joined into the text. Example: race 7 whose track stores
                                // MinLapTime 1.5 gets 1.5.
                                cmd.CommandText = "UPDATE Races SET MinLapTime=@minLapTime WHERE RaceId LIKE " + raceKey.ToString();
                                // Clearing before and after keeps a stale @minLapTime off the
                                // shared command, which later runs the Versions update.
                                cmd.Parameters.Clear();
                                cmd.Parameters.AddWithValue("@minLapTime", mlt);
                                cmd.ExecuteNonQuery();
                                cmd.Parameters.Clear();
                            }
                            catch
                            {
                                // Clearing here too means a failure after AddWithValue still
                                // leaves no parameter on the command for the next race.
                                cmd.Parameters.Clear();
                            }
                        }
                    }
                }
                catch
                {
                    // Do nothing
                }

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=12";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 12;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.12", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds BestPerformance to Races as a double without seeding it, so existing races hold
        /// NULL. It then records minor version 13.
        /// </summary>
        private void UpdateToV1_13(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // Add new field.
                cmd.CommandText = "ALTER TABLE Races ADD BestPerformance double";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=13";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 13;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.13", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds AutoStartCallout and HeatCallout to Races as text, seeds both with '[]', then
        /// records minor version 14.
        /// </summary>
        private void UpdateToV1_14(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // Add new field.
                cmd.CommandText = "ALTER TABLE Races ADD AutoStartCallout text";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET AutoStartCallout='[]'";
                cmd.ExecuteNonQuery();

                // Add new field.
                cmd.CommandText = "ALTER TABLE Races ADD HeatCallout text";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET HeatCallout='[]'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=14";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 14;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.14", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds OverallStepUp to Races, moves every Timed race to the Overall rotation with
        /// OverallStepUp 1, then records minor version 15.
        /// </summary>
        private void UpdateToV1_15(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // Add new field.
                cmd.CommandText = "ALTER TABLE Races ADD OverallStepUp integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET OverallStepUp='0'";
                cmd.ExecuteNonQuery();

                // Get all races and convert any 'Timed' races.
                DataSet raceData;
                GetRaces(out raceData);
                if (raceData.Tables.Count > 0)
                {
                    foreach (DataRow r in raceData.Tables[0].Rows)
                    {
                        // Reads the RotationType column added in step 1.5; a database without that
                        // column fails here and the step ends in the catch below.
                        int rotationType = (int)RowKeyToLong(r, "RotationType");
                        // Only races whose stored value equals RotationOptions.Timed change. All
                        // others keep their rotation type and OverallStepUp 0.
                        if (rotationType == (int)RotationOptions.Timed)
                        {
                            long key = RowKeyToLong(r, "RaceId");
                            // Two statements per race: the rotation type becomes Overall, then
                            // OverallStepUp is set to 1 for that same race. The enum values are
                            // written as their integer form.
                            cmd.CommandText = "UPDATE Races SET RotationType='" + ((int)RotationOptions.Overall).ToString() + "' WHERE RaceId LIKE " + key.ToString();
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = "UPDATE Races SET OverallStepUp='1' WHERE RaceId LIKE " + key.ToString();
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=15";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 15;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.15", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds GroupEmpty to Races, seeded 1 on every existing race, then records minor version
        /// 16.
        /// </summary>
        private void UpdateToV1_16(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // Add new field.
                cmd.CommandText = "ALTER TABLE Races ADD GroupEmpty integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET GroupEmpty='1'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=16";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 16;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.16", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds GroupMinAdvance to Races, seeded 1 on every existing race, then records minor
        /// version 17.
        /// </summary>
        private void UpdateToV1_17(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // Add new field.
                cmd.CommandText = "ALTER TABLE Races ADD GroupMinAdvance integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET GroupMinAdvance='1'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=17";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 17;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.17", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds GroupForceMultiple to Races, seeded 0 on every existing race, then records minor
        /// version 18, the highest version set here.
        /// </summary>
        private void UpdateToV1_18(out long major, out long minor)
        {
            try
            {
                using (SQLiteCommand cmd = sqlite_.CreateCommand())
                {

                // Add new field.
                cmd.CommandText = "ALTER TABLE Races ADD GroupForceMultiple integer";
                cmd.ExecuteNonQuery();
                // Initialize old data
                cmd.CommandText = "UPDATE Races SET GroupForceMultiple='0'";
                cmd.ExecuteNonQuery();

                // Update DataBase Version Number
                cmd.CommandText = "UPDATE Versions SET Minor=18";
                cmd.ExecuteNonQuery();

                // SET VERSION NUMBER
                major = 1;
                minor = 18;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Datbase Error.  Unable to update the database version to 1.18", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                throw new System.Exception();
            }
        }
    }
}
