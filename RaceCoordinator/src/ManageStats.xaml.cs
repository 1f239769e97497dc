/*
 * Lists the stored races with their track names, shows the stat records of the selected race, and
 * lets the user delete one record, all records of one race or every race's records, export one
 * record to an xlsx file through a template, or open editor windows. The race DataSet is loaded
 * once in the constructor, and handlers that act on a selection use RaceListBox.SelectedIndex as a
 * row index into its first table. InitRaceStatsList rebuilds the stats list after each change.
 * Record indices from RaceStatListbox are reused as row indices into a fresh GetRaceStats result,
 * so that query is expected to return records in the same order each time. The template path is
 * written to application settings whenever its text changes.
 */
using System;
using System.IO;
using System.Data;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using System.ServiceModel;

namespace RaceCoordinator
{
    ///
    /// Interaction logic for ManageStats.xaml
    ///    
    public partial class ManageStats : Window 
    {
        private Database db_;
        /// <summary>
        /// Start directory with a trailing backslash, used as the base for loading races and
        /// stripped from browsed template paths.
        /// </summary>
        private string startDir_;
        private WindowPlacementManager placementManager_;
        /// <summary>
        /// Table 0 is the binding source of RaceListBox; InitRaceList adds a TrackData column to
        /// it.
        /// </summary>
        private DataSet availableRacesSet_;

        public ManageStats(Database db, string startDir, WindowPlacementManager placementManager)
        {
            db_ = db;
            // The backslash lets BrowseXLS strip the whole directory prefix, e.g. start "D:\App"
            // becomes "D:\App\", and "D:\App\t.xlsx" is reduced to "t.xlsx".
            startDir_ = startDir + "\\";
            placementManager_ = placementManager;

            InitializeComponent();

            BackgroundImage.Visibility = Visibility.Hidden;
            TemplateFile.Text = LastRaceSetup.Default.XLSTemplateFile;

            // Runs after InitializeComponent because it binds and reads RaceListBox.
            InitRaceList();            
        }

        /// <summary>
        /// Loads all races, then fills the added TrackData column with each race's track name
        /// looked up by TrackId; rows whose lookup fails keep an empty value. The stats list is
        /// refreshed even when GetRaces fails.
        /// </summary>
        private void InitRaceList()
        {
            if(db_.GetRaces(out availableRacesSet_) == true)
            {
                RaceListBox.DataContext = availableRacesSet_;

                // Iterate through the races and build the track description
                availableRacesSet_.Tables[0].Columns.Add("TrackData");
                foreach (DataRow row in availableRacesSet_.Tables[0].Rows)
                {
                    DataSet track;
                    if(db_.GetTrack(Database.RowKeyToLong(row, "TrackId"), out track) == true)
                    {
                        // Only the first row of the track result is used.
                        row["TrackData"] = track.Tables[0].Rows[0]["Name"];
                    }
                }
            }

            // With no race selected this clears the stats list.
            InitRaceStatsList();
        }

        /// <summary>
        /// Builds a new DataSet with one "Stats" table in which every row repeats the selected race
        /// name, followed by five text fields from one stat record, and binds it to
        /// RaceStatListbox. Rows keep the order of GetRaceStats, which is what lets the other
        /// handlers map a listbox index back to a record. No selection or a failed query sets
        /// DataContext to null.
        /// </summary>
        private void InitRaceStatsList()
        {
            int index = RaceListBox.SelectedIndex;
            if(index >= 0)
            {
                // Relies on RaceListBox listing the rows of table 0 in their table order.
                long raceId = Database.RowKeyToLong(availableRacesSet_.Tables[0].Rows[index], "RaceId");
                string raceName = Database.RowKeyToString(availableRacesSet_.Tables[0].Rows[index], "Name");
                DataSet raceStats;
                if (db_.GetRaceStats(raceId, out raceStats) == true)
                {
                    // This combines race data and race stats data
                    DataSet ds = new DataSet();
                    DataTable meta = new DataTable("Stats");
                    meta.Columns.Add("Name", typeof(string));
                    meta.Columns.Add("Date", typeof(string));
                    meta.Columns.Add("EventName", typeof(string));
                    meta.Columns.Add("EventDate", typeof(string));
                    meta.Columns.Add("Winner", typeof(string));
                    meta.Columns.Add("Score", typeof(string));
                    ds.Tables.Add(meta);
                    foreach (DataRow row in raceStats.Tables[0].Rows)
                    {
                        string ename = Database.RowKeyToString(row, "EventName");
                        string edate = Database.RowKeyToString(row, "EventDate");
                        string date = Database.RowKeyToString(row, "Date");
                        string winner = Database.RowKeyToString(row, "Winner");
                        string score = Database.RowKeyToString(row, "Score");
                        meta.Rows.Add(new object[] { raceName, date, ename, edate, winner, score });
                    }
                    RaceStatListbox.DataContext = ds;
                }
                else
                {
                    RaceStatListbox.DataContext = null;
                }
            }
            else
            {
                RaceStatListbox.DataContext = null;
            }
        }

