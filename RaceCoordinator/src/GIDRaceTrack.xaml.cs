/*
 * Asks which track the race runs on. The tracks come from the database into a DataSet whose first
 * table feeds the list. The chosen row's TrackId is turned into a TrackModel and stored in the
 * model's Track. The first track is set both as the selection and in the model when the question
 * is built. Yes always goes on to the next question.
 */
using System.Collections;
using System.Data;
using System.Windows.Controls;

namespace RaceCoordinator {
    /// <summary>
    /// Asks on which track the race runs; the first track is the default.
    /// </summary>
    public partial class GIDRaceTrack : UserControl, GIDIQuestion {
        private Database db_;
        private RaceConfig model_;
        private string startDir_;
        private DataSet trackSet_;
        private GIDIQuestionResponseHandler responseHandler_;

        public GIDRaceTrack(Database db, RaceConfig model, string startDir) {
            db_ = db;
            model_ = model;
            startDir_ = startDir;

            InitializeComponent();

            // The dataset is filled once here; tracks added later do not appear in the list.
            db_.GetTracks(out trackSet_);
            GID_DTracks.ItemsSource = trackSet_.Tables[0].DefaultView;

            SetDefaults();

            Localization.Set(GID_DHeader, "GID_RTrackHeader");
            Localization.Set(GID_DLess, "GID_RTrackLess");
            Localization.Set(GID_DLabel, "GID_RTrackLabel");
        }

        private void SetTrack(int index) {
            // The bounds check ignores -1 (nothing selected) and, with no tracks, leaves
            // model.Track unchanged. The list index is used as a table row index, which matches
            // only while the view keeps the table's order.
            if (index >= 0 && index < trackSet_.Tables[0].Rows.Count) {
                long trackId = Database.RowKeyToLong(trackSet_.Tables[0].Rows[index], "TrackId");
                model_.Track = TrackModel.GetTrack(db_, startDir_, trackId);
            }
        }

        #region GIDIQuestion Members
        public void SetDefaults() {
            GID_DTracks.SelectedIndex = 0;
            SetTrack(0);
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected) {
            if (yesSelected) {
                SetTrack(GID_DTracks.SelectedIndex);
            }
        }

        public void HandleYes() {
            // A fixed skip of 1; this question has no answer properties to change its path.
            responseHandler_.NextQuestion(true, true, 1);
        }

        public void HandleNo() {
        }

        public void HandleMore() {
        }

        public bool NeedsAsking() {
            return true;
        }
        #endregion
    }
}
