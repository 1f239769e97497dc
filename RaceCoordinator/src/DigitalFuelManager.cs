/*
 * Holds two racing data types: a fuel model for digital lanes and a driver record. The fuel
 * manager keeps settings fixed at construction and turns throttle and elapsed time into fuel
 * burned, and time into fuel added. It also turns a fuel fraction into a throttle cap through
 * Simulation.LinearInterpolation. The driver model fills its name, image and sound URIs and
 * ghost-car settings from a bare name, from ghost defaults, from a database DataSet row or from a
 * Hashtable row. LoadAudio then turns the sound URIs into IAudioCallout objects, ToHashtable
 * writes a subset back over a copy of the source row, and Create passes every field to the
 * database in one AddDriver call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace RaceCoordinator
{
    /// <summary>
    /// Fuel settings for one race. Every field is assigned only in the constructor and no method
    /// writes to one afterwards, so each answer depends only on the arguments of the call.
    /// </summary>
    public class DigitalFuelManager : IFuelManager
    {
        /// <summary>
        /// Selects the throttle curve in GetUsage: Cubic and Quadratic raise the throttle to a
        /// power, and any other value leaves it linear.
        /// </summary>
        private FuelCurveType type_;
        /// <summary>
        /// Burn-rate factor. At throttle 1 every curve gives 1, so GetUsage returns usage_ * time.
        /// </summary>
        private double usage_;
        private bool resetBetweenHeats_;
        /// <summary>
        /// Multiplied by elapsed time in GetRefuelAmount.
        /// </summary>
        private double refuelRate_;
        private double capacity_;
        private bool endHeat_;
        private double startLevel_;
        /// <summary>
        /// The pit start delay range is returned exactly as given, and nothing here checks that min
        /// is at most max.
        /// </summary>
        private double pitStartDelayMin_;
        private double pitStartDelayMax_;

        /// <summary>
        /// Stores the arguments as given, without range checks. Several doubles sit next to each
        /// other and capacity comes before refuelRate, so swapped positional arguments still
        /// compile.
        /// </summary>
        public DigitalFuelManager(FuelCurveType type, double usage, double capacity, double refuelRate, bool resetBetweenHeats, bool endHeat, double startLevel, double pitStartDelayMin, double pitStartDelayMax)
        {
            type_ = type;
            usage_ = usage;
            capacity_ = capacity;
            refuelRate_ = refuelRate;
            resetBetweenHeats_ = resetBetweenHeats;
            endHeat_ = endHeat;
            startLevel_ = startLevel;
            pitStartDelayMin_ = pitStartDelayMin;
            pitStartDelayMax_ = pitStartDelayMax;
        }

        public double GetPitStartDelayMin() { return pitStartDelayMin_; }
        public double GetPitStartDelayMax() { return pitStartDelayMax_; }
        public double GetStartLevel() { return startLevel_; }
        public bool GetEndHeat() { return endHeat_; }
        public bool GetResetBetweenHeats() { return resetBetweenHeats_; }

        /// <summary>
        /// Returns capacity_ unchanged.
        /// </summary>
        public double GetCapcity() { return capacity_; }

        /// <summary>
        /// Fuel burned over one time step. The throttle is reshaped by the curve, then scaled by
        /// usage_ and time. Example: throttle 0.5, usage 2, time 0.1 gives 0.5 * 2 * 0.1 = 0.1 when
        /// linear, 0.25 * 2 * 0.1 = 0.05 when quadratic and 0.125 * 2 * 0.1 = 0.025 when cubic.
        /// </summary>
        public double GetUsage(double time, double throttle)
        {
            // The switch reassigns only the local copy of throttle. With no default case, Linear
            // and any other curve type pass straight through.
            switch (type_)
            {
                case FuelCurveType.Cubic: throttle = Math.Pow(throttle, 3); break;
                case FuelCurveType.Quadratic: throttle = Math.Pow(throttle, 2); break;
            }
            // A zero throttle or a zero time gives zero burn, and doubling time doubles the
            // result.
            return throttle * usage_ * time;
        }

        /// <summary>
        /// Fuel added over a time step, linear in time. Example: refuelRate 5 and time 0.2 give
        /// 1.0. No clamp to capacity_ is applied here.
        /// </summary>
        public double GetRefuelAmount(double time) { return refuelRate_ * time; }

        /// <summary>
        /// Throttle cap for the current fuel level. With fuel enabled, fuelPct and two configured
        /// fractions go to Simulation.LinearInterpolation with the Linear curve.
        /// </summary>
        public double GetThrottlePct(RaceConfig config, double fuelPct)
        {
            if (config.UseFuel)
            {
                // Both config percentages are divided by 100 to become fractions, so a setting of
                // 100 becomes 1.0 and 40 becomes 0.4.
                double max = config.FuelDigitalMaxSpeedPCT / 100;
                double min = config.FuelDigitalMaxThrottleLossPCT / 100;
                return Simulation.LinearInterpolation(FuelCurveType.Linear, fuelPct, max, min);
            }
            // With fuel disabled the cap is 1, full throttle, whatever fuelPct is.
            return 1;
        }

    }

    /// <summary>
    /// One driver, real or ghost. It holds display URIs, sound URIs with their IAudioCallout
    /// objects, throttle and ghost-car settings. IsValid separates real entries from the
    /// placeholder built by GetFakeModel.
    /// </summary>
    [Serializable()]
    public class DriverModel : ModelBase, IWIZModel
    {
        /// <summary>
        /// Used only by Create. It is set only by the Database constructor and by PostLoad, so
        /// Create on a model built any other way dereferences null.
        /// </summary>
        private Database db_;
        /// <summary>
        /// Stays 0 for the name-only constructors and for the database constructor when no row is
        /// found.
        /// </summary>
        private int driverId_;
        private string name_;
        private string nickname_;

        /// <summary>
        /// Image URIs are only stored, exposed and passed to AddDriver. Nothing here loads them.
        /// </summary>
        private string imageURI_;
        private string racingStateImageURI_;
        private string pauseStateImageURI_;
        private string lastLapStateImageURI_;
        private string finishedStateImageURI_;
        private string dqStateImageURI_;
        private string pitStateImageURI_;
        private string deslotStateImageURI_;
        private string outOfOrderStateImageURI_;
        /// <summary>
        /// Sound URIs are the source for LoadAudio when create is true. Changing one does not
        /// rebuild its callout until LoadAudio runs again.
        /// </summary>
        private string lapSoundURI_;
        private string bestHeatLapSoundURI_;
        private string bestLapSoundURI_;
        private string newRecordLapSoundURI_;
        private string newRecordLaneLapSoundURI_;
        private string newRaceLeaderSoundURI_;
        private string newHeatLeaderSoundURI_;
        private string newBestLapSoundURI_;
        private string newBestLaneLapSoundURI_;
        private string newBestHeatLapSoundURI_;
        private string falseStartSoundURI_;
        private string fuelWarningSoundURI_;
        private string fuelPitInSoundURI_;
        private string stopAndGoPenaltySoundURI_;
        private string breakoutTimeSoundURI_;
        private string minLapTimeSoundURI_;

        /// <summary>
        /// Percentage. The ghost constructors default it to 100.
        /// </summary>
        private int throttlePCT_;
        private int controller_;
        /// <summary>
        /// Ghost-car settings are only stored, read from the DataSet row and handed to AddDriver.
        /// No behaviour here depends on them.
        /// </summary>
        private int ghostCarType_;
        private string ghostCarFile_;
        private double ghostCarSafeThrottlePCT_;
        private double ghostCarThrottlePCT_;
        private int ghostCarResetLC_;
        private double ghostCarLCPercent_;
        private double ghostCarLCAttemptTime_;
        private bool isGhostCarReal_;
        private bool isGhostCarSafetyCar_;

        private double ghostCarPitStopDelay_;
        private double ghostCarPitApproachSpeed_;
        private double ghostCarPitBayStopDelay_;
        private double ghostCarPitStopFuelLevelPCT_;

        private double ghostCarStartDelayMin_;
        private double ghostCarStartDelayMax_;

        private double defaultBreakoutTime_;
        private bool breakoutAdjustTime_;
        /// <summary>
        /// True from this initializer for every constructor. Only GetFakeModel clears it.
        /// </summary>
        private bool isValid_ = true;
        /// <summary>
        /// Starts as an empty table so ToHashtable works for any model. InitDriver replaces it with
        /// the source row so that keys this class does not know survive a round trip.
        /// </summary>
        private Hashtable row_ = new Hashtable();

        /// <summary>
        /// Callouts are assigned only inside LoadAudio, so they stay null for models from the
        /// name-only or Database-only constructor until LoadAudio or PostLoad runs.
        /// </summary>
        private IAudioCallout lapSound_;
        private IAudioCallout bestHeatLapSound_;
        private IAudioCallout bestLapSound_;
        private IAudioCallout newRecordLapSound_;
        private IAudioCallout newRecordLaneLapSound_;
        private IAudioCallout newRaceLeaderSound_;
        private IAudioCallout newHeatLeaderSound_;
        private IAudioCallout newBestLapSound_;
        private IAudioCallout newBestLaneLapSound_;
        private IAudioCallout newBestHeatLapSound_;
        private IAudioCallout falseStartSound_;
        /// <summary>
        /// A list rather than one callout. When create is true CreateList builds it from the stored
        /// prefix; when create is false it holds a single silent entry.
        /// </summary>
        private List<IAudioCallout> fuelWarningSounds_;
        private IAudioCallout fuelPitInSound_;
        private IAudioCallout stopAndGoPenaltySound_;
        private IAudioCallout minLapTimeSound_;
        private IAudioCallout breakoutTimeSound_;

        /// <summary>
        /// Plain accessors. Unlike ImageUri and the breakout properties below, they raise no change
        /// notification.
        /// </summary>
        public string LapSoundURI { get { return lapSoundURI_; } set { lapSoundURI_ = value; } }
        public string BestHeatLapSoundURI { get { return bestHeatLapSoundURI_; } set { bestHeatLapSoundURI_ = value; } }
        public string BestLapSoundURI { get { return bestLapSoundURI_; } set { bestLapSoundURI_ = value; } }
        public string NewRecordLapSoundURI { get { return newRecordLapSoundURI_; } set { newRecordLapSoundURI_ = value; } }
        public string NewRecordLaneLapSoundURI { get { return newRecordLaneLapSoundURI_; } set { newRecordLaneLapSoundURI_ = ""; } }
        public string NewRaceLeaderSoundURI { get { return newRaceLeaderSoundURI_; } set { newRaceLeaderSoundURI_ = value; } }
        public string NewHeatLeaderSoundURI { get { return newHeatLeaderSoundURI_; } set { newHeatLeaderSoundURI_ = value; } }
        public string NewBestLapSoundURI { get { return newBestLapSoundURI_; } set { newBestLapSoundURI_ = value; } }
        public string NewBestLaneLapSoundURI { get { return newBestLaneLapSoundURI_; } set { newBestLaneLapSoundURI_ = ""; } }
        public string NewBestHeatLapSoundURI { get { return newBestHeatLapSoundURI_; } set { newBestHeatLapSoundURI_ = value; } }
        public string FalseStartSoundURI { get { return falseStartSoundURI_; } set { falseStartSoundURI_ = value; } }
        public string FuelWarningSoundURI { get { return fuelWarningSoundURI_; } set { fuelWarningSoundURI_ = value; } }
        public string FuelPitInSoundURI { get { return fuelPitInSoundURI_; } set { fuelPitInSoundURI_ = value; } }
        public string StopAndGoPenaltySoundURI { get { return stopAndGoPenaltySoundURI_; } set { stopAndGoPenaltySoundURI_ = value; } }
        public string BreakoutTimeSoundURI { get { return breakoutTimeSoundURI_; } set { breakoutTimeSoundURI_ = value; } }
        public string MinLapTimeSoundURI { get { return minLapTimeSoundURI_; } set { minLapTimeSoundURI_ = value; } }

        /// <summary>
        /// Plain ghost and throttle accessors, with no notification and no validation of ranges.
        /// </summary>
        public int ThrottlePCT { get { return throttlePCT_; } set { throttlePCT_ = value; } }
        public int Controller { get { return controller_; } set { controller_ = value; } }
        public int GhostCarType { get { return ghostCarType_; } set { ghostCarType_ = value; } }
        public string GhostCarFile { get { return ghostCarFile_; } set { ghostCarFile_ = value; } }
        public double GhostCarSafeThrottlePCT { get { return ghostCarSafeThrottlePCT_; } set { ghostCarSafeThrottlePCT_ = value; } }
        public double GhostCarThrottlePCT { get { return ghostCarThrottlePCT_; } set { ghostCarThrottlePCT_ = value; } }
        public int GhostCarResetLC { get { return ghostCarResetLC_; } set { ghostCarResetLC_ = value; } }
        public double GhostCarLCPercent { get { return ghostCarLCPercent_; } set { ghostCarLCPercent_ = value; } }
        public double GhostCarLCAttemptTime { get { return ghostCarLCAttemptTime_; } set { ghostCarLCAttemptTime_ = value; } }
        public bool IsGhostCarReal { get { return isGhostCarReal_; } set { isGhostCarReal_ = value; } }
        public bool IsGhostCarSafetyCar { get { return isGhostCarSafetyCar_; } set { isGhostCarSafetyCar_ = value; } }
        public double GhostCarPitStopDelay { get { return ghostCarPitStopDelay_; } set { ghostCarPitStopDelay_ = value; } }
        public double GhostCarPitApproachSpeed { get{return ghostCarPitApproachSpeed_; } set {ghostCarPitApproachSpeed_ = value;} }
        public double GhostCarPitBayStopDelay { get { return ghostCarPitBayStopDelay_; } set { ghostCarPitBayStopDelay_ = value; } }
        public double GhostCarPitStopFuelLevelPCT { get { return ghostCarPitStopFuelLevelPCT_; } set { ghostCarPitStopFuelLevelPCT_ = value; } }
        public double GhostCarStartDelayMin { get { return ghostCarStartDelayMin_; } set { ghostCarStartDelayMin_ = value; } }
        public double GhostCarStartDelayMax { get { return ghostCarStartDelayMax_; } set { ghostCarStartDelayMax_ = value; } }

        /// <summary>
        /// Sets both name and nickname to modelName and leaves every other field at its default. No
        /// audio is loaded, so the callout properties return null.
        /// </summary>
        public DriverModel(string modelName)
        {
            name_ = modelName;
            nickname_ = modelName;
        }

        /// <summary>
        /// Keeps only the database, for a later Create. Every other field stays at its default and
        /// no audio is loaded.
        /// </summary>
        public DriverModel(Database db)
        {
            db_ = db;
        }

        /// <summary>
        /// Ghost driver with explicit lap sounds. Because LoadAudio runs with create false, only
        /// these three sound values are used and every other callout gets an empty URI.
        /// </summary>
        public DriverModel(string startDir, int id, string ghostName, string bestLaneLapSound, string bestLapSound, string lapSound)
        {
            name_ = ghostName;
            nickname_ = ghostName;
            driverId_ = id;
            // A ghost starts at full throttle and with every ghost tuning value zeroed.
            throttlePCT_ = 100;
            controller_ = 0;
            ghostCarType_ = 0;
            ghostCarSafeThrottlePCT_ = 0.0;
            ghostCarThrottlePCT_ = 0.0;
            ghostCarLCPercent_ = 0.0;
            ghostCarLCAttemptTime_ = 0.0;
            ghostCarResetLC_ = 0;

            // The constructor takes the sounds as bestLane, best, lap, but LoadAudio takes them as
            // lap, best, bestLane, so the argument order here is reversed on purpose to match each
            // parameter.
            LoadAudio(startDir, false, false, lapSound, bestLapSound, bestLaneLapSound);
        }

        /// <summary>
        /// Same as the constructor above but with no sounds: all callouts are built from empty
        /// URIs.
        /// </summary>
        public DriverModel(string startDir, int id, string ghostName)
        {
            name_ = ghostName;
            nickname_ = ghostName;
            driverId_ = id;
            throttlePCT_ = 100;
            controller_ = 0;
            ghostCarType_ = 0;
            ghostCarSafeThrottlePCT_ = 0.0;
            ghostCarThrottlePCT_ = 0.0;
            ghostCarLCPercent_ = 0.0;
            ghostCarLCAttemptTime_ = 0.0;
            ghostCarResetLC_ = 0;

            LoadAudio(startDir, false, false, "", "", "");
        }

        /// <summary>
        /// Loads a driver row by id. On success it fills every field, loads audio from the stored
        /// URIs and returns early. Otherwise execution falls through to the ghost-name fallback at
        /// the end. The db argument is used only for this lookup and is not kept, so db_ stays
        /// unset until PostLoad.
        /// </summary>
        public DriverModel(Database db, string startDir, long driverId, string ghostName)
        {
            try
            {
                System.Data.DataSet set = null;
                // An id of 0 or below skips the lookup, so set stays null and the no-row branch
                // runs.
                if (driverId > 0) db.GetDriver(driverId, out set);
                if (set != null)
                {
                    driverId_ = (int)driverId;
                    // Only the first row is read. An empty table throws here, and the catch sends
                    // control to the fallback.
                    System.Data.DataRow row = set.Tables[0].Rows[0];

                    name_ = Database.RowKeyToString(row, "Name");
                    nickname_ = Database.RowKeyToString(row, "Nickname");
                    imageURI_ = Database.RowKeyToString(row, "ImageURI");
                    // Integer columns are read as long and narrowed to int.
                    throttlePCT_ = (int)Database.RowKeyToLong(row, "ThrottlePCT");
                    controller_ = (int)Database.RowKeyToLong(row, "Controller");
                    racingStateImageURI_ = Database.RowKeyToString(row, "RacingStateImageURI");
                    pauseStateImageURI_ = Database.RowKeyToString(row, "PauseStateImageURI");
                    lastLapStateImageURI_ = Database.RowKeyToString(row, "LastLapStateImageURI");
                    finishedStateImageURI_ = Database.RowKeyToString(row, "FinishedStateImageURI");
                    dqStateImageURI_ = Database.RowKeyToString(row, "DQStateImageURI");
                    pitStateImageURI_ = Database.RowKeyToString(row, "PitStateImageURI");
                    deslotStateImageURI_ = Database.RowKeyToString(row, "DeslotStateImageURI");
                    outOfOrderStateImageURI_ = Database.RowKeyToString(row, "OutOfOrderStateImageURI");
                    lapSoundURI_ = Database.RowKeyToString(row, "LapSoundURI");
                    bestHeatLapSoundURI_ = Database.RowKeyToString(row, "BestHeatLapSoundURI");
                    bestLapSoundURI_ = Database.RowKeyToString(row, "BestLapSoundURI");
                    newRecordLapSoundURI_ = Database.RowKeyToString(row, "NewRecordLapSoundURI");
                    newRaceLeaderSoundURI_ = Database.RowKeyToString(row, "NewRaceLeaderSoundURI");
                    newHeatLeaderSoundURI_ = Database.RowKeyToString(row, "NewHeatLeaderSoundURI");
                    newBestLapSoundURI_ = Database.RowKeyToString(row, "NewBestLapSoundURI");
                    newBestLaneLapSoundURI_ = "";
                    newRecordLaneLapSoundURI_ = "";
                    newBestHeatLapSoundURI_ = Database.RowKeyToString(row, "NewBestHeatLapSoundURI");
                    falseStartSoundURI_ = Database.RowKeyToString(row, "FalseStartSoundURI");
                    stopAndGoPenaltySoundURI_ = Database.RowKeyToString(row, "StopAndGoPenaltySoundURI");
                    minLapTimeSoundURI_ = Database.RowKeyToString(row, "MinLapTimeSoundURI");
                    breakoutTimeSoundURI_ = Database.RowKeyToString(row, "BreakoutTimeSoundURI");
                    // Holds the FuelWarningSoundPrefix column, which LoadAudio later hands to
                    // CreateList rather than to Create.
                    fuelWarningSoundURI_ = Database.RowKeyToString(row, "FuelWarningSoundPrefix");
                    fuelPitInSoundURI_ = Database.RowKeyToString(row, "FuelPitInURI");
                    ghostCarType_ = (int)Database.RowKeyToLong(row, "GhostCarType");
                    ghostCarFile_ = Database.RowKeyToString(row, "GhostCarFile");
                    ghostCarSafeThrottlePCT_ = Database.RowKeyToDouble(row, "GhostCarSafeThrottlePCT");
                    ghostCarThrottlePCT_ = Database.RowKeyToDouble(row, "GhostCarThrottlePCT");
                    ghostCarLCPercent_ = Database.RowKeyToDouble(row, "GhostCarLCPercent");
                    ghostCarLCAttemptTime_ = Database.RowKeyToDouble(row, "GhostCarLCAttemptTime");
                    ghostCarResetLC_ = (int)Database.RowKeyToLong(row, "GhostCarResetLC");
                    // Flags are stored as integers: 1 means true and any other value means false.
                    // Create writes them back as 1 or 0 in the same way.
                    isGhostCarReal_ = (int)Database.RowKeyToLong(row, "GhostCarIsReal") == 1;
                    isGhostCarSafetyCar_ = (int)Database.RowKeyToLong(row, "GhostCarIsSafetyCar") == 1;
                    ghostCarPitStopDelay_ = Database.RowKeyToDouble(row, "GhostCarPitStopDelay");
                    ghostCarPitBayStopDelay_ = Database.RowKeyToDouble(row, "GhostCarPitBayStopDelay");
                    ghostCarPitStopFuelLevelPCT_ = Database.RowKeyToDouble(row, "GhostCarPitStopFuelLevelPCT");
                    ghostCarStartDelayMin_ = Database.RowKeyToDouble(row, "GhostCarStartDelayMin");
                    ghostCarStartDelayMax_ = Database.RowKeyToDouble(row, "GhostCarStartDelayMax");
                    ghostCarPitApproachSpeed_ = Database.RowKeyToDouble(row, "GhostCarPitApproachSpeed");

                    // create is true because the URI fields were just filled from the row.
                    LoadAudio(startDir, true, false, "", "", "");
                    // Returning here skips the fallback, which would otherwise overwrite the
                    // loaded name and id.
                    return;
                }
                else
                {
                    // With no row, every callout is built silent from an empty URI before the
                    // fallback names the driver.
                    LoadAudio(startDir, false, false, "", "", "");
                }
            }
            catch (Exception)
            {
            }
            // Reached when no row exists or when anything in the try throws. After an exception
            // part-way through, fields already read are kept but name, nickname and id are
            // replaced. If the exception came before LoadAudio, the callouts remain null.
            name_ = ghostName;
            nickname_ = ghostName;
            driverId_ = 0;
        }

        /** A driver from a stored row of the driver database */
        public static DriverModel InitDriver(string startDir, Hashtable row)
        {
            // The name constructor sets name and nickname together, so the nickname also comes
            // from the "name" key. These keys use lower-case snake case, unlike the DataSet column
            // names above.
            DriverModel model = new DriverModel(Database.RowKeyToString(row, "name"));
            model.row_ = row;
            // The id is read through Database.ID_KEY. ToHashtable does not write it back, so it
            // reaches the output only through the cloned row_.
            model.driverId_ = Database.RowKeyToInt(row, Database.ID_KEY);
            model.imageURI_ = Database.RowKeyToString(row, "image_uri");
            model.defaultBreakoutTime_ = Database.RowKeyToDouble(row, "default_breakout_time");
            model.breakoutAdjustTime_ = Database.RowKeyToBool(row, "breakout_adjust_time");
            model.breakoutTimeSoundURI_ = Database.RowKeyToString(row, "breakout_sound_uri");
            model.falseStartSoundURI_ = Database.RowKeyToString(row, "falsestart_sound_uri");
            // Only the breakout and false-start URIs come from this row, so those two are the only
            // callouts here built from row data.
            model.LoadAudio(startDir, true, false, "", "", "");
            return model;
        }

        /** The stand-in for an empty place in a heat; IsValid is false */
        public static DriverModel GetFakeModel()
        {
            // An empty name marks the placeholder for display. IsValid is the flag to test.
            DriverModel model = new DriverModel("");
            model.isValid_ = false;
            return model;
        }

        /// <summary>
        /// Builds a row for storage. It starts from a copy of the source row and overwrites only
        /// the six keys InitDriver reads, so other keys pass through unchanged. For a model not
        /// made by InitDriver, the result holds just these six keys.
        /// </summary>
        public override Hashtable ToHashtable()
        {
            // Hashtable.Clone makes a shallow copy, so the writes below never alter row_ itself.
            Hashtable row = (Hashtable)row_.Clone();
            row["name"] = name_;
            row["image_uri"] = imageURI_;
            row["default_breakout_time"] = defaultBreakoutTime_;
            row["breakout_adjust_time"] = breakoutAdjustTime_;
            row["breakout_sound_uri"] = breakoutTimeSoundURI_;
            row["falsestart_sound_uri"] = falseStartSoundURI_;
            return row;
        }

        public bool IsValid { get { return isValid_; } }
        /// <summary>
        /// ImageUri and ImageURI share one field. Only this one raises NotifyPropertyChanged, so
        /// bound views see changes made through ImageUri only.
        /// </summary>
        public string ImageUri { get { return imageURI_; } set { imageURI_ = value; NotifyPropertyChanged("ImageUri"); } }
        public double DefaultBreakoutTime { get { return defaultBreakoutTime_; } set { defaultBreakoutTime_ = value; NotifyPropertyChanged("DefaultBreakoutTime"); } }
        public bool BreakoutAdjustTime { get { return breakoutAdjustTime_; } set { breakoutAdjustTime_ = value; NotifyPropertyChanged("BreakoutAdjustTime"); } }

        /// <summary>
        /// Exposed as long although stored as int.
        /// </summary>
        public long DriverId { get { return driverId_; } }
        public string Name { get { return name_; } set { name_ = value; } }
        public string Nickname { get { return nickname_; } set { nickname_ = value; } }

        public string ImageURI { get { return imageURI_; } set { imageURI_ = value; } }
        public string RacingStateImageURI { get { return racingStateImageURI_; } set { racingStateImageURI_ = value; } }
        public string PauseStateImageURI { get { return pauseStateImageURI_; } set { pauseStateImageURI_ = value; } }
        public string LastLapStateImageURI { get { return lastLapStateImageURI_; } set { lastLapStateImageURI_ = value; } }
        public string FinishedStateImageURI { get { return finishedStateImageURI_; } set { finishedStateImageURI_ = value; } }
        public string DQStateImageURI { get { return dqStateImageURI_; } set { dqStateImageURI_ = value; } }
        public string PitStateImageURI { get { return pitStateImageURI_; } set { pitStateImageURI_ = value; } }
        public string DeslotStateImageURI { get { return deslotStateImageURI_; } set { deslotStateImageURI_ = value; } }
        public string OutOfOrderStateImageURI { get { return outOfOrderStateImageURI_; } set { outOfOrderStateImageURI_ = value; } }

        /// <summary>
        /// Read-only. Callouts can change only through LoadAudio.
        /// </summary>
        public IAudioCallout LapSound { get { return lapSound_; } }
        public IAudioCallout BestHeatLapSound { get { return bestHeatLapSound_; } }
        public IAudioCallout BestLapSound { get { return bestLapSound_; } }
        public IAudioCallout NewRecordLapSound { get { return newRecordLapSound_; } }
        public IAudioCallout NewRecordLaneLapSound { get { return newRecordLaneLapSound_; } }
        public IAudioCallout NewRaceLeaderSound { get { return newRaceLeaderSound_; } }
        public IAudioCallout NewHeatLeaderSound { get { return newHeatLeaderSound_; } }
        public IAudioCallout NewBestLapSound { get { return newBestLapSound_; } }
        public IAudioCallout NewBestLaneLapSound { get { return newBestLaneLapSound_; } }
        public IAudioCallout NewBestHeatLapSound { get { return newBestHeatLapSound_; } }
        public IAudioCallout FalseStartSound { get { return falseStartSound_; } }
        public List<IAudioCallout> FuelWarningSounds { get { return fuelWarningSounds_; } }
        public IAudioCallout FuelPitInSound { get { return fuelPitInSound_; } }
        public IAudioCallout StopAndGoPenaltySound { get { return stopAndGoPenaltySound_; } }
        public IAudioCallout BreakoutTimeSound { get { return breakoutTimeSound_; } }
        public IAudioCallout MinLapTimeSound { get { return minLapTimeSound_; } }

        /// <summary>
        /// Inserts the driver through db_ and returns AddDriver's result. db_ must be set first, by
        /// the Database constructor or by PostLoad.
        /// </summary>
        public bool Create()
        {
            // Arguments are positional and must stay in AddDriver's parameter order. The booleans
            // are sent as 1 or 0 to match how the DataSet constructor reads them back.
            return db_.AddDriver(Name,Nickname,ImageURI,
                BestLapSoundURI,BestHeatLapSoundURI,LapSoundURI,NewRecordLapSoundURI,NewRecordLaneLapSoundURI,
                NewRaceLeaderSoundURI,NewHeatLeaderSoundURI,NewBestLapSoundURI,NewBestLaneLapSoundURI,NewBestHeatLapSoundURI,
                FalseStartSoundURI,FuelPitInSoundURI,FuelWarningSoundURI,StopAndGoPenaltySoundURI,MinLapTimeSoundURI,BreakoutTimeSoundURI,
                ThrottlePCT,RacingStateImageURI,PauseStateImageURI,LastLapStateImageURI,FinishedStateImageURI,DQStateImageURI,
                PitStateImageURI,DeslotStateImageURI,OutOfOrderStateImageURI,
                Controller,GhostCarType,GhostCarThrottlePCT,GhostCarLCAttemptTime,GhostCarLCPercent,
                GhostCarResetLC,GhostCarFile,GhostCarSafeThrottlePCT,
                IsGhostCarReal ? 1 : 0, IsGhostCarSafetyCar ? 1 : 0, GhostCarPitStopDelay, GhostCarPitBayStopDelay, GhostCarPitStopFuelLevelPCT, 
                GhostCarStartDelayMin, GhostCarStartDelayMax, GhostCarPitApproachSpeed);
        }

        /// <summary>
        /// Builds every callout. When create is false, only the three passed sounds are used, all
        /// others get empty URIs, and errors are never displayed. When create is true, the stored
        /// URI fields are used, the three sound arguments are ignored, and displayError is passed
        /// through.
        /// </summary>
        public void LoadAudio(string startDir, bool create, bool displayError, string lapSound, string bestLapSound, string bestLaneLapSound)
        {
            if (create == false)
            {
                lapSound_ = IAudioCallout.Create(startDir, lapSound, false);
                bestHeatLapSound_ = IAudioCallout.Create(startDir, "", false);
                bestLapSound_ = IAudioCallout.Create(startDir, bestLapSound, false);
                newRecordLapSound_ = IAudioCallout.Create(startDir, "", false);
                newRecordLaneLapSound_ = IAudioCallout.Create(startDir, "", false);
                newRaceLeaderSound_ = IAudioCallout.Create(startDir, "", false);
                newHeatLeaderSound_ = IAudioCallout.Create(startDir, "", false);
                newBestLapSound_ = IAudioCallout.Create(startDir, "", false);
                newBestLaneLapSound_ = IAudioCallout.Create(startDir, bestLaneLapSound, false);
                newBestHeatLapSound_ = IAudioCallout.Create(startDir, "", false);
                falseStartSound_ = IAudioCallout.Create(startDir, "", false);
                fuelWarningSounds_ = new List<IAudioCallout>();
                // A single silent entry keeps the list non-empty.
                fuelWarningSounds_.Add(IAudioCallout.Create(startDir, "", false));
                fuelPitInSound_ = IAudioCallout.Create(startDir, "", false);
                stopAndGoPenaltySound_ = IAudioCallout.Create(startDir, "", false);
                minLapTimeSound_ = IAudioCallout.Create(startDir, "", false);
                breakoutTimeSound_ = IAudioCallout.Create(startDir, "", false);
            }
            else
            {
                // Each callout now depends on its stored URI field, so any URI left null by the
                // constructor that ran is passed to Create as null.
                lapSound_ = IAudioCallout.Create(startDir, lapSoundURI_, displayError);
                bestHeatLapSound_ = IAudioCallout.Create(startDir, bestHeatLapSoundURI_, displayError);
                bestLapSound_ = IAudioCallout.Create(startDir, bestLapSoundURI_, displayError);
                newRecordLapSound_ = IAudioCallout.Create(startDir, newRecordLapSoundURI_, displayError);
                newRecordLaneLapSound_ = IAudioCallout.Create(startDir, newRecordLaneLapSoundURI_, displayError);
                newRaceLeaderSound_ = IAudioCallout.Create(startDir, newRaceLeaderSoundURI_, displayError);
                newHeatLeaderSound_ = IAudioCallout.Create(startDir, newHeatLeaderSoundURI_, displayError);
                newBestLapSound_ = IAudioCallout.Create(startDir, newBestLapSoundURI_, displayError);
                newBestLaneLapSound_ = IAudioCallout.Create(startDir, newBestLaneLapSoundURI_, displayError);
                newBestHeatLapSound_ = IAudioCallout.Create(startDir, newBestHeatLapSoundURI_, displayError);
                falseStartSound_ = IAudioCallout.Create(startDir, falseStartSoundURI_, displayError);
                // The stored prefix and -1 are passed to CreateList unchanged.
                fuelWarningSounds_ = IAudioCallout.CreateList(startDir, fuelWarningSoundURI_, displayError, -1);
                fuelPitInSound_ = IAudioCallout.Create(startDir, fuelPitInSoundURI_, displayError);
                stopAndGoPenaltySound_ = IAudioCallout.Create(startDir, stopAndGoPenaltySoundURI_, displayError);
                minLapTimeSound_ = IAudioCallout.Create(startDir, minLapTimeSoundURI_, displayError);
                breakoutTimeSound_ = IAudioCallout.Create(startDir, breakoutTimeSoundURI_, displayError);
            }
        }

        /// <summary>
        /// Attaches a database for Create and rebuilds every callout from the stored URI fields.
        /// Any callouts already built are replaced.
        /// </summary>
        public void PostLoad(Database db, string startDir)
        {
            db_ = db;
            LoadAudio(startDir, true, false, "", "", "");
        }
    }
}
