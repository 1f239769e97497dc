/*
 * Track setup window that loads the selected track, with its lanes, timing segments (traps) and
 * sensor interface, into model_. It lets the user edit lanes and configure an Arduino interface,
 * and saves through TrackDatabase. Selecting a track snapshots its lanes and segments as lists of
 * hashtables. Closing with unsaved track, lane or segment edits asks first; if the user discards,
 * the lane snapshot is restored. The segment count is not edited directly: SetupSegmentListbox
 * derives it from the interface configuration and lane count, trims or generates traps to match,
 * and runs again whenever the interface is reconfigured.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaceCoordinator
{
    public partial class ExpertTrackSetup : Window
    {
        /// <summary>
        /// Always ends in a backslash; SetupImage also uses it as the working directory for
        /// relative image paths.
        /// </summary>
        private string startDir_;
        private WindowPlacementManager placementManager_;
        private TrackModels tracks_ = null;
        private TrackModel model_ = null;
        /// <summary>
        /// Lane rows as they were when the track was selected; used to undo unsaved lane edits on
        /// close.
        /// </summary>
        private List<Hashtable> origLanes_ = null;
        private List<Hashtable> origSegments_ = null;

        public ExpertTrackSetup(string startDir, WindowPlacementManager placementManager)
        {
            startDir_ = startDir + "\\";
            placementManager_ = placementManager;
            InitializeComponent();
            Closing += new System.ComponentModel.CancelEventHandler(HandleWindowClosing);
            InitTrackList();
        }

        /// <summary>
        /// True if any item in the bound list reports IsChanged. Every item must be a ModelBase, or
        /// the foreach cast throws.
        /// </summary>
        private bool ModelListChanged(System.Collections.IEnumerable modelList)
        {
            foreach(ModelBase model in modelList)
            {
                if(model.IsChanged)
                { return true; }
            }
            return false;
        }

        private void HandleWindowClosing(object sender, CancelEventArgs cArgs)
        {
            if (model_.IsChanged 
                || ModelListChanged(LaneListBox.ItemsSource) 
                || ModelListChanged(SegmentListBox.ItemsSource))
            {
                if (System.Windows.MessageBox.Show("Inputs have been changed. Close without updating/adding the altered track?",
                    "Warning",
                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                    return;
                }
                // Discarding puts the lanes back from the snapshot taken when the track was
                // selected.
                model_.DatabaseLanes = origLanes_;
            }
        }

        void InitTrackList()
        {
            tracks_ = TrackModels.GetTracks(startDir_);
            TrackListBox.ItemsSource = tracks_;
            // Selecting the first track raises TrackListBox_SelectionChanged, which fills model_
            // and the lane and segment lists.
            TrackListBox.SelectedIndex = 0;
        }

        private void AddLane_Click(object sender, RoutedEventArgs e)
        {
            model_.AddLane(LaneModel.Default);
            // Reassigning ItemsSource refreshes the lane list. The new lane is always appended
            // last, and it is selected.
            LaneListBox.ItemsSource = model_.Lanes;
            LaneListBox.SelectedIndex = model_.Lanes.Count-1;
        }

        private void RemoveLane_Click(object sender, RoutedEventArgs e)
        {
            if (LaneListBox.SelectedIndex >= 0)
            {
                model_.RemoveLane(LaneListBox.SelectedIndex);
                LaneListBox.ItemsSource = model_.Lanes;
                return;
            }
            System.Windows.Forms.MessageBox.Show("Cannot remove lane.  Select a lane first", "Parameter Error",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
        }

        private void BrowseColorCB(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog();
                dialog.ShowHelp = true;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Named colours are stored by name; any other colour is stored as an HTML hex
                    // string such as "#1A2B3C".
                    if(dialog.Color.IsNamedColor)
                    {
                        textBox.Text = dialog.Color.Name;
                    }
                    else
                    {
                        String colorStr = System.Drawing.ColorTranslator.ToHtml(dialog.Color);
                        textBox.Text = colorStr;
                    }
                }
            }
        }

        private void TrackUpdateCB(object sender, System.Windows.RoutedEventArgs e)
        {
            if (TrackListBox.SelectedIndex < 0)
            {
                System.Windows.Forms.MessageBox.Show("Please select a track to update", "Selection Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            String errMsg = TrackDatabase.INSTANCE.Update(model_);
            if (errMsg != null)
            {
                System.Windows.Forms.MessageBox.Show("Cannot update track [" + errMsg+"]", "Database Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            // Reloads the track list from storage and selects the first track again before the
            // change flags are cleared.
            InitTrackList();
            model_.AcceptChanges();
        }

        private void TrackAddCB(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void TrackRemoveCB(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void BrowseImageCB(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        /// <summary>
        /// The image converter runs with the current directory set to startDir_, so a relative
        /// imagePath resolves against that folder. The previous directory is restored afterwards. A
        /// null path clears the image.
        /// </summary>
        private void SetupImage(string imagePath, Image image)
        {
            if (imagePath != null)
            {
                ImageConverter converter=new ImageConverter();
                String currentDir=Directory.GetCurrentDirectory();
                Directory.SetCurrentDirectory(startDir_);
                System.Windows.Media.Imaging.BitmapFrame bitMap = (System.Windows.Media.Imaging.BitmapFrame)converter.Convert(imagePath, null, null, null);
                Directory.SetCurrentDirectory(currentDir);
                image.Source = bitMap;
                return;
            }
            image.Source = null;
        }

        private void SetupImages()
        {
        }

        private void TrackListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            if (listBox != null)
            {
                int index=listBox.SelectedIndex;
                if (index >= 0)
                {
                    // Loaded by TrackId from the database rather than taken from the list, so each
                    // selection starts from stored values.
                    model_ = TrackDatabase.INSTANCE.GetTrack(tracks_[index].TrackId, true);
                    DataContext = model_;
                    SetupImages();

                    listBox.ScrollIntoView(listBox.SelectedItem);

                    // The snapshot is taken before the lane list is bound, so it reflects the
                    // stored lanes.
                    origLanes_ = model_.Lanes.ToHashTable();
                    LaneListBox.ItemsSource = model_.Lanes;

                    ArrayList interfaces = model_.Interfaces;
                    // Interface type 0 is treated as Arduino here and in ConfigureButton_Click;
                    // only the first interface is checked.
                    if (interfaces.Count>0 && Database.RowKeyToInt(interfaces[0] as Hashtable,TrackDatabase.INTERFACE_TYPE)==0)
                    {
                        Arduino.IsChecked = true;
                    }
                    else
                    {
                        Arduino.IsChecked = false;
                    }

                    SetupSegmentListbox();
                }
            }
        }

        /// <summary>
        /// Asks the communication layer how many segments the current interfaces and lane count
        /// provide. It then removes traps from the end, or appends new ones, until the counts
        /// match. New traps split the first lane's length evenly: with numSeg 3 and a length of
        /// 400, they are labelled "1 / 4 mile" to "3 / 4 mile" with lengths 100, 200 and 300.
        /// Appending needs at least one lane.
        /// </summary>
        private void SetupSegmentListbox()
        {
            int numSeg = RaceCoordinator.Protocols.CommunicationListDelegate.Init(null, model_.Interfaces, model_.Lanes.Count, model_.Traps.Count+1, false).GetNumSegments();
            while(model_.Traps.Count>numSeg)
            {
                model_.RemoveTrap(model_.Traps.Count-1);
            }
            while (model_.Traps.Count < numSeg)
            {
                TrapModel trapModel = TrapModel.InitTrap(TrapModel.Default);
                trapModel.Label = (model_.Traps.Count + 1).ToString() + " / " + (numSeg + 1).ToString() + " mile";
                trapModel.Length = model_.Lanes[0].Length / (numSeg + 1) * (model_.Traps.Count+1);
                model_.AddTrap(trapModel.ToHashtable());
            }
            // The segment snapshot is taken after the adjustment, so generated traps count as the
            // starting state.
            origSegments_ = model_.Traps.ToHashTable();
            SegmentListBox.ItemsSource = model_.Traps;
        }

        /// <summary>
        /// Does nothing when the track has no interface. With Arduino checked, the dialog opens on
        /// the stored settings if the first interface is already type 0, and on defaults otherwise.
        /// </summary>
        private void ConfigureButton_Click(object sender, RoutedEventArgs e)
        {
            ArrayList interfaces = model_.Interfaces;
            if (interfaces.Count > 0)
            {
                bool modified = false;
                Hashtable ht = interfaces[0] as Hashtable;
                if (Arduino.IsChecked.Value)
                {
                    RaceCoordinator.Protocols.ArduinoModel arduino = RaceCoordinator.Protocols.ArduinoModel.Init(RaceCoordinator.Protocols.ArduinoModel.Default);
                    if (Database.RowKeyToInt(ht, TrackDatabase.INTERFACE_TYPE) == 0)
                    {
                        arduino = RaceCoordinator.Protocols.ArduinoModel.Init(ht);
                    }
                    RaceCoordinator.Protocols.ArduinoSetup arduinoSetup = new RaceCoordinator.Protocols.ArduinoSetup(startDir_, arduino);
                    // Registers the dialog with the placement manager under a fixed key before it
                    // is shown.
                    placementManager_.AddWindow(arduinoSetup, "SYSSETUP_ArduinoSetup", true);
                    arduinoSetup.ShowDialog();
                    arduino = arduinoSetup.Model;
                    // A null model from the dialog means there is nothing to save. Otherwise the
                    // new settings replace every interface on the track, and the segments are
                    // recomputed for them.
                    if (arduino != null)
                    {
                        modified = true;
                        model_.Interfaces.Clear();
                        model_.AddInterface( arduino.ToHashtable());
                    }
                }
                if(modified)
                {
                    SetupSegmentListbox();
                }
            }
        }

        private void UpdateInterfaces()
        {
        }

        private void EditInterface_Click(object sender, RoutedEventArgs e)
        {
        }

        private void RemoveInterface_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
