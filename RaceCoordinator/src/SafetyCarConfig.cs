/*
 * Holds the safety-car settings of one race and maps them to columns of the Races table in SQLite.
 * The static UpdateDB_v1 through UpdateDB_v5 methods add those columns to an existing table and
 * give every existing row a starting value. The instance methods UpdateDB, AddDB and InitFromDb
 * move the ten property values to and from a command or a DataRow. All of them share the
 * column-name strings below, so one name serves as the column, the parameter suffix and the
 * DataRow key. Booleans are kept as 0/1 integers and the car type as the text of its enum name.
 */
using System;
using System.Data;
using System.Data.SQLite;

namespace RaceCoordinator
{
	[Serializable()]
	public class SafetyCarConfig
	{
		#region DB Updates
		/// <summary>
		/// Each string is a Races column name. UpdateDB and AddDB prefix it with @ to form the
		/// parameter name, and InitFromDb uses it as the DataRow key, so changing one here changes
		/// all three and no longer matches columns already created in existing databases.
		/// </summary>
		private static string BLACK_FLAG_LAP_TOLERANCE = "SCBlackFlagLapTolerance";
		private static string BLACK_FLAG_TIME = "SCBlackFlagTime";
		private static string BLACK_FLAG_TYPE = "SCBlackFlagType";
		private static string PHYSICAL_SAFETY_CAR = "SCPhysical";
		private static string PROCESSION_LEADER_THROTTLE_PCT = "SCProcessionLeaderThrottlePct";
		private static string ROLLING_START = "SCRollingStart";
		private static string SEGMENT_TOLERANCE = "SCSegmentTolerance";
		private static string TYPE = "SCType";
		private static string AUTO_START_DELAY = "SCAutoStartDelay";
		private static string AUTO_START_ENABLED = "SCAutoStartEnabled";
		private static string AUTO_START_SEGMENT = "SCAutoStartSegment";

		/// <summary>
		/// Each ALTER TABLE adds a column, and the UPDATE right after gives every existing row a
		/// value, so those rows do not hold NULL there. Running a step a second time fails at the
		/// ALTER, because SQLite rejects adding a column that already exists.
		/// </summary>
		public static void UpdateDB_v1(SQLiteCommand dbCommand)
		{
			// The type column stores the enum name as text, here "Disabled", which is the form
			// Enum.TryParse reads back in InitFromDb.
			SafetyCarType newType = SafetyCarType.Disabled;
			dbCommand.CommandText = "ALTER TABLE Races ADD " + SafetyCarConfig.BLACK_FLAG_LAP_TOLERANCE + " integer";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "UPDATE Races SET " + SafetyCarConfig.BLACK_FLAG_LAP_TOLERANCE + "= '3'";
			dbCommand.ExecuteNonQuery();

			dbCommand.CommandText = "ALTER TABLE Races ADD " + SafetyCarConfig.BLACK_FLAG_TIME + " double";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "UPDATE Races SET " + SafetyCarConfig.BLACK_FLAG_TIME + "= '10.0'";
			dbCommand.ExecuteNonQuery();

			dbCommand.CommandText = "ALTER TABLE Races ADD " + SafetyCarConfig.BLACK_FLAG_TYPE + " integer";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "UPDATE Races SET " + SafetyCarConfig.BLACK_FLAG_TYPE + "='2'";
			dbCommand.ExecuteNonQuery();

			dbCommand.CommandText = "ALTER TABLE Races ADD " + SafetyCarConfig.SEGMENT_TOLERANCE + " integer";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "UPDATE Races SET " + SafetyCarConfig.SEGMENT_TOLERANCE + "='2'";
			dbCommand.ExecuteNonQuery();

			dbCommand.CommandText = "ALTER TABLE Races ADD " + SafetyCarConfig.TYPE + " Text";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "UPDATE Races SET " + SafetyCarConfig.TYPE + "='" + newType.ToString() + "'";
			dbCommand.ExecuteNonQuery();
		}

		/// <summary>
		/// Follows the same add-then-fill pattern as UpdateDB_v1, for one integer column starting
		/// at 0.
		/// </summary>
		public static void UpdateDB_v2(SQLiteCommand dbCommand)
		{
			dbCommand.CommandText = "ALTER TABLE Races ADD " + SafetyCarConfig.PHYSICAL_SAFETY_CAR + " integer";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "UPDATE Races SET " + SafetyCarConfig.PHYSICAL_SAFETY_CAR + "= '0'";
			dbCommand.ExecuteNonQuery();
		}

		public static void UpdateDB_v3(SQLiteCommand dbCommand)
		{
			dbCommand.CommandText = "ALTER TABLE Races ADD " + SafetyCarConfig.PROCESSION_LEADER_THROTTLE_PCT + " double";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "UPDATE Races SET " + SafetyCarConfig.PROCESSION_LEADER_THROTTLE_PCT + "= '100'";
			dbCommand.ExecuteNonQuery();
		}

