using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace RaceCoordinator
{
    /// <summary>
    /// This class manages the SQLite race database used to store race configuration data.
    /// </summary>
    public partial class Database : IDisposable
    {
        /// <summary>
        /// Handles the database update to version 1.97
        /// This adds the black flag delay property.
        /// </summary>
        private void UpdateToV1_97(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // column add
                sqlcmd.CommandText = "ALTER TABLE Races ADD BlackFlagDelay double";
                sqlcmd.ExecuteNonQuery();

                // grab the CallbuttonDelay value for the insert below
                DataSet ds;
                this.GetRaces(out ds);
                if (ds.Tables.Count > 0)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // grab the calbutton delay because the new column will inherit it's value [to provide the same initial behavior]
                        Int64 key = RowKeyToLong(dr, "RaceId");
                        double callbuttonDelay = RowKeyToDouble(dr, "CallbuttonDelay");

                        // update the the column value setting it same as callbutton delay [to provide the same initial behavior]
                        sqlcmd.CommandText = "UPDATE Races SET BlackFlagDelay='" + callbuttonDelay.ToString(System.Globalization.CultureInfo.InvariantCulture) + "' WHERE RaceId LIKE " + key.ToString();
                        sqlcmd.ExecuteNonQuery();
                    }
                }

                sqlcmd.CommandText = "UPDATE Versions SET Minor=97";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 97;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.97", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_98(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // grab stop and go settings
                DataSet ds;
                this.GetRaces(out ds);
                if (ds.Tables.Count > 0)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // grab the races id
                        Int64 key = RowKeyToLong(dr, "RaceId");

                        Int64 blackFlagPenaltyType = RowKeyToLong(dr, "BlackFlagPenaltyType");
                        if (blackFlagPenaltyType == RaceConfig.BLACK_FLAG_STOP_AND_GO_)
                        {
                            // update the the column value setting since the StopAndGo flag doesn't use the BlackFlagTime parameter
                            sqlcmd.CommandText = "UPDATE Races SET BlackFlagTime='0' WHERE RaceId LIKE " + key.ToString();
                            sqlcmd.ExecuteNonQuery();
                        }

                        blackFlagPenaltyType = RowKeyToLong(dr, "BlackFlagFalseStartPenaltyType");
                        if (blackFlagPenaltyType == RaceConfig.BLACK_FLAG_STOP_AND_GO_)
                        {
                            // update the the column value setting since the StopAndGo flag doesn't use the BlackFlagTime parameter
                            sqlcmd.CommandText = "UPDATE Races SET BlackFlagFalseStartTime='0' WHERE RaceId LIKE " + key.ToString();
                            sqlcmd.ExecuteNonQuery();
                        }
                    }
                }

                sqlcmd.CommandText = "UPDATE Versions SET Minor=98";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 98;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.98", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_99(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // column add
                sqlcmd.CommandText = "ALTER TABLE Races ADD FuelPitStartDelayMax double";
                sqlcmd.ExecuteNonQuery();

                // column add
                sqlcmd.CommandText = "ALTER TABLE Races ADD FuelDigitalPitStartDelayMax double";
                sqlcmd.ExecuteNonQuery();

                // grab the FuelPitStartDelay value for the insert below
                DataSet ds;
                this.GetRaces(out ds);
                if (ds.Tables.Count > 0)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // grab the FuelPitStartDelay because the new column will inherit it's value [to provide the same initial behavior]
                        Int64 key = RowKeyToLong(dr, "RaceId");
                        double fuelPitStartDelay = RowKeyToDouble(dr, "FuelPitStartDelay");

                        // update the the column value setting it same as the fuel pit start delay [to provide the same initial behavior]
                        sqlcmd.CommandText = "UPDATE Races SET FuelPitStartDelayMax='" + fuelPitStartDelay.ToString(System.Globalization.CultureInfo.InvariantCulture) + "' WHERE RaceId LIKE " + key.ToString();
                        sqlcmd.ExecuteNonQuery();

                        // grab the FuelDigitalPitStartDelay because the new column will inherit it's value [to provide the same initial behavior]
                        double fuelDigitalPitStartDelay = RowKeyToDouble(dr, "FuelDigitalPitStartDelay");

                        // update the the column value setting it same as the digital fuel pit start delay [to provide the same initial behavior]
                        sqlcmd.CommandText = "UPDATE Races SET FuelDigitalPitStartDelayMax='" + fuelDigitalPitStartDelay.ToString(System.Globalization.CultureInfo.InvariantCulture) + "' WHERE RaceId LIKE " + key.ToString();
                        sqlcmd.ExecuteNonQuery();
                    }
                }

                sqlcmd.CommandText = "UPDATE Versions SET Minor=99";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 99;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.99", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_100(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // Update the Safety car tables to version 1
                SafetyCarConfig.UpdateDB_v1(sqlcmd);

                // add deslot state image uri to Drivers table
                sqlcmd.CommandText = "ALTER TABLE Drivers ADD DeslotStateImageURI Text";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to the default deslot image
                sqlcmd.CommandText = "UPDATE Drivers SET DeslotStateImageURI='data\\images\\ui\\deslot.png'";
                sqlcmd.ExecuteNonQuery();

                // add out of order state image uri to Drivers table
                sqlcmd.CommandText = "ALTER TABLE Drivers ADD OutOfOrderStateImageURI Text";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to the default out of order image
                sqlcmd.CommandText = "UPDATE Drivers SET OutOfOrderStateImageURI='data\\images\\ui\\outoforder.png'";
                sqlcmd.ExecuteNonQuery();


                sqlcmd.CommandText = "UPDATE Versions SET Minor=100";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 100;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.100", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_101(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // Update the Safety car tables to version 2
                SafetyCarConfig.UpdateDB_v2(sqlcmd);

                sqlcmd.CommandText = "UPDATE Versions SET Minor=101";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 101;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.101", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_102(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // Update the Safety car tables to version 3
                SafetyCarConfig.UpdateDB_v3(sqlcmd);

                sqlcmd.CommandText = "UPDATE Versions SET Minor=102";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 102;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.102", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_103(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // Update the Safety car tables to version 4
                SafetyCarConfig.UpdateDB_v4(sqlcmd);

                sqlcmd.CommandText = "UPDATE Versions SET Minor=103";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 103;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.103", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }
        private void UpdateToV1_104(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // Update the Safety car tables to version 5
                SafetyCarConfig.UpdateDB_v5(sqlcmd);

                sqlcmd.CommandText = "UPDATE Versions SET Minor=104";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 104;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.104", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_105(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // add autorestart flag image uri to Races table
                sqlcmd.CommandText = "ALTER TABLE Races ADD AutoRestartFlagImageURI Text";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to the default yellow/green flag image
                sqlcmd.CommandText = "UPDATE Races SET AutoRestartFlagImageURI='data\\images\\ui\\yellowgreenflag.png'";
                sqlcmd.ExecuteNonQuery();

                sqlcmd.CommandText = "UPDATE Versions SET Minor=105";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 105;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.105", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_106(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                sqlcmd.CommandText = "UPDATE Races SET BlackFlagYellowFlagThrottlePCT='0.0'";
                sqlcmd.ExecuteNonQuery();

                sqlcmd.CommandText = "UPDATE Versions SET Minor=106";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 106;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.106", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_107(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // add Driver.GhostCarIsReal to Drivers table
                sqlcmd.CommandText = "ALTER TABLE Drivers ADD GhostCarIsReal integer";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to false
                sqlcmd.CommandText = "UPDATE Drivers SET GhostCarIsReal=0";
                sqlcmd.ExecuteNonQuery();

                // add Driver.GhostCarIsSafetyCar to Drivers table
                sqlcmd.CommandText = "ALTER TABLE Drivers ADD GhostCarIsSafetyCar integer";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to false
                sqlcmd.CommandText = "UPDATE Drivers SET GhostCarIsSafetyCar=0";
                sqlcmd.ExecuteNonQuery();

                sqlcmd.CommandText = "UPDATE Versions SET Minor=107";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 107;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.107", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_108(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // add Driver.GhostCarPitStopDelay to Drivers table
                sqlcmd.CommandText = "ALTER TABLE Drivers ADD GhostCarPitStopDelay double";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to ghost cart pit duration default
                sqlcmd.CommandText = "UPDATE Drivers SET GhostCarPitStopDelay=1.5";
                sqlcmd.ExecuteNonQuery();

                // add Driver.GhostCarSafetyCarStartDelay to Drivers table
                sqlcmd.CommandText = "ALTER TABLE Drivers ADD GhostCarSafetyCarStartDelay double";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to 0.0
                sqlcmd.CommandText = "UPDATE Drivers SET GhostCarSafetyCarStartDelay=0";
                sqlcmd.ExecuteNonQuery();

                sqlcmd.CommandText = "UPDATE Versions SET Minor=108";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 108;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.108", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }
        private void UpdateToV1_109(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // add Driver.GhostCarPitBayStopDelay to Drivers table
                sqlcmd.CommandText = "ALTER TABLE Drivers ADD GhostCarPitBayStopDelay double";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to ghost cart pit duration default
                sqlcmd.CommandText = "UPDATE Drivers SET GhostCarPitBayStopDelay=1.5";
                sqlcmd.ExecuteNonQuery();

                sqlcmd.CommandText = "UPDATE Versions SET Minor=109";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 109;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.109", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_110(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // add Race.PitAnywhere to Races table
                sqlcmd.CommandText = "ALTER TABLE Races ADD PitAnywhere integer";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to 0
                sqlcmd.CommandText = "UPDATE Races SET PitAnywhere='0'";
                sqlcmd.ExecuteNonQuery();

                sqlcmd.CommandText = "UPDATE Versions SET Minor=110";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 110;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.110", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_111(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // add Driver.GhostCarPitStopFuelLevelPCT to Drivers table
                sqlcmd.CommandText = "ALTER TABLE Drivers ADD GhostCarPitStopFuelLevelPCT double";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to 0.33
                sqlcmd.CommandText = "UPDATE Drivers SET GhostCarPitStopFuelLevelPCT=0.33";
                sqlcmd.ExecuteNonQuery();

                sqlcmd.CommandText = "UPDATE Versions SET Minor=111";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 111;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.111", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_112(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // add Driver.GhostCarStartDelayMin to Drivers table
                sqlcmd.CommandText = "ALTER TABLE Drivers ADD GhostCarStartDelayMin double";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to 0.0
                sqlcmd.CommandText = "UPDATE Drivers SET GhostCarStartDelayMin=0.0";
                sqlcmd.ExecuteNonQuery();

                // add Driver.GhostCarStartDelayMax to Drivers table
                sqlcmd.CommandText = "ALTER TABLE Drivers ADD GhostCarStartDelayMax double";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to 0.0
                sqlcmd.CommandText = "UPDATE Drivers SET GhostCarStartDelayMax=0.0";
                sqlcmd.ExecuteNonQuery();

                sqlcmd.CommandText = "UPDATE Versions SET Minor=112";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 112;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.112", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

        private void UpdateToV1_113(out Int64 major, out Int64 minor)
        {
            try
            {
                SQLiteCommand sqlcmd = sqlite_.CreateCommand();

                // add Driver.GhostCarPitApproachSpeed to Drivers table
                sqlcmd.CommandText = "ALTER TABLE Drivers ADD GhostCarPitApproachSpeed double";
                sqlcmd.ExecuteNonQuery();

                // set initial value of the new column to 0.0
                sqlcmd.CommandText = "UPDATE Drivers SET GhostCarPitApproachSpeed=0.0";
                sqlcmd.ExecuteNonQuery();

                sqlcmd.CommandText = "UPDATE Versions SET Minor=113";
                sqlcmd.ExecuteNonQuery();

                major = 1;
                minor = 113;
            }
            catch
            {
                MessageBox.Show("Datbase Error.  Unable to update the database version to 1.113", "Database Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                throw new System.Exception();
            }
        }

    }
}
