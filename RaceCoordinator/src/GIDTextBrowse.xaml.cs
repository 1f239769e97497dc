using Microsoft.Win32;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RaceCoordinator {
    /// <summary>
    /// Asks for a string.
    /// </summary>
    public partial class GIDTextBrowse : UserControl, GIDIQuestion {
        private Database db_;
        private string startDir_;
        private Object model_;
        private string modelProperty_;
        private GIDITextDefault defaultValue_;
        private GIDITextValidator validator_;
        private GIDDialogProperties yesProperties_;
        private string dialogFilter_;
        private string dialogTitle_;
        private bool playSound_;
        private bool isPrefix_;
        private GIDIDialogNeedsAsking needsAsking_;
        private GIDIMoreDialog moreFactory_;
        private GIDIQuestionResponseHandler responseHandler_;
        /// <summary>
        /// Constructions.
        /// </summary>
        /// <param name="modelProperty">Property on the model object to obtain
        /// the value to display in the dialog, and update from the dialog if
        /// necessary.
        /// </param>
        public GIDTextBrowse(Database db, string startDir, Object model,
            string modelProperty, GIDDialogProperties yesProperties,
            string headerText, string lessText, string labelText,
            GIDITextDefault defaultValue, GIDITextValidator validator,
            string dialogFilter, string dialogTitle, bool playSound, bool isPrefix,
            GIDIDialogNeedsAsking needsAsking,
            GIDIMoreDialog moreFactory = null) {
            this.db_ = db;
            this.startDir_ = startDir;
            this.model_ = model;
            this.modelProperty_ = modelProperty;
            this.yesProperties_ = yesProperties;
            this.playSound_ = playSound;
            this.isPrefix_ = isPrefix;
            this.needsAsking_ = needsAsking;
            this.moreFactory_ = moreFactory;
            this.defaultValue_ = defaultValue;
            this.validator_ = validator;

            InitializeComponent();

            SetDefaults();

            // Set text once components constructed.
            Localization.Set(GID_DHeader, headerText);
            Localization.Set(GID_DLess, lessText);
            Localization.Set(GID_DLabel, labelText);
            if (playSound_) {
                Localization.Set(GID_AudioTest, "GID_AudioTest");
            } else {
                GID_AudioTest.Visibility = Visibility.Hidden;
                GID_AudioTest.IsEnabled = false;
            }

            dialogFilter_ = Localization.Get(dialogFilter, dialogFilter);
            dialogTitle_ = Localization.Get(dialogTitle, dialogTitle);
        }

        #region GIDIQuestion Members
        public void SetDefaults() {
            GID_DValue.Text = defaultValue_.GetDefault();
            Type type = model_.GetType();
            System.Reflection.PropertyInfo pi = type.GetProperty(modelProperty_);
            pi.SetValue(model_, GID_DValue.Text, null);
        }

        /// <summary>
        /// We have been made active, do any needed GUI activities.
        /// </summary>
        /// <param name="handler">Object to handle yes/no questions</param>
        /// <param name="opaque">If true, covers the display and so more buttons
        /// can be shown.
        /// controls updates.</param>
        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            if (opaque && moreFactory_ != null) {
                Button moreButton = (Button)actionButtons["more"];
                moreButton.Visibility = Visibility.Visible;
            }
            Type type = model_.GetType();
            System.Reflection.PropertyInfo pi = type.GetProperty(modelProperty_);
            object val = pi.GetValue(model_, null);
            GID_DValue.Text = (string)val;
            responseHandler_ = handler;
        }

        /// <summary>
        /// We are exiting the dialog, so update any variables that need changing.
        /// </summary>
        /// <param name="yesSelected">Whether yes was selected</param>
        public void Deactivate(bool yesSelected) {
            if (yesSelected) {
                Type type = model_.GetType();
                System.Reflection.PropertyInfo pi = type.GetProperty(modelProperty_);
                pi.SetValue(model_, GID_DValue.Text, null);
            }
        }

        /// <summary>
        /// Perform the Yes action for the dialog.
        /// </summary>
        public void HandleYes() {
            if (validator_ != null) {
                if (!validator_.Validate(null, GID_DValue.Text)) {
                    return;
                }
            }
            responseHandler_.NextQuestion(true, yesProperties_.contineQuestionaire_,
                yesProperties_.GetSkipCount);
        }
        /// <summary>
        /// Perform the No action for the dialog.
        /// </summary>
        public void HandleNo() {
        }
        /// <summary>
        /// Perform the More action for the dialog.
        /// </summary>
        public void HandleMore() {
            GIDMoreDialog dlg = moreFactory_.Get();
            dlg.ShowDialog();
        }
        /// <summary>
        /// Determine whether this question needs prompting the customer for an
        /// answer or is fulfilled by the host machine - probably via the
        /// renderer.
        /// </summary>
        /// <returns></returns>
        public bool NeedsAsking() {
            return needsAsking_.NeedsAsking();
        }
        #endregion

        private void AudioTestCB(object sender, RoutedEventArgs e) {
            string path = GID_DValue.Text.Replace(startDir_, "");
            if (isPrefix_ && path.LastIndexOf('_') == path.Length - 1) {
                path += "0.wav";
            }
            IAudioCallout callout = IAudioCallout.Create(startDir_, path, true);
        }

        /// <summary>
        /// Present a file selection dialog.
        /// </summary>
        /// <param name="text">Optional text box to put the result in.</param>
        /// <returns>The file selected relative to our working directory,
        /// or null for none.
        /// </returns>
        private string BrowseFile(TextBox text) {
            string path = ElementUtils.BrowseImageFile(
                ".", dialogFilter_, dialogTitle_);
            if (path != null) {
                path = path.Replace(startDir_, "");
                if (playSound_) {
                    IAudioCallout callout = IAudioCallout.Create(startDir_, path, true);
                }
                if (text != null) {
                    if (isPrefix_) {
                        // Must be of format *_<something>.wav.  Strip off the last <something>.
                        int index = path.LastIndexOf('_');
                        if (index >= 0) {
                            text.Text = path.Substring(0, index + 1);
                        } else {
                            text.Text = path;
                        }
                    } else {
                        text.Text = path;
                    }
                }
            }
            return path;
        }

        private void BrowseCB(object sender, MouseButtonEventArgs e) {
            BrowseFile(GID_DValue);
        }
    }

    /// <summary>
    /// Provide a fixed, constant string.
    /// </summary>
    public class GIDTextDefault : GIDITextDefault {
        private string defaultValue_;

        public GIDTextDefault(string defaultValue) {
            defaultValue_ = defaultValue;
        }

        public string GetDefault() {
            return defaultValue_;
        }
    }
}