        /// <summary>
        /// A selection that becomes -1 is ignored, so the stats list keeps its last contents.
        /// </summary>
        private void RaceListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = sender as ListBox;
            if (listBox != null)
            {
                int index = listBox.SelectedIndex;
                if (index >= 0)
                {
                    InitRaceStatsList();
                }
            }
        }

        /// <summary>
        /// Deletes only the record selected in RaceStatListbox. The stats are queried again and the
        /// row at the same index supplies the Date and StatFile that identify the record to
        /// DeleteRaceStats.
        /// </summary>
        private void ResetCB(object sender, RoutedEventArgs e)
        {
            int index = RaceStatListbox.SelectedIndex;
            if (index >= 0)
            {
                string question = "Are you sure you want to permanently delete the stats for this race?  Doing so will also remove this race for any seasons currently in progress.";
                MessageBoxResult result = MessageBox.Show(question, "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // The race is the RaceListBox selection whose stats fill RaceStatListbox.
                    long raceId = Database.RowKeyToLong(availableRacesSet_.Tables[0].Rows[RaceListBox.SelectedIndex], "RaceId");
                    DataSet raceStats;
                    if (db_.GetRaceStats(raceId, out raceStats))
                    {
                        DataRow row = raceStats.Tables[0].Rows[index];
                        string date = Database.RowKeyToString(row, "Date");
                        string statFile = Database.RowKeyToString(row, "StatFile");
                        db_.DeleteRaceStats(raceId, date, statFile);
                    }

                    // The list is refreshed even if the re-query failed and nothing was deleted.
                    InitRaceStatsList();
                }
            }
            else
            {
                Forms.MessageBox.Show("Please select race to clear stats for", "Selection Error", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Clears every stat record of the selected race through ResetRaceStats.
        /// </summary>
        private void ResetSelectedCB(object sender, RoutedEventArgs e)
        {
            int index = RaceListBox.SelectedIndex;
            if (index >= 0)
            {
                string question = "Are you sure you want to permanently delete all the stats for this race?  Doing so will also remove this race for any seasons currently in progress.";
                MessageBoxResult result = MessageBox.Show(question, "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    long raceId = Database.RowKeyToLong(availableRacesSet_.Tables[0].Rows[index], "RaceId");
                    db_.ResetRaceStats(raceId);
                    InitRaceStatsList();
                }
            }
            else
            {
                Forms.MessageBox.Show("Please select race to clear stats for", "Selection Error", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Needs no selection; resets the stats of every race row loaded when the window opened.
        /// </summary>
        private void ResetAllCB(object sender, RoutedEventArgs e)
        {
            string question = "Are you sure you want to permanently delete all race stats?  Doing so will also reset any seasons currently in progress.";
            MessageBoxResult result = MessageBox.Show(question, "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // Iterate through every race and reset it's stats
                foreach(DataRow raceRow in availableRacesSet_.Tables[0].Rows)
                {
                    long raceId = Database.RowKeyToLong(raceRow, "RaceId");
                    db_.ResetRaceStats(raceId);
                }

                InitRaceStatsList();
            }
        }

        /// <summary>
        /// Needs both a race and a record selected. It reloads the record's stat file as a Race,
        /// prepares its standings and season, and hands it to Excel.ExportSingleRaceStats with the
        /// template path and the chosen file name.
        /// </summary>
        private void ExportCB(object sender, RoutedEventArgs e)
        {
            int index = RaceStatListbox.SelectedIndex;
            int raceIndex = RaceListBox.SelectedIndex;
            if (index >= 0 && raceIndex >= 0)
            {
                var dlg = new Forms.SaveFileDialog();

                dlg.Filter = "xlsx files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
                dlg.FilterIndex = 1;
                dlg.RestoreDirectory = true;

                DataSet raceStats = RaceStatListbox.DataContext as DataSet;
                // Get race name and date as default file name
                string raceName = Database.RowKeyToString(raceStats.Tables[0].Rows[index], "Name");
                string date = Database.RowKeyToString(raceStats.Tables[0].Rows[index], "Date");
                dlg.FileName = raceName + "-" + date + ".xlsx";
                // Colons are not allowed in Windows file names, e.g. "Sprint-10:30.xlsx" becomes
                // "Sprint-10.30.xlsx".
                dlg.FileName = dlg.FileName.Replace(':', '.');

                if (dlg.ShowDialog() == Forms.DialogResult.OK)
                {
                    Cursor = System.Windows.Input.Cursors.Wait;
                    long raceId = Database.RowKeyToLong(availableRacesSet_.Tables[0].Rows[raceIndex], "RaceId");

                    DataSet raceStatFiles;
                    if (db_.GetRaceStats(raceId, out raceStatFiles))
                    {
                        // The stored StatFile is used as given when it exists, otherwise it is
                        // resolved under the data folder's stats subfolder.
                        string file = Database.RowKeyToString(raceStatFiles.Tables[0].Rows[index], "StatFile");
                        if (File.Exists(file) == false)
                        {
                            file = App.GetDataFolder() + "\\stats\\" + file;
                        }
                        Race loadRace = Race.StartLoad(file, db_, startDir_, null, null, null);
                        // A null result means the file could not be loaded, and a warning names
                        // the resolved path.
                        if (loadRace != null)
                        {
                            // The order is kept: standings are post-processed, then a season is
                            // created, then its current drivers are updated from the race config
                            // and event index; the driver update is skipped when no season exists.
                            loadRace.Standings.PostLoad();  // Needed to update stats
                            loadRace.CreateSeason(true);
                            if (loadRace.GetSeason != null)
                            {
                                loadRace.GetSeason.UpdateCurrentDrivers(loadRace, loadRace.Config.Drivers, loadRace.EventIndex, true);
                            }
                            // Export it
                            Excel.ExportSingleRaceStats(this, startDir_, TemplateFile.Text, loadRace.Config.Track, loadRace, dlg.FileName);
                        }
                        else
                        {
                            Forms.MessageBox.Show("Export failed, could not load race stat file: " + file, "Export Error", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning);
                        }
                    }

                    // When GetRaceStats fails, nothing is exported, no message is shown, and only
                    // the cursor is restored.
                    Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
            else
            {
                Forms.MessageBox.Show("Please select race stats to export", "Selection Error", Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// A null result from the browse dialog leaves the text unchanged; otherwise every
        /// occurrence of the start directory is removed so the path is stored relative to it.
        /// </summary>
        private void BrowseXLS(TextBox text)
        {
            string result = ElementUtils.BrowseImageFile(".", "xlsx file (*.xlsx)|*.xlsx|All files (*.*)|*.*", "Select xlsx file for the template");
            if (result != null)
            {
                result = result.Replace(startDir_, "");
                text.Text = result;
            }
        }

        private void TemplateFileDoublClickCB(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            BrowseXLS(TemplateFile);
        }        

        /// <summary>
        /// Saves settings on every text change, including each keystroke.
        /// </summary>
        private void TemplateFile_TextChanged(object sender, TextChangedEventArgs e)
        {
            LastRaceSetup.Default.XLSTemplateFile = TemplateFile.Text;
            LastRaceSetup.Default.Save();
        }

        /// <summary>
        /// Opens EditRaceStats modally for the selected race, passing the record index, which is -1
        /// when no record is selected. The window is registered with the placement manager under a
        /// fixed key before it is shown.
        /// </summary>
        private void EditCB(object sender, RoutedEventArgs e)
        {
            int index = RaceStatListbox.SelectedIndex;
            int raceIndex = RaceListBox.SelectedIndex;

            if (raceIndex >= 0)
            {
                long raceId = Database.RowKeyToLong(availableRacesSet_.Tables[0].Rows[raceIndex], "RaceId");
                string raceName = Database.RowKeyToString(availableRacesSet_.Tables[0].Rows[raceIndex], "Name");
                EditRaceStats win = new EditRaceStats(db_, startDir_, raceId, raceName, index);
                placementManager_.AddWindow(win, "SYSSETUP_EditRaceStats", true);
                win.ShowDialog();
            }
        }

        /// <summary>
        /// Same as EditCB but opens RaceEditor, which also receives the placement manager.
        /// </summary>
        private void CorrectCB(object sender, RoutedEventArgs e)
        {
            int index = RaceStatListbox.SelectedIndex;
            int raceIndex = RaceListBox.SelectedIndex;

            if (raceIndex >= 0)
            {
                long raceId = Database.RowKeyToLong(availableRacesSet_.Tables[0].Rows[raceIndex], "RaceId");
                RaceEditor win = new RaceEditor(db_, startDir_, placementManager_, raceId, index);
                placementManager_.AddWindow(win, "SYSSETUP_RaceEditor", true);
                win.ShowDialog();
            }
        }
    }
}
