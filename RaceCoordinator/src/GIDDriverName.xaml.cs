/*
 * Asks for the driver's name, checks it, and writes it to the shared DriverModel as both Name and
 * Nickname. HandleYes advances the question sequence only when the text is non-empty and matches
 * no stored driver's name or nickname; otherwise it shows a warning box and stays on this step.
 * Unlike the other steps' constructors, this one does not call SetDefaults.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
    public partial class GIDDriverName : UserControl, GIDIQuestion {
        private Database db_;
        private DriverModel model_;
        private GIDIQuestionResponseHandler responseHandler_;

        public GIDDriverName(Database db, DriverModel model) {
            db_ = db;
            model_ = model;

            InitializeComponent();

            GID_DNameHeader.Text = Localization.Get("GID_DNameHeader", "GID_DNameHeader");
            GID_DNameLess.Text = Localization.Get("GID_DNameLess", "GID_DNameLess");
            GID_DNameName.Content = Localization.Get("GID_DNameName", "GID_DNameName");
        }

        public void SetDefaults() {
            DriverName.Text = "";
            model_.Name = DriverName.Text;
            model_.Nickname = DriverName.Text;
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            // Shows the model's current name and moves keyboard focus to the box so typing can
            // start at once.
            DriverName.Text = model_.Name;
            DriverName.Focus();
            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected) {
        }

        public void HandleYes() {
            if(DriverName.Text.Length > 0) {
                System.Data.DataSet dataSet;
                db_.GetDrivers(true, out dataSet);

                // Check for uniqueness with all other names.
                foreach(System.Data.DataRow row in dataSet.Tables[0].Rows) {
                    string name = Database.RowKeyToString(row, "Name");
                    string nickname = Database.RowKeyToString(row, "Nickname");
                    // String.CompareTo uses the current culture and is case-sensitive, so "Bob" is
                    // rejected when any driver has that name or nickname, while "bob" passes
                    // against "Bob".
                    if(name.CompareTo(DriverName.Text) == 0 || nickname.CompareTo(DriverName.Text) == 0) {
                        string message1 = Localization.Get("GID_DNameUniqueError", "Invalid name.  The name must be unique to all other names currently created.");
                        string title1 = Localization.Get("GID_DialogParameterError", "Parameter Error");
                        System.Windows.Forms.MessageBox.Show(message1, title1, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                        // Returns before the model is touched, so the step stays open until the
                        // user enters a different name.
                        return;
                    }
                }
            }
            else {
                string message2 = Localization.Get("GID_DNameEmptyError", "Invalid name.  The name must be at least one character long and unique to all other names currently created.");
                string title2 = Localization.Get("GID_DialogParameterError", "Parameter Error");
                System.Windows.Forms.MessageBox.Show(message2, title2, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            String name1 = DriverName.Text;

            // Name and Nickname both get the entered text, which is why the check above compares
            // it against both columns.
            model_.Name = name1;
            model_.Nickname = name1;
            responseHandler_.NextQuestion(true, true, 1);
        }

        public void HandleNo() {
        }

        public void HandleMore() {
        }

        public bool NeedsAsking() {
            return true;
        }
    }
}
