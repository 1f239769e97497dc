/*
 * Shows a race's overall lap record, per-lane record laps and per-lane best laps, and lets the
 * user change how many laps on the selected lane are marked rejected. It runs in one of two modes.
 * In database mode, the first constructor lists the race's stat entries from the database, and
 * selecting one loads that race from its stat file and resolves its track. In single-race mode,
 * the second constructor takes an in-memory Race and never saves. Rejecting a lap marks the lap
 * matching the lane best, and un-rejecting clears the slowest rejected lap. In database mode the
 * stat file is then saved and records may be rebuilt from every stat file of the race.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RaceCoordinator
{
    /// <summary>
    /// Displays and allows editing of race statistics and lap records.
    /// </summary>
    public partial class EditRaceStats : System.Windows.Window
    {
        /// <summary>
        /// db_, startDir_ and raceId_ are assigned only by the database-mode constructor, so they
        /// stay unset in single-race mode.
        /// </summary>
        private Database db_;
        private string startDir_;
        private long raceId_;
        private string? raceName_;
        private Race? race_;
        /// <summary>
        /// A non-null value marks single-race mode: the overall record shows "--", and neither
        /// saving nor FindNewRecords runs.
        /// </summary>
        private Race? singleRace_;
        /// <summary>
        /// Path of the stat file behind race_, set by InitRaceRecords; NumRejectedDirty saves to it
        /// and FindNewRecords reloads race_ from it.
        /// </summary>
        private string? statFile_;
        /// <summary>
        /// Supplies the lane count and lane colours, so it must be set before SetupRecords runs.
        /// </summary>
        private TrackModel? track_;

        public EditRaceStats(Database db, string startDir, long raceId, string raceName, int statIndex)
        {
            db_ = db;
            startDir_ = startDir;
            raceId_ = raceId;
            raceName_ = raceName;
            InitializeComponent();
            BackgroundImage.Visibility = Visibility.Collapsed;
            LaneRecordLabel.Content = "ID Records";
            LaneBestsLabel.Content = "ID Bests";
            RecordTitle.Text = "Overall Race Record Lap: " + raceName_;
            // race_ and track_ stay null here; records are filled only once InitRaceRecords runs
            // for a selected stat entry.
            InitRaceStatsList(statIndex);
        }

        public EditRaceStats(Race singleRace)
        {
            singleRace_ = singleRace;
            // race_ and singleRace_ refer to the same object, so rejection changes act directly on
            // the caller's Race.
            race_ = singleRace_;
            raceName_ = singleRace_.Config.RaceName;
            track_ = race_.Config.Track;
            InitializeComponent();
            BackgroundImage.Visibility = Visibility.Collapsed;
            LaneRecordLabel.Content = "ID Records";
            LaneBestsLabel.Content = "ID Bests";
            OverallGroup.Visibility = Visibility.Collapsed;
            RecordTitle.Text = "Overall Race Record Lap: " + raceName_;
            SetupRecords();
            // Selecting the first lane lets LaneBestListBox_SelectionChanged show that lane's
            // reject count.
            LaneBestListBox.SelectedIndex = 0;
            BestTitle.Text = "Race Bests: " + race_.RaceDate;
        }

        private void InitRaceStatsList(int statIndex)
        {
            // On failure the list is unbound, leaving nothing to select.
            if (db_.GetRaceStats(raceId_, out DataSet statsDs))
            {
                DataSet rungroupsDs = new DataSet();
                DataTable rungroupsTable = new DataTable("Stats");
                rungroupsTable.Columns.Add("Name", typeof(string));
                rungroupsTable.Columns.Add("Date", typeof(string));
                rungroupsTable.Columns.Add("EventName", typeof(string));
                rungroupsTable.Columns.Add("EventDate", typeof(string));
                rungroupsTable.Columns.Add("Winner", typeof(string));
                rungroupsTable.Columns.Add("Score", typeof(string));
                rungroupsDs.Tables.Add(rungroupsTable);

                // Rows are added in the order GetRaceStats returns them, and InitRaceRecords later
                // indexes a fresh query by the list position, so both calls must return the same
                // order.
                foreach (DataRow row in statsDs.Tables[0].Rows)
                {
                    string eventName = Database.RowKeyToString(row, "EventName");
                    string eventDate = Database.RowKeyToString(row, "EventDate");
                    string date = Database.RowKeyToString(row, "Date");
                    string winner = Database.RowKeyToString(row, "Winner");
                    string score = Database.RowKeyToString(row, "Score");
                    // The Name column holds raceName_ for every row, since all entries belong to
                    // one race.
                    rungroupsTable.Rows.Add(new object[] { raceName_, date, eventName, eventDate, winner, score });
                }

                RaceStatListbox.DataContext = rungroupsDs;

                // A caller-supplied index wins; otherwise the first entry is selected when any
                // exist, and an empty result leaves nothing selected.
                if (statIndex >= 0)
                {
                    RaceStatListbox.SelectedIndex = statIndex;
                }
                else if (statsDs.Tables[0].Rows.Count > 0)
                {
                    RaceStatListbox.SelectedIndex = 0;
                }
            }
            else
            {
                RaceStatListbox.DataContext = null;
            }
        }

        private void SetupRecords()
        {
            // The race-wide record is shown only in database mode; a single race always shows
            // "--".
            if (race_.RecordLap != null && singleRace_ == null)
            {
                RaceRecordName.Text = race_.RecordLap.Name;
                RaceRecordNickname.Text = race_.RecordLap.Nickname;
                // Times are rounded to three places for display, for example 12.34567 becomes
                // "12.346".
                RaceRecordTime.Text = Math.Round(race_.RecordLap.Value, 3).ToString();
            }
            else
            {
                RaceRecordName.Text = "--";
                RaceRecordNickname.Text = "--";
                RaceRecordTime.Text = "--";
            }

            DataSet recordsDs = new DataSet();
            DataTable recordsTable = new DataTable("Stats");
            recordsTable.Columns.Add("Name", typeof(string));
            recordsTable.Columns.Add("Nickname", typeof(string));
            recordsTable.Columns.Add("RecordTime", typeof(string));
            recordsTable.Columns.Add("Color", typeof(string));
            recordsDs.Tables.Add(recordsTable);

            int i = 0;
            // Lane records are skipped entirely in single-race mode, so that list is only the
            // padded "--" rows.
            if (singleRace_ == null && race_.RecordLaneLaps != null)
            {
                foreach (RaceOveralRecordHolder holder in race_.RecordLaneLaps)
                {
                    string color = "Transparent";
                    // A holder beyond the track's lane count is still listed but drawn
                    // Transparent. With 4 lanes and 6 holders, rows 4 and 5 get no lane colour.
                    if (track_.Lanes.Length > i)
                    {
                        color = track_.Lanes[i].Color;
                    }
                    if (holder != null)
                    {
                        recordsTable.Rows.Add(new object[] { holder.Name, holder.Nickname, Math.Round(holder.Value, 3).ToString(), color });
                    }
                    else
                    {
                        recordsTable.Rows.Add(new object[] { "--", "--", "--", color });
                    }
                    i++;
                }
            }
            // Pad remaining lanes if needed
            while (i < track_.Lanes.Length)
            {
                recordsTable.Rows.Add(new object[] { "--", "--", "--", track_.Lanes[i].Color });
                i++;
            }
            LaneRecordListBox.DataContext = recordsDs;

            if (race_.BestLap != null)
            {
                BestName.Text = race_.BestLap.Name;
                BestNickname.Text = race_.BestLap.Nickname;
                BestTime.Text = Math.Round(race_.BestLap.Value, 3).ToString();
            }
            else
            {
                BestName.Text = "--";
                BestNickname.Text = "--";
                BestTime.Text = "--";
            }

            recordsDs = new DataSet();
            recordsTable = new DataTable("Stats");
            recordsTable.Columns.Add("Name", typeof(string));
            recordsTable.Columns.Add("Nickname", typeof(string));
            recordsTable.Columns.Add("RecordTime", typeof(string));
            recordsTable.Columns.Add("Color", typeof(string));
            recordsDs.Tables.Add(recordsTable);

            i = 0;
            // Lane bests are filled in both modes, using the same colour and padding rules as the
            // lane records.
            if (race_.BestLaneLaps != null)
            {
                foreach (RaceOveralRecordHolder holder in race_.BestLaneLaps)
                {
                    string color = "Transparent";
                    if (track_.Lanes.Length > i)
                    {
                        color = track_.Lanes[i].Color;
                    }
                    if (holder != null)
                    {
                        recordsTable.Rows.Add(new object[] { holder.Name, holder.Nickname, Math.Round(holder.Value, 3).ToString(), color });
                    }
                    else
                    {
                        recordsTable.Rows.Add(new object[] { "--", "--", "--", color });
                    }
                    i++;
                }
            }
            while (i < track_.Lanes.Length)
            {
                recordsTable.Rows.Add(new object[] { "--", "--", "--", track_.Lanes[i].Color });
                i++;
            }
            LaneBestListBox.DataContext = recordsDs;
        }

        private void InitRaceRecords(int statIndex)
        {
            if (db_.GetRaceStats(raceId_, out DataSet statsDs))
            {
                // statIndex is the list position, used as a row index into a fresh copy of the
                // stats query.
                statFile_ = Database.RowKeyToString(statsDs.Tables[0].Rows[statIndex], "StatFile");
                // A stored path that does not exist as given is treated as a name under the data
                // folder's stats subfolder.
                if (!File.Exists(statFile_))
                {
                    statFile_ = App.GetDataFolder() + "\\stats\\" + statFile_;
                }

                race_ = Race.StartLoad(statFile_, db_, startDir_, null, null, null);
                // If loading yields null or the race row is missing, the displayed lists are left
                // as they were.
                if (race_ != null && db_.GetRace(raceId_, out DataSet raceDs))
                {
                    DataTable racesTable = raceDs.Tables["Races"];
                    // The track comes from the first Races row, so lane colours follow the race's
                    // configured track.
                    DataRow row = racesTable.Rows[0];
                    long trackId = Database.RowKeyToLong(row, "TrackId");
                    track_ = TrackModel.GetTrack(db_, startDir_, trackId);
                    SetupRecords();
                    LaneBestListBox.SelectedIndex = 0;
                    BestTitle.Text = "Race Bests: " + race_.RaceDate;
                }
            }
        }

        private void RaceStatListbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index -1 (no selection) is ignored, so clearing the list loads nothing.
            if (RaceStatListbox.SelectedIndex >= 0)
            {
                InitRaceRecords(RaceStatListbox.SelectedIndex);
            }
        }

        private int GetNumRejected(int laneNumber)
        {
            int num = 0;
            // A negative lane returns 0 without touching race_, which matters when no lane is
            // selected.
            if (laneNumber >= 0)
            {
                foreach (HeatModel heat in race_.Config.Heats)
                {
                    // Heats with no driver at this lane, or with no reject list, add nothing. For
                    // example, reject flags [F,T,T] in one heat and [T] in another give 3.
                    if (heat.Drivers.Length > laneNumber && heat.Drivers[laneNumber].StatRejectLaps != null)
                    {
                        for (int lap = 0; lap < heat.Drivers[laneNumber].StatRejectLaps.Count; lap++)
                        {
                            if (heat.Drivers[laneNumber].StatRejectLaps[lap])
                            {
                                num++;
                            }
                        }
                    }
                }
            }
            return num;
        }

        private bool FindWorstRejected(int lane)
        {
            double worstRejectedLapTime = 0;
            HeatModel? heat2Fix = null;
            int lap2Fix = -1;

            // Heats and laps are scanned from last to first, and a strictly greater time is needed
            // to replace the candidate, so among equal times the latest heat and lap wins. For
            // example, rejected 5.2 in heat 0 and 6.1 in heat 2 clears the 6.1 lap.
            for (int i = race_.Config.Heats.Count - 1; i >= 0; i--)
            {
                HeatModel tempHeat = race_.Config.Heats[i];
                // The lap loop indexes StatRejectLaps up to RawNumLaps, so the list is expected to
                // be at least that long.
                if (tempHeat.Drivers.Length <= lane || tempHeat.Drivers[lane].StatRejectLaps == null)
                {
                    continue;
                }
                for (int j = tempHeat.Drivers[lane].RawNumLaps - 1; j >= 0; j--)
                {
                    if (tempHeat.Drivers[lane].StatRejectLaps[j])
                    {
                        double lapTime = tempHeat.Drivers[lane].LapTime(j);
                        if (worstRejectedLapTime <= 0 || lapTime > worstRejectedLapTime)
                        {
                            worstRejectedLapTime = lapTime;
                            heat2Fix = tempHeat;
                            lap2Fix = j;
                        }
                    }
                }
            }

            // A zero result means no rejected lap with a positive time was found, and nothing
            // changes.
            if (worstRejectedLapTime > 0)
            {
                heat2Fix.Drivers[lane].StatRejectLaps[lap2Fix] = false;
                // race_.SetupRecords recomputes the race's records from the new flags before the
                // window rebuilds its lists from them.
                race_.SetupRecords();
                SetupRecords();
                return true;
            }
            return false;
        }

        private bool FindRecordHolder(RaceOveralRecordHolder holder, int lane)
        {
            if (holder != null)
            {
                foreach (HeatModel heat in race_.Config.Heats)
                {
                    // Every heat is expected to have a driver at this lane with DriftLaps and
                    // StatRejectLaps covering RawNumLaps.
                    for (int lap = 0; lap < heat.Drivers[lane].RawNumLaps; lap++)
                    {
                        // Times are compared exactly, so only a lap whose LapTime equals
                        // holder.Value bit for bit is matched. Drift laps and already-rejected
                        // laps are skipped, and only the first match in heat and lap order is
                        // marked.
                        if (heat.Drivers[lane].LapTime(lap) == holder.Value
                            && !heat.Drivers[lane].DriftLaps[lap]
                            && !heat.Drivers[lane].StatRejectLaps[lap])
                        {
                            heat.Drivers[lane].StatRejectLaps[lap] = true;
                            race_.SetupRecords();
                            SetupRecords();
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private void FindNewRecords()
        {
            if (singleRace_ != null)
            {
                return;
            }
            this.Cursor = Cursors.Wait;
            // Lap records for the race are cleared before every stat file of the race is reloaded
            // and its UpdateRaceStats called.
            db_.ClearRaceLapRecords(raceId_);
            if (db_.GetRaceStats(raceId_, out DataSet statsDs))
            {
                for (int i = 0; i < statsDs.Tables[0].Rows.Count; i++)
                {
                    string statFile = Database.RowKeyToString(statsDs.Tables[0].Rows[i], "StatFile");
                    if (!File.Exists(statFile))
                    {
                        statFile = App.GetDataFolder() + "\\stats\\" + statFile;
                    }
                    Race race2 = Race.StartLoad(statFile, db_, startDir_, null, null, null);
                    race2?.UpdateRaceStats();
                }
                // race_ is reloaded from the saved stat file so the display reflects what was just
                // written.
                race_ = Race.StartLoad(statFile_, db_, startDir_, null, null, null);
            }
            SetupRecords();
            this.Cursor = Cursors.Arrow;
        }

        private void NumRejectedDirty(object sender, RoutedEventArgs e)
        {
            int laneNumber = LaneBestListBox.SelectedIndex;
            if (laneNumber >= 0 && race_.BestLaneLaps != null)
            {
                int newVal;
                // An empty spin value is ignored rather than treated as zero.
                if (NumRejected.Value.HasValue)
                {
                    newVal = NumRejected.Value.Value;
                }
                else
                {
                    return;
                }

                int curVal = GetNumRejected(laneNumber);
                if (curVal != newVal)
                {
                    bool bFindNewRecords = false;
                    if (curVal < newVal)
                    {
                        // Add rejections
                        for (int i = 0; i < newVal - curVal; i++)
                        {
                            // Each pass reads BestLaneLaps afresh after FindRecordHolder has
                            // called race_.SetupRecords. Going from 0 to 2 with lane bests of 5.10
                            // then 5.20 first rejects the 5.10 lap, then whatever best remains.
                            if (race_.BestLaneLaps.Count > laneNumber && race_.BestLaneLaps[laneNumber] != null)
                            {
                                // A rebuild is flagged when the lane best being rejected matches,
                                // to two decimals, either the overall record or the lane record,
                                // since that record may come from the lap now rejected.
                                if (race_.RecordLap != null
                                    && Math.Round(race_.RecordLap.Value, 2) == Math.Round(race_.BestLaneLaps[laneNumber].Value, 2))
                                {
                                    bFindNewRecords = true;
                                }
                                if (!bFindNewRecords && race_.RecordLaneLaps != null
                                    && race_.RecordLaneLaps.Count > laneNumber
                                    && race_.RecordLaneLaps[laneNumber] != null
                                    && Math.Round(race_.RecordLaneLaps[laneNumber].Value, 2) == Math.Round(race_.BestLaneLaps[laneNumber].Value, 2))
                                {
                                    bFindNewRecords = true;
                                }
                                FindRecordHolder(race_.BestLaneLaps[laneNumber], laneNumber);
                            }
                        }
                        if (singleRace_ == null)
                        {
                            race_.Save(statFile_, false);
                            if (bFindNewRecords)
                            {
                                FindNewRecords();
                            }
                        }
                    }
                    else
                    {
                        // Remove rejections
                        for (int j = 0; j < curVal - newVal; j++)
                        {
                            // The return value is ignored, so asking to remove more rejections
                            // than exist just stops changing anything.
                            FindWorstRejected(laneNumber);
                        }
                        if (singleRace_ == null)
                        {
                            race_.Save(statFile_, false);
                            // When laps are restored, the rebuild runs whatever the records are,
                            // unlike the add path.
                            FindNewRecords();
                        }
                    }
                    // Restores the lane selection after SetupRecords replaced the lane list's
                    // data.
                    LaneBestListBox.SelectedIndex = laneNumber; // refresh
                }
            }
        }

        private void LaneBestListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no lane selected, GetNumRejected returns 0. If this assignment raises
            // NumRejectedDirty, the counts are already equal and it does nothing.
            int num = GetNumRejected(LaneBestListBox.SelectedIndex);
            NumRejected.Value = num;
        }
    }
}
