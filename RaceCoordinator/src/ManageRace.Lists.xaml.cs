/*
 * Fills the race-setup window's selection lists. The tiebreaker and finish-option combo boxes get
 * fixed entries, the race filter gets the distinct car types from the database, and the track and
 * race lists are bound to database result sets. The tiebreaker index maps and the track and race
 * sets kept in fields are what the race-model code later uses to turn stored values back into
 * selections, so these loaders need to run before a race is shown. ValidateAudio checks the audio
 * text boxes in a fixed order.
 */
namespace RaceCoordinator {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Windows;

    public partial class ManageRace : Window {
        /// <summary>
        /// Loads the combo boxes that show the available tiebreaker options.
        /// </summary>
        private void InitTiebreakers() {
            // Each option's index is read from Items.Count before the Add, which is the index the
            // new item lands on, so both maps must be written before adding. The result is None 0,
            // Fastest Lap 1, Average Lap 2, Median Lap 3, Total Lap Time 4.
            AddToDictionary(indexToValue_, HeatTiebreaker.Items.Count, TIEBREAKER_NONE);
            AddToDictionary(valueToIndex_, TIEBREAKER_NONE, HeatTiebreaker.Items.Count);
            HeatTiebreaker.Items.Add("None");
            // OverallTiebreaker receives the same items in the same order, so the maps built from
            // HeatTiebreaker's count hold for both boxes as long as both start empty.
            OverallTiebreaker.Items.Add("None");

            AddToDictionary(indexToValue_, HeatTiebreaker.Items.Count, TIEBREAKER_FASTEST_LAP);
            AddToDictionary(valueToIndex_, TIEBREAKER_FASTEST_LAP, HeatTiebreaker.Items.Count);
            HeatTiebreaker.Items.Add("Fastest Lap");
            OverallTiebreaker.Items.Add("Fastest Lap");

            AddToDictionary(indexToValue_, HeatTiebreaker.Items.Count, TIEBREAKER_AVG_LAP);
            AddToDictionary(valueToIndex_, TIEBREAKER_AVG_LAP, HeatTiebreaker.Items.Count);
            HeatTiebreaker.Items.Add("Average Lap");
            OverallTiebreaker.Items.Add("Average Lap");

            AddToDictionary(indexToValue_, HeatTiebreaker.Items.Count, TIEBREAKER_MEDIAN_LAP);
            AddToDictionary(valueToIndex_, TIEBREAKER_MEDIAN_LAP, HeatTiebreaker.Items.Count);
            HeatTiebreaker.Items.Add("Median Lap");
            OverallTiebreaker.Items.Add("Median Lap");

            AddToDictionary(indexToValue_, HeatTiebreaker.Items.Count, TIEBREAKER_TOTAL_TIME);
            AddToDictionary(valueToIndex_, TIEBREAKER_TOTAL_TIME, HeatTiebreaker.Items.Count);
            HeatTiebreaker.Items.Add("Total Lap Time");
            OverallTiebreaker.Items.Add("Total Lap Time");
        }

        /// <summary>
        /// Loads the combo box that shows the available Allow Finish options.
        /// </summary>
        private void InitAllowFinish() {
            // Item order is the index contract that RaceModelChanged relies on: 0 no finish, 1
            // single lap, 2 single lap with auto segments, 3 complete finish, 4 auto segments with
            // no finish.
            AllowFinish.Items.Add("Do not allow finish");
            AllowFinish.Items.Add("Allow single lap");
            AllowFinish.Items.Add("Allow single lap (auto segments)");
            AllowFinish.Items.Add("Allow complete finish");
            AllowFinish.Items.Add("Auto segments (no finish)");
        }

