/*
 * Carries the database schema from 1.71 up to 1.96, one method per minor version, each one working
 * through a command created from the shared sqlite_ connection. Most steps add a column to Races
 * or Drivers and fill the existing rows with a default. Steps 1.71 and 1.73 instead rebuild each
 * track's lane table through TrackModel and save it with UpdateTrack, while 1.79, 1.94 and 1.95
 * work out the new columns race by race from older columns read through GetRaces. Every step
 * writes its own minor number to Versions only after its work is done, and returns major 1 with
 * that minor. Any error that reaches a step's outer catch shows a warning dialog and is rethrown
 * as a bare Exception. The steps have to run in ascending order, because later ones read columns
 * that earlier ones added.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;

namespace RaceCoordinator
{
    public partial class Database : IDisposable
    {
        #region Database Updates

        /// <summary>
        /// Rebuilds every track's lane rows and converts its Scorpius location types, then writes
        /// each track back before stamping 71.
        /// </summary>
        private void UpdateToV1_71(out long major, out long minor)
        {          
            try
            {
                   
                DataSet schedule;
                // Only the out DataSet is used. When it has no tables, the whole conversion is
                // skipped and the step goes straight to the version stamp.
                GetTracks(out schedule);
                   
              
                if (schedule.Tables.Count > 0)
                {
                    foreach (DataRow row in schedule.Tables[0].Rows)
                    {   
                        long trackId =  RowKeyToLong(row, "TrackId");

                        // GetTrack is given this database and null. The lane and Scorpius changes
                        // below are made on this in-memory model and reach the database only
                        // through UpdateTrack.
                        TrackModel track = TrackModel.GetTrack(this, null, trackId);

                        DataSet lanes;
                        // If GetLanes returns false, track.LaneData keeps the rows GetTrack loaded
                        // and is saved unchanged.
                        if (GetLanes(trackId, out lanes) == true)
                        {
                            // Clearing first means the rebuilt table holds exactly one row per row
                            // from GetLanes, in the same order, and none of the loaded rows.
                            track.LaneData.Tables[0].Rows.Clear();
                            int i = 0;
                            // The counter i moves alongside the foreach, so Rows[i] is always the
                            // row the loop is on.
                            foreach (DataRow lrow in lanes.Tables[0].Rows)
                            {
                                string color = RowKeyToString(lanes.Tables[0].Rows[i], "Color");
                                // Rows.Add fills columns by position: Color first, then Length. So
                                // at 1.71 LaneData's first table must take these two values in
                                // this order.
                                track.LaneData.Tables[0].Rows.Add(new object[] { color, lanes.Tables[0].Rows[i]["Length"] });
                                i++;
                            }
                        }

                        // Each Scorpius config of the track gets its location-to-type map
                        // converted.
                        for (int j = 0; j < track.Scorpius.Count; j++)
                        {
                            ScorpiusConfig cfg = track.Scorpius[j];

                            Dictionary<int, int> types = cfg.LocationToType;
                            // A new dictionary is built rather than editing types, because
                            // changing a Dictionary while enumerating it throws.
                            Dictionary<int, int> ntypes = new Dictionary<int, int>();
                            foreach (KeyValuePair<int, int> kvp in types)
                            {
                                // Values above LANE_CHANGER_NONE are shifted up by three before
                                // ComboIndexToId, and all others pass through unshifted. For
                                // example, a value two above LANE_CHANGER_NONE is looked up at
                                // LANE_CHANGER_NONE + 5.
                                if (kvp.Value > PaceCarLocation.LANE_CHANGER_NONE)
                                {
                                    // Each key of types appears once, so Add never meets a
                                    // duplicate key here.
                                    ntypes.Add(kvp.Key, ScorpiusManageTrack.ComboIndexToId(kvp.Value + 3));
                                }
                                else
                                {
                                    ntypes.Add(kvp.Key, ScorpiusManageTrack.ComboIndexToId(kvp.Value));
                                }
                            }
                            // Assigning the map back is what puts the converted types on the
                            // config; until then ntypes is only local.
                            cfg.LocationToType = ntypes;
                        }


                        // A false result from UpdateTrack throws, so the step ends in the catch
                        // without stamping 71. Tracks saved earlier in the loop keep their
                        // changes.
                        if (!UpdateTrack(trackId, track.Name, track.NumTicks, track.ImageURI, track.LaneData, track.TrackScale, track.GetInterfaceString())) throw new System.Exception();

                    }
                }
    
                // The stamp runs on a fresh command, after every track has been saved.
                SQLiteCommand command = sqlite_.CreateCommand();
               
                command.CommandText = "UPDATE Versions SET Minor=71";
                command.ExecuteNonQuery();
                major = 1;
                minor = 71;
            }
            catch
            {
                // Any failure in the loop, including a null schedule or a missing column, ends up
                // here.
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.71", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }
           
        /// <summary>
        /// No schema change; this step only stamps minor 72.
        /// </summary>
        private void UpdateToV1_72(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "UPDATE Versions SET Minor=72";
                command.ExecuteNonQuery();
                major = 1;
                minor = 72;
            }
            catch
            {
                // The dialog shows the bare minor number, without the "1." that the other steps
                // include.
                MessageBox.Show("Datbase Error.  Unable to update the database version to 72", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Rebuilds the lane rows as step 1.71 does, but with a third value, and leaves Scorpius
        /// alone.
        /// </summary>
        private void UpdateToV1_73(out long major, out long minor)
        {

            try
            {

                DataSet schedule;
                // As in 1.71, a DataSet without tables skips the rebuild.
                GetTracks(out schedule);


                if (schedule.Tables.Count > 0)
                {
                    foreach (DataRow row in schedule.Tables[0].Rows)
                    {
                        long trackId = RowKeyToLong(row, "TrackId");
                        TrackModel track = TrackModel.GetTrack(this, null, trackId);

                        DataSet lanes;
                        if (GetLanes(trackId, out lanes) == true)
                        {
                            // Clearing again drops the two-value rows so that each lane is written
                            // once in the new layout.
                            track.LaneData.Tables[0].Rows.Clear();
                            int i = 0;
                            foreach (DataRow lrow in lanes.Tables[0].Rows)
                            {
                                string color = RowKeyToString(lanes.Tables[0].Rows[i], "Color");
                                // The fixed "Black" sits between color and Length, so a lane {Red,
                                // 12.5} becomes {Red, Black, 12.5}.
                                track.LaneData.Tables[0].Rows.Add(new object[] { color, "Black", lanes.Tables[0].Rows[i]["Length"] });
                                i++;
                            }
                        }

                        // A false result from UpdateTrack aborts the step; tracks already written
                        // stay in the three-value form.
                        if (!UpdateTrack(trackId, track.Name, track.NumTicks, track.ImageURI, track.LaneData, track.TrackScale, track.GetInterfaceString())) throw new System.Exception();

                    }
                }

                // The version is stamped only after every track has been written back.
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "UPDATE Versions SET Minor=73";
                command.ExecuteNonQuery();
                major = 1;
                minor = 73;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 73", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Adds BreakoutTime to Races and fills existing rows with 0.0.
        /// </summary>
        private void UpdateToV1_74(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();
                command.CommandText = "ALTER TABLE Races ADD BreakoutTime double";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET BreakoutTime='0.0'";
                command.ExecuteNonQuery();


                command.CommandText = "UPDATE Versions SET Minor=74";
                command.ExecuteNonQuery();
                major = 1;
                minor = 74;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.74", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Breakout sounds on existing drivers default to the same penalty.wav that step 62 used
        /// for MinLapTimeSoundURI.
        /// </summary>
        private void UpdateToV1_75(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Drivers ADD BreakoutTimeSoundURI text";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Drivers SET BreakoutTimeSoundURI='data\\audio\\penalty.wav'";
                command.ExecuteNonQuery();

     
                command.CommandText = "UPDATE Versions SET Minor=75";
                command.ExecuteNonQuery();
                major = 1;
                minor = 75;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.75", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// Existing races get the red driver record image as their drift lap image.
        /// </summary>
        private void UpdateToV1_76(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();
                command.CommandText = "ALTER TABLE Races ADD DriftLapURI Text";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET DriftLapURI='data\\images\\ui\\driverrecord_red.png'";
                command.ExecuteNonQuery();


                command.CommandText = "UPDATE Versions SET Minor=76";
                command.ExecuteNonQuery();
                major = 1;
                minor = 76;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.76", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// The CrashNLearn changes run before ReverseHeats is added.
        /// </summary>
        private void UpdateToV1_77(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // CrashNLearnConfig.UpdateDB_v1 runs on this same command. If it throws,
                // ReverseHeats is not added and 77 is not stamped.
                CrashNLearnConfig.UpdateDB_v1(command);

                command.CommandText = "ALTER TABLE Races ADD ReverseHeats integer";
                command.ExecuteNonQuery();

                // Unlike most steps, the default 0 is written unquoted.
                command.CommandText = "UPDATE Races SET ReverseHeats=0";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Versions SET Minor=77";
                command.ExecuteNonQuery();
                major = 1;
                minor = 77;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.77", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }
              
        /// <summary>
        /// Adds the two heat warmup time columns and fills both with 0.
        /// </summary>
        private void UpdateToV1_78(out long major, out long minor)
        {
            try
            {
                             
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Races ADD HeatAutoAdvanceWarmupTime integer";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET HeatAutoAdvanceWarmupTime=0";
                command.ExecuteNonQuery();

                command.CommandText = "ALTER TABLE Races ADD HeatAutoStartWarmupTime integer";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET HeatAutoStartWarmupTime=0";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Versions SET Minor=78";
                command.ExecuteNonQuery();
                major = 1;
                minor = 78;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.78", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }
               
        /// <summary>
        /// Adds the two tiebreaker columns and sets them for each race from older race settings.
        /// </summary>
        private void UpdateToV1_79(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // If either ALTER fails, for example because the column already exists, this inner
                // catch silently skips everything down to the stamp, and 79 is still written.
                try
                {
                    command.CommandText = "ALTER TABLE Races ADD HeatTiebreaker integer";
                    command.ExecuteNonQuery();

                    command.CommandText = "ALTER TABLE Races ADD OverallTiebreaker integer";
                    command.ExecuteNonQuery();

                    DataSet schedule;
                    // Races are read after the ALTERs have run, so the loop works on the current
                    // set of races.
                    GetRaces(out schedule);

                    if (schedule.Tables.Count > 0)
                    {
                        foreach (DataRow row in schedule.Tables[0].Rows)
                        {
                            long raceId = RowKeyToLong(row, "RaceId");
                            // A failure for one race is swallowed so the loop moves on. That race
                            // keeps NULL in any column not yet written.
                            try
                            {
                                // Parameters are rebuilt for each race, so only this race's id is
                                // bound.
                                command.Parameters.Clear();
                                command.Parameters.AddWithValue("@raceId", raceId);

                                // HeatTiebreaker becomes 0 when StartCurrent is 0 and 1 for any
                                // other value. For example, StartCurrent 2 gives 1.
                                int startType = (int)RowKeyToLong(row, "StartCurrent");
                                if (startType == 0)
                                {
                                    command.CommandText = "UPDATE Races SET HeatTiebreaker=" + 0.ToString() + " WHERE RaceId LIKE @raceId";
                                    command.ExecuteNonQuery();
                                }
                                else
                                {
                                    command.CommandText = "UPDATE Races SET HeatTiebreaker=" + 1.ToString() + " WHERE RaceId LIKE @raceId";
                                    command.ExecuteNonQuery();
                                }

                                int rankLap = (int)RowKeyToLong(row, "RankLap");
                                int overallScore = (int)RowKeyToLong(row, "OverallScore");

                                // OverallTiebreaker is 1 when either RankLap or OverallScore
                                // equals 1. For example, RankLap 0 with OverallScore 1 gives 1,
                                // while RankLap 2 with OverallScore 0 gives 0.
                                if (rankLap == 1 || overallScore == 1)
                                {
                                    command.CommandText = "UPDATE Races SET OverallTiebreaker=" + 1.ToString() + " WHERE RaceId LIKE @raceId";
                                    command.ExecuteNonQuery();
                                }
                                else
                                {
                                    command.CommandText = "UPDATE Races SET OverallTiebreaker=" + 0.ToString() + " WHERE RaceId LIKE @raceId";
                                    command.ExecuteNonQuery();
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                // Clearing leaves no binding from the last race on the stamp statement.
                command.Parameters.Clear();
                command.CommandText = "UPDATE Versions SET Minor=79";
                command.ExecuteNonQuery();
                major = 1;
                minor = 79;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.79", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }
        
        /// <summary>
        /// Adds PracticeLap with beep.wav as its default sound.
        /// </summary>
        private void UpdateToV1_80(out long major, out long minor)
        {
            try
            {
                              
                SQLiteCommand command = sqlite_.CreateCommand();

                // If the ALTER fails, the catch skips the default fill and the step still stamps
                // 80.
                try
                {
                    command.CommandText = "ALTER TABLE Races ADD PracticeLap Text";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Races SET PracticeLap='data\\audio\\beep.wav'";
                    command.ExecuteNonQuery();


                }
                catch { }
               
                command.CommandText = "UPDATE Versions SET Minor=80";
                command.ExecuteNonQuery();
                major = 1;
                minor = 80;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.80", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }
               
        /// <summary>
        /// Runs the same four statements as step 1.78.
        /// </summary>
        private void UpdateToV1_81(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // On a database where 1.78 has already added the columns, the first ALTER fails,
                // the catch skips the rest, and 81 is still stamped.
                try
                {
                    command.CommandText = "ALTER TABLE Races ADD HeatAutoAdvanceWarmupTime integer";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Races SET HeatAutoAdvanceWarmupTime=0";
                    command.ExecuteNonQuery();

                    command.CommandText = "ALTER TABLE Races ADD HeatAutoStartWarmupTime integer";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Races SET HeatAutoStartWarmupTime=0";
                    command.ExecuteNonQuery();

                }
                catch { }
               
                command.CommandText = "UPDATE Versions SET Minor=81";
                command.ExecuteNonQuery();
                major = 1;
                minor = 81;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.81", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }
        
        /// <summary>
        /// Calls the same CrashNLearnConfig.UpdateDB_v1 as step 1.77. Any exception from it skips
        /// the stamp.
        /// </summary>
        private void UpdateToV1_82(out long major, out long minor)
        {
            try
            {
                      
                SQLiteCommand command = sqlite_.CreateCommand();

                CrashNLearnConfig.UpdateDB_v1(command);

                command.CommandText = "UPDATE Versions SET Minor=82";
                command.ExecuteNonQuery();
                major = 1;
                minor = 82;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.82", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }
           
        /// <summary>
        /// Each of steps 83 to 85 runs the next CrashNLearnConfig update in order, v2 here, so
        /// those updates always run in sequence.
        /// </summary>
        private void UpdateToV1_83(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                CrashNLearnConfig.UpdateDB_v2(command);

                command.CommandText = "UPDATE Versions SET Minor=83";
                command.ExecuteNonQuery();
                major = 1;
                minor = 83;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.83", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }
                  
        /// <summary>
        /// The v3 CrashNLearn update runs only once v2 has been stamped as 83.
        /// </summary>
        private void UpdateToV1_84(out long major, out long minor)
        {
            try
            {
                              
                SQLiteCommand command = sqlite_.CreateCommand();

                CrashNLearnConfig.UpdateDB_v3(command);
               
                command.CommandText = "UPDATE Versions SET Minor=84";
                command.ExecuteNonQuery();
                major = 1;
                minor = 84;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.84", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }
             
        /// <summary>
        /// The v4 CrashNLearn update is the last one called in this chain.
        /// </summary>
        private void UpdateToV1_85(out long major, out long minor)
        {
            try
            {
              
                SQLiteCommand command = sqlite_.CreateCommand();

                CrashNLearnConfig.UpdateDB_v4(command);


                command.CommandText = "UPDATE Versions SET Minor=85";
                command.ExecuteNonQuery();
                major = 1;
                minor = 85;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.85", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }
     
        /// <summary>
        /// Hands the tire wear schema change to TireWearConfig.UpdateDB_v1 on this command.
        /// </summary>
        private void UpdateToV1_86(out long major, out long minor)
        {
            try
            {
                              
                SQLiteCommand command = sqlite_.CreateCommand();

                TireWearConfig.UpdateDB_v1(command);
               
                command.CommandText = "UPDATE Versions SET Minor=86";
                command.ExecuteNonQuery();
                major = 1;
                minor = 86;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.86", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }
     
        /// <summary>
        /// TireWearConfig.UpdateDB_v2 follows v1 from step 86.
        /// </summary>
        private void UpdateToV1_87(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                TireWearConfig.UpdateDB_v2(command);

                command.CommandText = "UPDATE Versions SET Minor=87";
                command.ExecuteNonQuery();
                major = 1;
                minor = 87;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.87", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }
                       
        /// <summary>
        /// Adds FuelOofThrottlePCT, filled with an unquoted 100.
        /// </summary>
        private void UpdateToV1_88(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();
                
                // As in 1.80, a failed ALTER is swallowed and 88 is still stamped.
                try
                {
                    command.CommandText = "ALTER TABLE Races ADD FuelOofThrottlePCT double";
                    command.ExecuteNonQuery();

                    command.CommandText = "UPDATE Races SET FuelOofThrottlePCT=100";
                    command.ExecuteNonQuery();
                }
                catch { }
               
                command.CommandText = "UPDATE Versions SET Minor=88";
                command.ExecuteNonQuery();
                major = 1;
                minor = 88;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.88", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }
              
        /// <summary>
        /// Existing drivers get the yellow flag image as their pause state image.
        /// </summary>
        private void UpdateToV1_89(out long major, out long minor)
        {
            try
            {
               
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Drivers ADD PauseStateImageURI Text";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Drivers SET PauseStateImageURI='data\\images\\ui\\yellowflag.png'";
                command.ExecuteNonQuery();


                command.CommandText = "UPDATE Versions SET Minor=89";
                command.ExecuteNonQuery();
                major = 1;
                minor = 89;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.89", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        /// <summary>
        /// The yellow flag throttle under black flag starts at 50.0, matching
        /// BlackFlagPitThrottlePCT from step 52.
        /// </summary>
        private void UpdateToV1_90(out long major, out long minor)
        {
            try
            {
                              
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Races ADD BlackFlagYellowFlagThrottlePCT double";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET BlackFlagYellowFlagThrottlePCT='50.0'";
                command.ExecuteNonQuery();
               
                command.CommandText = "UPDATE Versions SET Minor=90";
                command.ExecuteNonQuery();
                major = 1;
                minor = 90;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.90", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }

        /// <summary>
        /// Adds NoFinishAutoSegment to Races and fills it with 0.
        /// </summary>
        private void UpdateToV1_91(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Races ADD NoFinishAutoSegment integer";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET NoFinishAutoSegment='0'";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Versions SET Minor=91";
                command.ExecuteNonQuery();
                major = 1;
                minor = 91;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.91", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }

        /// <summary>
        /// Adds BreakoutPartialLaps to Races and fills it with 0.
        /// </summary>
        private void UpdateToV1_92(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();
                
                command.CommandText = "ALTER TABLE Races ADD BreakoutPartialLaps integer";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET BreakoutPartialLaps='0'";
                command.ExecuteNonQuery();
                
                command.CommandText = "UPDATE Versions SET Minor=92";
                command.ExecuteNonQuery();
                major = 1;
                minor = 92;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.92", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }

        /// <summary>
        /// Adds the two DQ penalty columns, with both filled as 0 for existing races.
        /// </summary>
        private void UpdateToV1_93(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Races ADD BlackFlagDQLapPenalty double";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET BlackFlagDQLapPenalty='0'";
                command.ExecuteNonQuery();

                command.CommandText = "ALTER TABLE Races ADD BlackFlagDQTimePenalty double";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET BlackFlagDQTimePenalty='0'";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Versions SET Minor=93";
                command.ExecuteNonQuery();
                major = 1;
                minor = 93;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.93", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }

        }

        /// <summary>
        /// Adds the false start penalty columns and copies into them each race's
        /// BlackFlagPenaltyType and BlackFlagTime from steps 1.50.
        /// </summary>
        private void UpdateToV1_94(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Races ADD BlackFlagFalseStartPenaltyType integer";
                command.ExecuteNonQuery();

                command.CommandText = "ALTER TABLE Races ADD BlackFlagFalseStartTime double";
                command.ExecuteNonQuery();

                // There is no inner try here, so a failure on any race goes to the outer catch and
                // skips the stamp.
                DataSet schedule;
                GetRaces(out schedule);

                if (schedule.Tables.Count > 0)
                {
                    foreach (DataRow row in schedule.Tables[0].Rows)
                    {
                        long raceId = RowKeyToLong(row, "RaceId");
                        // The parameters are rebuilt for every race, so no binding from the
                        // previous race carries over.
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@raceId", raceId);

                        // For example, a race with BlackFlagPenaltyType 2 gets 2 as its
                        // BlackFlagFalseStartPenaltyType.
                        int type = (int)RowKeyToLong(row, "BlackFlagPenaltyType");
                        command.Parameters.AddWithValue("@type", type);
                        command.CommandText = "UPDATE Races SET BlackFlagFalseStartPenaltyType=@type WHERE RaceId LIKE @raceId";
                        command.ExecuteNonQuery();

                        // Likewise, a BlackFlagTime of 5.0 gives a BlackFlagFalseStartTime of 5.0.
                        double time = RowKeyToDouble(row, "BlackFlagTime");
                        command.Parameters.AddWithValue("@time", time);
                        command.CommandText = "UPDATE Races SET BlackFlagFalseStartTime=@time WHERE RaceId LIKE @raceId";
                        command.ExecuteNonQuery();

                    }
                }

                // Clearing the parameters drops the last race's bindings before the stamp runs.
                command.Parameters.Clear();
                command.CommandText = "UPDATE Versions SET Minor=94";
                command.ExecuteNonQuery();
                major = 1;
                minor = 94;
            }
            catch 
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.94", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }

        /// <summary>
        /// Adds the false start lap tolerance and copies into it each race's BlackFlagLapTolerance
        /// from step 1.51; there is no separate default fill.
        /// </summary>
        private void UpdateToV1_95(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Races ADD BlackFlagFalseStartLapTolerance integer";
                command.ExecuteNonQuery();

                DataSet schedule;
                GetRaces(out schedule);

                if (schedule.Tables.Count > 0)
                {
                    foreach (DataRow row in schedule.Tables[0].Rows)
                    {
                        long raceId = RowKeyToLong(row, "RaceId");
                       
                        // The stored long is cast to int before it is bound.
                        int tolerance = (int)RowKeyToLong(row, "BlackFlagLapTolerance");
                        command.Parameters.Clear();
                        command.Parameters.AddWithValue("@raceId", raceId);
                        command.Parameters.AddWithValue("@tolerance", tolerance);
                        command.CommandText = "UPDATE Races SET BlackFlagFalseStartLapTolerance=@tolerance WHERE RaceId LIKE @raceId";
                        command.ExecuteNonQuery();

                    }
                }

                // The bindings are cleared before the version stamp runs.
                command.Parameters.Clear();
                command.CommandText = "UPDATE Versions SET Minor=95";
                command.ExecuteNonQuery();
                major = 1;
                minor = 95;
            }
            catch 
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.95", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }             
        }

        /// <summary>
        /// Unlike most flags in this chain, this one starts at 1 for every existing race.
        /// </summary>
        private void UpdateToV1_96(out long major, out long minor)
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                command.CommandText = "ALTER TABLE Races ADD BlackFlagAutoControlRacingYellow integer";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Races SET BlackFlagAutoControlRacingYellow='1'";
                command.ExecuteNonQuery();

                command.CommandText = "UPDATE Versions SET Minor=96";
                command.ExecuteNonQuery();
                major = 1;
                minor = 96;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.96", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }
        #endregion DatabaseUpdates
    }
}
