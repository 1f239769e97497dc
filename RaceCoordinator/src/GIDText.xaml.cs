/*
 * A user control that asks one text question of a questionnaire and keeps the answer in a string
 * property of a model object, reached by reflection through the property's name. The constructor
 * fills both the text box and the model with the default value. Active reloads the box from the
 * model and stores the response handler. HandleYes validates the text and hands control back to
 * that handler, so Active must run before HandleYes. Deactivate writes the box back to the model
 * only when yes was chosen.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
    /// <summary>
    /// Asks for a string, kept in a property of the model.
    /// </summary>
    public partial class GIDText : UserControl, GIDIQuestion {
        private Database db_;
        private Object model_;
        private string modelProperty_;
        private GIDIDialogTextValidator validator_;
        private GIDDialogProperties yesProperties_;
        private GIDRotationMoreDialogFactory moreFactory_;
        private string defaultValue_;
        private GIDIDialogNeedsAsking needsAsking_;
        private GIDIQuestionResponseHandler responseHandler_;

        public GIDText(Database db, Object model, string modelProperty, GIDIDialogTextValidator validator,
            GIDDialogProperties yesProperties, GIDRotationMoreDialogFactory moreFactory,
            string headerText, string lessText, string labelText, string defaultValue,
            GIDIDialogNeedsAsking needsAsking) {
            db_ = db;
            model_ = model;
            modelProperty_ = modelProperty;
            validator_ = validator;
            yesProperties_ = yesProperties;
            moreFactory_ = moreFactory;
            defaultValue_ = defaultValue;
            needsAsking_ = needsAsking;

            InitializeComponent();

            // Runs after InitializeComponent because it writes into GID_DValue, and after the
            // fields are set because it reads the default value and the property name.
            SetDefaults();

            Localization.Set(GID_DHeader, headerText);
            Localization.Set(GID_DLess, lessText);
            Localization.Set(GID_DLabel, labelText);
        }

        #region GIDIQuestion Members
        public void SetDefaults() {
            GID_DValue.Text = defaultValue_;
            // The property is looked up by name on the model's runtime type, so it must be a
            // public property that accepts a string.
            model_.GetType().GetProperty(modelProperty_).SetValue(model_, defaultValue_, null);
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            // The more button is shown only when opaque is true and a more factory exists; the
            // "more" entry must hold a Button.
            if (opaque && moreFactory_ != null) {
                Button moreButton = (Button)actionButtons["more"];
                moreButton.Visibility = Visibility.Visible;
            }
            // Shows the value the model holds now, so text typed before an earlier cancel does not
            // come back.
            GID_DValue.Text = (string)model_.GetType().GetProperty(modelProperty_).GetValue(model_, null);
            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected) {
            // A no leaves the model at its earlier value and drops the typed text.
            if (yesSelected) {
                model_.GetType().GetProperty(modelProperty_).SetValue(model_, GID_DValue.Text, null);
            }
        }

        public void HandleYes() {
            // Failed validation returns without moving on, so the question stays open; with no
            // validator, any text passes.
            if (validator_ != null && !validator_.Validate(GID_DValue.Text)) {
                return;
            }
            responseHandler_.NextQuestion(true, yesProperties_.contineQuestionaire_, yesProperties_.GetSkipCount);
        }

        public void HandleNo() {
        }

        public void HandleMore() {
            if (moreFactory_ != null) {
                // The dialog is built from the current text and shown modally.
                moreFactory_.Get(GID_DValue.Text).ShowDialog();
            }
        }

        public bool NeedsAsking() {
            return needsAsking_.NeedsAsking();
        }
        #endregion
    }
}
