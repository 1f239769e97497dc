/*
 * Race setup window that lists stored races, loads the selected one into model_ as the window's
 * DataContext, and writes it back through RaceDatabase with the Add, Update and Remove buttons.
 * After every successful database call, model_ is marked unchanged, the list is rebuilt and a row
 * is reselected; the resulting selection change reloads model_ from the database. Unsaved edits
 * are guarded twice: switching races and closing the window both ask before discarding them. The
 * start type radio buttons set a default start interval, except for a Checked event the window
 * marks to be skipped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaceCoordinator
{
    public partial class ExpertRaceSetup : Window
    {
        /// <summary>
        /// Always ends in a backslash, so folder names such as "data\\audio" can be appended
        /// directly.
        /// </summary>
        private string startDir_;
        private DataSet availableRaceSet_ = null;
        private RaceModel model_ = null;
        private TrackModels tracks_ = null;
        /// <summary>
        /// Row index of the race currently loaded into model_. It stays -1 until the first
        /// selection, and while it is -1 no unsaved-changes prompt is shown.
        /// </summary>
        private int selectedRaceIndex_ = -1;

        /// <summary>
        /// Starts true, so the first StartTypeChangedCB call returns without touching
        /// StartInterval. HandleContextChanged sets it again when a newly loaded race has a
        /// different start type.
        /// </summary>
        private bool ignoreStartTypeChange_ = true;

        public ExpertRaceSetup(string startDir, int defaultSelection)
        {
            InitializeComponent();
            RaceType.Items.Add("King of the Hill");
            RaceType.Items.Add("Bracket");
            BreakoutType.Items.Add("Heads-Up");
            BreakoutType.Items.Add("Fixed Index");
            BreakoutType.Items.Add("DYO");
            this.startDir_ = startDir + "\\";

            Closing += new System.ComponentModel.CancelEventHandler(HandleWindowClosing);
            DataContextChanged += new DependencyPropertyChangedEventHandler(HandleContextChanged);
            // Negative selections become 0, the first race.
            if(defaultSelection < 0)
            { defaultSelection = 0; }
            // Races load first; InitTrackList then highlights the track of whichever race ended up
            // in model_.
            InitRaceList(defaultSelection, 0);
            InitTrackList();
        }

        /// <summary>
        /// Runs after model_ already holds the new race, so comparing it with the old context shows
        /// whether the start type is changing. If so, the next StartTypeChangedCB call is skipped
        /// and the stored StartInterval is kept.
        /// </summary>
        private void HandleContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RaceModel oldRace = e.OldValue as RaceModel;
            if (oldRace != null)
            {
                if (oldRace.StartType != model_.StartType)
                {
                    ignoreStartTypeChange_ = true;
                }
            }
        }

        private void HandleWindowClosing(object sender, CancelEventArgs cArgs)
        {
            // Only model_.IsChanged is checked; answering No keeps the window open.
            if (model_.IsChanged)
            {
                if (System.Windows.MessageBox.Show("Inputs have been changed. Close without updating/adding the altered race?",
                    "Warning",
                    MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Highlights the track whose TrackId matches model_.TrackId. If no track matches, the
        /// track list selection is left as it was.
        /// </summary>
        void SelectTrack()
        {
            if (model_ == null || tracks_ == null)
            { return; }
            for (int idx = 0; idx < tracks_.Count; ++idx)
            {
                if(tracks_[idx].TrackId==model_.TrackId)
                {
                    TrackListbox.SelectedIndex = idx;
                    return;
                }
            }
        }

        void InitTrackList()
        {
            tracks_ = TrackModels.GetTracks(startDir_);
            TrackListbox.ItemsSource = tracks_;
            SelectTrack();
        }

        /// <summary>
        /// Rebuilds the race list from the database and picks a row. A nonzero id selects the row
        /// with that id and does nothing more if no row has it; otherwise defaultSelection is used
        /// when it is a valid row index. The selection change handler then loads the race. A
        /// default model is built here only when no row can be chosen, for example with an empty
        /// database.
        /// </summary>
        void InitRaceList(int defaultSelection, int id)
        {
            ArrayList availableRaces = RaceDatabase.INSTANCE.GetRaces();

            availableRaceSet_ = new DataSet();
            // The rows become a single table; the handlers index Tables[0] with
            // RaceListBox.SelectedIndex to find a race id.
            availableRaceSet_.Tables.Add(Database.ConvertRowsToDataTable(availableRaces, RaceDatabase.NAME));
            RaceListBox.DataContext = availableRaceSet_;

            if (id != 0)
            {
                for (int idx=0; idx<availableRaceSet_.Tables[0].Rows.Count; ++idx)
                {
                    if(Database.ObjectToInt(availableRaceSet_.Tables[0].Rows[idx][Database.ID_KEY])==id)
                    {
                        RaceListBox.SelectedIndex = idx;
                        return;
                    }
                }
                return;
            }
            if(defaultSelection>=0 && defaultSelection<availableRaceSet_.Tables[0].Rows.Count)
            {
                RaceListBox.SelectedIndex = defaultSelection;
                return;
            }
            // No usable row, so model_ falls back to a fresh default race and the bindings always
            // have a model.
            model_ = RaceDatabase.GetDefaultModel(null);
            DataContext = model_;
            SetupImages();
            SelectTrack();
        }

        void SetupImages()
        {
        }

        private void BrowseXamlCB(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                // Returns null when the user cancels, leaving the text unchanged.
                String selectedFile = Utils.BrowseXamlFile(startDir_, "data\\xaml");
                if(selectedFile != null)
                {
                    textBox.Text = selectedFile;
                }
            }
        }

        private void RaceListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            if (listBox != null)
            {
                int index=listBox.SelectedIndex;
                if (index >= 0)
                {
                    // Example: with race 2 loaded and edited, clicking race 5 prompts. Choosing No
                    // sets the index back to 2, which raises this handler again with index equal
                    // to selectedRaceIndex_; the early return below stops it from prompting a
                    // second time.
                    if(selectedRaceIndex_ != -1 && model_.IsChanged)
                    {
                        if (selectedRaceIndex_ == index)
                        { return; }
                        if (System.Windows.MessageBox.Show("Inputs have been changed. Discard changed and switch to the new race?",
                            "Warning",
                            MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.No)
                        {
                            listBox.SelectedIndex = selectedRaceIndex_;
                            return;
                        }
                    }
                    selectedRaceIndex_ = index;
                    // The list row only supplies the id; the full race is read fresh from the
                    // database, so discarded edits are dropped.
                    model_ = RaceDatabase.INSTANCE.GetRace(null,
                        Database.ObjectToInt(availableRaceSet_.Tables[0].Rows[index][Database.ID_KEY]));
                    DataContext = model_;
                    SetupImages();
                    SelectTrack();

                    listBox.ScrollIntoView(listBox.SelectedItem);
                }
            }
        }

        private void BrowseImageCB(object sender, System.Windows.RoutedEventArgs e)
        {
        }

        private void BrowseAudioCB(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                String selectedFile = Utils.BrowseWavFile(startDir_, "data\\audio");
                if (selectedFile != null)
                {
                    // The text keeps the name up to and including the last underscore, so
                    // "start_3.wav" becomes "start_". A file without an underscore is ignored.
                    int pos = selectedFile.LastIndexOf('_');
                    if(pos >= 0)
                    {
                      textBox.Text = selectedFile.Substring(0, pos + 1);
                      IAudioCallout.Create(startDir_, selectedFile.Substring(0, pos + 1) + ("0.wav"), true);
                    }
                }
            }
        }

        private void RemoveCB(object sender, System.Windows.RoutedEventArgs e)
        {
            int index = RaceListBox.SelectedIndex;
            if(index < 0)
            {
                System.Windows.Forms.MessageBox.Show("Please select a race to remove", "Selection",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            int id = Database.ObjectToInt(availableRaceSet_.Tables[0].Rows[index][Database.ID_KEY]);
            String errMsg = RaceDatabase.INSTANCE.Remove(id);
            if (errMsg != null)
            {
                System.Windows.Forms.MessageBox.Show("Cannot remove Race [" + errMsg+"]", "Database Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            // Clearing the change flag first keeps the selection change raised by InitRaceList
            // from showing the discard prompt.
            model_.AcceptChanges();
            // Reselects the first race after removal.
            InitRaceList(0,0);
        }

        private void UpdateCB(object sender, System.Windows.RoutedEventArgs e)
        {
            if (RaceListBox.SelectedIndex<0)
            {
                System.Windows.Forms.MessageBox.Show("Please select a race to update", "Selection Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            String errMsg = RaceDatabase.INSTANCE.Update(model_);
            if (errMsg != null)
            {
                System.Windows.Forms.MessageBox.Show("Cannot update race [" + errMsg+"]", "Database Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            model_.AcceptChanges();
            // Reselects the updated race by its id rather than by its old row index.
            InitRaceList(0, model_.RaceId);
        }

        private void AddCB(object sender, System.Windows.RoutedEventArgs e)
        {
            int id = 0;
            // On success, id receives the new race's id, which is then used to select it in the
            // rebuilt list.
            String errMsg = RaceDatabase.INSTANCE.Create(model_, out id);
            if (errMsg != null)
            {
                System.Windows.Forms.MessageBox.Show("Cannot create race [" + errMsg+"]", "Database Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
            model_.AcceptChanges();
            InitRaceList(0, id);
        }

        /// <summary>
        /// Both radio buttons share this handler, and only the one becoming checked raises Checked.
        /// Sportsman sets StartInterval to 0.5 and Pro sets it to 0.4.
        /// </summary>
        private void StartTypeChangedCB(object sender, System.Windows.RoutedEventArgs e)
        {
            if (ignoreStartTypeChange_)
            {
                ignoreStartTypeChange_ = false;
                return;
            }
            if(StartTypeSportsman.IsChecked.Value)
            {
                model_.StartInterval = 0.5;
            }
            else
            {
                model_.StartInterval = 0.4;
            }
        }
    }
}
