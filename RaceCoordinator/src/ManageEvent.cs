/*
 * Provides a window for building race events: a list of available races, each tagged with its
 * track row, an editable list of the races in the event being composed, and a list of existing
 * events. Selecting an existing event loads its races, driver counts, name and auto-advance time
 * into the editor. The race buttons add, replace, remove or clear rows in the editor. The event
 * buttons write the editor to the database and reload the event list. InitAvailableRaceList must
 * run before InitCurrentRaceList, because the editor table copies the available table's schema.
 * dirty_ tracks unsaved edits so that closing the window can ask for confirmation.
 */
using System;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Data;

namespace RaceCoordinator
{
	/// <summary>
	/// Interaction logic for ManageEvent.xaml
	/// </summary>
	public partial class ManageEvent : Window
	{
        /// <summary>
        /// Database used for every load and write in this window.
        /// </summary>
        Database db_;
        /// <summary>
        /// Races from GetRaces plus an added TrackData column; row i backs item i of
        /// AvailableRaceListBox, which Add and Update rely on when indexing.
        /// </summary>
        DataSet availableRacesSet_;
        /// <summary>
        /// Editor contents: the available schema plus NumDrivers, and rows may repeat a race; this
        /// set is what AddEvent and UpdateEvent receive.
        /// </summary>
        DataSet currentRacesSet_;
        /// <summary>
        /// Existing events; the whole set is replaced on every InitCurrentEventList call.
        /// </summary>
        DataSet currentEventSet_;
        /// <summary>
        /// True after any edit; cleared after a successful save or after an event is loaded into
        /// the editor.
        /// </summary>
        bool dirty_;

		public ManageEvent(Database db, string startDir, int defaultSelection)
		{
			this.InitializeComponent();

            this.BackgroundImage.Visibility = System.Windows.Visibility.Collapsed;

            db_ = db;
            // Must precede InitCurrentRaceList, which clones this set's schema.
            InitAvailableRaceList();
            InitCurrentRaceList();
            // With id 0 the event is chosen by position, defaultSelection.
            InitCurrentEventList(defaultSelection, 0);

            Closing += new CancelEventHandler(HandleWindowClosing);

            NumDrivers.Text = "0";
            // Reset last so that changes made while setting up the window do not count as user
            // edits.
            dirty_ = false;
		}

        /// <summary>
        /// Marks the editor as changed when an input control raises an event routed here.
        /// </summary>
        private void InputDirty(object sender, RoutedEventArgs args)
        {
            dirty_ = true;
        }