		/// <summary>
		/// Rolling start is stored as an integer flag. Existing rows start at 0, which InitFromDb
		/// reads as false.
		/// </summary>
		public static void UpdateDB_v4(SQLiteCommand dbCommand)
		{
			dbCommand.CommandText = "ALTER TABLE Races ADD " + SafetyCarConfig.ROLLING_START + " integer";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "UPDATE Races SET " + SafetyCarConfig.ROLLING_START + "= '0'";
			dbCommand.ExecuteNonQuery();
		}

		/// <summary>
		/// Adds the three auto-start columns, each starting at 0, so existing rows load with auto
		/// start off, a zero delay and segment 0.
		/// </summary>
		public static void UpdateDB_v5(SQLiteCommand dbCommand)
		{
			dbCommand.CommandText = "ALTER TABLE Races ADD " + SafetyCarConfig.AUTO_START_DELAY + " double";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "UPDATE Races SET " + SafetyCarConfig.AUTO_START_DELAY + "= '0'";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "ALTER TABLE Races ADD " + SafetyCarConfig.AUTO_START_ENABLED + " integer";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "UPDATE Races SET " + SafetyCarConfig.AUTO_START_ENABLED + "= '0'";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "ALTER TABLE Races ADD " + SafetyCarConfig.AUTO_START_SEGMENT + " integer";
			dbCommand.ExecuteNonQuery();
			dbCommand.CommandText = "UPDATE Races SET " + SafetyCarConfig.AUTO_START_SEGMENT + "= '0'";
			dbCommand.ExecuteNonQuery();
		}
		#endregion

		/// <summary>
		/// Registers every stored property on the command under its column name and @-prefixed
		/// parameter name. The two bool properties become 1 or 0 and CarType becomes its enum name,
		/// matching what InitFromDb expects. A property added to the class must also be added here,
		/// to AddDB and to InitFromDb, or it will not be persisted.
		/// </summary>
		public void UpdateDB(SQLiteCommand dbCommand)
		{
			Database.AddUpdateParameter(dbCommand, ",", AUTO_START_DELAY, "@" + AUTO_START_DELAY, AutoStartDelay);
			Database.AddUpdateParameter(dbCommand, ",", AUTO_START_ENABLED, "@" + AUTO_START_ENABLED, AutoStartEnabled ? 1 : 0);
			Database.AddUpdateParameter(dbCommand, ",", AUTO_START_SEGMENT, "@" + AUTO_START_SEGMENT, AutoStartSegment);
			Database.AddUpdateParameter(dbCommand, ",", BLACK_FLAG_LAP_TOLERANCE, "@" + BLACK_FLAG_LAP_TOLERANCE, this.BlackFlagLapTolerance);
			Database.AddUpdateParameter(dbCommand, ",", BLACK_FLAG_TIME, "@" + BLACK_FLAG_TIME, this.BlackFlagTime);
			Database.AddUpdateParameter(dbCommand, ",", BLACK_FLAG_TYPE, "@" + BLACK_FLAG_TYPE, this.BlackFlagType);
			Database.AddUpdateParameter(dbCommand, ",", PROCESSION_LEADER_THROTTLE_PCT, "@" + PROCESSION_LEADER_THROTTLE_PCT, this.ProcessionLeaderThrottlePercentage);
			Database.AddUpdateParameter(dbCommand, ",", ROLLING_START, "@" + ROLLING_START, this.RollingStart ? 1 : 0);
			Database.AddUpdateParameter(dbCommand, ",", SEGMENT_TOLERANCE, "@" + SEGMENT_TOLERANCE, this.SegmentTolerance);
			Database.AddUpdateParameter(dbCommand, ",", TYPE, "@" + TYPE, this.CarType.ToString());
		}

		/// <summary>
		/// Each call receives the text accumulated so far in cmd along with a comma separator, and
		/// whatever Database.AddAddParameter returns is appended to cmd. The method returns the
		/// accumulated string for the caller to build its command from.
		/// </summary>
		public string AddDB(SQLiteCommand dbCommand)
		{
			string cmd = "";
			cmd += Database.AddAddParameter(dbCommand, cmd, AUTO_START_DELAY, ",", "@" + AUTO_START_DELAY, AutoStartDelay);
			cmd += Database.AddAddParameter(dbCommand, cmd, AUTO_START_ENABLED, ",", "@" + AUTO_START_ENABLED, AutoStartEnabled ? 1 : 0);
			cmd += Database.AddAddParameter(dbCommand, cmd, AUTO_START_SEGMENT, ",", "@" + AUTO_START_SEGMENT, AutoStartSegment);
			cmd += Database.AddAddParameter(dbCommand, cmd, BLACK_FLAG_LAP_TOLERANCE, ",", "@" + BLACK_FLAG_LAP_TOLERANCE, this.BlackFlagLapTolerance);
			cmd += Database.AddAddParameter(dbCommand, cmd, BLACK_FLAG_TIME, ",", "@" + BLACK_FLAG_TIME, this.BlackFlagTime);
			cmd += Database.AddAddParameter(dbCommand, cmd, BLACK_FLAG_TYPE, ",", "@" + BLACK_FLAG_TYPE, this.BlackFlagType);
			cmd += Database.AddAddParameter(dbCommand, cmd, PROCESSION_LEADER_THROTTLE_PCT, ",", "@" + PROCESSION_LEADER_THROTTLE_PCT, this.ProcessionLeaderThrottlePercentage);
			cmd += Database.AddAddParameter(dbCommand, cmd, ROLLING_START, ",", "@" + ROLLING_START, this.RollingStart ? 1 : 0);
			cmd += Database.AddAddParameter(dbCommand, cmd, SEGMENT_TOLERANCE, ",", "@" + SEGMENT_TOLERANCE, this.SegmentTolerance);
			cmd += Database.AddAddParameter(dbCommand, cmd, TYPE, ",", "@" + TYPE, this.CarType.ToString());
			return cmd;
		}

