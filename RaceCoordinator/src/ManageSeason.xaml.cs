/*
 * Runs a WPF window that lists, adds, renames and removes seasons stored through a Database
 * object. The season list is bound to a DataSet that InitSeasonList reloads after each change.
 * Selecting a row loads a Season model and copies its name and drop count into the input controls.
 * A dirty flag, set by InputDirty and cleared after loads and successful saves, makes closing ask
 * for confirmation. Each database action shows a wait cursor and sets the arrow back on both the
 * success and failure paths.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Data;

namespace RaceCoordinator
{
    public partial class ManageSeason : Window
    {
        private Database db_;
        private string startDir_;
        /// <summary>
        /// The handlers treat a list index as an index into the rows of table 0, so the list order
        /// and the row order must stay the same.
        /// </summary>
        private DataSet availableSeasonsSet_;
        private Season seasonModel_;
        /// <summary>
        /// Set true by InputDirty and cleared when a season is loaded or saved; HandleWindowClosing
        /// reads it to decide whether to warn.
        /// </summary>
        private bool dirty_;

        public ManageSeason(Database db, string startDir, int defaultSelection)
        {
            db_ = db;
            startDir_ = startDir;
            seasonModel_ = new Season(db_);
            InitializeComponent();
            BackgroundImage.Visibility = Visibility.Hidden;
            Closing += HandleWindowClosing;
            // An id of 0 means no particular season is sought, so the row at defaultSelection is
            // selected if it exists.
            InitSeasonList(defaultSelection, 0);
            // Reset last, so the window opens clean whatever the initial load and selection did.
            dirty_ = false;
        }

        /// <summary>
        /// Answering No cancels the close; answering Yes, or closing a clean window, lets it go
        /// ahead.
        /// </summary>
        void HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs cArgs)
        {
            if (dirty_)
            {
                string content = "Inputs have been changed. Close without updating/adding the altered season?";
                MessageBoxResult result = System.Windows.MessageBox.Show(content, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.No)
                    cArgs.Cancel = true;
            }
        }

        /// <summary>
        /// Reloads the seasons and picks a selection: a nonzero id selects the row with that
        /// SeasonId, and if no row matches the selection is left alone; otherwise defaultSelection
        /// is used only when it lies within the row count. If GetSeasons returns false, the list's
        /// DataContext is not rebound.
        /// </summary>
        void InitSeasonList(int defaultSelection, Int64 id)
        {
            if (db_.GetSeasons(out availableSeasonsSet_))
            {
                SeasonListBox.DataContext = availableSeasonsSet_;

                if (id != 0)
                {
                    for (int i = 0; i < availableSeasonsSet_.Tables[0].Rows.Count; i++)
                    {
                        Int64 thisId = Database.RowKeyToLong(availableSeasonsSet_.Tables[0].Rows[i], "SeasonId");
                        if (thisId == id)
                        {
                            SeasonListBox.SelectedIndex = i;
                            break;
                        }
                    }
                }
                else
                {
                    if (defaultSelection >= 0 && defaultSelection < availableSeasonsSet_.Tables[0].Rows.Count)
                    {
                        SeasonListBox.SelectedIndex = defaultSelection;
                    }
                }
            }
        }

        void InputDirty(object sender, EventArgs e)
        {
            dirty_ = true;
        }

        /// <summary>
        /// The index becomes -1 when the selection is cleared, for example while the list reloads,
        /// and the inputs then keep their previous values.
        /// </summary>
        void SeasonListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            System.Windows.Controls.ListBox lb = sender as System.Windows.Controls.ListBox;
            if (lb != null)
            {
                int index = lb.SelectedIndex;
                if (index >= 0)
                {
                    Int64 seasonId = Database.RowKeyToLong(availableSeasonsSet_.Tables[0].Rows[index], "SeasonId");
                    seasonModel_ = Season.GetSeason(db_, startDir_, seasonId, false);
                    DropN.Value = seasonModel_.DropN;
                    SeasonName.Text = seasonModel_.Name;
                    SeasonListBox.ScrollIntoView(SeasonListBox.SelectedItem);
                }
            }
            // Cleared even when nothing was loaded, because the inputs now hold saved values or
            // values the user had already left.
            dirty_ = false;
        }

        /// <summary>
        /// Only the name is checked; the drop count is passed on as the control holds it.
        /// </summary>
        bool ValidateSettings()
        {
            if (SeasonName.Text.Length < 1)
            {
                System.Windows.Forms.MessageBox.Show("Season name must be at least one character long",
                                 "Parameter Error",
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        private void AddCB(object sender, RoutedEventArgs e)
        {
            if (ValidateSettings())
            {
                // The wait cursor is set before the database call, and each exit path below sets
                // the arrow again.
                Cursor = System.Windows.Input.Cursors.Wait;

                if (db_.AddSeason(SeasonName.Text, (int)DropN.Value) == false)
                {
                    Cursor = System.Windows.Input.Cursors.Arrow;
                    System.Windows.Forms.MessageBox.Show("Cannot create season...  Is the name unique?",
                                     "Database Error",
                                     MessageBoxButtons.OK,
                                     MessageBoxIcon.Warning);
                    return;
                }
                Int64 seasonId;
                // Looks up the new row's id by name, because AddSeason reports only success; the
                // lookup's return value is ignored.
                db_.GetSeasonId(SeasonName.Text, out seasonId);

                // Points at the last row of the old list; InitSeasonList then selects the row
                // whose id matches the new season.
                SeasonListBox.SelectedIndex = availableSeasonsSet_.Tables[0].Rows.Count - 1;
                InitSeasonList(0, seasonId);
                dirty_ = false;

                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        void UpdateCB(object sender, RoutedEventArgs e)
        {
            // The index is captured before the reload, because InitSeasonList rebinds the list.
            int index = SeasonListBox.SelectedIndex;
            if (index < 0)
            {
                System.Windows.Forms.MessageBox.Show("Please select a season to update",
                                 "Selection Error",
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Warning);
                return;
            }

            if (ValidateSettings())
            {
                Int64 seasonId = Database.RowKeyToLong(availableSeasonsSet_.Tables[0].Rows[index], "SeasonId");
                Cursor = System.Windows.Input.Cursors.Wait;
                if (db_.UpdateSeason(seasonId, SeasonName.Text, (int)DropN.Value) == false)
                {
                    Cursor = System.Windows.Input.Cursors.Arrow;
                    System.Windows.Forms.MessageBox.Show("Cannot update season.  Does it exist?",
                                     "Database Error",
                                     MessageBoxButtons.OK,
                                     MessageBoxIcon.Warning);
                    return;
                }

                SeasonListBox.SelectedIndex = index;
                // Reselects the same list position in the freshly loaded rows.
                InitSeasonList(index, 0);
                dirty_ = false;

                Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Removes without asking for confirmation; after removal the first row, if any, is
        /// selected.
        /// </summary>
        void RemoveCB(object sender, RoutedEventArgs e)
        {
            int index = SeasonListBox.SelectedIndex;
            if (index < 0)
            {
                System.Windows.Forms.MessageBox.Show("Please select a season to remove",
                                 "Selection Error",
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Warning);
                return;
            }

            Int64 seasonId = Database.RowKeyToLong(availableSeasonsSet_.Tables[0].Rows[index], "SeasonId");

            Cursor = System.Windows.Input.Cursors.Wait;
            if (db_.RemoveSeason(seasonId) == false)
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
                System.Windows.Forms.MessageBox.Show("Cannot remove season...  Does it exist?",
                                 "Database Error",
                                 MessageBoxButtons.OK,
                                 MessageBoxIcon.Warning);
                return;
            }

            InitSeasonList(0, 0);

            Cursor = System.Windows.Input.Cursors.Arrow;
        }
    }
}