        /// <summary>
        /// Prompts only when there are unsaved edits; answering No cancels the close, and Yes or a
        /// clean state lets it proceed.
        /// </summary>
        private void HandleWindowClosing(object sender, CancelEventArgs cArgs)
        {
            if (dirty_)
            {
                string label = "Inputs have been changed. Close without updating/adding the altered event?";
                MessageBoxResult mbResult = MessageBox.Show(label, "Warning",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (mbResult == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Reloads events from the database and picks a selection. A nonzero id selects the row
        /// whose EventId matches and ignores defaultSelection, even when no row matches. Otherwise
        /// defaultSelection is applied only if it lies within the row count.
        /// </summary>
        private void InitCurrentEventList(int defaultSelection, long id)
        {
            if (db_.GetEvents(out currentEventSet_))
            {
                CurrentEventsListBox.DataContext = currentEventSet_;

                if (id != 0)
                {
                    for (int i = 0; i < currentEventSet_.Tables[0].Rows.Count; ++i)
                    {
                        // For example, with events 5, 9 and 12 and id 9, index 1 is selected.
                        long rowId = Database.RowKeyToLong(currentEventSet_.Tables[0].Rows[i], "EventId");
                        if (rowId == id)
                        {
                            CurrentEventsListBox.SelectedIndex = i;
                            return;
                        }
                    }
                    return;
                }

                // ListBox doesn't listen to data changes, so don't need to reload;
                if (defaultSelection >= 0 && defaultSelection < currentEventSet_.Tables[0].Rows.Count)
                {
                    CurrentEventsListBox.SelectedIndex = defaultSelection;
                }
            }
        }

        void InitCurrentRaceList()
        {
            // Clone copies the schema but no rows, so the editor starts empty.
            currentRacesSet_ = availableRacesSet_.Clone();
            // Dropping the key and uniqueness lets the same race appear more than once in one
            // event.
            currentRacesSet_.Tables[0].PrimaryKey = null; // would like to share keys, but can't (and don't need to really)
            currentRacesSet_.Tables[0].Columns["RaceId"].Unique = false;

            // Driver count per event entry; the available table does not have this column.
            currentRacesSet_.Tables[0].Columns.Add("NumDrivers", typeof(Int32));
            CurrentRaceListBox.DataContext = currentRacesSet_;
        }

        void InitAvailableRaceList()
        {
            if (db_.GetRaces(out availableRacesSet_))
            {
                AvailableRaceListBox.DataContext = availableRacesSet_;

                // Holds the track's DataRow so the list can show track details; rows whose
                // GetTrack call fails leave this column empty.
                availableRacesSet_.Tables[0].Columns.Add("TrackData", typeof(DataRow));

                foreach (DataRow row in availableRacesSet_.Tables[0].Rows)
                {
                    DataSet trackData;
                    if (db_.GetTrack(Database.RowKeyToLong(row, "TrackId"), out trackData))
                    {
                        // Only the first row of the track result is kept.
                        row["TrackData"] = trackData.Tables[0].Rows[0];
                    }
                }
            }
        }

        /// <summary>
        /// Appends a copy of the selected available race with the driver count typed in NumDrivers;
        /// with nothing selected it does nothing.
        /// </summary>
        private void AddButton_Click(Object sender, RoutedEventArgs e)
        {
            int availIndex = AvailableRaceListBox.SelectedIndex;

            if (availIndex < 0)
            {
                return;
            }

            int numDrivers;

            try
            {
                // Non-numeric or out-of-range text throws, shows a warning, and adds nothing.
                numDrivers = Convert.ToInt32(NumDrivers.Text);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Num Drivers is not a valid integer", "Parameter Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // AvailableRaceListBox is secretly data bound to availableRacesSet_
            currentRacesSet_.Tables[0].ImportRow(availableRacesSet_.Tables[0].Rows[availIndex]);
            // ImportRow appends, so the last row is the one just imported.
            currentRacesSet_.Tables[0].Rows[currentRacesSet_.Tables[0].Rows.Count - 1]["NumDrivers"] = numDrivers;
            dirty_ = true;
        }

        /// <summary>
        /// Replaces the selected editor row with the selected available race, keeping its position;
        /// both selections and a valid driver count are required.
        /// </summary>
        private void UpdateButton_Click(Object sender, RoutedEventArgs e)
        {
            int availIndex = AvailableRaceListBox.SelectedIndex;
            int currIndex = CurrentRaceListBox.SelectedIndex;

            if (availIndex < 0)
            {
                System.Windows.Forms.MessageBox.Show("You must select an available race to update the event with", "Parameter Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            if (currIndex < 0)
            {
                System.Windows.Forms.MessageBox.Show("You must select a race in the current event to update the event with", "Parameter Error",
                                 System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            int numDrivers;

            try
            {
                numDrivers = Convert.ToInt32(NumDrivers.Text);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Num Drivers is not a valid integer", "Parameter Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            DataRow row = currentRacesSet_.Tables[0].NewRow();
            // The available table has no NumDrivers column, so this array fills only the leading
            // columns, and NumDrivers is set on the next line.
            row.ItemArray = availableRacesSet_.Tables[0].Rows[availIndex].ItemArray;
            row["NumDrivers"] = numDrivers;

            // Inserting before the old row and then removing the shifted original at currIndex+1
            // keeps the position: with A,B,C and currIndex 1, the list becomes A,X,B,C and then
            // A,X,C.
            currentRacesSet_.Tables[0].Rows.InsertAt(row, currIndex);
            currentRacesSet_.Tables[0].Rows.RemoveAt(currIndex + 1);
            dirty_ = true;
        }

        private void RemoveButton_Click(Object sender, RoutedEventArgs e)
        {
            int currIndex = CurrentRaceListBox.SelectedIndex;
            if (currIndex < 0)
            {
                return;
            }

            currentRacesSet_.Tables[0].Rows.RemoveAt(currIndex);
            dirty_ = true;
        }

        private void ResetButton_Click(Object sender, RoutedEventArgs e)
        {
            // Empties every table in the set but keeps the schema, so Add works afterwards.
            currentRacesSet_.Clear();
            dirty_ = true;
        }

        /// <summary>
        /// Saves the editor as a new event after checking for a non-empty name, at least one race,
        /// and a base-10 auto-advance time; the wait cursor is restored on both the success and
        /// failure paths.
        /// </summary>
        private void AddEventButton_Click(Object sender, RoutedEventArgs e)
        {
            if (EventName.Text == null || EventName.Text.Length == 0)
            {
                System.Windows.Forms.MessageBox.Show("Name is not a valid", "Parameter Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            if (currentRacesSet_.Tables[0].Rows.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show("Cannot create an event with no races in it", "Parameter Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            int advanceTime = 0;
            try
            {
                advanceTime = Convert.ToInt32(AutoAdvanceTime.Text, 10);
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Auto Advance Time is not a valid integer.", "Parameter Error",
                                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            this.Cursor = System.Windows.Input.Cursors.Wait;
            long newId;
            if (db_.AddEvent(EventName.Text, advanceTime, currentRacesSet_, out newId) == false)
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                System.Windows.Forms.MessageBox.Show("Cannot create event...  Is the name unique?", "Database Error",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            CurrentEventsListBox.SelectedIndex = currentEventSet_.Tables[0].Rows.Count-1;
            // Passing newId makes the reload select the new event by its EventId; the row-count
            // argument matters only when the id is 0.
            InitCurrentEventList(currentEventSet_.Tables[0].Rows.Count, newId);
            dirty_ = false;
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Overwrites the selected existing event, identified by its EventId, with the editor
        /// contents, using the same validation as AddEventButton_Click.
        /// </summary>
        private void UpdateEventButton_Click(Object sender, RoutedEventArgs e)
        {
            int currIndex = CurrentEventsListBox.SelectedIndex;
            if (currIndex >= 0)
            {
                if (EventName.Text == null || EventName.Text.Length == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Name is not a valid", "Parameter Error",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                if (currentRacesSet_.Tables[0].Rows.Count == 0)
                {
                    System.Windows.Forms.MessageBox.Show("Cannot update an event if it will have no races in it (use Remove)", "Parameter Error",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                int advanceTime = 0;
                try
                {
                    advanceTime = Convert.ToInt32(AutoAdvanceTime.Text, 10);
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("Auto Advance Time is not a valid integer.", "Parameter Error",
                                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                long eid = Database.RowKeyToLong(currentEventSet_.Tables[0].Rows[currIndex], "EventId");
                this.Cursor = System.Windows.Input.Cursors.Wait;
                if (db_.UpdateEvent(eid, EventName.Text, advanceTime, currentRacesSet_) == false)
                {
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                    System.Windows.Forms.MessageBox.Show("Cannot create event...  Is the name unique?", "Database Error",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("No event selected to update", "Parameter Error",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            // Reselects by position, with id 0, after the reload.
            InitCurrentEventList(currIndex, 0);
            dirty_ = false;
            this.Cursor = System.Windows.Input.Cursors.Arrow;
        }

        /// <summary>
        /// Deletes the selected event and reloads the list, selecting the first row if any events
        /// remain.
        /// </summary>
        private void RemoveEventButton_Click(Object sender, RoutedEventArgs e)
        {
            int currIndex = CurrentEventsListBox.SelectedIndex;
            if (currIndex >= 0)
            {
                long id = Database.RowKeyToLong(currentEventSet_.Tables[0].Rows[currIndex], "EventId");
                this.Cursor = System.Windows.Input.Cursors.Wait;
                if (db_.RemoveEvent(id) == false)
                {
                    this.Cursor = System.Windows.Input.Cursors.Arrow;
                    System.Windows.Forms.MessageBox.Show("Cannot remove event...  Does it exist?", "Database Error",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // Index 0 is applied only when at least one event remains.
                InitCurrentEventList(0, 0);
                this.Cursor = System.Windows.Input.Cursors.Arrow;
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Please select an event to remove", "Selection Error",
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Copies the selected entry's driver count into NumDrivers so that a following Update or
        /// Add reuses it; the cast expects NumDrivers to be set, which every row-adding path in
        /// this class does.
        /// </summary>
        private void CurrentRaceListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            int currIndex = CurrentRaceListBox.SelectedIndex;
            if (currIndex >= 0)
            {
                int num = (int)currentRacesSet_.Tables[0].Rows[currIndex]["NumDrivers"];
                NumDrivers.Text = num.ToString();
            }
        }

        /// <summary>
        /// Rebuilds the editor from the selected event: for each race id the event holds, it
        /// fetches the race row, imports it with the event's driver count, and reattaches the track
        /// row.
        /// </summary>
        private void CurrentEventsListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            int evtIndex = CurrentEventsListBox.SelectedIndex;
            if (evtIndex >= 0)
            {
                RaceEventModel reModel = RaceEventModel.CreateRaceEventModel(db_, Database.RowKeyToLong(currentEventSet_.Tables[0].Rows[evtIndex], "EventId"));
                if (reModel != null)
                {
                    // Cleared first so the editor holds only this event's races.
                    currentRacesSet_.Clear();

                    for (int ri = 0; ri < reModel.NumRaces; ++ri)
                    {
                        long raceId = reModel.IDs[ri];
                        DataSet raceData;
                        // Races that GetRace cannot find are skipped, so the editor may hold fewer
                        // rows than NumRaces.
                        if (db_.GetRace(raceId, out raceData))
                        {
                            currentRacesSet_.Tables[0].ImportRow(raceData.Tables[0].Rows[0]);
                            currentRacesSet_.Tables[0].Rows[currentRacesSet_.Tables[0].Rows.Count - 1]["NumDrivers"] = reModel.NumDrivers[ri];

                            DataSet trackData;
                            if (db_.GetTrack(Database.RowKeyToLong(raceData.Tables[0].Rows[0], "TrackId"), out trackData))
                            {
                                // GetRace returns rows without TrackData, so the track is fetched
                                // again here, as InitAvailableRaceList does.
                                currentRacesSet_.Tables[0].Rows[currentRacesSet_.Tables[0].Rows.Count - 1]["TrackData"] = trackData.Tables[0].Rows[0];
                            }
                        }
                    }

                    EventName.Text = reModel.Name;
                    AutoAdvanceTime.Text = reModel.AutoAdvance.ToString();
                    CurrentEventsListBox.ScrollIntoView(CurrentEventsListBox.SelectedItem);
                    // The editor now matches the stored event, so there is nothing unsaved.
                    dirty_ = false;
                }
            }
        }
	}
}
