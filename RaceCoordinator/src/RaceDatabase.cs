/*
 * Keeps drag-race setups as rows in races.db through the Library Database base class, and wraps
 * each row in a RaceModel whose properties read and write that same Hashtable. INSTANCE opens the
 * store on first use and, when the stored version differs from VERSION, runs Update with the
 * defaults table, during which UpdateRow picks a start interval for rows that lack one. Edited
 * models go back to the store as cloned Hashtables through Update or Create, and both are gated by
 * Validate. TrapModels and TrapModel wrap speed-trap rows the same way and turn lists of them into
 * Hashtables and back.
 */
using Library;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace RaceCoordinator {
    public class RaceDatabase : Library.Database {
        /// <summary>
        /// Column keys shared by the defaults table, UpdateRow and every RaceModel property.
        /// Changing one of these strings means rows already stored under the old key are no longer
        /// read.
        /// </summary>
        public static readonly string AUTO_ADVANCE_TIME = "auto_advance_time";
        public static readonly string AUTO_START_TIME = "auto_start_time";
        public static readonly string BEST_OF = "best_of";
        public static readonly string BREAKOUT_TYPE = "breakout_type";
        public static readonly string BREAKOUT_FIXED_INDEX_TIME = "breakout_fixed_index_time";
        public static readonly string NAME = "name";
        public static readonly string PRESTAGE_TIME = "prestage_time";
        public static readonly string RACEDAY_XAML = "raceday_xaml";
        public static readonly string ROTATE_MATCHUPS = "rotate_matchups";
        public static readonly string SEGMENT_TYPE = "segment_type";
        public static readonly string SKIP_BYE = "skip_bye";
        public static readonly string STAGE_TIME = "stage_time";
        public static readonly string START_AUDIO_PREFIX = "start_audio_prefix";
        public static readonly string START_DELAY = "start_delay";
        public static readonly string START_TYPE = "start_type";
        public static readonly string START_INTERVAL = "start_interval";
        public static readonly string TRACK = "track_id";
        public static readonly string TYPE = "type";
        /// <summary>
        /// Shared by every caller for the life of the process, so anything that will edit these
        /// values must work on a clone, as GetDefaultModel does.
        /// </summary>
        private static Hashtable defaults_ = new Hashtable {
            // Values for new parameters will be set to application defaults.
            { AUTO_ADVANCE_TIME, 60.0 },
            { AUTO_START_TIME, 5.0 },
            { BEST_OF, 1 },
            { BREAKOUT_TYPE, 2 },
            { BREAKOUT_FIXED_INDEX_TIME, 0.0 },
            { PRESTAGE_TIME, 0.0 },
            { NAME, "" },
            { RACEDAY_XAML, "data\\xaml\\DragRace_2L.xaml" },
            { ROTATE_MATCHUPS, true },
            { SEGMENT_TYPE, 1 },
            { SKIP_BYE, true },
            { STAGE_TIME, 0.0 },
            { START_DELAY, 0.0 },
            { START_INTERVAL, 0.0 },
            { START_TYPE, 0 },
            { TRACK, 1 },
            { TYPE, 0 }
        };
        /// <summary>
        /// Compared with the version held by the store on first access. Any difference, higher or
        /// lower, triggers Update with defaults_.
        /// </summary>
        private static readonly double VERSION = 0.903;
        private static RaceDatabase instance_ = null;

        #region Singleton
        private RaceDatabase() : base(App.GetDataFolder() + "\\races.db", NAME) { }
        public static RaceDatabase INSTANCE {
            get {
                // Created lazily on first access, so the version check and row update run at most
                // once per process.
                if (instance_ == null) {
                    instance_ = new RaceDatabase();
                    if (instance_.Version != VERSION) {
                        instance_.Update(VERSION, defaults_);
                    }
                }
                return instance_;
            }
        }
        #endregion

        #region Static Methods
        public static RaceModel GetDefaultModel(string startDir) {
            // RaceModel keeps the table it is given by reference and writes edits into it, so
            // without this clone a new race's edits would change the defaults for every later new
            // race.
            Hashtable defaults = (Hashtable) defaults_.Clone();
            return RaceModel.InitRace(startDir, defaults);
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Runs for a row during the version update. A row lacking START_INTERVAL gets one chosen
        /// by its start type: START_TYPE 0 gives 0.5 and any other value, such as 1, gives 0.4.
        /// </summary>
        public override void UpdateRow(Hashtable row, Hashtable defaults) {
            if (!row.ContainsKey(START_INTERVAL)) {
                if (Database.RowKeyToInt(row, START_TYPE) == 0) {
                    row[START_INTERVAL] = 0.5;
                } else {
                  row[START_INTERVAL] = 0.4;
                }
            }
            // Called after the start-interval choice, so the rest of the row is handled while
            // START_INTERVAL is already set from the start type.
            base.UpdateRow(row, defaults);
        }
        #endregion

        #region Methods
        public ArrayList GetRaces() {
            return GetRows();
        }
        /// <summary>
        /// If no row comes back, InitRace returns null, so callers must handle a null race.
        /// </summary>
        public RaceModel GetRace(string startDir, int raceId) {
            Hashtable row = GetRow(raceId, true);
            return RaceModel.InitRace(startDir, row);
        }
        #endregion

        #region JSON Methods and Properties

        /// <summary>
        /// Returns null when the model is acceptable, otherwise the message to show. For example,
        /// BestOf 3 passes, while BestOf 2 or 0 fails because the remainder is zero. An empty name
        /// is checked first, so it is reported even when BestOf is also even.
        /// </summary>
        private string Validate(RaceModel model) {
            if (model.Name.Length < 1) {
                return "Race name must not be empty";
            }
            if (model.BestOf % 2 == 0) {
                return "Best Of must be an odd number";
            }
            return null;
        }
        /// <summary>
        /// Returns the validation message without touching the store, or else the message returned
        /// by the row update.
        /// </summary>
        public string Update(RaceModel model) {
            string msg = Validate(model);
            if (msg == null) {
                Hashtable row = model.ToHashtable();
                // Writes the model's id into the copy so the row written for RaceId carries its
                // own key.
                row[Database.ID_KEY] = model.RaceId;
                msg = UpdateRow(model.RaceId, row);
            }
            return msg;
        }
        public string Create(RaceModel model, out int id) {
            // An out parameter must be set on every path, so a rejected model leaves id at 0.
            id = 0;
            string msg = Validate(model);
            if (msg == null) {
                Hashtable row = model.ToHashtable();
                // AddRow supplies both the new id and the message, so the result of a successful
                // validation is whatever AddRow reports.
                return AddRow(row, out id);
            }
            return msg;
        }
        public string Remove(int id) {
          return RemoveRow(id);
        }
        #endregion

    }

    #region Collections and Models
    /// <summary>
    /// Race setup backed by a single Hashtable row. Every property getter converts the stored value
    /// through the Database.RowKeyTo helpers, and every setter writes the raw value back and raises
    /// change notifications for binding.
    /// </summary>
    [Serializable]
    public class RaceModel : ModelBase {
        /// <summary>
        /// Integer codes stored in the row for Type, SegmentType and BreakoutType.
        /// </summary>
        public const int RACE_TYPE_KOTH     = 0;
        public const int RACE_TYPE_BRACKET  = 1;
        public const int SPEED_TRAPS        = 0;
        public const int SEGMENTS           = 1;
        public const int BREAKOUT_TYPE_HEADS_UP   = 0;
        public const int BREAKOUT_FIXED_INDEX     = 1;
        public const int BREAKOUT_DYO             = 2;
        private string startDir_;
        private Hashtable config_;
        private TrackModel trackModel_;

        #region Constructors
        /// <summary>
        /// Starts with an empty table, so every property reads a missing key until it is set. Used
        /// where no stored or default row is supplied.
        /// </summary>
        public RaceModel() : base() {
            config_ = new Hashtable();
            trackModel_ = new TrackModel();
        }
        /// <summary>
        /// The row is kept, not copied, so property setters change the caller's table directly. The
        /// track is fetched from TrackDatabase using the TrackId already in the row, which is 1 for
        /// a default row.
        /// </summary>
        private RaceModel(string startDir, Hashtable row) {
            startDir_ = startDir;
            config_ = row;
            if (startDir_ != null) {
                LoadAudio(startDir_);
            }
            trackModel_ = TrackDatabase.INSTANCE.GetTrack(TrackId, false);
        }
        #endregion

        #region Static Methods (Initializers)
        /// <summary>
        /// Returns null when there is no row, so a missing race reaches the caller as null.
        /// </summary>
        public static RaceModel InitRace(string startDir, Hashtable row) {
            if (row != null) {
                return new RaceModel(startDir, row);
            }
            return null;
        }

        #endregion

        #region Properties
        /// <summary>
        /// Read-only and taken from the key the store assigns. A model built from defaults has no
        /// id until Create stores it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int RaceId {
            get { return Database.RowKeyToInt(config_, Database.ID_KEY); }
        }
        public double AutoStartTime {
            get { return Database.RowKeyToDouble(config_, RaceDatabase.AUTO_START_TIME); }
            set {
                config_[RaceDatabase.AUTO_START_TIME] = value;
                NotifyPropertyChanged( "AutoStartTime" );
            }
        }
        public double AutoAdvanceTime {
            get { return Database.RowKeyToDouble(config_, RaceDatabase.AUTO_ADVANCE_TIME); }
            set {
              config_[RaceDatabase.AUTO_ADVANCE_TIME] = value;
                NotifyPropertyChanged( "AutoAdvanceTime" );
            }
        }
        public int BestOf {
            get { return Database.RowKeyToInt(config_, RaceDatabase.BEST_OF); }
            set {
                config_[RaceDatabase.BEST_OF] = value;
                NotifyPropertyChanged( "BestOf");
            }
        }

        /// <summary>
        /// The three derived breakout flags depend on this value, so their notifications are raised
        /// here to refresh bound controls.
        /// </summary>
        public int BreakoutType {
            get { return Database.RowKeyToInt(config_, RaceDatabase.BREAKOUT_TYPE); }
            set {
                config_[RaceDatabase.BREAKOUT_TYPE] = value;
                NotifyPropertyChanged( "IsBreakoutFixedIndex" );
                NotifyPropertyChanged( "IsBreakoutDYO" );
                NotifyPropertyChanged( "IsBreakoutHeadsUp" );
                NotifyPropertyChanged("BreakoutType");
            }
        }
        /// <summary>
        /// Derived from Type and excluded from JSON. The Type setter raises their change notices.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool IsBracketRace {
            get { return Type == RACE_TYPE_BRACKET; }
        }
        [Newtonsoft.Json.JsonIgnore]
        public bool IsKingOfTheHillRace {
            get { return Type == RACE_TYPE_KOTH; }
        }
        [Newtonsoft.Json.JsonIgnore]
        public bool IsBreakoutFixedIndex {
            get { return BreakoutType == BREAKOUT_FIXED_INDEX; }
        }
        [Newtonsoft.Json.JsonIgnore]
        public bool IsBreakoutDYO {
            get { return BreakoutType == BREAKOUT_DYO; }
        }
        [Newtonsoft.Json.JsonIgnore]
        public bool IsBreakoutHeadsUp {
            get { return BreakoutType == BREAKOUT_TYPE_HEADS_UP; }
        }

        public double BreakoutFixedIndexTime {
            get { return Database.RowKeyToDouble(config_, RaceDatabase.BREAKOUT_FIXED_INDEX_TIME); }
            set {
                config_[RaceDatabase.BREAKOUT_FIXED_INDEX_TIME] = value;
                NotifyPropertyChanged("BreakoutFixedIndexTime");
            }
        }
        public string Name {
            get { return Database.RowKeyToString(config_, RaceDatabase.NAME); }
            set {
                config_[RaceDatabase.NAME] = value;
                NotifyPropertyChanged( "Name");
            }
        }
        public string RacedayXaml {
            get { return Database.RowKeyToString(config_, RaceDatabase.RACEDAY_XAML); }
            set {
                config_[RaceDatabase.RACEDAY_XAML] = value;
                NotifyPropertyChanged( "RacedayXaml");
            }
        }
        public bool RotateMatchups {
            get { return Database.RowKeyToBool(config_, RaceDatabase.ROTATE_MATCHUPS); }
            set {
                config_[RaceDatabase.ROTATE_MATCHUPS] = value;
                NotifyPropertyChanged( "RotateMatchups");
            }
        }
        public double PrestageTime {
            get { return Database.RowKeyToDouble(config_, RaceDatabase.PRESTAGE_TIME); }
            set {
                config_[RaceDatabase.PRESTAGE_TIME] = value;
                NotifyPropertyChanged( "PrestageTime");
            }
        }
        public int SegmentType {
            get { return Database.RowKeyToInt(config_, RaceDatabase.SEGMENT_TYPE); }
            set {
                config_[RaceDatabase.SEGMENT_TYPE] = value;
                NotifyPropertyChanged( "SegmentType");
                NotifyPropertyChanged( "SegmentTypeSpeedTraps");
                NotifyPropertyChanged( "SegmentTypeSegments");
            }
        }
        /// <summary>
        /// Acts only when set to true, which suits paired radio buttons: the one being unchecked
        /// receives false and does nothing, while the one being checked sets SegmentType.
        /// </summary>
        public bool SegmentTypeSpeedTraps {
            get { return SegmentType == SPEED_TRAPS; }
            set {
                if (value) {
                    SegmentType = SPEED_TRAPS;
                }
            }
        }

        public bool SegmentTypeSegments {
            get { return SegmentType == SEGMENTS; }
            set {
                if (value) {
                   SegmentType = SEGMENTS;
                }
            }
        }
        public bool SkipBye {
            get { return Database.RowKeyToBool(config_, RaceDatabase.SKIP_BYE); }
            set {
                config_[RaceDatabase.SKIP_BYE] = value;
                NotifyPropertyChanged( "SkipBye");
            }
        }
        public double StageTime {
            get { return Database.RowKeyToDouble(config_, RaceDatabase.STAGE_TIME); }
            set {
                config_[RaceDatabase.STAGE_TIME] = value;
                NotifyPropertyChanged( "StageTime");
            }
        }
        public string StartAudioPrefix {
            get { return Database.RowKeyToString(config_, RaceDatabase.START_AUDIO_PREFIX); }
            set {
                config_[RaceDatabase.START_AUDIO_PREFIX] = value;
                NotifyPropertyChanged( "StartAudioPrefix");
            }
        }
        public double StartDelay {
            get { return Database.RowKeyToDouble(config_, RaceDatabase.START_DELAY); }
            set {
                config_[RaceDatabase.START_DELAY] = value;
                NotifyPropertyChanged( "StartDelay");
            }
        }
        public int StartType {
            get { return Database.RowKeyToInt(config_, RaceDatabase.START_TYPE); }
            set {
                config_[RaceDatabase.START_TYPE] = value;
                NotifyPropertyChanged( "StartType" );
                NotifyPropertyChanged( "IsSportsman" );
                NotifyPropertyChanged( "IsPro" );
            }
        }

        public double StartInterval {
            get { return Database.RowKeyToDouble(config_, RaceDatabase.START_INTERVAL); }
            set {
                config_[RaceDatabase.START_INTERVAL] = value;
                NotifyPropertyChanged( "StartInterval");
            }
        }

        /// <summary>
        /// StartType 0 reads as sportsman and 1 as pro. The StartType setter raises notices for
        /// both.
        /// </summary>
        public bool IsSportsman {
            get { return StartType == 0; }
            set {
                if (value) {
                    StartType = 0;
                }
            }
        }
        public bool IsPro {
            get { return StartType == 1; }
            set {
                if (value) {
                    StartType = 1;
                }
            }
        }

        [Newtonsoft.Json.JsonIgnore]
        public int TrackId {
            get { return Database.RowKeyToInt(config_, RaceDatabase.TRACK); }
            set {
                config_[RaceDatabase.TRACK] = value;
                NotifyPropertyChanged( "TrackId");
            }
        }

        /// <summary>
        /// Set from TrackDatabase at construction, or a new empty TrackModel for the public
        /// constructor.
        /// </summary>
        public TrackModel TrackModel {
            get { return trackModel_; }
            set { trackModel_ = value; }
        }
        public int Type {
            get { return Database.RowKeyToInt(config_, RaceDatabase.TYPE); }
            set {
                config_[RaceDatabase.TYPE] = value;
                NotifyPropertyChanged( "IsBracketRace" );
                NotifyPropertyChanged( "IsKingOfTheHillRace" );
                NotifyPropertyChanged( "Type");
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Shallow copy, so the caller can add or change keys, as Update and Create do, without
        /// altering the model's own table.
        /// </summary>
        public override Hashtable ToHashtable() {
            return config_.Clone() as Hashtable;
        }
        private void LoadAudio(string startDir) {
        }
        #endregion
    }

    [Serializable]
    public class TrapModels : ObservableCollection<TrapModel> {
        /// <summary>
        /// Builds one TrapModel per row in list order. A null row yields a null entry, because
        /// InitTrap returns null for it.
        /// </summary>
        public static TrapModels GetTraps (List<Hashtable> trapRows) {
            TrapModels traps = new TrapModels();
            foreach (Hashtable row in trapRows) {
                traps.Add(TrapModel.InitTrap(row));
            }
            return traps;
        }

        /// <summary>
        /// Reverses GetTraps, giving each trap's cloned table in collection order.
        /// </summary>
        public List<Hashtable> ToHashTable() {
            List<Hashtable> trapRows = new List<Hashtable>();
            foreach (TrapModel trap in this) {
                trapRows.Add(trap.ToHashtable());
            }
            return trapRows;
        }

    }

    /// <summary>
    /// Speed-trap entry holding a label and a length in its own Hashtable row.
    /// </summary>
    [Serializable]
    public class TrapModel : ModelBase {
        public static readonly string LABEL = "label";
        public static readonly string LENGTH = "length";
        private static Hashtable defaults_ = new Hashtable {
            { LABEL, "xxx" },
            { LENGTH, 0 }
        };
        private Hashtable config_;

        #region Constructors
        private TrapModel() : base () {
        }
        #endregion

        #region Static Methods (Initializers)
        /// <summary>
        /// The row is kept by reference, so later edits through Label and Length change the
        /// caller's table.
        /// </summary>
        public static TrapModel InitTrap(Hashtable row) {
            TrapModel trap = new TrapModel();
            trap.config_ = row;
            if (trap.config_ != null) {
                return trap;
            }
            return null;
        }

        /// <summary>
        /// Returns the shared static table itself, not a copy. Clone it before passing it to
        /// InitTrap, or edits to the new trap would alter the defaults.
        /// </summary>
        public static Hashtable Default { get{ return defaults_; } }

        #endregion

        #region Methods
        public override Hashtable ToHashtable() {
            return config_.Clone() as Hashtable;
        }
        #endregion

        #region Properties
        public string Label {
            get { return Database.RowKeyToString(config_, LABEL); }
            set {
                config_[LABEL] = value;
                NotifyPropertyChanged( "Label");
            }
        }
        /// <summary>
        /// The default length is stored as the int 0 but is always read through RowKeyToDouble.
        /// </summary>
        public double Length {
            get { return Database.RowKeyToDouble(config_, LENGTH); }
            set {
                config_[LENGTH] = value;
                NotifyPropertyChanged( "Length");
            }
        }
        #endregion
    }
    #endregion
}
