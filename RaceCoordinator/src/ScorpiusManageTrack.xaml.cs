/*
 * A window for editing the Scorpius timing setup of the first track that the database returns. The
 * constructor builds the interface table and the lookup lists for location slots, loads that track
 * into model_ and config_, and then opens a ScorpiusProtocol. While the window is open, hardware
 * events from the protocol switch the connection LED and fill the car-in chart. Control handlers
 * write their values into config_ and model_ and set dirty_, and TrackUpdateCB saves the result
 * with db_.UpdateTrack. CreateConfig rebuilds the protocol whenever a setting that the protocol
 * reads at construction changes, and closing the window disposes it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for ScorpiusManageTrack.xaml
    /// </summary>
    public partial class ScorpiusManageTrack : Window
    {
        /// <summary>
        /// Event type codes that TrackEventCB compares against ProtocolEventArgs.type_; any other
        /// type is ignored.
        /// </summary>
        private const int CarInEvent = 4;
        private const int HeartbeatEvent = 2;
        private const int DisconnectEvent = 5;
        /// <summary>
        /// Number of pit bays that can be assigned; it sets the size of the pit-bay block in the
        /// combo maps (combo indices 7 to 14).
        /// </summary>
        private const int MaxPits = 8;
        /// <summary>
        /// Upper bound that MaxDriversDirty accepts for the lane count.
        /// </summary>
        private const int MaxLanes = 24;

        private Database db_;
        private string startDir_;
        private WindowPlacementManager placementManager_;
        /// <summary>
        /// Set by most edit handlers and cleared only after a successful save or a fresh load;
        /// HandleWindowClosing asks for confirmation while it is set.
        /// </summary>
        private bool dirty_;
        private DataSet availableTrackSet_;
        private DataSet interfaceSet_;
        /// <summary>
        /// Both lists are indexed by location slot. Slot 0 holds null because it is the
        /// start/finish line, which has no combo or checkbox; slots 1 to 31 hold the LB controls.
        /// </summary>
        private List<ComboBox> lbCombos_;
        private List<CheckBox> lbCheckboxes_;

        /// <summary>
        /// Static, so all windows share these maps; they are built once by BuildComboToTypeMap and
        /// are inverses of each other.
        /// </summary>
        private static Dictionary<int, int> comboToLBTypeMap_;
        private static Dictionary<int, int> lbTpyeToComboMap_;

        private TrackModel model_;
        private ScorpiusConfig config_;
        private Dispatcher uiDispatcher_;
        /// <summary>
        /// Stays false until the constructor has loaded the track and its controls, so CreateConfig
        /// does nothing if it is reached earlier.
        /// </summary>
        private bool initialized_;
        private ScorpiusProtocol protocol_;
        private BitmapFrame red_;
        private BitmapFrame green_;
        private int numLanes_;

        public ScorpiusManageTrack(Database db, string startDir, WindowPlacementManager placementManager)
        {
            db_ = db;
            // Ends in a backslash, so BrowseImage's Replace leaves a path relative to the start
            // directory with no leading separator.
            startDir_ = startDir + "\\";
            placementManager_ = placementManager;
            interfaceSet_ = new DataSet();
            DataTable dataTable = new DataTable("Interfaces");
            dataTable.Columns.Add("Name");
            dataTable.Columns.Add("Port", typeof(string));
            interfaceSet_.Tables.Add(dataTable);
            initialized_ = false;
            InitializeComponent();

            // The interface list group is shown only when the TrkMultiInterface setting is on.
            if (!Settings.GetInstance().GetBool("TrkMultiInterface"))
            {
                InterfacesGroup.Visibility = System.Windows.Visibility.Collapsed;
            }
            Closing += new System.ComponentModel.CancelEventHandler(HandleWindowClosing);
            
            dirty_ = false;

            BuildComboToTypeMap();
            lbCombos_ = new List<ComboBox>();
            // The null placeholder keeps each combo at the list index equal to its location slot
            // number.
            lbCombos_.Add(null);
            lbCombos_.Add(LB1);
            lbCombos_.Add(LB2);
            lbCombos_.Add(LB3);
            lbCombos_.Add(LB4);
            lbCombos_.Add(LB5);
            lbCombos_.Add(LB6);
            lbCombos_.Add(LB7);
            lbCombos_.Add(LB8);
            lbCombos_.Add(LB9);
            lbCombos_.Add(LB10);
            lbCombos_.Add(LB11);
            lbCombos_.Add(LB12);
            lbCombos_.Add(LB13);
            lbCombos_.Add(LB14);
            lbCombos_.Add(LB15);
            lbCombos_.Add(LB16);
            lbCombos_.Add(LB17);
            lbCombos_.Add(LB18);
            lbCombos_.Add(LB19);
            lbCombos_.Add(LB20);
            lbCombos_.Add(LB21);
            lbCombos_.Add(LB22);
            lbCombos_.Add(LB23);
            lbCombos_.Add(LB24);
            lbCombos_.Add(LB25);
            lbCombos_.Add(LB26);
            lbCombos_.Add(LB27);
            lbCombos_.Add(LB28);
            lbCombos_.Add(LB29);
            lbCombos_.Add(LB30);
            lbCombos_.Add(LB31);
            for (int comboIndex = 1; comboIndex < lbCombos_.Count; comboIndex++)
            {
                PopulateLaneBrainCombo(lbCombos_[comboIndex]);
            }

            lbCheckboxes_ = new List<CheckBox>();
            lbCheckboxes_.Add(null);
            lbCheckboxes_.Add(LB1_ST);
            lbCheckboxes_.Add(LB2_ST);
            lbCheckboxes_.Add(LB3_ST);
            lbCheckboxes_.Add(LB4_ST);
            lbCheckboxes_.Add(LB5_ST);
            lbCheckboxes_.Add(LB6_ST);
            lbCheckboxes_.Add(LB7_ST);
            lbCheckboxes_.Add(LB8_ST);
            lbCheckboxes_.Add(LB9_ST);
            lbCheckboxes_.Add(LB10_ST);
            lbCheckboxes_.Add(LB11_ST);
            lbCheckboxes_.Add(LB12_ST);
            lbCheckboxes_.Add(LB13_ST);
            lbCheckboxes_.Add(LB14_ST);
            lbCheckboxes_.Add(LB15_ST);
            lbCheckboxes_.Add(LB16_ST);
            lbCheckboxes_.Add(LB17_ST);
            lbCheckboxes_.Add(LB18_ST);
            lbCheckboxes_.Add(LB19_ST);
            lbCheckboxes_.Add(LB20_ST);
            lbCheckboxes_.Add(LB21_ST);
            lbCheckboxes_.Add(LB22_ST);
            lbCheckboxes_.Add(LB23_ST);
            lbCheckboxes_.Add(LB24_ST);
            lbCheckboxes_.Add(LB25_ST);
            lbCheckboxes_.Add(LB26_ST);
            lbCheckboxes_.Add(LB27_ST);
            lbCheckboxes_.Add(LB28_ST);
            lbCheckboxes_.Add(LB29_ST);
            lbCheckboxes_.Add(LB30_ST);
            lbCheckboxes_.Add(LB31_ST);

            // Must run after both control lists are built, because it selects combos and checks
            // boxes by slot index.
            SetDefaultTrack();
            SetupThrottleCharts();

            uiDispatcher_ = Dispatcher.CurrentDispatcher;

            red_ = LoadImage("data\\images\\ui\\led_red.png");
            green_ = LoadImage("data\\images\\ui\\led_green.png");

            connection.Source = red_;

            InterfaceListBox.DataContext = interfaceSet_;
            // The binding above shows the table, and this fills it from the loaded model's Phidget
            // and Arduino lists.
            UpdateInterfaces();

            // Set only after the controls are filled, so handlers raised while SetDefaultTrack
            // assigns control values cannot open a protocol. The single CreateConfig below then
            // opens it once.
            initialized_ = true;

            CreateConfig();
        }

        // Throttle-in, Throttle-out, Car In
        private ScorpisIdPinViewModel throttleIn_;
        private ScorpisIdPinViewModel throttleOut_;
        private ScorpisIdPinViewModel carIn_;

        /// <summary>
        /// Creates three fresh 24-entry view models and binds them to the charts. Calling it again,
        /// as MaxDriversDirty does, drops all values shown so far.
        /// </summary>
        private void SetupThrottleCharts()
        {
            throttleIn_ = new ScorpisIdPinViewModel(24);
            ThrottleInChart.DataContext = throttleIn_;
            throttleOut_ = new ScorpisIdPinViewModel(24);
            ThrottleOutChart.DataContext = throttleOut_;
            carIn_ = new ScorpisIdPinViewModel(24);
            CarInChart.DataContext = carIn_;
        }

        /// <summary>
        /// WPF resolves the relative path against the process-wide current directory. The method
        /// points that directory at startDir_ during the conversion and then restores the previous
        /// one.
        /// </summary>
        private BitmapFrame LoadImage(string relativePath)
        {
            // change the directory so that the URI will resolve relative rather than abosulute
            string saveCurrentDir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(startDir_);

            ImageConverter ic = new ImageConverter();
            BitmapFrame result = (BitmapFrame)ic.Convert(relativePath, null, null, null);

            Directory.SetCurrentDirectory(saveCurrentDir);

            return result;
        }

        /// <summary>
        /// Replaces any running protocol with a new one built from the current config_ and lane
        /// count. It is called at startup, from Reconnect, and when DynamicThrottle changes,
        /// because that flag and the lane count are passed only to the constructor.
        /// </summary>
        private void CreateConfig()
        {
            if (!initialized_)
            {
                return;
            }

            // The lock guards the swap of protocol_, so the old instance is disposed before its
            // replacement is assigned.
            lock (this)
            {
                if (protocol_ != null)
                {
                    protocol_.Dispose();
                    protocol_ = null;
                }

                // The LED shows disconnected until the new protocol reports a heartbeat.
                connection.Source = red_;

                protocol_ = new ScorpiusProtocol(uiDispatcher_, config_,
                    model_.LaneData.Tables[0].Rows.Count,
                    false, // don't care about edge detect in setup screen
                    !config_.DynamicThrottle, // pace car speed auto update
                    false);
                protocol_.EventCB_ += TrackEventCB;
                protocol_.Open();
                protocol_.PowerOn(-1, false);
                // Empty location and pace car lists: this screen only watches the live sensor data
                // and does not run a race.
                protocol_.StartTimer(new List<LocationData>(), new List<PaceCarData>(), true);
            }
        }

        private void HeartBeatCB()
        {
            connection.Source = green_;
        }

        /// <summary>
        /// Protocol callback that updates the window for three event types and always returns 0.0.
        /// </summary>
        private double TrackEventCB(object o, ProtocolEventArgs e)
        {
            if (e.type_ == CarInEvent)
            {
                CarData carData = (CarData)e.context_;
                // The throttle fraction is scaled to 0 to 255 and truncated; for example, 0.5
                // becomes 127.5, which is stored as 127.
                carIn_.SetCarIn(carData.lane_, (int)(carData.carThrottlePCT_ * 255.0));
            }
            else if (e.type_ == HeartbeatEvent)
            {
                HeartBeatCB();
            }
            else if (e.type_ == DisconnectEvent)
            {
                connection.Source = red_;
            }

            return 0.0;
        }

        /// <summary>
        /// Answering No cancels the close and leaves the protocol running. Otherwise, or when
        /// nothing is dirty, the protocol is disposed before the window goes away.
        /// </summary>
        private void HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs cArgs)
        {
            if (dirty_)
            {
                string message = "Inputs have been changed. Close without updating/adding the altered track?";
                MessageBoxResult result = MessageBox.Show(message, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                    return;
                }
            }

            if (protocol_ != null)
            {
                protocol_.Dispose();
                protocol_ = null;
            }
        }

        /// <summary>
        /// Lazily fills both static maps on first use. Combo indices 0 to 6 map to the fixed
        /// location types, and 7 + i maps to PIT_BAY_1 + i; for example, combo 9 maps to PIT_BAY_1
        /// + 2. The order must match the item order in PopulateLaneBrainCombo.
        /// </summary>
        private static void BuildComboToTypeMap()
        {
            if (comboToLBTypeMap_ == null)
            {
                comboToLBTypeMap_ = new Dictionary<int, int>();
                lbTpyeToComboMap_ = new Dictionary<int, int>();

                comboToLBTypeMap_[0] = PaceCarLocation.UNUSED;
                lbTpyeToComboMap_[PaceCarLocation.UNUSED] = 0;
                comboToLBTypeMap_[1] = PaceCarLocation.PIT_ROW_ENTER;
                lbTpyeToComboMap_[PaceCarLocation.PIT_ROW_ENTER] = 1;
                comboToLBTypeMap_[2] = PaceCarLocation.PIT_ROW_EXIT;
                lbTpyeToComboMap_[PaceCarLocation.PIT_ROW_EXIT] = 2;
                comboToLBTypeMap_[3] = PaceCarLocation.LANE_CHANGER_NONE;
                lbTpyeToComboMap_[PaceCarLocation.LANE_CHANGER_NONE] = 3;
                comboToLBTypeMap_[4] = PaceCarLocation.LANE_CHANGER_L2R;
                lbTpyeToComboMap_[PaceCarLocation.LANE_CHANGER_L2R] = 4;
                comboToLBTypeMap_[5] = PaceCarLocation.LANE_CHANGER_R2L;
                lbTpyeToComboMap_[PaceCarLocation.LANE_CHANGER_R2L] = 5;
                comboToLBTypeMap_[6] = PaceCarLocation.LANE_CHANGER_L2R_R2L;
                lbTpyeToComboMap_[PaceCarLocation.LANE_CHANGER_L2R_R2L] = 6;

                // 7-14 for pit bays 1-8
                for (int i = 0; i < MaxPits; i++)
                {
                    comboToLBTypeMap_[7 + i] = PaceCarLocation.PIT_BAY_1 + i;
                    lbTpyeToComboMap_[PaceCarLocation.PIT_BAY_1 + i] = 7 + i;
                }
            }
        }

        /// <summary>
        /// Item positions are the combo indices used by comboToLBTypeMap_, so adding or reordering
        /// items requires the same change in BuildComboToTypeMap.
        /// </summary>
        private void PopulateLaneBrainCombo(ComboBox combo)
        {
            combo.Items.Add("Unused");
            combo.Items.Add("Pit Row Entry");
            combo.Items.Add("Pit Row Exit");
            combo.Items.Add("Lane Brain");
            combo.Items.Add("LC Left to Right");
            combo.Items.Add("LC Right to Left");
            combo.Items.Add("LC Both");
            combo.Items.Add("Pit Bay 1");
            combo.Items.Add("Pit Bay 2");
            combo.Items.Add("Pit Bay 3");
            combo.Items.Add("Pit Bay 4");
            combo.Items.Add("Pit Bay 5");
            combo.Items.Add("Pit Bay 6");
            combo.Items.Add("Pit Bay 7");
            combo.Items.Add("Pit Bay 8");
        }

        /// <summary>
        /// Returns false and shows a warning if the track name is empty. Otherwise it copies the
        /// name into model_ and sets the tick count and scale to fixed values, which are saved by
        /// TrackUpdateCB.
        /// </summary>
        private bool ValidateValues()
        {
            if (TrackName.Text.Length < 1)
            {
                System.Windows.Forms.MessageBox.Show("Track name must be at least one character long",
                    "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }

            // pull the values out of the UI control and into the track model
            model_.Name = TrackName.Text;
            model_.NumTicks = 100;
            model_.TrackScale = 32.0;
            
            return true;
        }

        private void ReconnectCB(object sender, RoutedEventArgs e)
        {
            CreateConfig();
        }

        /// <summary>
        /// Saves the edits to the track in row 0 of availableTrackSet_, the same row that
        /// SetDefaultTrack loaded.
        /// </summary>
        private void TrackUpdateCB(object sender, RoutedEventArgs e)
        {
            int index = 0;

            if (!ValidateValues())
            {
                return;
            }

            long trackId = Database.RowKeyToLong(availableTrackSet_.Tables[0].Rows[index], "TrackId");
            Cursor = Cursors.Wait;

            // Slot 0 is always recorded as START_FINISH_LINE, and other slots are added only when
            // their combo is not Unused. For example, LB3 set to Pit Row Entry with all others
            // Unused gives {0: START_FINISH_LINE, 3: PIT_ROW_ENTER}.
            Dictionary<int, int> locationToType = new Dictionary<int, int>();
            for (int comboIndex = 0; comboIndex < lbCombos_.Count; comboIndex++)
            {                
                // ComboIndexToId throws KeyNotFoundException for a combo with no selection, whose
                // SelectedIndex is -1.
                int type = (comboIndex == 0) ? PaceCarLocation.START_FINISH_LINE : ComboIndexToId(lbCombos_[comboIndex].SelectedIndex);
                if (type != PaceCarLocation.UNUSED)
                {
                    locationToType.Add(comboIndex, type);
                }
            }
            config_.LocationToType = locationToType;

            // Holds one entry per slot (32 in total), with slot 0 always false so the list lines
            // up with LocationToType slots.
            List<bool> getSegmentTimeLBs = new List<bool>();
            for (int checkIndex = 0; checkIndex < lbCheckboxes_.Count; checkIndex++)
            {
                bool check = (checkIndex == 0) ? false : lbCheckboxes_[checkIndex].IsChecked.Value;
                getSegmentTimeLBs.Add(check);
            }
            config_.GetSegmentTimeLBs = getSegmentTimeLBs;

            // Value.Value throws if the control's value is null.
            config_.DeslotTimeDelay = DeslotTimeDelay.Value.Value;

            // config_ is the same object as the entry in model_.Scorpius, so the changes above
            // reach the database through the model. If the save fails, dirty_ stays set so closing
            // still asks.
            if (!db_.UpdateTrack(trackId, model_.Name, model_.NumTicks, model_.ImageURI,
                                        model_.LaneData, model_.TrackScale, model_.GetInterfaceString()))
            {
                Cursor = Cursors.Arrow;
                System.Windows.Forms.MessageBox.Show("Cannot update track.",
                    "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            dirty_ = false;
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Returns null and changes nothing if no file is chosen. Otherwise it returns the chosen
        /// path with every occurrence of startDir_ removed, so a file outside the start directory
        /// keeps its absolute path.
        /// </summary>
        private string BrowseImage(Image image)
        {
            string path = ElementUtils.BrowseImageFile(".", "All files (*.*)|*.*|jpg files (*.jpg)|*.jpg|bmp files (*.bmp)|*.bmp|png files (*.png)|*.png|gif files (*.gif)|*.gif",
                "Select an image file");

            // this will be absolute, need to right-trim the track directory stuff
            if (path != null)
            {
                path = path.Replace(startDir_, "");

                ImageConverter ic = new ImageConverter();

                // change the directory so that the URI will resolve relative rather than abosulute
                string saveCurrentDir = Directory.GetCurrentDirectory();
                Directory.SetCurrentDirectory(startDir_);

                BitmapFrame bitmap = (BitmapFrame)ic.Convert(path, null, null, null);

                Directory.SetCurrentDirectory(saveCurrentDir);

                image.Source = bitmap;

                dirty_ = true;
            }

            return path;
        }

        private void BrowseTrackImageCB(object sender, RoutedEventArgs e)
        {
            string path = BrowseImage(trackImage);
            if (path != null)
            {
                model_.ImageURI = path;
            }
        }

        /// <summary>
        /// Loads the image relative to startDir_ in the same way as LoadImage; a null path clears
        /// the control.
        /// </summary>
        private void SetupImage(string imagePath, Image image)
        {
            if (imagePath != null)
            {
                ImageConverter ic = new ImageConverter();

                // change the directory so that the URI will resolve relative rather than abosulute
                string saveCurrentDir = Directory.GetCurrentDirectory();
                Directory.SetCurrentDirectory(startDir_);

                BitmapFrame bitmap = (BitmapFrame)ic.Convert(imagePath, null, null, null);

                Directory.SetCurrentDirectory(saveCurrentDir);

                image.Source = bitmap;
            }
            else
            {
                image.Source = null;
            }
        }

        /// <summary>
        /// Both lookups build the maps on demand, so they can be called before any window exists.
        /// An unmapped key throws KeyNotFoundException.
        /// </summary>
        public static int ComboIndexToId(int index)
        {
            BuildComboToTypeMap();
            return comboToLBTypeMap_[index];
        }

        public static int IdToComboIndex(int id)
        {
            BuildComboToTypeMap();
            return lbTpyeToComboMap_[id];
        }

        /// <summary>
        /// Loads track row 0 into model_ and the controls. It does nothing if GetTracks fails,
        /// which leaves model_ and config_ null.
        /// </summary>
        void SetDefaultTrack()
        {
            if (db_.GetTracks(out availableTrackSet_))
            {
                int index = 0;
                long trackId = Database.RowKeyToLong(availableTrackSet_.Tables[0].Rows[index], "TrackId");
                model_ = TrackModel.GetTrack(db_, startDir_, trackId);
                TrackName.Text = model_.Name;
                SetupImage(model_.ImageURI, trackImage);

                DataSet dataSet;
                if (db_.GetLanes(Database.RowKeyToLong(availableTrackSet_.Tables[0].Rows[index], "TrackId"), out dataSet))
                {
                    // Lane rows from GetTracks are replaced with the color and length read by
                    // GetLanes, in the database's row order.
                    model_.LaneData.Tables[0].Rows.Clear();
                    int row = 0;
                    foreach (DataRow dRow in dataSet.Tables[0].Rows)
                    {
                        string color = Database.RowKeyToString(dataSet.Tables[0].Rows[row], "Color");
                        model_.LaneData.Tables[0].Rows.Add(new object[] { color, dataSet.Tables[0].Rows[row]["Length"] });
                        ++row;
                    }
                }
                // This sets the lane count control. If that raises MaxDriversDirty, the rows are
                // reset to transparent lanes of length 0.
                MaxDrivers.Value = model_.LaneData.Tables[0].Rows.Count;
                // Only the Scorpius and Arduino interface lists are kept; the other device lists
                // are emptied here.
                model_.ParallelPort.Clear();
                model_.Trakmate.Clear();
                model_.WebCam.Clear();
                model_.GamePort.Clear();
                model_.SSD.Clear();
                model_.DSxxx.Clear();
                model_.Phidget.Clear();
                // The first Scorpius entry is edited. If there is none, a new one is created and
                // added to the model so that saving includes it.
                if (model_.Scorpius.Count > 0)
                {
                    config_ = model_.Scorpius[0];
                }
                else
                {
                    config_ = new ScorpiusConfig("Scorpius 1");
                    model_.Scorpius.Add(config_);
                }

                // Slot 0 is skipped because the start/finish line has no combo. Each other slot
                // gets the combo index for its stored type.
                for (int lbCombo = 0; lbCombo < lbCombos_.Count; lbCombo++)
                {
                    if (lbCombo != 0)
                    {
                        int combType = PaceCarLocation.UNUSED;
                        config_.LocationToType.TryGetValue(lbCombo, out combType);
                        lbCombos_[lbCombo].SelectedIndex = IdToComboIndex(combType);
                    }
                }

                // The loop stops at the shorter of the stored list and the checkbox list, so extra
                // stored entries are ignored.
                for (int lbCheck = 0; lbCheck < config_.GetSegmentTimeLBs.Count; lbCheck++)
                {
                    if (lbCheckboxes_.Count > lbCheck && lbCheck != 0)
                    {
                        lbCheckboxes_[lbCheck].IsChecked = config_.GetSegmentTimeLBs[lbCheck];
                    }
                }

                MissedLap.IsChecked = config_.MissedLapDetection;
                ReverseMissedLap.IsChecked = config_.ReverseMissedLapDetection;
                DynamicThrottle.IsChecked = config_.DynamicThrottle;
                DeslotTimeDelay.Value = config_.DeslotTimeDelay;
                // The first set flag wins. If none is set, LapsPitBayEnter is checked by default.
                if (config_.LapsSFOnly)
                {
                    LapsSFOnly.IsChecked = true;
                }
                else if (config_.LapsPitEnter)
                {
                    LapsPitEnter.IsChecked = true;
                }
                else if (config_.LapsPitExit)
                {
                    LapsPitExit.IsChecked = true;
                }
                else // LapsPitBayEnter
                {
                    LapsPitBayEnter.IsChecked = true;
                }
                // Cleared last because the control assignments above may raise handlers that set
                // dirty_.
                dirty_ = false;
            }
        }

        private void InputDirty(object sender, RoutedEventArgs args)
        {
            dirty_ = true;
        }

        /// <summary>
        /// Handles the lap-counting radio buttons by clearing all four flags and then setting the
        /// one that is checked. config_ is null until SetDefaultTrack has run, so events raised
        /// earlier are ignored.
        /// </summary>
        private void SFSetupChanged(object sender, RoutedEventArgs e)
        {
            if (config_ != null)
            {
                config_.LapsSFOnly = false;
                config_.LapsPitEnter = false;
                config_.LapsPitExit = false;
                config_.LapsPitBayEnter = false;
                if (LapsSFOnly.IsChecked.Value)
                {
                    config_.LapsSFOnly = true;
                }
                else if (LapsPitEnter.IsChecked.Value)
                {
                    config_.LapsPitEnter = true;
                }
                else if (LapsPitExit.IsChecked.Value)
                {
                    config_.LapsPitExit = true;
                }
                else if (LapsPitBayEnter.IsChecked.Value)
                {
                    config_.LapsPitBayEnter = true;
                }
                dirty_ = true;
            }
        }

        private void MissedLapDirty(object sender, RoutedEventArgs args)
        {
            if (MissedLap.IsChecked.Value)
            {
                config_.MissedLapDetection = true;
            }
            else
            {
                config_.MissedLapDetection = false;
            }
            dirty_ = true;
        }

        /// <summary>
        /// DynamicThrottle is passed to ScorpiusProtocol only at construction (as the pace car
        /// auto-update flag), so the protocol is rebuilt here. During construction CreateConfig
        /// returns early.
        /// </summary>
        private void DynamicThrottleDirty(object sender, RoutedEventArgs args)
        {
            if (DynamicThrottle.IsChecked.Value)
            {
                config_.DynamicThrottle = true;
            }
            else
            {
                config_.DynamicThrottle = false;
            }
            dirty_ = true;

            CreateConfig();
        }

        private void ReverseMissedLapDirty(object sender, RoutedEventArgs args)
        {
            if (ReverseMissedLap.IsChecked.Value)
            {
                config_.ReverseMissedLapDetection = true;
            }
            else
            {
                config_.ReverseMissedLapDetection = false;
            }
            dirty_ = true;
        }

        /// <summary>
        /// Accepts 1 to MaxLanes lanes and replaces every lane row with a transparent lane of
        /// length 0.0, which discards loaded colors and lengths. It also resets the charts. The
        /// running protocol keeps its old lane count until CreateConfig runs again.
        /// </summary>
        private void MaxDriversDirty(object sender, RoutedEventArgs e)
        {
            if (model_ == null)
            {
                return;
            }
            try
            {
                numLanes_ = MaxDrivers.Value.Value;
                if (numLanes_ > 0 && numLanes_ <= MaxLanes)
                {
                    model_.LaneData.Tables[0].Rows.Clear();
                    for (int lane = 0; lane < numLanes_; ++lane)
                    {
                        model_.LaneData.Tables[0].Rows.Add(new object[] { "Transparent", 0.0 });
                    }
                    SetupThrottleCharts();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The list box shows Phidgets first and then Arduinos (see UpdateInterfaces), so count
        /// walks that combined order. For example, with two Phidgets and one Arduino, index 2 skips
        /// both Phidgets and selects the first Arduino.
        /// </summary>
        private void EditInterface_Click(object sender, RoutedEventArgs e)
        {
            int index = InterfaceListBox.SelectedIndex;
            if (index >= 0)
            {
                int count = 0;
                int typelessIndex = 0;
                typelessIndex = 0;
                foreach (PhidgetConfig device in model_.Phidget)
                {
                    if (count >= index)
                    {
                        ManagePhidget mp = new ManagePhidget(startDir_, device);
                        placementManager_.AddWindow(mp, "SYSSETUP_ManagePhidget", true);
                        mp.ShowDialog();
                        PhidgetConfig adding = mp.Config;
                        if (adding != null)
                        {
                            // The edited values are copied into the existing object, so its
                            // position in the model list does not change.
                            device.Copy(adding);
                            dirty_ = true;
                        }
                        return;
                    }
                    ++count;
                    ++typelessIndex;
                }

                typelessIndex = 0;
                foreach (ArduinoConfig device in model_.Arduino)
                {
                    if (count >= index)
                    {
                        ManageArduino mp = new ManageArduino(startDir_, device, new LaneModel[0]);
                        placementManager_.AddWindow(mp, "SYSSETUP_ManageArduino", true);
                        mp.ShowDialog();
                        ArduinoConfig adding = mp.Config;
                        if (adding != null)
                        {
                            device.Copy(adding);
                            dirty_ = true;
                        }
                        return;
                    }
                    ++count;
                    ++typelessIndex;
                }
            }
        }

        /// <summary>
        /// Opens the setup dialog for the selected device type, seeded with the first existing
        /// config or a new one. A non-null result is appended to the model as another entry, and
        /// the list is refreshed.
        /// </summary>
        private void ConfigureButton_Click(object sender, RoutedEventArgs e)
        {
            if (Phidget.IsChecked.Value)
            {
                PhidgetConfig pConfig;
                if (model_.Phidget.Count > 0)
                {
                    pConfig = model_.Phidget[0];
                }
                else
                {
                    pConfig = new PhidgetConfig("Phidget 1");
                }
                ManagePhidget mp = new ManagePhidget(startDir_, pConfig);
                placementManager_.AddWindow(mp, "SYSSETUP_ManagePhidget", true);
                mp.ShowDialog();
                pConfig = mp.Config;
                if (pConfig != null)
                {
                    model_.Phidget.Add(pConfig);
                    UpdateInterfaces();
                    dirty_ = true;
                }
            }
            else if (Arduino.IsChecked.Value)
            {
                ArduinoConfig aConfig;
                if (model_.Arduino.Count > 0)
                {
                    aConfig = model_.Arduino[0];
                }
                else
                {
                    aConfig = new ArduinoConfig("Arduino 1");
                }
                ManageArduino ma = new ManageArduino(startDir_, aConfig, new LaneModel[0]);
                placementManager_.AddWindow(ma, "SYSSETUP_ManageArduino", true);
                ma.ShowDialog();
                aConfig = ma.Config;
                if (aConfig != null)
                {
                    model_.Arduino.Add(aConfig);
                    UpdateInterfaces();
                    dirty_ = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the list box table from scratch, with Phidgets before Arduinos.
        /// EditInterface_Click and RemoveInterface_Click depend on that order to map a row index to
        /// a device.
        /// </summary>
        private void UpdateInterfaces()
        {
            if (interfaceSet_ == null || model_ == null)
            {
                return;
            }

            // Clearing first keeps the table rows in step with the model lists after an add or
            // remove.
            interfaceSet_.Tables[0].Rows.Clear();

            foreach (PhidgetConfig device in model_.Phidget)
            {
                interfaceSet_.Tables[0].Rows.Add(new object[] { device.name_, device.deviceName_ });
            }

            foreach (ArduinoConfig device in model_.Arduino)
            {
                interfaceSet_.Tables[0].Rows.Add(new object[] { device.name_, device.commPort_ });
            }
        }

        /// <summary>
        /// Finds the device at the selected row using the same combined walk as
        /// EditInterface_Click. typelessIndex is its position within its own list.
        /// </summary>
        private void RemoveInterface_Click(object sender, RoutedEventArgs e)
        {
            int index = InterfaceListBox.SelectedIndex;
            if (index >= 0)
            {
                int count = 0;
                int typelessIndex = 0;
                typelessIndex = 0;
                foreach (PhidgetConfig device in model_.Phidget)
                {
                    if (count >= index)
                    {
                        // Returning right after RemoveAt ends the foreach before it advances over
                        // the changed list.
                        model_.Phidget.RemoveAt(typelessIndex);
                        UpdateInterfaces();
                        dirty_ = true;
                        return;
                    }
                    ++count;
                    ++typelessIndex;
                }

                typelessIndex = 0;
                foreach (ArduinoConfig device in model_.Arduino)
                {
                    if (count >= index)
                    {
                        model_.Arduino.RemoveAt(typelessIndex);
                        UpdateInterfaces();
                        dirty_ = true;
                        return;
                    }
                    ++count;
                    ++typelessIndex;
                }
            }
        }
    }
}
