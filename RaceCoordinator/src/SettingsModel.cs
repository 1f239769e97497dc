/*
 * Holds application settings in a working Hashtable taken from the first row of the Settings
 * store, exposing demo timing, window layout, last race and drivers, and TCP server options as
 * bindable properties. GetInstance creates one shared model from a clone of that row, so edits
 * stay local until Update passes the model to Settings and accepts the changes. The debug levels
 * live in fields rather than the table, so they are never part of ToHashtable and start at 0 each
 * run.
 */
using Library;
using System;
using System.Collections;
using System.Collections.ObjectModel;

namespace RaceCoordinator {
    [Serializable]
    public class SettingsModel : ModelBase {
        private Hashtable config_;
        private int dbgLevel_;
        private int dbgCacheLevel_;

        #region Constructors
        public SettingsModel() : base() {
            config_ = new Hashtable();
            dbgLevel_ = 0;
            dbgCacheLevel_ = 0;
        }
        private SettingsModel( Hashtable row) {
            config_ = row;
            dbgLevel_ = 0;
            dbgCacheLevel_ = 0;
        }

        #endregion

        #region Singleton
        static SettingsModel instance_;

        /// <summary>
        /// Needs at least one row in Settings, since an empty list makes index 0 throw. Cloning
        /// keeps unsaved edits out of the store's row.
        /// </summary>
        public static SettingsModel GetInstance() {
            if (instance_ == null) {
                instance_ = new SettingsModel((Hashtable)((Hashtable) Settings.GetInstance().GetRows()[0]).Clone());
            }
            return instance_;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Replaces the working table with the stored first row, so edits not yet written by Update
        /// are dropped.
        /// </summary>
        public void Reset() {
            Hashtable row = (Hashtable)Settings.GetInstance().GetRows()[0];
            config_ = (Hashtable)row.Clone();
        }
        #endregion

        #region Demo Mode properties
        /// <summary>
        /// The stored key names differ from the property names. Renaming a key string stops
        /// existing settings from being read under it.
        /// </summary>
        public bool DemoMode {
            get { return Database.RowKeyToBool(config_, "DEMDemoMode"); }
            set {
                config_["DEMDemoMode"] = value;
                NotifyPropertyChanged( "DemoMode");
            }
        }
        public double DemoMinReactionTime {
            get { return Database.RowKeyToDouble(config_, "DEMReactionTimeMin"); }
            set {
                config_["DEMReactionTimeMin"] = value;
                NotifyPropertyChanged( "DemoMinReactionTime");
            }
        }
        public double DemoMaxReactionTime {
            get { return Database.RowKeyToDouble(config_, "DEMReactionTimeMax"); }
            set {
                config_["DEMReactionTimeMax"] = value;
                NotifyPropertyChanged( "DemoMaxReactionTime");
            }
        }
        public double DemoMinFinishTime {
            get { return Database.RowKeyToDouble(config_, "DEMFinishTimeMin"); }
            set {
                config_["DEMFinishTimeMin"] = value;
                NotifyPropertyChanged( "DemoMinFinishTime");
            }
        }
        public double DemoMaxFinishTime {
            get { return Database.RowKeyToDouble(config_, "DEMFinishTimeMax"); }
            set {
                config_["DEMFinishTimeMax"] = value;
                NotifyPropertyChanged( "DemoMaxFinishTime");
            }
        }
        #endregion
        #region App Resource Properties
        public double SplashscreenLastLoadTime {
            get { return Database.RowKeyToDouble(config_, "StartupLastLoadTime"); }
            set {
                config_["StartupLastLoadTime"] = value;
                NotifyPropertyChanged( "SplashscreenLastLoadTime");
            }
        }
        #endregion
        #region Application Control Properties and other Control Properties
        public ArrayList WindowPlacement {
            get { return Database.RowKeyToArrayList(config_, "WindowPlacement"); }
            set {
                config_["WindowPlacement"] = value;
                NotifyPropertyChanged( "WindowPlacement");
            }
        }
        public ArrayList OpenWindows {
            get { return Database.RowKeyToArrayList(config_, "OpenWindows"); }
            set {
                config_["OpenWindows"] = value;
                NotifyPropertyChanged( "OpenWindows");
            }
        }
        #endregion

        #region Race Log Control Properties
        public int LastRaceId {
            get { return Database.RowKeyToInt(config_, "RDSRaceId"); }
            set {
                config_["RDSRaceId"] = value;
                NotifyPropertyChanged( "LastRaceId");
            }
        }
        public ArrayList LastDrivers {
            get { return Database.RowKeyToArrayList(config_, "RDSLastDrivers"); }
            set {
                config_["RDSLastDrivers"] = value;
                NotifyPropertyChanged( "LastDrivers");
            }
        }
        #endregion

        #region App TCP Server Controls
        public bool TcpServerEnabled {
            get { return Database.RowKeyToBool(config_, "TCPServerEnabled"); }
            set {
                config_["TCPServerEnabled"] = value;
                NotifyPropertyChanged( "TcpServerEnabled");
            }
        }
        public int TcpServerPort {
            get { return Database.RowKeyToInt(config_, "TCPServerPort"); }
            set {
                config_["TCPServerPort"] = value;
                NotifyPropertyChanged( "TcpServerPort");
            }
        }
        public string TcpServerAddress {
            get { return Database.RowKeyToString(config_, "TCPServerAddress"); }
            set {
                config_["TCPServerAddress"] = value;
                NotifyPropertyChanged( "TcpServerAddress");
            }
        }
        #endregion

        #region Debug Controls
        /// <summary>
        /// Kept only in memory, so neither debug level is saved by Update.
        /// </summary>
        public int DebugLevel {
            get { return dbgLevel_; }
            set { dbgLevel_ = value; NotifyPropertyChanged("DebugLevel"); }
        }

        public int DebugCacheLevel {
            get { return dbgCacheLevel_; }
            set { dbgCacheLevel_ = value; NotifyPropertyChanged("DebugCacheLevel"); }
        }

        #endregion

        #region Update
        /// <summary>
        /// Does nothing unless IsChanged is set. After handing the model to Settings it calls
        /// AcceptChanges, so a second call writes nothing until another change.
        /// </summary>
        public void Update() {
            if (IsChanged) {
                Settings.GetInstance().Update(this);
                AcceptChanges();
            }
        }
        #endregion

        #region Persistance
        /// <summary>
        /// Records driver ids in the collection's order. Assigning a new list goes through the
        /// setter, and then Update writes only if the model is marked changed.
        /// </summary>
        public static void SaveDriverList(SettingsModel model, ObservableCollection<DriverModel> drivers) {
            ArrayList driverIds = new ArrayList();
            foreach (DriverModel driver in drivers) {
                driverIds.Add(driver.DriverId);
            }
            model.LastDrivers = driverIds;
            model.Update();
        }
        #endregion

        #region Methods and Overrides
        /// <summary>
        /// Shallow copy, so ArrayList values such as LastDrivers are still shared with the model.
        /// </summary>
        public override Hashtable ToHashtable() {
            return config_.Clone() as Hashtable;
        }
        #endregion
    }
}