        /// <summary>
        /// Loads the drop down box that shows the available race filters.
        /// </summary>
        private void InitRaceFilter() {
            // Unlimited sits at index 0, which RaceModelChanged uses as the fallback when a stored
            // filter matches no item.
            RaceFilter.Items.Add("Unlimited");
            RaceFilter.SelectedIndex = 0;

            // Query database for car types
            if (db_.GetCars(out DataSet carsSet)) {
                // Used only as a set of types already added, so each non-empty type appears once,
                // in the order first seen; a row that throws while being read is skipped by the
                // empty catch.
                var types = new Dictionary<string, string>();

                foreach (DataRow carRow in carsSet.Tables[0].Rows) {
                    try {
                        string carType = Database.RowKeyToString(carRow, "Type");

                        if (!types.TryGetValue(carType, out _) && carType.Length > 0) {
                            RaceFilter.Items.Add(carType);
                            types.Add(carType, carType);
                        }
                    }
                    catch { }
                }
            }
        }
        
        /// <summary>
        /// Loads the box that shows the available tracks.
        /// </summary>
        private void InitTrackList() {
            // The set is kept in availableTracksSet_ because RaceModelChanged searches its rows by
            // TrackId to select the race's track.
            if (db_.GetTracks(out availableTracksSet_)) {
                TrackListbox.DataContext = availableTracksSet_;

                if (availableTracksSet_.Tables[0].Rows.Count > 0) {
                    TrackListbox.SelectedIndex = 0;
                }

                // With zero or one track there is nothing to choose, so the label and list are
                // hidden; a single track has already been selected just above.
                if (availableTracksSet_.Tables[0].Rows.Count < 2) {
                    TrackLabel.Visibility      = Visibility.Collapsed;
                    TrackListbox.Visibility    = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Loads the box that shows the available races.
        /// </summary>
        private void InitRaceList(int defaultSelection, long id) {
            if (db_.GetRaces(out availableRacesSet_)) {
                RaceListBox.DataContext = availableRacesSet_;

                // Extra column holding each race's track name, filled by a per-row track lookup; a
                // row whose lookup fails keeps an empty value in it.
                availableRacesSet_.Tables[0].Columns.Add("TrackData");

                foreach (DataRow row in availableRacesSet_.Tables[0].Rows) {
                    if (db_.GetTrack(Database.RowKeyToLong(row, "TrackId"), out DataSet dataSet)) {
                        row["TrackData"] = dataSet.Tables[0].Rows[0]["Name"];
                    }
                }

                // id will be non-zero when attempting to find a specific race.
                if (id != 0) {
                    // A non-zero id takes precedence over defaultSelection; if no row carries that
                    // RaceId, the selection is left as it was.
                    for (int i = 0; i < availableRacesSet_.Tables[0].Rows.Count; ++i) {
                        if (Database.RowKeyToLong(availableRacesSet_.Tables[0].Rows[i], "RaceId") == id) {
                            RaceListBox.SelectedIndex = i;
                            break;
                        }
                    }
                }
                else if (defaultSelection >= 0 && defaultSelection < availableRacesSet_.Tables[0].Rows.Count) {
                    // An out-of-range defaultSelection, such as -1, is ignored.
                    RaceListBox.SelectedIndex = defaultSelection;
                }
            }
        }

        /// <summary>
        /// Validates the audio keys and sets any bad keys to red to visually indicate an error.
        /// </summary>
        private bool ValidateAudio() {
            var validator = new GIDAudioValidator(startDir_);

            // The && chain stops at the first key that fails, so the keys after it are not
            // validated in that call.
            return  validator.Validate("Heat Over",               TrackHeatOverAudioPath.Text)                              &&
                    validator.Validate("Race Over",               TrackRaceOverAudioPath.Text)                              &&
                    validator.Validate("Yellow Flag",             TrackYellowFlagAudioPath.Text)                            &&
                    validator.Validate("Practice Lap",            PracticeLapAudio.Text)                                    &&
                    validator.Validate("Practice Best Lap",       PracticeBestLapAudioPrefix.Text,       0, 1)              &&
                    validator.Validate("Start Prefix",            TrackAudioStartPrefix.Text,            0, -1);
        }
    }
}
