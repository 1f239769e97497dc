/*
 * Wizard step that builds an event's race list. Races from the Database fill an available list,
 * and the user copies chosen races, each with a driver count, into model_.Races. The available
 * races must be loaded before the current list is created, because that list is cloned from the
 * available set's schema. Button handlers edit model_.Races, clear the inputs and report to the
 * ProceedureDialog, while selection and text handlers only recompute which buttons are enabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZEventAddRace.xaml
    /// </summary>
    public partial class WIZEventAddRace : UserControl, IProceedureComponent
    {        
        public WIZEventAddRace(Database db, EventModel model)
        {
            db_ = db;
            model_ = model;
            InitializeComponent();
            InitAvailableRaceList();
            InitCurrentRaceList();
            ResetControls();
            UpdateButtonState();
            dirty_ = false;
        }

        void InitCurrentRaceList()
        {
            // Clone copies only the schema, including the TrackData column added in
            // InitAvailableRaceList, so the list starts with no rows.
            model_.Races = availableRacesSet_.Clone();
            // Dropping the primary key and RaceId uniqueness lets the same race appear more than
            // once in the list.
            model_.Races.Tables[0].PrimaryKey = null;
            model_.Races.Tables[0].Columns["RaceId"].Unique = false;
            model_.Races.Tables[0].Columns.Add("NumDrivers", typeof(int));      
            CurrentRaceListBox.DataContext = model_.Races;
        }

        void InitAvailableRaceList()
        {
            if (db_.GetRaces(out availableRacesSet_))
            {
                AvailableRaceListBox.DataContext = availableRacesSet_;
                // Each race row receives the first row of its track from GetTrack, stored as a
                // DataRow object. A race whose track lookup fails leaves TrackData unset.
                availableRacesSet_.Tables[0].Columns.Add("TrackData", typeof(DataRow));

                foreach (DataRow row in availableRacesSet_.Tables[0].Rows)
                {
                    DataSet trackData;
                    if (db_.GetTrack(Database.RowKeyToLong(row, "TrackId"), out trackData))
                    {
                        row["TrackData"] = trackData.Tables[0].Rows[0];
                    }
                }
            }
        }

        void ResetControls()
        {
            NumDrivers.Text = "";
            AvailableRaceListBox.SelectedIndex = -1;
            CurrentRaceListBox.SelectedIndex = -1;
        }

        int GetNumDrivers()
        {
            try
            {
                // Any text Convert.ToInt32 rejects yields -1: an empty box, letters or an
                // out-of-range number. Negative numbers come through as typed, so "" gives -1,
                // "-3" gives -3 and "4" gives 4. Callers treat every negative value as invalid and
                // accept 0.
                return Convert.ToInt32(NumDrivers.Text);
            }
            catch
            {
                return -1;
            }
        }

        void UpdateButtonState()
        {
            // Add needs an available race and a non-negative count. Update additionally needs a
            // current race to replace. Remove depends only on a current selection, whatever the
            // count box holds.
            if ((AvailableRaceListBox.SelectedIndex < 0) ||
                (GetNumDrivers() < 0))
            {
                UpdateButton.IsEnabled = false;
                AddButton.IsEnabled = false;
            }
            else
            {
                if (CurrentRaceListBox.SelectedIndex >= 0)
                {
                    UpdateButton.IsEnabled = true;
                }
                else
                {
                    UpdateButton.IsEnabled = false;
                }
                AddButton.IsEnabled = true;
            }

            if (CurrentRaceListBox.SelectedIndex >= 0)
            {
                RemoveButton.IsEnabled = true;
            }
            else
            {
                RemoveButton.IsEnabled = false;
            }
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            int selectIndex = AvailableRaceListBox.SelectedIndex;
            int currentIndex = CurrentRaceListBox.SelectedIndex;
            int numDrivers = GetNumDrivers();
            // The row is created from model_.Races so it has a NumDrivers column, and the
            // available row's values fill the shared columns.
            DataRow row = model_.Races.Tables[0].NewRow();            
            row.ItemArray = availableRacesSet_.Tables[0].Rows[selectIndex].ItemArray;
            row["NumDrivers"] = numDrivers;
            // Inserting at the selected position pushes the old row down one place, which is why
            // it is removed at currentIndex + 1. With currentIndex 2, the new row sits at 2 and
            // the old one is removed from 3, so the race order is kept.
            model_.Races.Tables[0].Rows.InsertAt(row, currentIndex);
            model_.Races.Tables[0].Rows.RemoveAt(currentIndex + 1);
            ResetControls();
            this.dirty_ = true;
            manager_.ComponentDirty(this);
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            int selectIndex = AvailableRaceListBox.SelectedIndex;
            int numDrivers = GetNumDrivers();
            // ImportRow appends a copy at the end of the table, which is why the driver count is
            // then written to the last row.
            model_.Races.Tables[0].ImportRow(availableRacesSet_.Tables[0].Rows[selectIndex]);
            model_.Races.Tables[0].Rows[model_.Races.Tables[0].Rows.Count - 1]["NumDrivers"] = numDrivers;
            ResetControls();
            // Adding can turn IsValid from false to true. Update leaves the row count alone, so it
            // skips this call.
            manager_.ComponentChanged(this);
            
            this.dirty_ = true;
            manager_.ComponentDirty(this);
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            int currentIndex = CurrentRaceListBox.SelectedIndex;
            model_.Races.Tables[0].Rows.RemoveAt(currentIndex);
            ResetControls();

            manager_.ComponentChanged(this);
            this.dirty_ = true;
            manager_.ComponentDirty(this);
        }

        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // Clear empties the rows of every table but keeps the columns, so later adds still
            // work; IsValid becomes false.
            model_.Races.Clear();
            ResetControls();

            manager_.ComponentChanged(this);
            this.dirty_ = true;
            if (manager_ != null)
            {
                manager_.ComponentDirty(this);
            }
        }

        private void CurrentRaceListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int selectIndex = CurrentRaceListBox.SelectedIndex;
            if (selectIndex >= 0)
            {
                // Rows enter model_.Races only through Add or Update, and both set NumDrivers, so
                // the count is available here for editing.
                int numDrivers = (int)model_.Races.Tables[0].Rows[selectIndex]["NumDrivers"];
                NumDrivers.Text = numDrivers.ToString();
            }
            else
            {
                NumDrivers.Text = "";
            }

            UpdateButtonState();
        }

        private void AvailableRaceListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtonState();
        }

        private void NumDrivers_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateButtonState();
        }

        #region IProceedureComponent interface

        public string KeyText
        {
            get { return "Races"; }
        }

        public void Activated()
        {

        }

        public bool IsValid
        {
            get { return (model_.Races != null && model_.Races.Tables[0].Rows.Count > 0); }
        }

        public bool IsDirty
        {
            get { return dirty_; }
            set { dirty_ = value; }
        }

        public void SetManager(ProceedureDialog manager)
        {
            manager_ = manager;
        }

        #endregion

        #region  private variables

        private Database db_;
        private EventModel model_;
        private DataSet availableRacesSet_;
        private ProceedureDialog manager_;
        private bool dirty_;

        #endregion
    }
}