		/// <summary>
		/// Integer columns come back as long and are narrowed to int. The two flags are true only
		/// when the stored value is exactly 1, so 0, 2 or any other number reads as false.
		/// </summary>
		public void InitFromDb(DataRow row)
		{
			this.AutoStartDelay = Database.RowKeyToDouble(row, AUTO_START_DELAY);
			this.AutoStartEnabled = Database.RowKeyToLong(row, AUTO_START_ENABLED) == 1 ? true : false;
			this.AutoStartSegment = (int)Database.RowKeyToLong(row, AUTO_START_SEGMENT);
			this.BlackFlagLapTolerance = (int)Database.RowKeyToLong(row, BLACK_FLAG_LAP_TOLERANCE);
			this.BlackFlagTime = Database.RowKeyToDouble(row, BLACK_FLAG_TIME);
			this.BlackFlagType = (int)Database.RowKeyToLong(row, BLACK_FLAG_TYPE);
			this.ProcessionLeaderThrottlePercentage = Database.RowKeyToDouble(row, PROCESSION_LEADER_THROTTLE_PCT);
			this.RollingStart = Database.RowKeyToLong(row, ROLLING_START) == 1 ? true : false;
			this.SegmentTolerance = (int)Database.RowKeyToLong(row, SEGMENT_TOLERANCE);
			// If the stored text is not a SafetyCarType name or number, TryParse returns false and
			// leaves t at its default, the first member Disabled. A numeric string such as "2"
			// also parses, giving SectorGo.
			SafetyCarType t;
			Enum.TryParse<SafetyCarConfig.SafetyCarType>(Database.RowKeyToString(row, TYPE), out t);
			this.CarType = t;
		}

		/// <summary>
		/// Stored by name, so renaming a member makes rows holding the old name load as Disabled.
		/// Keep Disabled first, because it is the zero value that a failed parse leaves behind.
		/// </summary>
		public enum SafetyCarType
		{
			Disabled,
			ReadyGo,
			SectorGo,
			SFGo
		}

		/// <summary>
		/// The properties below are plain wrappers with no validation, so any value, including a
		/// negative one, is stored and persisted as given.
		/// </summary>
		private double autoStartDelay_;
		public double AutoStartDelay
		{
			get { return autoStartDelay_; }
			set { autoStartDelay_ = value; }
		}

		private bool autoStartEnabled_;
		public bool AutoStartEnabled
		{
			get { return autoStartEnabled_; }
			set { autoStartEnabled_ = value; }
		}

		private int autoStartSegment_;
		public int AutoStartSegment
		{
			get { return autoStartSegment_; }
			set { autoStartSegment_ = value; }
		}

		private int blackFlagLapTolerance_;
		public int BlackFlagLapTolerance
		{
			get { return blackFlagLapTolerance_; }
			set { blackFlagLapTolerance_ = value; }
		}

		private double blackFlagTime_;
		public double BlackFlagTime
		{
			get { return blackFlagTime_; }
			set { blackFlagTime_ = value; }
		}

		private int blackFlagType_;
		public int BlackFlagType
		{
			get { return blackFlagType_; }
			set { blackFlagType_ = value; }
		}

		private double processionLeaderThrottlePercentage_;
		public double ProcessionLeaderThrottlePercentage
		{
			get { return processionLeaderThrottlePercentage_; }
			set { processionLeaderThrottlePercentage_ = value; }
		}

		private bool rollingStart_;
		public bool RollingStart
		{
			get { return rollingStart_; }
			set { rollingStart_ = value; }
		}

		private int segmentTolerance_;
		public int SegmentTolerance
		{
			get { return segmentTolerance_; }
			set { segmentTolerance_ = value; }
		}

		private SafetyCarType carType_;
		public SafetyCarType CarType
		{
			get { return carType_; }
			set { carType_ = value; }
		}
	}
}
