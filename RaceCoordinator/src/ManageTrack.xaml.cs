/*
 * Drives a WPF window for editing race tracks held in the database: their name, section count,
 * scale, image, lanes and the timing interfaces attached to them. Picking a row in the track list
 * loads that track's stored values into the controls and into a TrackModel, which then collects
 * edits until Add or Update writes it back through Database. Interface configs live in twelve
 * per-kind lists on the model; every change to them is mirrored into a small Name/Port table shown
 * by the interface list box, and edit and remove map a selected row back to a list entry by
 * counting through the lists in order. In single-track mode a track holds one interface at a time,
 * while otherwise (demux) configs are appended. Two dirty flags track unsaved lane and track edits
 * so closing can warn first, and defining WITH_DIGITAL here keeps this file's calls to the methods
 * marked Conditional on it.
 */
#define WITH_DIGITAL

using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Diagnostics;
using System.Data;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for ManageTrack.xaml
    /// </summary>
    public partial class ManageTrack : Window
    {
        /// <summary>
        /// Source and sink for all track and lane data; every load and save in this window goes
        /// through it, and each call reports success as a bool.
        /// </summary>
        private Database db_;
        /// <summary>
        /// Start directory with a trailing backslash added, used as the base for relative image
        /// paths and passed to every interface dialog.
        /// </summary>
        private String startDir_;
        /// <summary>
        /// Each interface dialog is registered here under a fixed key before it is shown.
        /// </summary>
        private WindowPlacementManager placementManager_;
        /// <summary>
        /// Set when the lane input boxes change; cleared when those values reach the lane table or
        /// when a lane or track is selected. Closing asks before dropping them.
        /// </summary>
        private bool laneDirty_;
        /// <summary>
        /// Set by any edit that makes the working track differ from its database copy; cleared
        /// after a successful add or update and after loading a track.
        /// </summary>
        private bool dirty_;
        /// <summary>
        /// Tracks as returned by the database; row i of its first table is item i of TrackListBox,
        /// and the handlers index it with that list's SelectedIndex.
        /// </summary>
        private DataSet availableTrackSet_;
        /// <summary>
        /// Holds one table, Interfaces, with Name and Port text columns; its rows are rebuilt from
        /// the model lists by UpdateInterfaces and shown in InterfaceListBox.
        /// </summary>
        private DataSet interfaceSet_;
        /// <summary>
        /// Working copy of the track being edited; its lane table and interface lists are what Add
        /// and Update send to the database.
        /// </summary>
        private TrackModel model_;
        /// <summary>
        /// True when a track carries a single interface, so configuring one replaces the rest;
        /// false shows the demux group and lets configs accumulate.
        /// </summary>
        private bool singleTrackOnly_;
        /// <summary>
        /// Running timer whose Time is shown by AccuracyCb; started at the end of the constructor.
        /// </summary>
        private RaceTimer accuracyTimer_;
        /// <summary>
        /// Windows Forms timer that fires AccuracyCb every 500 ms; stopped and disposed when the
        /// window closes.
        /// </summary>
        private System.Windows.Forms.Timer timer_;

        /// <summary>
        /// Tick handler that copies the running timer's current Time into AccuracyLabel as plain
        /// text. A Windows Forms timer ticks on the thread that created it, here the UI thread, so
        /// touching the label directly is allowed.
        /// </summary>
        private void AccuracyCb(object sender, EventArgs e)
        {
            double time = accuracyTimer_.Time;

            AccuracyLabel.Content = time.ToString();
        }

        /// <summary>
        /// Builds the interface table before InitializeComponent and gives the model empty
        /// interface lists, so UpdateInterfaces and ClearConfigurations have valid objects from the
        /// first call. The order of the later calls matters: InitTrackList must fill
        /// availableTrackSet_ before SingleTrack reads its row count, and the dirty flags are reset
        /// after selecting row 0 so that loading the first track isn't counted as a user edit.
        /// </summary>
        public ManageTrack(Database db, string startDir, WindowPlacementManager placementManager, bool singleTrackOnly)
        {
            db_ = db;
            // The backslash lets BrowseImage strip the whole prefix from a chosen path; e.g.
            // startDir\images\oval.png becomes images\oval.png.
            startDir_ = startDir + "\\";
            placementManager_ = placementManager;
            singleTrackOnly_ = singleTrackOnly;

            interfaceSet_ = new DataSet();

            DataTable it = new DataTable("Interfaces");

            it.Columns.Add(new DataColumn("Name", typeof(string)));
            it.Columns.Add(new DataColumn("Port", typeof(string)));

            interfaceSet_.Tables.Add(it);

            this.InitializeComponent();

            // Both groups are taken out of the layout; the accuracy label is still updated on each
            // tick while hidden.
            BackgroundImage.Visibility = Visibility.Collapsed;

            AccuracyGroup.Visibility = Visibility.Collapsed;

            this.Closing += new CancelEventHandler(HandleWindowClosing);

            model_ = new TrackModel(db_, startDir_);
            // Each interface list starts empty so the model never holds a null list;
            // ClearConfigurations and the Accept methods call list members on them without
            // checking.
            model_.ParallelPort = new List<ParallelPortConfig_v2>();
            model_.Trakmate = new List<TrakmateConfig>();
            model_.WebCam = new List<WebCamConfig>();
            model_.GamePort = new List<GamePortPortConfig>();
            model_.SSD = new List<SSDConfig>();
            model_.Carrera = new List<CarreraConfig>();
            model_.DSxxx = new List<DSxxxConfig>();
            model_.Phidget = new List<PhidgetConfig>();
            model_.Scorpius = new List<ScorpiusConfig>();
            model_.Slotmaster = new List<SlotmasterConfig>();
            model_.Titus = new List<TitusConfig>();
            model_.Arduino = new List<ArduinoConfig>();

            // Defaults for a new lane and a new track: zero length, one section and a scale of 64.
            LaneLength.Text = "0.0";

            TrackNumTicks.Text = "1";
            TrackScale.Text = "64";

            // The list boxes bind to these data sets, so rows added or removed later in the same
            // objects show up without rebinding.
            LaneListBox.DataContext = model_.LaneData;
            InterfaceListBox.DataContext = interfaceSet_;

            // With every list still empty this leaves the interface table with no rows.
            UpdateInterfaces();
            ShowDemux();
            InitTrackList();
            SingleTrack();
            InitDigital();

            // Selecting the first item loads that track through TrackListBox_SelectionChanged when
            // that handler is wired to this list.
            TrackListBox.SelectedIndex = 0;

            // Cleared last so that text written above by code, including values a selection load
            // puts into the boxes, doesn't leave the window marked as edited.
            laneDirty_ = false;
            dirty_ = false;

            // Started before accuracyTimer_ exists; the first tick can only run after the
            // constructor has returned and the message loop is running, by which time the field is
            // set.
            timer_ = new System.Windows.Forms.Timer();
            timer_.Interval = 500;
            timer_.Tick += new EventHandler(AccuracyCb);
            timer_.Start();
            this.Closed += delegate { timer_.Stop(); timer_.Dispose(); };

            accuracyTimer_ = new RaceTimer();
            accuracyTimer_.Start();
        }

        /// <summary>
        /// Layout for the lane-based mode: hides the max-drivers group, shows the lane tab and
        /// hides two interface options. The Conditional attribute removes calls to it unless
        /// WITH_ANALOG is defined where the call is made, and this file defines only WITH_DIGITAL.
        /// </summary>
        [Conditional("WITH_ANALOG")]
        private void InitAnalog()
        {
            MaxDriversGroup.IsEnabled = false;
            MaxDriversGroup.Visibility = Visibility.Collapsed;
            LaneTab.IsEnabled = true;
            LaneTab.Visibility = Visibility.Visible;
            SSD.Visibility = Visibility.Collapsed;
            Carrera.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Layout for the driver-count mode: MaxDrivers replaces the lane tab and is filled with
        /// the current lane row count, and several interface options are disabled and collapsed so
        /// they can't be picked. Calls to it stay in this file only because WITH_DIGITAL is defined
        /// at its top.
        /// </summary>
        [Conditional("WITH_DIGITAL")]
        private void InitDigital()
        {
            // No track has been loaded yet when the constructor calls this, so this is the row
            // count of the model's initial lane table.
            MaxDrivers.Text = model_.LaneData.Tables[0].Rows.Count.ToString();
            MaxDrivers.IsEnabled = true;
            MaxDrivers.Visibility = Visibility.Visible;
            LaneTab.IsEnabled = false;
            LaneTab.Visibility = Visibility.Collapsed;
            SerialTrakmate.IsEnabled = false;
            SerialTrakmate.Visibility = Visibility.Collapsed;
            Parallel.IsEnabled = false;
            Parallel.Visibility = Visibility.Collapsed;
            WebCam.IsEnabled = false;
            WebCam.Visibility = Visibility.Collapsed;
            GamePort.IsEnabled = false;
            GamePort.Visibility = Visibility.Collapsed;
            DSxxx.IsEnabled = false;
            DSxxx.Visibility = Visibility.Collapsed;
            Slotmaster.IsEnabled = false;
            Slotmaster.Visibility = Visibility.Collapsed;
            Titus.IsEnabled = false;
            Titus.Visibility = Visibility.Collapsed;

            // In single-track mode one more interface option is removed; demux setups keep it.
            if (singleTrackOnly_)
            {
                Phidget.IsEnabled = false;
                Phidget.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only ever shows the demux group; in single-track mode its visibility is left as the XAML
        /// sets it.
        /// </summary>
        private void ShowDemux()
        {
            if (!singleTrackOnly_)
            {
                DemuxGroup.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// With at least one track in single-track mode the window becomes edit-only: Add and
        /// Remove are hidden (keeping their layout space) and disabled, and the first track is
        /// selected.
        /// </summary>
        private void SingleTrack()
        {
            // availableTrackSet_ must already be filled by InitTrackList; with no tracks the
            // buttons stay, so a first track can still be created.
            if (singleTrackOnly_ && availableTrackSet_.Tables[0].Rows.Count > 0)
            {
                Add.Visibility = Visibility.Hidden;
                Add.IsEnabled = false;

                Remove.Visibility = Visibility.Hidden;
                Remove.IsEnabled = false;

                TrackListBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Asks once per kind of unsaved change, lane edits first. Answering No to either prompt
        /// cancels the close and skips any later prompt; Yes to both lets the window close with the
        /// edits dropped.
        /// </summary>
        private void HandleWindowClosing(object sender, CancelEventArgs cArgs)
        {
            if (laneDirty_)
            {
                string message = "Lane Inputs have been changed. Close without updating/adding the altered lane?";
                MessageBoxResult result = MessageBox.Show(message, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                    return;
                }
            }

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
        }

        /// <summary>
        /// Reloads the track set and rebinds TrackListBox to it; when GetTracks reports failure the
        /// list keeps its previous binding. Callers that need a selection afterwards set
        /// SelectedIndex again.
        /// </summary>
        private void InitTrackList()
        {
            if (db_.GetTracks(out availableTrackSet_))
            {
                TrackListBox.DataContext = availableTrackSet_;
            }
        }

        /// <summary>
        /// Tests both lane color boxes by parsing them with the WPF ColorConverter, which accepts
        /// names such as Red and hex forms such as #FF8000; the brushes built are thrown away, the
        /// parse is the test. Stops at the first bad box and says which one failed.
        /// </summary>
        private bool ValidateLaneColors()
        {
            try
            {
                Color color = (Color)ColorConverter.ConvertFromString(LaneColor.Text);
                SolidColorBrush brush = new SolidColorBrush(color);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Background color is not valid", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return false;
            }

            try
            {
                Color color = (Color)ColorConverter.ConvertFromString(LaneFontColor.Text);
                SolidColorBrush brush = new SolidColorBrush(color);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Font color is not valid", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the lane boxes into the selected lane row. Length is parsed and colors validated
        /// before any cell is touched, so a bad entry leaves the row as it was. Afterwards the lane
        /// edits count as applied while the track now differs from the database.
        /// </summary>
        private void UpdateLane_Click(object sender, RoutedEventArgs e)
        {
            if (LaneListBox.SelectedIndex >= 0)
            {
                double length = 0.0;

                try
                {
                    length = Convert.ToDouble(LaneLength.Text);
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("Length is not a valid double", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                    return;
                }

                if (!ValidateLaneColors())
                {
                    return;
                }

                // The selected index equals the row index because LaneListBox is bound directly to
                // this table.
                model_.LaneData.Tables[0].Rows[LaneListBox.SelectedIndex]["Color"] = LaneColor.Text;
                model_.LaneData.Tables[0].Rows[LaneListBox.SelectedIndex]["FontColor"] = LaneFontColor.Text;
                model_.LaneData.Tables[0].Rows[LaneListBox.SelectedIndex]["Length"] = length;

                laneDirty_ = false;
                dirty_ = true;
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Cannot update lane.  Select a lane first", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Appends a new lane row from the boxes; the object array must stay in the column order
        /// Color, FontColor, Length that every lane insert in this class uses.
        /// </summary>
        private void AddLane_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateLaneColors())
            {
                return;
            }

            try
            {
                // A length that won't parse throws here and is reported by the catch; no row is
                // added in that case.
                model_.LaneData.Tables[0].Rows.Add(new Object[] { LaneColor.Text, LaneFontColor.Text, Convert.ToDouble(LaneLength.Text) });
                
                laneDirty_ = false;
                dirty_ = true;
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Cannot add lane.  Are the length and color correct?", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Deletes the selected lane row; laneDirty_ is left as is, since the lane boxes still hold
        /// whatever was typed.
        /// </summary>
        private void RemoveLane_Click(object sender, RoutedEventArgs e)
        {
            if (LaneListBox.SelectedIndex >= 0)
            {
                model_.LaneData.Tables[0].Rows.RemoveAt(LaneListBox.SelectedIndex);

                dirty_ = true;
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Cannot remove lane.  Select a lane first", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Checks the track-level boxes in order and copies each valid value into the model as it
        /// goes, so an early failure leaves later model fields unchanged while earlier ones already
        /// hold the new text. Returns false after showing the first problem.
        /// </summary>
        private bool ValidateValues()
        {
            if (TrackName.Text.Length < 1)
            {
                System.Windows.Forms.MessageBox.Show("Track name must be at least one character long", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return false;
            }

            model_.Name = TrackName.Text;

            // A checked interface whose first stored config still has serialNumber_ -1 hasn't been
            // through its dialog, so saving is refused; an empty list passes this check.
            if (Phidget.IsChecked.Value && model_.Phidget.Count > 0)
            {
                PhidgetConfig config = model_.Phidget[0];

                if (config.serialNumber_ == -1)
                {
                    System.Windows.Forms.MessageBox.Show("Phidget interface must have an accepted configuration before using it.  Please select 'Configure' to set it up.", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return false;
                }
            }

            try
            {
                model_.NumTicks = Convert.ToInt32(TrackNumTicks.Text);
                // Values below 1 are routed into the same catch as unparsable text, so 0, -3 and
                // 2.5 all give the integer message.
                if (model_.NumTicks < 1) throw new FormatException();
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Invalid Number of sections (looking for an integer >= 1)", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return false;
            }

            try
            {
                // Any parsable double is accepted here, zero and negatives included.
                model_.TrackScale = Convert.ToDouble(TrackScale.Text);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Track scale is not a valid double", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves the working model over the selected database track. The checks run in order: a
        /// track must be selected, the boxes must validate (which also fills the model fields), and
        /// the lane table must be non-empty; only then is the database called.
        /// </summary>
        private void TrackUpdateCB(object sender, RoutedEventArgs e)
        {
            int selIndex = TrackListBox.SelectedIndex;

            if (selIndex < 0)
            {
                System.Windows.Forms.MessageBox.Show("Please select a track to update", "Selection Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return;
            }

            if (!ValidateValues())
            {
                return;
            }

            if (model_.LaneData.Tables[0].Rows.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("You must add at least one lane to the track before updating it", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return;
            }

            // Track rows and list items share indexes, so the selected item's row gives the id to
            // update.
            Int64 trackId = Database.RowKeyToLong(availableTrackSet_.Tables[0].Rows[selIndex], "TrackId");

            // The wait cursor is set back to Arrow on both the failure and the success path.
            Cursor = System.Windows.Input.Cursors.Wait;

            // The model flattens its interface lists into a single string for storage.
            if (!db_.UpdateTrack(trackId, model_.Name, model_.NumTicks, model_.ImageURI, model_.LaneData, model_.TrackScale, model_.GetInterfaceString()))
            {
                Cursor = System.Windows.Input.Cursors.Arrow;

                System.Windows.Forms.MessageBox.Show("Cannot update track.", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return;
            }

            // Reloading rebinds the list; setting SelectedIndex back to selIndex reselects the
            // same position before the flags are cleared.
            InitTrackList();

            TrackListBox.SelectedIndex = selIndex;

            laneDirty_ = false;
            dirty_ = false;

            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Inserts the working model as a new track; unlike update it needs no selection. The
        /// failure text suggests a duplicate name, but any false from AddTrack lands there.
        /// </summary>
        private void TrackAddCB(object sender, RoutedEventArgs e)
        {
            if (!ValidateValues())
            {
                return;
            }

            if (model_.LaneData.Tables[0].Rows.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("You must add at least one lane to the track before adding it to the database", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return;
            }

            Cursor = System.Windows.Input.Cursors.Wait;

            if (!db_.AddTrack(model_.Name, model_.NumTicks, model_.ImageURI, model_.LaneData, model_.TrackScale, model_.GetInterfaceString()))
            {
                Cursor = System.Windows.Input.Cursors.Arrow;

                System.Windows.Forms.MessageBox.Show("Cannot create track.  Is the name unique?", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return;
            }

            InitTrackList();

            // Selects the last row of the reloaded set.
            TrackListBox.SelectedIndex = availableTrackSet_.Tables[0].Rows.Count - 1;

            laneDirty_ = false;
            dirty_ = false;

            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Asks for confirmation before checking the selection, then deletes the selected track by
        /// id. After removal the lane table is emptied and the list reloaded; the name box and
        /// interface lists keep their values until another track is selected.
        /// </summary>
        private void TrackRemoveCB(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Forms.MessageBox.Show("Removing this track will also remove any events/races using it.  Do you want to continue?", "Remove Confirmation", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes)
            {
                return;
            }

            int selIndex = TrackListBox.SelectedIndex;

            if (selIndex < 0)
            {
                System.Windows.Forms.MessageBox.Show("Please select a track to remove", "Selection Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return;
            }

            Int64 trackId = Database.RowKeyToLong(availableTrackSet_.Tables[0].Rows[selIndex], "TrackId");

            Cursor = System.Windows.Input.Cursors.Wait;

            if (!db_.RemoveTrack(trackId))
            {
                Cursor = System.Windows.Input.Cursors.Arrow;

                System.Windows.Forms.MessageBox.Show("Cannot remove track.  Is the database writable?", "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return;
            }

            model_.LaneData.Tables[0].Rows.Clear();

            InitTrackList();

            Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Lets the user pick an image, makes its path relative to startDir_ when it lies under it,
        /// loads it into the given Image control and marks the track dirty. Returns that path, or
        /// null when the picker returns null, in which case nothing changes.
        /// </summary>
        private string BrowseImage(System.Windows.Controls.Image image)
        {
            string fileName;

            fileName = ElementUtils.BrowseImageFile(".", "All files (*.*)|*.*|jpg files (*.jpg)|*.jpg|bmp files (*.bmp)|*.bmp|png files (*.png)|*.png|gif files (*.gif)|*.gif", "Select an image file");

            if (fileName != null)
            {
                // Replace removes every occurrence of the prefix; a file outside startDir_ keeps
                // its full path.
                fileName = fileName.Replace(startDir_, "");

                ImageConverter ic = new ImageConverter();

                // ImageConverter receives a path relative to startDir_, so the working directory
                // is switched there while it loads and then put back.
                string dir = System.IO.Directory.GetCurrentDirectory();
                System.IO.Directory.SetCurrentDirectory(startDir_);

                BitmapFrame bi = (BitmapFrame)ic.Convert(fileName, null, null, null);

                System.IO.Directory.SetCurrentDirectory(dir);

                image.Source = bi;
                dirty_ = true;
            }

            return fileName;
        }

        /// <summary>
        /// Only a successful pick changes model_.ImageURI; a cancelled pick keeps the previous
        /// path.
        /// </summary>
        private void BrowseTrackImageCB(object sender, RoutedEventArgs e)
        {
            string imageURI = BrowseImage(trackImage);

            if (imageURI != null)
            {
                model_.ImageURI = imageURI;
            }
        }

        /// <summary>
        /// Shows the image at a stored path, resolving it against startDir_ the same way
        /// BrowseImage does; a null path clears the control.
        /// </summary>
        private void SetupImage(string imagePath, System.Windows.Controls.Image image)
        {
            if (imagePath != null)
            {
                ImageConverter ic = new ImageConverter();

                string dir = System.IO.Directory.GetCurrentDirectory();
                System.IO.Directory.SetCurrentDirectory(startDir_);

                BitmapFrame bi = (BitmapFrame)ic.Convert(imagePath, null, null, null);

                System.IO.Directory.SetCurrentDirectory(dir);

                image.Source = bi;
            }
            else
            {
                image.Source = null;
            }
        }

        /// <summary>
        /// Loads the selected database track into the window: text boxes, image, interface lists
        /// (replacing the model's lists wholesale), the interface radio choice and the lane table,
        /// then clears both dirty flags so the loaded state counts as saved. A selection of -1 does
        /// nothing.
        /// </summary>
        private void TrackListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox c = sender as ListBox;

            if (c != null)
            {
                int selIndex = c.SelectedIndex;

                if (selIndex >= 0)
                {
                    TrackName.Text = Database.RowKeyToString(availableTrackSet_.Tables[0].Rows[selIndex], "Name");

                    model_.ImageURI = Database.RowKeyToString(availableTrackSet_.Tables[0].Rows[selIndex], "ImageURI");
                    SetupImage(model_.ImageURI, trackImage);
                    TrackNumTicks.Text = Database.RowKeyToLong(availableTrackSet_.Tables[0].Rows[selIndex], "NumTicks").ToString();
                    TrackScale.Text = Database.RowKeyToDouble(availableTrackSet_.Tables[0].Rows[selIndex], "Scale").ToString();

                    List<TrakmateConfig> trak;
                    List<ParallelPortConfig_v2> parallel;
                    List<WebCamConfig> webcam;
                    List<GamePortPortConfig> gameport;
                    List<SSDConfig> ssd;
                    List<DSxxxConfig> dsxxx;
                    List<PhidgetConfig> phidgets;
                    List<ScorpiusConfig> scorpius;
                    List<SlotmasterConfig> slotmaster;
                    List<TitusConfig> titus;
                    List<ArduinoConfig> arduino;
                    List<CarreraConfig> carrera;
                    
                    // Splits this row's stored interface data into one list per kind; the out
                    // arguments follow a different order from the local declarations, so they must
                    // be matched by type.
                    TrackModel.GetInterfaceConfigs(availableTrackSet_.Tables[0].Rows[selIndex], out parallel, out trak, out webcam, out gameport, 
                                                   out ssd, out dsxxx, out phidgets, out scorpius, out slotmaster, out titus, out arduino, out carrera);

                    // Only one radio option can reflect the track, so the first non-empty list in
                    // this fixed order wins; e.g. a track with both a serial and a game-port
                    // config shows the serial option. When every tested list is empty the web-cam
                    // option is checked.
                    if (trak.Count > 0)
                    {
                        SerialTrakmate.IsChecked = true;
                    }
                    else if (parallel.Count > 0)
                    {
                        Parallel.IsChecked = true;
                    }
                    else if (gameport.Count > 0)
                    {
                        GamePort.IsChecked = true;
                    }
                    else if (ssd.Count > 0)
                    {
                        SSD.IsChecked = true;
                    }
                    else if (carrera.Count > 0)
                    {
                        Carrera.IsChecked = true;
                    }
                    else if (dsxxx.Count > 0)
                    {
                        DSxxx.IsChecked = true;
                    }
                    else if (phidgets.Count > 0)
                    {
                        Phidget.IsChecked = true;
                    }
                    else if (scorpius.Count > 0)
                    {
                    }
                    else if (slotmaster.Count > 0)
                    {
                        Slotmaster.IsChecked = true;
                    }
                    else if (titus.Count > 0)
                    {
                        Titus.IsChecked = true;
                    }
                    else if (arduino.Count > 0)
                    {
                        Arduino.IsChecked = true;
                    }
                    else
                    {
                        WebCam.IsChecked = true;
                    }

                    // The model takes the freshly returned lists, dropping any configs it held
                    // before.
                    model_.ParallelPort = parallel;
                    model_.Trakmate = trak;
                    model_.WebCam = webcam;
                    model_.GamePort = gameport;
                    model_.SSD = ssd;
                    model_.Carrera = carrera;
                    model_.DSxxx = dsxxx;
                    model_.Phidget = phidgets;
                    model_.Scorpius = scorpius;
                    model_.Slotmaster = slotmaster;
                    model_.Titus = titus;
                    model_.Arduino = arduino;

                    // Rebuilds the interface table so the list box matches the new lists.
                    UpdateInterfaces();

                    DataSet lanes;
                    // Filled alongside the lane table so model_.Lanes holds the same lanes as
                    // typed LaneModel objects.
                    List<LaneModel> modelLanes = new List<LaneModel>();
                    if (db_.GetLanes(Database.RowKeyToLong(availableTrackSet_.Tables[0].Rows[selIndex], "TrackId"), out lanes))
                    {
                        // Cleared only once GetLanes succeeds, so a failed read leaves the old
                        // lane rows in place.
                        model_.LaneData.Tables[0].Rows.Clear();
                        int count = 0;

                        foreach (DataRow l in lanes.Tables[0].Rows)
                        {
                            string color = Database.RowKeyToString(lanes.Tables[0].Rows[count], "Color");
                            // Default kept when reading FontColor throws, so every loaded lane
                            // still gets a font color.
                            string fontColor = "White";

                            try
                            {
                                fontColor = Database.RowKeyToString(lanes.Tables[0].Rows[count], "FontColor");
                            }
                            catch
                            {
                            }
                            
                            // Length goes in as the raw cell value here, while the LaneModel gets
                            // it converted to double.
                            model_.LaneData.Tables[0].Rows.Add(new Object[] {color, fontColor,
                                                                             lanes.Tables[0].Rows[count]["Length"] } );
                            
                            modelLanes.Add(new LaneModel(color, fontColor, 
                                                         Database.RowKeyToDouble(lanes.Tables[0].Rows[count], "Length")));

                            ++count;
                        }
                    }

                    model_.Lanes = modelLanes.ToArray();

                    // MaxDrivers shows the number of lanes just loaded.
                    MaxDrivers.Text = model_.LaneData.Tables[0].Rows.Count.ToString();

                    dirty_ = false;
                    laneDirty_ = false;
                }
            }
        }

        /// <summary>
        /// Fills the lane boxes from the chosen lane row and clears laneDirty_, since the boxes now
        /// match the table.
        /// </summary>
        private void LaneListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox c = sender as ListBox;

            if (c != null)
            {
                int selIndex = c.SelectedIndex;

                if (selIndex >= 0)
                {
                    LaneColor.Text = Database.RowKeyToString(model_.LaneData.Tables[0].Rows[selIndex], "Color");
                    LaneFontColor.Text = Database.RowKeyToString(model_.LaneData.Tables[0].Rows[selIndex], "FontColor");
                    LaneLength.Text = Database.RowKeyToDouble(model_.LaneData.Tables[0].Rows[selIndex], "Length").ToString();

                    laneDirty_ = false;
                }
            }
        }

        /// <summary>
        /// Any change to a lane input marks lane edits as not yet applied.
        /// </summary>
        private void LaneInputDirty(object sender, RoutedEventArgs args)
        {
            laneDirty_ = true;
        }

        /// <summary>
        /// Any change to a track-level input marks the track as differing from the database.
        /// </summary>
        private void InputDirty(object sender, RoutedEventArgs args)
        {
            dirty_ = true;
        }

        /// <summary>
        /// Empties all twelve interface lists in place; the list objects themselves stay, so
        /// anything holding them sees the change. Does nothing before model_ exists.
        /// </summary>
        private void ClearConfigurations()
        {
            if (model_ != null)
            {
                model_.ParallelPort.Clear();
                model_.Trakmate.Clear();
                model_.WebCam.Clear();
                model_.GamePort.Clear();
                model_.SSD.Clear();
                model_.Carrera.Clear();
                model_.DSxxx.Clear();
                model_.Phidget.Clear();
                model_.Scorpius.Clear();
                model_.Slotmaster.Clear();
                model_.Titus.Clear();
                model_.Arduino.Clear();
            }
        }

        /// <summary>
        /// Single-track half of a pair: each configure action calls both this and
        /// DemuxAcceptParallelConfiguration, and singleTrackOnly_ decides which one acts. Here the
        /// new config replaces every interface of every kind.
        /// </summary>
        private void AcceptParallelConfiguration(ParallelPortConfig_v2 config)
        {
            if (singleTrackOnly_)
            {
                // The config is held by the caller, so clearing the lists first can't lose it even
                // when it came from one of them.
                ClearConfigurations();

                model_.ParallelPort.Add(config);
                UpdateInterfaces();
            }
        }

        /// <summary>
        /// Demux half: appends to the existing list, so a track can gather several configs of one
        /// kind.
        /// </summary>
        private void DemuxAcceptParallelConfiguration(ParallelPortConfig_v2 config)
        {
            if (!singleTrackOnly_)
            {
                model_.ParallelPort.Add(config);
                UpdateInterfaces();
            }
        }

        /// <summary>
        /// Same single/demux split as the parallel pair, applied to the serial list; the remaining
        /// Accept pairs repeat it for their own kinds.
        /// </summary>
        private void AcceptTrakmateConfiguration(TrakmateConfig config)
        {
            if (singleTrackOnly_)
            {
                ClearConfigurations();

                model_.Trakmate.Add(config);
                UpdateInterfaces();
            }
        }

        private void DemuxAcceptTrakmateConfiguration(TrakmateConfig config)
        {
            if (!singleTrackOnly_)
            {
                model_.Trakmate.Add(config);
                UpdateInterfaces();
            }
        }

        private void AcceptGamePortConfiguration(GamePortPortConfig config)
        {
            if (singleTrackOnly_)
            {
                ClearConfigurations();

                model_.GamePort.Add(config);
                UpdateInterfaces();
            }
        }

        private void DemuxAcceptGamePortConfiguration(GamePortPortConfig config)
        {
            if (!singleTrackOnly_)
            {
                model_.GamePort.Add(config);
                UpdateInterfaces();
            }
        }

        private void AcceptSSDConfiguration(SSDConfig config)
        {
            if (singleTrackOnly_)
            {
                ClearConfigurations();

                model_.SSD.Add(config);
                UpdateInterfaces();
            }
        }

        private void DemuxAcceptSSDConfiguration(SSDConfig config)
        {
            if (!singleTrackOnly_)
            {
                model_.SSD.Add(config);
                UpdateInterfaces();
            }
        }

        private void AcceptCarreraConfiguration(CarreraConfig config)
        {
            if (singleTrackOnly_)
            {
                ClearConfigurations();

                model_.Carrera.Add(config);
                UpdateInterfaces();
            }
        }

        private void DemuxAcceptCarreraConfiguration(CarreraConfig config)
        {
            if (!singleTrackOnly_)
            {
                model_.Carrera.Add(config);
                UpdateInterfaces();
            }
        }

        private void AcceptDSxxxConfiguration(DSxxxConfig config)
        {
            if (singleTrackOnly_)
            {
                ClearConfigurations();

                model_.DSxxx.Add(config);
                UpdateInterfaces();
            }
        }

        private void DemuxAcceptDSxxxConfiguration(DSxxxConfig config)
        {
            if (!singleTrackOnly_)
            {
                model_.DSxxx.Add(config);
                UpdateInterfaces();
            }
        }

        private void AcceptPhidgetConfiguration(PhidgetConfig config)
        {
            if (singleTrackOnly_)
            {
                ClearConfigurations();

                model_.Phidget.Add(config);
                UpdateInterfaces();
            }
        }

        private void DemuxAcceptPhidgetConfiguration(PhidgetConfig config)
        {
            if (!singleTrackOnly_)
            {
                model_.Phidget.Add(config);
                UpdateInterfaces();
            }
        }

        private void AcceptSlotmasterConfiguration(SlotmasterConfig config)
        {
            if (singleTrackOnly_)
            {
                ClearConfigurations();

                model_.Slotmaster.Add(config);
                UpdateInterfaces();
            }
        }

        private void DemuxAcceptSlotmasterConfiguration(SlotmasterConfig config)
        {
            if (!singleTrackOnly_)
            {
                model_.Slotmaster.Add(config);
                UpdateInterfaces();
            }
        }

        private void AcceptTitusConfiguration(TitusConfig config)
        {
            if (singleTrackOnly_)
            {
                ClearConfigurations();

                model_.Titus.Add(config);
                UpdateInterfaces();
            }
        }

        private void DemuxAcceptTitusConfiguration(TitusConfig config)
        {
            if (!singleTrackOnly_)
            {
                model_.Titus.Add(config);
                UpdateInterfaces();
            }
        }

        private void AcceptArduinoConfiguration(ArduinoConfig config)
        {
            if (singleTrackOnly_)
            {
                ClearConfigurations();

                model_.Arduino.Add(config);
                UpdateInterfaces();
            }
        }

        private void DemuxAcceptArduinoConfiguration(ArduinoConfig config)
        {
            if (!singleTrackOnly_)
            {
                model_.Arduino.Add(config);
                UpdateInterfaces();
            }
        }

        /// <summary>
        /// In single-track mode web-cam input needs no setup here, so the model is left unchanged
        /// and only a notice is shown.
        /// </summary>
        private void AcceptWebcamConfiguration(WebCamConfig config)
        {
            if (singleTrackOnly_)
            {
                System.Windows.Forms.MessageBox.Show("Web Cam interface does not need configuration within Race Coordinator", "Configuration Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// In demux mode each configure click with the web-cam option adds one more web-cam entry.
        /// </summary>
        private void DemuxAcceptWebcamConfiguration(WebCamConfig config)
        {
            if (!singleTrackOnly_)
            {
                model_.WebCam.Add(config);
                UpdateInterfaces();
            }
        }

        /// <summary>
        /// Opens the setup dialog for whichever interface option is checked, testing them in a
        /// fixed order and falling back to web cam. Each branch edits the first stored config of
        /// that kind, or a new default one, in a modal dialog; a non-null Config is handed to both
        /// Accept methods (only the one matching the mode acts) and marks the track dirty, while
        /// null leaves everything as it was.
        /// </summary>
        private void ConfigureButton_Click(object sender, RoutedEventArgs e)
        {
            if (Parallel.IsChecked.Value)
            {
                ParallelPortConfig_v2 config;
                
                if (model_.ParallelPort.Count > 0)
                {
                    config = model_.ParallelPort[0];
                }
                else
                {
                    config = new ParallelPortConfig_v2("Parallel 1");
                }
                
                // Registered with the placement manager under a fixed key before ShowDialog, which
                // blocks until the dialog closes.
                ManageParellelPort_v2 mpp = new ManageParellelPort_v2(startDir_, config);

                placementManager_.AddWindow(mpp, "SYSSETUP_ManageParallelPort", true);

                mpp.ShowDialog();

                config = mpp.Config;

                if (config != null)
                {
                    DemuxAcceptParallelConfiguration(config);
                    AcceptParallelConfiguration(config);

                    dirty_ = true;
                }
            }
            else if (SerialTrakmate.IsChecked.Value)
            {
                TrakmateConfig config;
                
                if (model_.Trakmate.Count > 0)
                {
                    config = model_.Trakmate[0];
                }
                else
                {
                    config = new TrakmateConfig("Trakmate 1");
                }

                ManageSerialTrakmate mstp = new ManageSerialTrakmate(startDir_, config);

                placementManager_.AddWindow(mstp, "SYSSETUP_ManageSerialTrackmate", true);

                mstp.ShowDialog();
                // Config is read before Dispose, while the dialog object is still intact.
                config = mstp.Config;
                mstp.Dispose();

                if (config != null)
                {
                    DemuxAcceptTrakmateConfiguration(config);
                    AcceptTrakmateConfiguration(config);

                    dirty_ = true;
                }
            }
            else if (GamePort.IsChecked.Value)
            {
                GamePortPortConfig config;
                
                if (model_.GamePort.Count > 0)
                {
                    config = model_.GamePort[0];
                }
                else
                {
                    // Default game-port config built from fixed arguments when none is stored yet.
                    config = new GamePortPortConfig("Game Port 1", -1, 0, 0, 1, 2, 3, -1, -1, -1, -1);
                }

                ManageGamePort mpp = new ManageGamePort(startDir_, config);

                placementManager_.AddWindow(mpp, "SYSSETUP_ManageGamePort", true);

                mpp.ShowDialog();

                config = mpp.Config;

                if (config != null)
                {
                    DemuxAcceptGamePortConfiguration(config);
                    AcceptGamePortConfiguration(config);

                    dirty_ = true;
                }
            }
            else if (SSD.IsChecked.Value)
            {
                SSDConfig config;

                if (model_.SSD.Count > 0)
                {
                    config = model_.SSD[0];
                }
                else
                {
                    config = new SSDConfig("SSD 1");
                }

                ManageSSD mssd = new ManageSSD(startDir_, config);

                placementManager_.AddWindow(mssd, "SYSSETUP_ManageSSD", true);

                mssd.ShowDialog();

                config = mssd.Config;

                if (config != null)
                {
                    DemuxAcceptSSDConfiguration(config);
                    AcceptSSDConfiguration(config);

                    dirty_ = true;
                }
            }
            else if (Carrera.IsChecked.Value)
            {
                CarreraConfig config;

                if (model_.Carrera.Count > 0)
                {
                    config = model_.Carrera[0];
                }
                else
                {
                    config = new CarreraConfig("Carrera 1");
                }

                ManageCarrera mc = new ManageCarrera(startDir_, config);

                placementManager_.AddWindow(mc, "SYSSETUP_ManageCarrera", true);

                mc.ShowDialog();

                config = mc.Config;

                if (config != null)
                {
                    DemuxAcceptCarreraConfiguration(config);
                    AcceptCarreraConfiguration(config);

                    dirty_ = true;
                }
            }
            else if (DSxxx.IsChecked.Value)
            {
                DSxxxConfig config;

                if (model_.DSxxx.Count > 0)
                {
                    config = model_.DSxxx[0];
                }
                else
                {
                    config = new DSxxxConfig("DSxx 1");
                }

                ManageDSxxx mds = new ManageDSxxx(startDir_, config);

                placementManager_.AddWindow(mds, "SYSSETUP_ManageDSxxx", true);

                mds.ShowDialog();

                config = mds.Config;

                if (config != null)
                {
                    DemuxAcceptDSxxxConfiguration(config);
                    AcceptDSxxxConfiguration(config);

                    dirty_ = true;
                }
            }
            else if (Phidget.IsChecked.Value)
            {
                PhidgetConfig config;

                if (model_.Phidget.Count > 0)
                {
                    config = model_.Phidget[0];
                }
                else
                {
                    config = new PhidgetConfig("Phidget 1");
                }

                ManagePhidget mp = new ManagePhidget(startDir_, config);

                placementManager_.AddWindow(mp, "SYSSETUP_ManagePhidget", true);

                mp.ShowDialog();

                config = mp.Config;

                if (config != null)
                {
                    DemuxAcceptPhidgetConfiguration(config);
                    AcceptPhidgetConfiguration(config);

                    dirty_ = true;
                }
            }
            else if (Slotmaster.IsChecked.Value)
            {
                SlotmasterConfig config;

                if (model_.Slotmaster.Count > 0)
                {
                    config = model_.Slotmaster[0];
                }
                else
                {
                    config = new SlotmasterConfig("Slotmaster 1");
                }

                ManageSlotmaster msm = new ManageSlotmaster(startDir_, config);

                placementManager_.AddWindow(msm, "SYSSETUP_ManageSlotmaster", true);

                msm.ShowDialog();

                config = msm.Config;

                if (config != null)
                {
                    DemuxAcceptSlotmasterConfiguration(config);
                    AcceptSlotmasterConfiguration(config);

                    dirty_ = true;
                }
            }
            else if (Titus.IsChecked.Value)
            {
                TitusConfig config;

                if (model_.Titus.Count > 0)
                {
                    config = model_.Titus[0];
                }
                else
                {
                    config = new TitusConfig("Bepfe/Titus 1");
                }

                ManageTitus mt = new ManageTitus(startDir_, config);

                placementManager_.AddWindow(mt, "SYSSETUP_ManageTitus", true);

                mt.ShowDialog();

                config = mt.Config;

                if (config != null)
                {
                    DemuxAcceptTitusConfiguration(config);
                    AcceptTitusConfiguration(config);

                    dirty_ = true;
                }
            }
            else if (Arduino.IsChecked.Value)
            {
                ArduinoConfig config;

                if (model_.Arduino.Count > 0)
                {
                    config = model_.Arduino[0];
                }
                else
                {
                    config = new ArduinoConfig("Arduino 1");
                }

                // This dialog also receives model_.Lanes, which is rebuilt only when a track is
                // selected, so lane edits made since then are not in it.
                ManageArduino ma = new ManageArduino(startDir_, config, model_.Lanes);

                placementManager_.AddWindow(ma, "SYSSETUP_ManageArduino", true);

                ma.ShowDialog();

                config = ma.Config;

                if (config != null)
                {
                    DemuxAcceptArduinoConfiguration(config);
                    AcceptArduinoConfiguration(config);

                    dirty_ = true;
                }
            }
            else
            {
                // The web-cam branch opens no dialog and goes straight to the Accept pair with a
                // new config.
                WebCamConfig config = new WebCamConfig();

                DemuxAcceptWebcamConfiguration(config);
                AcceptWebcamConfiguration(config);
            }
        }

        /// <summary>
        /// In single-track mode replaces all interfaces with one fresh default config of the
        /// checked kind, discarding settings made through Configure, then rebuilds the interface
        /// table and marks the track dirty. In demux mode it returns before changing anything.
        /// </summary>
        private void HandleSaveInterfaces()
        {
            if (!singleTrackOnly_)
            {
                return;
            }

            if (model_ != null)
            {
                // Options are tested in the same order as in ConfigureButton_Click.
                if (Parallel.IsChecked.Value)
                {
                    ParallelPortConfig_v2 config = new ParallelPortConfig_v2("Parallel 1");
                    ClearConfigurations();
                    model_.ParallelPort.Add(config);
                }
                else if (SerialTrakmate.IsChecked.Value)
                {
                    TrakmateConfig config = new TrakmateConfig("Trakmate 1");
                    ClearConfigurations();
                    model_.Trakmate.Add(config);
                }
                else if (GamePort.IsChecked.Value)
                {
                    GamePortPortConfig config = new GamePortPortConfig("GamePort 1", -1, 0, 0, 1, 2, 3, 4, 5, 6, 7);
                    ClearConfigurations();
                    model_.GamePort.Add(config);
                }
                else if (SSD.IsChecked.Value)
                {
                    SSDConfig config = new SSDConfig("SSD 1");
                    ClearConfigurations();
                    model_.SSD.Add(config);
                }
                else if (Carrera.IsChecked.Value)
                {
                    CarreraConfig config = new CarreraConfig("Carrera 1");
                    ClearConfigurations();
                    model_.Carrera.Add(config);
                }
                else if (DSxxx.IsChecked.Value)
                {
                    DSxxxConfig config = new DSxxxConfig("DSxx 1");
                    ClearConfigurations();
                    model_.DSxxx.Add(config);
                }
                else if (Phidget.IsChecked.Value)
                {
                    PhidgetConfig config = new PhidgetConfig("Phidget 1");
                    ClearConfigurations();
                    model_.Phidget.Add(config);
                }
                else if (Slotmaster.IsChecked.Value)
                {
                    SlotmasterConfig config = new SlotmasterConfig("Slotmaster 1");
                    ClearConfigurations();
                    model_.Slotmaster.Add(config);
                }
                else if (Titus.IsChecked.Value)
                {
                    TitusConfig config = new TitusConfig("Bepfe/Titus 1");
                    ClearConfigurations();
                    model_.Titus.Add(config);
                }
                else if (Arduino.IsChecked.Value)
                {
                    ArduinoConfig config = new ArduinoConfig("Arduino 1");
                    ClearConfigurations();
                    model_.Arduino.Add(config);
                }
                else
                {
                    WebCamConfig config = new WebCamConfig();
                    ClearConfigurations();
                    model_.WebCam.Add(config);
                }
            }

            // Runs even when model_ is null; UpdateInterfaces guards that case itself.
            UpdateInterfaces();

            dirty_ = true;
        }

        private void SaveInterface(object sender, RoutedEventArgs e)
        {
            HandleSaveInterfaces();
        }

        /// <summary>
        /// Rebuilds the Interfaces table from scratch, one row per config, walking the twelve lists
        /// in a fixed order. That order defines what each list-box row index means, and
        /// RemoveInterface_Click walks the lists in the same order to map an index back to a
        /// config. The guard covers calls made before the table or the model exists.
        /// </summary>
        private void UpdateInterfaces()
        {
            if (interfaceSet_ == null || model_ == null)
            {
                return;
            }

            // Rows is the live collection, so clearing and adding here update the bound list box
            // directly.
            DataRowCollection rows = interfaceSet_.Tables[0].Rows;

            rows.Clear();

            foreach (ParallelPortConfig_v2 config in model_.ParallelPort)
            {
                // The Port column holds text, so the numeric address is converted with ToString.
                rows.Add(new Object[] { config.name_, config.portAddress_.ToString() });
            }

            foreach (TrakmateConfig config in model_.Trakmate)
            {
                rows.Add(new Object[] { config.Name, config.COMPort });
            }

            foreach (WebCamConfig config in model_.WebCam)
            {
                // Kinds with no port setting show fixed text in the Port column.
                rows.Add(new Object[] { "Web Cam Interface", "Web Cam" });
            }

            foreach (GamePortPortConfig config in model_.GamePort)
            {
                rows.Add(new Object[] { config.name_, "<Insert connected device name here>" });
            }

            foreach (SSDConfig config in model_.SSD)
            {
                rows.Add(new Object[] { config.Name, config.COMPort });
            }

            foreach (CarreraConfig config in model_.Carrera)
            {
                rows.Add(new Object[] { config.Name, config.COMPort });
            }

            foreach (DSxxxConfig config in model_.DSxxx)
            {
                rows.Add(new Object[] { config.Name, config.COMPort });
            }

            foreach (PhidgetConfig config in model_.Phidget)
            {
                rows.Add(new Object[] { config.name_, config.deviceName_ });
            }

            foreach (ScorpiusConfig config in model_.Scorpius)
            {
                rows.Add(new Object[] { config.Name, "Auto Detected" });
            }

            foreach (SlotmasterConfig config in model_.Slotmaster)
            {
                rows.Add(new Object[] { config.name_, "USB Interface" });
            }

            foreach (TitusConfig config in model_.Titus)
            {
                rows.Add(new Object[] { config.Name, config.COMPort });
            }

            foreach (ArduinoConfig config in model_.Arduino)
            {
                rows.Add(new Object[] { config.name_, config.commPort_ });
            }
        }

        /// <summary>
        /// Maps the selected row back to a config by counting entries list by list: index carries
        /// across lists, and the first entry whose running index reaches selIndex is opened in its
        /// dialog. E.g. with two entries in the first list and one in the second, selIndex 2 skips
        /// both first-list entries and opens the second list's entry. A non-null result is copied
        /// into that same config object.
        /// </summary>
        private void EditInterface_Click(object sender, RoutedEventArgs e)
        {
            int selIndex = InterfaceListBox.SelectedIndex;

            if (selIndex < 0)
            {
                return;
            }

            int index = 0;

            foreach (ParallelPortConfig_v2 config in model_.ParallelPort)
            {
                if (index >= selIndex)
                {
                    ManageParellelPort_v2 mpp = new ManageParellelPort_v2(startDir_, config);
                    placementManager_.AddWindow(mpp, "SYSSETUP_ManageParallelPort", true);
                    mpp.ShowDialog();

                    ParallelPortConfig_v2 result = mpp.Config;

                    if (result != null)
                    {
                        // Copy writes into the stored object rather than replacing it, so the list
                        // keeps the same instance at the same position.
                        config.Copy(result);
                        UpdateInterfaces();
                        dirty_ = true;
                    }

                    return;
                }

                ++index;
            }

            foreach (TrakmateConfig config in model_.Trakmate)
            {
                if (index >= selIndex)
                {
                    ManageSerialTrakmate mstp = new ManageSerialTrakmate(startDir_, config);
                    placementManager_.AddWindow(mstp, "SYSSETUP_ManageSerialTrackmate", true);
                    mstp.ShowDialog();

                    TrakmateConfig result = mstp.Config;
                    mstp.Dispose();

                    if (result != null)
                    {
                        config.Copy(result);
                        UpdateInterfaces();
                        dirty_ = true;
                    }

                    return;
                }

                ++index;
            }

            foreach (WebCamConfig config in model_.WebCam)
            {
                if (index >= selIndex)
                {
                    // Web-cam rows are counted but never edited.
                    System.Windows.Forms.MessageBox.Show("Webcamera does not need configuration", "Selection Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                    return;
                }

                ++index;
            }

            foreach (GamePortPortConfig config in model_.GamePort)
            {
                if (index >= selIndex)
                {
                    ManageGamePort mgp = new ManageGamePort(startDir_, config);
                    placementManager_.AddWindow(mgp, "SYSSETUP_ManageGamePort", true);
                    mgp.ShowDialog();

                    GamePortPortConfig result = mgp.Config;

                    if (result != null)
                    {
                        config.Copy(result);
                        dirty_ = true;
                    }

                    return;
                }

                ++index;
            }

            foreach (SSDConfig config in model_.SSD)
            {
                if (index >= selIndex)
                {
                    ManageSSD mssd = new ManageSSD(startDir_, config);
                    placementManager_.AddWindow(mssd, "SYSSETUP_ManageSSD", true);
                    mssd.ShowDialog();

                    SSDConfig result = mssd.Config;

                    if (result != null)
                    {
                        config.Copy(result);
                        dirty_ = true;
                    }

                    return;
                }

                ++index;
            }

            foreach (CarreraConfig config in model_.Carrera)
            {
                if (index >= selIndex)
                {
                    ManageCarrera mc = new ManageCarrera(startDir_, config);
                    placementManager_.AddWindow(mc, "SYSSETUP_ManageCarrera", true);
                    mc.ShowDialog();

                    CarreraConfig result = mc.Config;

                    if (result != null)
                    {
                        config.Copy(result);
                        dirty_ = true;
                    }

                    return;
                }

                ++index;
            }

            foreach (DSxxxConfig config in model_.DSxxx)
            {
                if (index >= selIndex)
                {
                    ManageDSxxx mds = new ManageDSxxx(startDir_, config);
                    placementManager_.AddWindow(mds, "SYSSETUP_ManageDSxxx", true);
                    mds.ShowDialog();

                    DSxxxConfig result = mds.Config;

                    if (result != null)
                    {
                        config.Copy(result);
                        dirty_ = true;
                    }

                    return;
                }

                ++index;
            }

            foreach (PhidgetConfig config in model_.Phidget)
            {
                if (index >= selIndex)
                {
                    ManagePhidget mp = new ManagePhidget(startDir_, config);
                    placementManager_.AddWindow(mp, "SYSSETUP_ManagePhidget", true);
                    mp.ShowDialog();

                    PhidgetConfig result = mp.Config;

                    if (result != null)
                    {
                        config.Copy(result);
                        dirty_ = true;
                    }

                    return;
                }

                ++index;
            }

            foreach (SlotmasterConfig config in model_.Slotmaster)
            {
                if (index >= selIndex)
                {
                    ManageSlotmaster msm = new ManageSlotmaster(startDir_, config);
                    placementManager_.AddWindow(msm, "SYSSETUP_ManageSlotmaster", true);
                    msm.ShowDialog();

                    SlotmasterConfig result = msm.Config;

                    if (result != null)
                    {
                        config.Copy(result);
                        dirty_ = true;
                    }

                    return;
                }

                ++index;
            }

            foreach (TitusConfig config in model_.Titus)
            {
                if (index >= selIndex)
                {
                    ManageTitus mt = new ManageTitus(startDir_, config);
                    placementManager_.AddWindow(mt, "SYSSETUP_ManageTitus", true);
                    mt.ShowDialog();

                    TitusConfig result = mt.Config;

                    if (result != null)
                    {
                        config.Copy(result);
                        dirty_ = true;
                    }

                    return;
                }

                ++index;
            }

            foreach (ArduinoConfig config in model_.Arduino)
            {
                if (index >= selIndex)
                {
                    ManageArduino ma = new ManageArduino(startDir_, config, model_.Lanes);
                    placementManager_.AddWindow(ma, "SYSSETUP_ManageArduino", true);
                    ma.ShowDialog();

                    ArduinoConfig result = ma.Config;

                    if (result != null)
                    {
                        config.Copy(result);
                        dirty_ = true;
                    }

                    return;
                }

                ++index;
            }
        }

        /// <summary>
        /// Removes the config behind the selected row. index counts rows across all lists in
        /// UpdateInterfaces order, while position counts within the current list and restarts at 0
        /// for each one. E.g. with one entry in the first list and two in the second, selIndex 2
        /// passes the first list (index 1), then reaches index 2 at position 1 of the second list
        /// and removes that entry.
        /// </summary>
        private void RemoveInterface_Click(object sender, RoutedEventArgs e)
        {
            int selIndex = InterfaceListBox.SelectedIndex;

            if (selIndex < 0)
            {
                return;
            }

            int index = 0;
            int position = 0;
            // Set before the search, so the track is marked dirty even if no entry matches.
            dirty_ = true;

            foreach (ParallelPortConfig_v2 config in model_.ParallelPort)
            {
                if (index >= selIndex)
                {
                    // Changing the list inside its own foreach works only because the method
                    // returns at once; continuing the loop would throw InvalidOperationException.
                    model_.ParallelPort.RemoveAt(position);
                    UpdateInterfaces();
                    return;
                }

                ++index;
                ++position;
            }

            position = 0;

            foreach (TrakmateConfig config in model_.Trakmate)
            {
                if (index >= selIndex)
                {
                    model_.Trakmate.RemoveAt(position);
                    UpdateInterfaces();
                    return;
                }

                ++index;
                ++position;
            }

            position = 0;

            foreach (WebCamConfig config in model_.WebCam)
            {
                if (index >= selIndex)
                {
                    model_.WebCam.RemoveAt(position);
                    UpdateInterfaces();
                    return;
                }

                ++index;
                ++position;
            }

            position = 0;

            foreach (GamePortPortConfig config in model_.GamePort)
            {
                if (index >= selIndex)
                {
                    model_.GamePort.RemoveAt(position);
                    UpdateInterfaces();
                    return;
                }

                ++index;
                ++position;
            }

            position = 0;

            foreach (SSDConfig config in model_.SSD)
            {
                if (index >= selIndex)
                {
                    model_.SSD.RemoveAt(position);
                    UpdateInterfaces();
                    return;
                }

                ++index;
                ++position;
            }

            position = 0;

            foreach (CarreraConfig config in model_.Carrera)
            {
                if (index >= selIndex)
                {
                    model_.Carrera.RemoveAt(position);
                    UpdateInterfaces();
                    return;
                }

                ++index;
                ++position;
            }

            position = 0;

            foreach (DSxxxConfig config in model_.DSxxx)
            {
                if (index >= selIndex)
                {
                    model_.DSxxx.RemoveAt(position);
                    UpdateInterfaces();
                    return;
                }

                ++index;
                ++position;
            }

            position = 0;

            foreach (PhidgetConfig config in model_.Phidget)
            {
                if (index >= selIndex)
                {
                    model_.Phidget.RemoveAt(position);
                    UpdateInterfaces();
                    return;
                }

                ++index;
                ++position;
            }

            position = 0;

            foreach (ScorpiusConfig config in model_.Scorpius)
            {
                if (index >= selIndex)
                {
                    model_.Scorpius.RemoveAt(position);
                    UpdateInterfaces();
                    return;
                }

                ++index;
                ++position;
            }

            position = 0;

            foreach (SlotmasterConfig config in model_.Slotmaster)
            {
                if (index >= selIndex)
                {
                    model_.Slotmaster.RemoveAt(position);
                    UpdateInterfaces();
                    return;
                }

                ++index;
                ++position;
            }

            position = 0;

            foreach (TitusConfig config in model_.Titus)
            {
                if (index >= selIndex)
                {
                    model_.Titus.RemoveAt(position);
                    UpdateInterfaces();
                    return;
                }

                ++index;
                ++position;
            }

            position = 0;

            foreach (ArduinoConfig config in model_.Arduino)
            {
                if (index >= selIndex)
                {
                    model_.Arduino.RemoveAt(position);
                    UpdateInterfaces();
                    return;
                }

                ++index;
                ++position;
            }
        }

        /// <summary>
        /// Replaces the lane table with MaxDrivers identical rows built from the current lane
        /// boxes; e.g. 4 with Red, White and 0.0 gives four such rows. Zero or a negative count
        /// skips the rebuild, and any exception, such as unparsable text or model_ not yet
        /// existing, is swallowed. A length that won't parse throws after Clear, so the table is
        /// then left empty.
        /// </summary>
        [Conditional("WITH_DIGITAL")]
        private void HandleMaxDriversDirty()
        {
            try
            {
                // Convert.ToInt32 throws on text that isn't an integer; the catch below absorbs
                // it.
                int maxDrivers = Convert.ToInt32(MaxDrivers.Text);

                if (maxDrivers > 0)
                {
                    model_.LaneData.Tables[0].Rows.Clear();

                    for (int i = 0; i < maxDrivers; ++i)
                    {
                        model_.LaneData.Tables[0].Rows.Add(new Object[] { LaneColor.Text, LaneFontColor.Text, Convert.ToDouble(LaneLength.Text) });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Text-changed handler; the call inside is kept only because WITH_DIGITAL is defined in
        /// this file.
        /// </summary>
        private void MaxDriversDirty(object sender, TextChangedEventArgs e)
        {
            HandleMaxDriversDirty();
        }

        /// <summary>
        /// Copies the chosen lane row into the lane boxes using each cell's ToString form and
        /// leaves laneDirty_ untouched. The null checks keep it from running before those box
        /// fields have been assigned.
        /// </summary>
        private void LaneSelectionChangedCB(object sender, SelectionChangedEventArgs e)
        {
            if (LaneColor != null && LaneFontColor != null && LaneLength != null && LaneListBox.SelectedIndex >= 0)
            {
                DataRow row = model_.LaneData.Tables[0].Rows[LaneListBox.SelectedIndex];

                LaneColor.Text = row["Color"].ToString();
                LaneFontColor.Text = row["FontColor"].ToString();
                LaneLength.Text = row["Length"].ToString();
            }
        }

        /// <summary>
        /// Only a confirmed pick overwrites the background color box; the value is still checked by
        /// ValidateLaneColors when a lane is added or updated.
        /// </summary>
        private void BrowseColorCB(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string color = GetColorPickerColor();

            if (color != null)
            {
                LaneColor.Text = color;
            }
        }

        /// <summary>
        /// Only a confirmed pick overwrites the font color box; validation happens later, as for
        /// the background color.
        /// </summary>
        private void BrowseFontColorCB(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string color = GetColorPickerColor();

            if (color != null)
            {
                LaneFontColor.Text = color;
            }
        }

        /// <summary>
        /// Shows the Windows Forms color dialog and returns null on cancel. A named color comes
        /// back by name; otherwise ColorTranslator.ToHtml gives hex text, e.g. #FF8000 for red 255,
        /// green 128, blue 0. ValidateLaneColors accepts both forms.
        /// </summary>
        private string GetColorPickerColor()
        {
            System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog();
            dialog.ShowHelp = true;

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return null;
            }

            if (dialog.Color.IsNamedColor)
            {
                return dialog.Color.Name;
            }

            return System.Drawing.ColorTranslator.ToHtml(dialog.Color);
        }
    }
}
