/*
 * The upgrade steps 1.48 to 1.70, the ghost driver columns and the old interface and rotation
 * numbers the early steps convert. Each step runs its statements on the shared connection and
 * writes its minor version to Versions, as the steps beside it do.
 */
using System;
using System.Data.SQLite;
using System.Windows.Forms;

namespace RaceCoordinator
{
    public partial class Database : IDisposable
    {
        // The track interface and heat rotation numbers that databases before 1.4 and 1.15 stored
        private enum ETrackInterfaceType
        {
            /// <summary>
            /// Each member takes its value from a TrackModel constant, so casting an old stored
            /// number to this enum gives the same number TrackModel uses now, with no lookup table
            /// to keep in step.
            /// </summary>
            e_trakmate = TrackModel.TrakmateInterface,
            e_lpt = TrackModel.ParallelInterface,
            e_keyevents = TrackModel.DemuxInterface
        }

        /// <summary>
        /// Only two rotations are named, and both take their values from ManageHeat constants; any
        /// other stored number casts to this enum without matching a named member.
        /// </summary>
        private enum RotationOptions
        {
            Overall = ManageHeat.ROUND_ROBIN_,
            Timed = ManageHeat.STEP_UP_
        }

        #region Database Updates

        /// <summary>
        /// Runs the statements of one step, then stamps the database with newVersion.
        /// </summary>
        private void UpdateToV1(string[] statements, int newVersion, out long major, out long minor)
        {
            // The try covers every statement and the version stamp, so the version is raised only
            // after all of the step's statements have run without throwing.
            try
            {
                // A single command object is reused: each statement only replaces CommandText, and
                // no parameters are bound.
                SQLiteCommand command = sqlite_.CreateCommand();
                // Statements run in array order, which matters because each UPDATE fills the
                // column that the ALTER just before it added. An empty array, as in steps 68 to
                // 70, runs nothing and only stamps the version.
                foreach (string statement in statements)
                {
                    command.CommandText = statement;
                    command.ExecuteNonQuery();
                }

                // Update successful, update version table
                command.CommandText = "UPDATE Versions SET Minor=" + newVersion.ToString();
                // The UPDATE has no WHERE, so it sets Minor on every row of Versions and leaves
                // Major alone. For example, newVersion 48 sends "UPDATE Versions SET Minor=48".
                command.ExecuteNonQuery();

                // Return updated version
                major = 1;
                // Major is reported as 1 no matter what Versions holds. The caller gets back
                // exactly the minor number that was written.
                minor = newVersion;
            }
            catch
            {
                // The dialog names the target version as "1." plus the number, so newVersion 52
                // reads "1.52". The out values are never assigned on this path because the method
                // leaves by throwing.
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1." + newVersion.ToString(),
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The new Exception carries no message and no inner exception, so the caller
                // learns only that the step failed, after the user has seen the dialog.
                throw new Exception();
            }
        }

