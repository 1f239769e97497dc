/*
 * Schema migration steps for the partial Database class, from version 1.19 to 1.33, run on the
 * SQLite connection held in sqlite_. Each step sends its ALTER TABLE and default-filling UPDATE
 * statements through one command object, then writes its own minor number into Versions and
 * returns major 1 and that minor through its out parameters. The steps depend on each other's
 * order: each one expects the columns added by earlier steps to exist and its own columns not to
 * exist yet, because SQLite rejects ALTER TABLE ADD for a column name already present. Steps 1.19
 * and 1.20 also move existing data: 1.19 copies per-track sound and flag settings onto the races
 * that use each track, and 1.20 folds a track's older interface columns into one JSON text column.
 * Any failure shows a message box and throws a plain Exception, so the out values mean something
 * only when the method returns normally.
 */
using System;
using System.Data.SQLite;
using System.Data;
using System.Windows.Forms;
using RaceCoordinator;

namespace RaceCoordinator
{
    public partial class Database : IDisposable
    {
        /// <summary>
        /// Adds thirteen text columns to Races for the countdown prefix, event sounds and flag
        /// images, then fills them from the same-named columns of each race's track. Once the
        /// columns exist, an error during the copy is swallowed, so the step still reaches 1.19 and
        /// any races not yet copied keep NULL in the new columns.
        /// </summary>
        private void UpdateToV1_19( out long major, out long minor )
        {
            try
            {
                // This one command serves every statement in the method, so each use replaces
                // CommandText, and each parameterised UPDATE clears Parameters before adding its
                // own values.
                SQLiteCommand command = sqlite_.CreateCommand();

                // version 1.19
                command.CommandText = "ALTER TABLE Races ADD AudioStartCountdownPrefix Text"; command.ExecuteNonQuery();
                // Each ALTER runs alone. If one fails, for example because SQLite reports a
                // duplicate column name, control jumps to the outer catch, and the columns added
                // before it have already been executed.
                command.CommandText = "ALTER TABLE Races ADD FalseStartSoundURI Text"; command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD HeatOverSoundURI Text"; command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD RaceOverSoundURI Text"; command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD YellowFlagSoundURI Text"; command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD RedStartFlagImageURI Text"; command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD YellowStartFlagImageURI Text"; command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD GreenStartFlagImageURI Text"; command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD RedFlagImageURI Text"; command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD YellowFlagImageURI Text"; command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD GreenFlagImageURI Text"; command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD WhiteFlagImageURI Text"; command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD CheckeredFlagImageURI Text"; command.ExecuteNonQuery();

                // This inner try covers only the copy from tracks. An exception here, such as a
                // failed track lookup, is discarded, and execution continues with the version
                // update at 64.
                try
                {
                    DataSet races_data = null;
                    // If GetRaces returns false, no race is copied and only the empty new columns
                    // remain.
                    bool rdock = GetRaces(out races_data);
                    if (rdock)
                    {
                        foreach (DataRow race_row in races_data.Tables[0].Rows)
                        {
                            // The race's TrackId selects the track whose settings are copied.
                            // Rows[0] below assumes GetTrack found that track. If the table is
                            // empty, the indexer throws, and the inner catch ends the copy for
                            // this race and all later ones.
                            long trackid = RowKeyToLong(race_row, "TrackId");
                            DataSet track_data;
                            GetTrack(trackid, out track_data);
                            DataRow track_row = track_data.Tables[0].Rows[0];

                            // Each UPDATE matches every race with this TrackId, not only the
                            // current row. Two races on track 5 therefore both get track 5's
                            // values twice, with the same end result. A null from RowKeyToString
                            // is stored as an empty string, so copied races never hold NULL in
                            // these columns.
                            command.CommandText = "UPDATE Races SET AudioStartCountdownPrefix=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "AudioStartCountdownPrefix") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                            command.CommandText = "UPDATE Races SET FalseStartSoundURI=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "FalseStartSoundURI") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                            command.CommandText = "UPDATE Races SET HeatOverSoundURI=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "HeatOverSoundURI") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                            command.CommandText = "UPDATE Races SET RaceOverSoundURI=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "RaceOverSoundURI") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                            command.CommandText = "UPDATE Races SET YellowFlagSoundURI=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "YellowFlagSoundURI") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                            command.CommandText = "UPDATE Races SET RedStartFlagImageURI=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "RedStartFlagImageURI") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                            command.CommandText = "UPDATE Races SET YellowStartFlagImageURI=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "YellowStartFlagImageURI") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                            command.CommandText = "UPDATE Races SET GreenStartFlagImageURI=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "GreenStartFlagImageURI") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                            command.CommandText = "UPDATE Races SET RedFlagImageURI=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "RedFlagImageURI") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                            command.CommandText = "UPDATE Races SET YellowFlagImageURI=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "YellowFlagImageURI") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                            command.CommandText = "UPDATE Races SET GreenFlagImageURI=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "GreenFlagImageURI") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                            command.CommandText = "UPDATE Races SET WhiteFlagImageURI=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "WhiteFlagImageURI") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                            command.CommandText = "UPDATE Races SET CheckeredFlagImageURI=@value WHERE TrackId=@trackid"; command.Parameters.Clear(); command.Parameters.AddWithValue("@value", RowKeyToString(track_row, "CheckeredFlagImageURI") ?? ""); command.Parameters.AddWithValue("@trackid", trackid); command.ExecuteNonQuery();
                        }
                    }
                }
                catch {}

                // Removes the @value and @trackid left by the last copy UPDATE, so the version
                // statement runs with no leftover parameters.
                command.Parameters.Clear();
                // There is no WHERE clause, so every row of Versions gets Minor 19. Major is not
                // written, so this step takes the stored major as already 1.
                command.CommandText = "UPDATE Versions SET Minor=19"; command.ExecuteNonQuery();
                
                // done all migrations
                major = 1;
                // The out values are assigned only on the success path. When the catch block
                // throws, C# does not require them to be set, because the method exits by
                // exception.
                minor = 19;
            }
            catch
            {
                // Reached by any error outside the inner copy block. The user sees the message,
                // then a new Exception with no inner exception is thrown, so the caller learns
                // only that this step failed.
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.19",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }

        /// <summary>
        /// Adds Tracks.Interfaces and gives every track a one-element JSON array built from its
        /// older interface columns. InterfaceType decides which layout is written.
        /// </summary>
        private void UpdateToV1_20( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // version 1.20
                command.CommandText = "ALTER TABLE Tracks ADD Interfaces Text"; command.ExecuteNonQuery();

                // The bool from GetTracks is not checked. Only the table count below decides
                // whether any rows are converted. With no table, only the column is added and the
                // version is bumped.
                DataSet ds_tracks;
                GetTracks(out ds_tracks);
                if (ds_tracks.Tables.Count > 0)
                {
                    foreach (DataRow row in ds_tracks.Tables[0].Rows)
                    {
                        // InterfaceType is narrowed from long to int, because the switch cases are
                        // enum values cast to int.
                        int interface_type = (int)RowKeyToLong(row, "InterfaceType");
                        string interfaces;

                        switch (interface_type)
                        {
                            // Trakmate layout. A stored COM port of 3 and relay value of 1 produce
                            // [{"Name":"Trakmate 1", "Interface":0, "COMPort":3, "RelayNO":1}].
                            case (int)ETrackInterfaceType.e_trakmate:
                                {
                                    int   trakmate_com_port = (int)RowKeyToLong(row, "TrakmateCOMPort");

                                    int trakmate_relay_no   = (int)RowKeyToLong(row, "TrakmateRelayNO");

                                    interfaces = "[" +
                                                 "{" +
                  	                                "\"Name\":\"Trakmate 1\", \"Interface\":0, " + 
                                                    "\"COMPort\":" + trakmate_com_port + ", \"RelayNO\":" + trakmate_relay_no +
                                                 "}"
                                                 + "]";
                                    break;
                                }

                            // Parallel-port layout. The port, call-button index, the two global
                            // invert values and the relay index are copied as stored numbers. The
                            // eight lane indices are read in lane order 1 to 8. Lane indices 0 to
                            // 7 would become "Lanes":[0,1,2,3,4,5,6,7].
                            case (int)ETrackInterfaceType.e_lpt:
                                {
                                    int lpt_port            = (int)RowKeyToLong(row, "LPTPortAddress");
                                    int lpt_callbutton      = (int)RowKeyToLong(row, "LPTCallbuttonIndex");
                                    int lpt_glb_inv_lanes   = (int)RowKeyToLong(row, "LPTGlobalInvertLanes");
                                    int lpt_glb_inv_relays  = (int)RowKeyToLong(row, "LPTGlobalInvertRelays");
                                    int lpt_lane1           = (int)RowKeyToLong(row, "LPTLane1Index");
                                    int lpt_lane2           = (int)RowKeyToLong(row, "LPTLane2Index");
                                    int lpt_lane3           = (int)RowKeyToLong(row, "LPTLane3Index");
                                    int lpt_lane4           = (int)RowKeyToLong(row, "LPTLane4Index");
                                    int lpt_lane5           = (int)RowKeyToLong(row, "LPTLane5Index");
                                    int lpt_lane6           = (int)RowKeyToLong(row, "LPTLane6Index");
                                    int lpt_lane7           = (int)RowKeyToLong(row, "LPTLane7Index");
                                    int lpt_lane8           = (int)RowKeyToLong(row, "LPTLane8Index");
                                    int lpt_relay           = (int)RowKeyToLong(row, "LPTRelayIndex");

                                    interfaces  = "[" +
                                                      "{" +
                  	                                    "\"Name\":\"Parallel Port 1\", \"Interface\":1, " + 
                                                        "\"Port\":" + lpt_port + ", \"Callbutton\":" + lpt_callbutton +", " +
                                                        "\"InvertLanes\":" + lpt_glb_inv_lanes + ", \"InvertRelays\":" + lpt_glb_inv_relays +", " +
                                                        "\"Lanes\":[" + lpt_lane1 + "," + lpt_lane2 + "," + lpt_lane3 + "," + lpt_lane4 + "," +
                                                          "" + lpt_lane5 + "," + lpt_lane6 + "," + lpt_lane7 + "," + lpt_lane8 + "]," +
                                                        " \"Relay\":" + lpt_relay + 
                                                      "}"
                                                      + "]";
                                    break;
                                }

                            // Key-event tracks and any InterfaceType value not listed share this
                            // layout. It reads nothing from the row and writes the same eight lane
                            // keys and eight modifiers for every such track.
                            case (int)ETrackInterfaceType.e_keyevents:
                            default:
                                {
                                    interfaces  = "[" +
                                                      "{" +
                  	                                    "\"Name\":\"Key Events 1\", \"Interface\":3, " + 
                                                        "\"LaneKeys\":[92, 93, 94, 95, 46, 97, 98, 99], " +
                                                        "\"LaneMods\":[1, 1, 1, 1, 1, 1, 1, 1]" +
                                                      "}"
                                                      + "]";
                                    break;
                                }
                        }

                        long trackid = RowKeyToLong(row, "TrackId");
                        // The JSON is spliced directly into the SQL between single quotes. The
                        // generated text holds only double quotes, names and numbers, so the
                        // literal closes where intended. The track is chosen by comparing TrackId
                        // with the number through LIKE.
                        command.CommandText = "UPDATE Tracks SET Interfaces='" + interfaces + "' WHERE TrackId LIKE " + trackid; command.ExecuteNonQuery();
                    }
                }

                // Written only after every track row has been updated. A failure on any track
                // skips this line, and the step is reported as failed.
                command.CommandText = "UPDATE Versions SET Minor=20"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 20;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.20",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // As in the other steps, the original error is not passed on. The caller gets a
                // bare Exception after the dialog closes.
                throw new Exception();
            }
        }

        /// <summary>
        /// Adds Races.CustomSequence and gives every existing race the same four-entry list, stored
        /// as text in JSON array form.
        /// </summary>
        private void UpdateToV1_21( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // version 1.21
                command.CommandText = "ALTER TABLE Races ADD CustomSequence Text"; command.ExecuteNonQuery();
                // There is no WHERE clause, so all existing races get '[1, 2, 3, 4]'. Races
                // created later depend on whatever code inserts them.
                command.CommandText = "UPDATE Races SET CustomSequence='[1, 2, 3, 4]'"; command.ExecuteNonQuery();
                command.CommandText = "UPDATE Versions SET Minor=21"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 21;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.21",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }

        /// <summary>
        /// This step changes no tables. It only advances the stored minor version to 22, keeping
        /// the one-step-per-version chain unbroken.
        /// </summary>
        private void UpdateToV1_22( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // version 1.22
                command.CommandText = "UPDATE Versions SET Minor=22"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 22;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.22",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }

        /// <summary>
        /// This step makes no schema change. It moves the stored minor version from 22 to 23.
        /// </summary>
        private void UpdateToV1_23( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // version 1.23
                command.CommandText = "UPDATE Versions SET Minor=23"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 23;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.23",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }

        /// <summary>
        /// This step only records version 1.24. Its try/catch still reports a failed version write
        /// the same way as the steps that alter tables.
        /// </summary>
        private void UpdateToV1_24( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // version 1.24
                command.CommandText = "UPDATE Versions SET Minor=24"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 24;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.24",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }

        /// <summary>
        /// Adds three integer lap-bonus columns for overall scoring to Races and sets each to 0 on
        /// every existing race.
        /// </summary>
        private void UpdateToV1_25( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();
                
                // version 1.25
                command.CommandText = "ALTER TABLE Races ADD OverallScoreLapBonus integer";      command.ExecuteNonQuery();
                // The UPDATE follows its ALTER, because the column must exist first. The quoted
                // '0' goes into a column declared integer, so SQLite's INTEGER affinity stores it
                // as the number 0, not as text.
                command.CommandText = "UPDATE Races SET OverallScoreLapBonus='0'";               command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD OverallScoreLaneLapBonus integer";  command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET OverallScoreLaneLapBonus='0'";           command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD OverallScoreHeatLapBonus integer";  command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET OverallScoreHeatLapBonus='0'";           command.ExecuteNonQuery();

                command.CommandText = "UPDATE Versions SET Minor=25"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 25;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.25",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }

        /// <summary>
        /// Adds Races.DriftTime and sets it to zero for every existing race.
        /// </summary>
        private void UpdateToV1_26( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // version 1.26
                command.CommandText = "ALTER TABLE Races ADD DriftTime double"; command.ExecuteNonQuery();
                // DriftTime is declared double, which gives it REAL affinity in SQLite. The text
                // '0.0' is therefore stored as the real value 0.0.
                command.CommandText = "UPDATE Races SET DriftTime='0.0'"; command.ExecuteNonQuery();
                command.CommandText = "UPDATE Versions SET Minor=26"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 26;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.26",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }
        /// <summary>
        /// Adds seven sound columns to Drivers and points each existing driver at a default
        /// recording under data\audio\english\woman.
        /// </summary>
        private void UpdateToV1_27( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();
                
                // version 1.27 audio defaults
                command.CommandText = "ALTER TABLE Drivers ADD NewRecordLapSoundURI Text";      command.ExecuteNonQuery();
                // In the C# literal, "\\" is one backslash, so the stored value is
                // data\audio\english\woman\w_recordlap.wav. This is a relative path with no drive
                // or leading separator.
                command.CommandText = "UPDATE Drivers SET NewRecordLapSoundURI='data\\audio\\english\\woman\\w_recordlap.wav'";               command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Drivers ADD NewRecordLaneLapSoundURI Text";     command.ExecuteNonQuery();
                command.CommandText = "UPDATE Drivers SET NewRecordLaneLapSoundURI='data\\audio\\english\\woman\\w_recordlanelap.wav'";               command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Drivers ADD NewRaceLeaderSoundURI Text";       command.ExecuteNonQuery();
                command.CommandText = "UPDATE Drivers SET NewRaceLeaderSoundURI='data\\audio\\english\\woman\\w_newraceleader.wav'";               command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Drivers ADD NewHeatLeaderSoundURI Text";  command.ExecuteNonQuery();
                command.CommandText = "UPDATE Drivers SET NewHeatLeaderSoundURI='data\\audio\\english\\woman\\w_newheatleader.wav'";               command.ExecuteNonQuery();

                // The second group of four follows the same pattern: add the column, then fill
                // every driver with its default .wav path. The version write comes only after all
                // fourteen statements succeed.
                command.CommandText = "ALTER TABLE Drivers ADD NewBestLapSoundURI Text";      command.ExecuteNonQuery();
                command.CommandText = "UPDATE Drivers SET NewBestLapSoundURI='data\\audio\\english\\woman\\w_bestlap.wav'";               command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Drivers ADD NewBestLaneLapSoundURI Text";     command.ExecuteNonQuery();
                command.CommandText = "UPDATE Drivers SET NewBestLaneLapSoundURI='data\\audio\\english\\woman\\w_bestlanelap.wav'";               command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Drivers ADD NewBestHeatLapSoundURI Text";       command.ExecuteNonQuery();
                command.CommandText = "UPDATE Drivers SET NewBestHeatLapSoundURI='data\\audio\\english\\woman\\w_bestheatlap.wav'";               command.ExecuteNonQuery();
                
                command.CommandText = "UPDATE Versions SET Minor=27"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 27;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.27",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }

        /// <summary>
        /// Adds three integer team settings to Races. Existing races get UseTeams 0, NumTeams 2 and
        /// BalanceTeams 1.
        /// </summary>
        private void UpdateToV1_28( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();
                
                // version 1.28 Teams
                command.CommandText = "ALTER TABLE Races ADD UseTeams integer";      command.ExecuteNonQuery();
                // Each default is set right after its column is added. The quoted numbers are
                // stored as integers because of the columns' integer affinity.
                command.CommandText = "UPDATE Races SET UseTeams='0'";               command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD NumTeams integer";     command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET NumTeams='2'";               command.ExecuteNonQuery();
                command.CommandText = "ALTER TABLE Races ADD BalanceTeams integer";  command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET BalanceTeams='1'";           command.ExecuteNonQuery();
                command.CommandText = "UPDATE Versions SET Minor=28"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 28;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.28",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }

        /// <summary>
        /// This step makes no table changes. It only records minor version 29.
        /// </summary>
        private void UpdateToV1_29( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();
                
                // version 1.29
                command.CommandText = "UPDATE Versions SET Minor=29"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 29;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.29",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }


        /// <summary>
        /// Adds Races.StartBehind and sets it to 1 for every existing race.
        /// </summary>
        private void UpdateToV1_30( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();
                
                // version 1.30
                command.CommandText = "ALTER TABLE Races ADD StartBehind integer";      command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET StartBehind='1'";               command.ExecuteNonQuery();
                command.CommandText = "UPDATE Versions SET Minor=30"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 30;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.30",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }
        /// <summary>
        /// Adds Races.PracticeBestLapPrefix and fills it for every race.
        /// </summary>
        private void UpdateToV1_31( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // version 1.31 practice best lap audio
                command.CommandText = "ALTER TABLE Races ADD PracticeBestLapPrefix Text";      command.ExecuteNonQuery();
                // The stored value ends in "w_practice_" and has no extension, unlike the complete
                // .wav paths written in 1.27, so it is kept as a prefix rather than a full file
                // name.
                command.CommandText = "UPDATE Races SET PracticeBestLapPrefix='data\\audio\\english\\woman\\w_practice_'";               command.ExecuteNonQuery();
                command.CommandText = "UPDATE Versions SET Minor=31"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 31;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.31",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }
        /// <summary>
        /// This step only bumps the minor version to 32, with the same error handling as the other
        /// steps.
        /// </summary>
        private void UpdateToV1_32( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // version 1.32
                command.CommandText = "UPDATE Versions SET Minor=32"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 32;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.32",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }
        /// <summary>
        /// Adds Races.HeatAutoAdvanceTime as an integer and sets it to 0 on every existing race
        /// before recording minor version 33.
        /// </summary>
        private void UpdateToV1_33( out long major, out long minor )
        {
            try
            {
                SQLiteCommand command = sqlite_.CreateCommand();

                // version 1.33
                command.CommandText = "ALTER TABLE Races ADD HeatAutoAdvanceTime integer";      command.ExecuteNonQuery();
                command.CommandText = "UPDATE Races SET HeatAutoAdvanceTime='0'";               command.ExecuteNonQuery();
                command.CommandText = "UPDATE Versions SET Minor=33"; command.ExecuteNonQuery();

                // done all migrations
                major = 1;
                minor = 33;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 33",
                                "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                throw new Exception();
            }
        }
    }
}
