/*
 * One step in a question sequence that edits a shared DriverModel: Active stores the response
 * handler, HandleYes and HandleNo pass the answer on through it, and Deactivate applies the
 * outcome to the model. Active must run before either answer method, since both call through the
 * stored handler.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
    public partial class GIDDriverAudioRecords : UserControl, GIDIQuestion {
        private Database db_;
        private DriverModel model_;
        private GIDIQuestionResponseHandler responseHandler_;

        public GIDDriverAudioRecords(Database db, DriverModel model) {
            db_ = db;
            model_ = model;

            InitializeComponent();

            SetDefaults();

            GID_DAudioRecordsHeader.Text = Localization.Get("GID_DAudioRecordsHeader", GID_DAudioRecordsHeader.Text);
            GID_DAudioRecordsLess.Text = Localization.Get("GID_DAudioRecordsLess", GID_DAudioRecordsLess.Text);
        }

        public void SetDefaults() {
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            responseHandler_ = handler;

            if(opaque) {
                // When opaque is true, actionButtons must hold Button objects under the keys "no"
                // and "yes"; the No button is made visible and Yes gets its localized label.
                Button button = (Button) actionButtons["no"];
                button.Visibility = System.Windows.Visibility.Visible;
                Button ybutton = (Button) actionButtons["yes"];
                ybutton.Content = Localization.Get("GID_DialogYes", "Yes");
            }
        }

        public void Deactivate(bool yesSelected) {
            if(!yesSelected) {
                // Declining blanks all five record and best-lap sound URIs; accepting leaves them
                // as they are.
                model_.NewRecordLapSoundURI = "";
                model_.NewRecordLaneLapSoundURI = "";
                model_.NewBestLapSoundURI = "";
                model_.NewBestHeatLapSoundURI = "";
                model_.NewBestLaneLapSoundURI = "";
            }
        }

        public void HandleYes() {
            responseHandler_.NextQuestion(true, true, 1);
        }

        public void HandleNo() {
            responseHandler_.NextQuestion(false, true, 7);
        }

        public void HandleMore() {
        }

        public bool NeedsAsking() {
            return true;
        }
    }
}