        /// <summary>
        /// Existing races are filled with 100.0 and 0.0 so they hold defined values instead of
        /// NULL. The quoted numbers land in double columns, where SQLite's type affinity stores
        /// them as numbers.
        /// </summary>
        private void UpdateToV1_48(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Races ADD FuelDigitalMaxSpeedPCT double",
                "UPDATE Races SET FuelDigitalMaxSpeedPCT='100.0'",
                "ALTER TABLE Races ADD FuelDigitalMaxThrottleLossPCT double",
                "UPDATE Races SET FuelDigitalMaxThrottleLossPCT='0.0'" }, 48, out major, out minor);
        }

        /// <summary>
        /// Every existing race gets a pit throttle of 100.0.
        /// </summary>
        private void UpdateToV1_49(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Races ADD PitThrottlePCT double",
                "UPDATE Races SET PitThrottlePCT='100.0'" }, 49, out major, out minor);
        }

        /// <summary>
        /// The penalty type starts at 0 and the time at 0.0 for every race that already exists.
        /// </summary>
        private void UpdateToV1_50(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Races ADD BlackFlagPenaltyType integer",
                "UPDATE Races SET BlackFlagPenaltyType='0'",
                "ALTER TABLE Races ADD BlackFlagTime double",
                "UPDATE Races SET BlackFlagTime='0.0'" }, 50, out major, out minor);
        }

        /// <summary>
        /// The lap tolerance starts at 0 for existing races.
        /// </summary>
        private void UpdateToV1_51(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Races ADD BlackFlagLapTolerance integer",
                "UPDATE Races SET BlackFlagLapTolerance='0'" }, 51, out major, out minor);
        }

        private void UpdateToV1_52(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Races ADD BlackFlagPitThrottlePCT double",
                "UPDATE Races SET BlackFlagPitThrottlePCT='50.0'",
                "ALTER TABLE Races ADD BlackFlagMeterPrefixURI Text",
                "UPDATE Races SET BlackFlagMeterPrefixURI='data\\images\\ui\\blackflag_'" }, 52, out major, out minor);
        }

        /// <summary>
        /// The default image is the blackflag_1.png file, which sits under the prefix that step 52
        /// stored.
        /// </summary>
        private void UpdateToV1_53(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Races ADD BlackFlagImageURI Text",
                "UPDATE Races SET BlackFlagImageURI='data\\images\\ui\\blackflag_1.png'" }, 53, out major, out minor);
        }

        /// <summary>
        /// The false start throttle starts at 0.0 for existing races.
        /// </summary>
        private void UpdateToV1_54(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Races ADD FalseStartThrottlePCT double",
                "UPDATE Races SET FalseStartThrottlePCT='0.0'" }, 54, out major, out minor);
        }

        /// <summary>
        /// Both lap finish flags start at 0 for existing races.
        /// </summary>
        private void UpdateToV1_55(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Races ADD AllowLapFinish integer",
                "UPDATE Races SET AllowLapFinish='0'",
                "ALTER TABLE Races ADD AllowLapFinishAutoSegment integer",
                "UPDATE Races SET AllowLapFinishAutoSegment='0'" }, 55, out major, out minor);
        }

        /// <summary>
        /// Adds four race bonus columns in ALTER and UPDATE pairs, each filled with 0.
        /// </summary>
        private void UpdateToV1_56(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Races ADD BonusLedOverallLaps integer",
                "UPDATE Races SET BonusLedOverallLaps='0'",
                "ALTER TABLE Races ADD BonusMostOverallLed integer",
                "UPDATE Races SET BonusMostOverallLed='0'",
                "ALTER TABLE Races ADD BonusLedHeatLaps integer",
                "UPDATE Races SET BonusLedHeatLaps='0'",
                "ALTER TABLE Races ADD BonusMostHeatLed integer",
                "UPDATE Races SET BonusMostHeatLed='0'" }, 56, out major, out minor);
        }

        /// <summary>
        /// Adds the season version of the four bonus columns from step 56, again each filled with
        /// 0.
        /// </summary>
        private void UpdateToV1_57(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Races ADD SeasonBonusLedOverallLaps integer",
                "UPDATE Races SET SeasonBonusLedOverallLaps='0'",
                "ALTER TABLE Races ADD SeasonBonusMostOverallLed integer",
                "UPDATE Races SET SeasonBonusMostOverallLed='0'",
                "ALTER TABLE Races ADD SeasonBonusLedHeatLaps integer",
                "UPDATE Races SET SeasonBonusLedHeatLaps='0'",
                "ALTER TABLE Races ADD SeasonBonusMostHeatLed integer",
                "UPDATE Races SET SeasonBonusMostHeatLed='0'" }, 57, out major, out minor);
        }

        /// <summary>
        /// Ghosts start disabled (0) on every existing race.
        /// </summary>
        private void UpdateToV1_58(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Races ADD AllowGhosts integer",
                "UPDATE Races SET AllowGhosts='0'" }, 58, out major, out minor);
        }

        /// <summary>
        /// From this step on, new columns go on Drivers instead of Races. Each existing driver
        /// starts at a throttle of 100.
        /// </summary>
        private void UpdateToV1_60(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Drivers ADD ThrottlePCT integer",
                "UPDATE Drivers SET ThrottlePCT='100'" }, 60, out major, out minor);
        }

        private void UpdateToV1_61(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Drivers ADD Controller integer",
                "UPDATE Drivers SET Controller='0'" }, 61, out major, out minor);
        }

        /// <summary>
        /// The backslashes are escaped the same way as in step 52, so the stored path reads
        /// data\audio\penalty.wav.
        /// </summary>
        private void UpdateToV1_62(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Drivers ADD MinLapTimeSoundURI Text",
                "UPDATE Drivers SET MinLapTimeSoundURI='data\\audio\\penalty.wav'" }, 62, out major, out minor);
        }

        /// <summary>
        /// Adds three flag image columns to Drivers, each filled with its default image path.
        /// </summary>
        private void UpdateToV1_63(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Drivers ADD RacingStateImageURI Text",
                "UPDATE Drivers SET RacingStateImageURI='data\\images\\ui\\greenflag.png'",
                "ALTER TABLE Drivers ADD LastLapStateImageURI Text",
                "UPDATE Drivers SET LastLapStateImageURI='data\\images\\ui\\whiteflag.png'",
                "ALTER TABLE Drivers ADD FinishedStateImageURI Text",
                "UPDATE Drivers SET FinishedStateImageURI='data\\images\\ui\\checkeredflag.png'" }, 63, out major, out minor);
        }

        private void UpdateToV1_64(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Drivers ADD DQStateImageURI Text",
                "UPDATE Drivers SET DQStateImageURI='data\\images\\ui\\blackflag_1.png'",
                "ALTER TABLE Drivers ADD PitStateImageURI Text",
                "UPDATE Drivers SET PitStateImageURI='data\\images\\ui\\pit.png'" }, 64, out major, out minor);
        }

        /// <summary>
        /// AutoAdvance is added to Events, not to Races or Drivers, and starts at 0.
        /// </summary>
        private void UpdateToV1_65(out long major, out long minor)
        {
            UpdateToV1(new string[] {
                "ALTER TABLE Events ADD AutoAdvance integer",
                "UPDATE Events SET AutoAdvance='0'" }, 65, out major, out minor);
        }

        /// <summary>
        /// CREATE IF NOT EXISTS plus the INSERT guarded by NOT EXISTS let this step run again
        /// without error and without adding a second row.
        /// </summary>
        private void UpdateToV1_66(out long major, out long minor)
        {
            // Global holds the program settings (JSON) in its single row
            UpdateToV1(new string[] {
                "CREATE TABLE IF NOT EXISTS Global(Settings Text)",
                "INSERT INTO Global (Settings) SELECT '{}' WHERE NOT EXISTS (SELECT 1 FROM Global)" }, 66, out major, out minor);
        }

        /// <summary>
        /// No statements run; the step only stamps minor version 68.
        /// </summary>
        private void UpdateToV1_68(out long major, out long minor)
        {
            UpdateToV1(new string[0], 68, out major, out minor);
        }

        /// <summary>
        /// No statements run; the step only stamps 69.
        /// </summary>
        private void UpdateToV1_69(out long major, out long minor)
        {
            UpdateToV1(new string[0], 69, out major, out minor);
        }

        private void UpdateToV1_70(out long major, out long minor)
        {
            // No statements run; the step only stamps 70.
            UpdateToV1(new string[0], 70, out major, out minor);
        }

        /// <summary>
        /// Adds the ghost car columns of the drivers. InitDb runs it after the chain for any
        /// database that started below 1.59; the version is left as the chain set it.
        /// </summary>
        private void UpdateVersionToGhostDrivers()
        {
            // Seven driver columns, each added and then filled: the type and reset flag get 0, the
            // throttle 100.0, the safe throttle 50.0, the two LC values 0.0, and the file name an
            // empty text.
            string[] statements = {
                "ALTER TABLE Drivers ADD GhostCarType integer",
                "UPDATE Drivers SET GhostCarType='0'",
                "ALTER TABLE Drivers ADD GhostCarThrottlePCT double",
                "UPDATE Drivers SET GhostCarThrottlePCT='100.0'",
                "ALTER TABLE Drivers ADD GhostCarLCPercent double",
                "UPDATE Drivers SET GhostCarLCPercent='0.0'",
                "ALTER TABLE Drivers ADD GhostCarLCAttemptTime double",
                "UPDATE Drivers SET GhostCarLCAttemptTime='0.0'",
                "ALTER TABLE Drivers ADD GhostCarResetLC integer",
                "UPDATE Drivers SET GhostCarResetLC='0'",
                "ALTER TABLE Drivers ADD GhostCarFile Text",
                "UPDATE Drivers SET GhostCarFile=''",
                "ALTER TABLE Drivers ADD GhostCarSafeThrottlePCT double",
                "UPDATE Drivers SET GhostCarSafeThrottlePCT='50.0'" };
            // This goes through ExecuteNonQueries and checks its bool result, not through
            // UpdateToV1, so no row in Versions is changed here.
            if (!ExecuteNonQueries(statements))
            {
                MessageBox.Show("Datbase Error.  Unable to add the ghost driver settings",
                    "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // It throws the same bare Exception as UpdateToV1 after its dialog.
                throw new Exception();
            }
        }
        #endregion
    }
}
