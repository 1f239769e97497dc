/*
 * Asks for an image path and keeps it in a string property of the model, found by name through
 * reflection. The constructor writes the default into both the text box and the model. Active
 * reloads the text from the model, and Deactivate writes it back only after Yes. Browsing shortens
 * the chosen file to a path relative to startDir, or to a file-name prefix in prefix mode. Each
 * text change refreshes a preview image.
 */
using System;
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace RaceCoordinator {
    /// <summary>
    /// Asks for an image file (or the prefix of a numbered set of images), kept in a
    /// property of the model.
    /// </summary>
    public partial class GIDImageBrowse : UserControl, GIDIQuestion {
        private Database db_;
        private string startDir_;
        private Object model_;
        private string modelProperty_;
        private GIDDialogProperties yesProperties_;
        private string defaultValue_;
        private string dialogFilter_;
        private string dialogTitle_;
        private bool isPrefix_;
        private GIDIDialogNeedsAsking needsAsking_;
        private GIDIQuestionResponseHandler responseHandler_;

        /// <summary>
        /// Wraps the fixed needsAsking flag in a GIDNeedsAsking; the protected overload takes any
        /// GIDIDialogNeedsAsking.
        /// </summary>
        public GIDImageBrowse(Database db, string startDir, Object model, string modelProperty,
            GIDDialogProperties yesProperties, string headerText, string lessText, string labelText,
            string defaultValue, string dialogFilter, string dialogTitle, bool isPrefix, bool needsAsking) :
            this(db, startDir, model, modelProperty, yesProperties, headerText, lessText, labelText,
                defaultValue, dialogFilter, dialogTitle, isPrefix, new GIDNeedsAsking(needsAsking)) {
        }

        protected GIDImageBrowse(Database db, string startDir, Object model, string modelProperty,
            GIDDialogProperties yesProperties, string headerText, string lessText, string labelText,
            string defaultValue, string dialogFilter, string dialogTitle, bool isPrefix,
            GIDIDialogNeedsAsking needsAsking) {
            db_ = db;
            // startDir_ and isPrefix_ are set before SetDefaults fills the text box, because
            // ValueChangedCB reads both.
            startDir_ = startDir;
            model_ = model;
            modelProperty_ = modelProperty;
            yesProperties_ = yesProperties;
            defaultValue_ = defaultValue;
            isPrefix_ = isPrefix;
            needsAsking_ = needsAsking;

            InitializeComponent();

            SetDefaults();

            Localization.Set(GID_DHeader, headerText);
            Localization.Set(GID_DLess, lessText);
            Localization.Set(GID_DLabel, labelText);
            // The filter and title are localisation keys; each falls back to the key text itself.
            dialogFilter_ = Localization.Get(dialogFilter, dialogFilter);
            dialogTitle_ = Localization.Get(dialogTitle, dialogTitle);
        }

        #region GIDIQuestion Members
        public void SetDefaults() {
            GID_DValue.Text = defaultValue_;
            // The model holds the default as soon as the question is built, even if it is never
            // asked.
            model_.GetType().GetProperty(modelProperty_).SetValue(model_, defaultValue_, null);
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            // The cast needs the model property to be a string; reading it back shows a value
            // stored on an earlier visit.
            GID_DValue.Text = (string)model_.GetType().GetProperty(modelProperty_).GetValue(model_, null);
            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected) {
            if (yesSelected) {
                model_.GetType().GetProperty(modelProperty_).SetValue(model_, GID_DValue.Text, null);
            }
        }

        public void HandleYes() {
            // No check on the path is made here; the answer's properties alone decide where the
            // dialog goes.
            responseHandler_.NextQuestion(true, yesProperties_.contineQuestionaire_, yesProperties_.GetSkipCount);
        }

        public void HandleNo() {
        }

        public void HandleMore() {
        }

        public bool NeedsAsking() {
            return needsAsking_.NeedsAsking();
        }
        #endregion

        private void BrowseCB(object sender, MouseButtonEventArgs e) {
            // The file dialog opens at the current directory; a null result leaves the text as it
            // is.
            string path = ElementUtils.BrowseImageFile(".", dialogFilter_, dialogTitle_);
            if (path != null) {
                // Example: with startDir "C:\RC", "C:\RC\img\car_3.png" becomes "img\car_3.png",
                // and prefix mode then keeps "img\car_". Every occurrence of startDir is removed,
                // not only a leading one.
                path = path.Replace(startDir_ + "\\", "").Replace(startDir_, "");
                if (isPrefix_) {
                    // Of the form <prefix>_<n>.png: keep up to and including the last '_'.
                    int index = path.LastIndexOf('_');
                    if (index >= 0) {
                        path = path.Substring(0, index + 1);
                    }
                }
                GID_DValue.Text = path;
            }
        }

        private void ValueChangedCB(object sender, TextChangedEventArgs e) {
            string path = GID_DValue.Text;
            // A prefix names no single file, so prefix mode never previews; empty text clears the
            // preview too.
            if (isPrefix_ || path.Length == 0) {
                GID_DImage.Source = null;
                return;
            }
            if (!Path.IsPathRooted(path)) {
                path = Path.Combine(startDir_, path);
            }
            // The "as" cast leaves the preview empty when the converter returns anything but a
            // BitmapFrame.
            GID_DImage.Source = new ImageConverter().Convert(path, null, null, null) as BitmapFrame;
        }
    }

    /// <summary>
    /// Asks for the prefix of a numbered set of images.
    /// </summary>
    public class GIDImageBrowsePrefix : GIDImageBrowse {
        /// <summary>
        /// Passes isPrefix as true, so browsing cuts the chosen name after its last '_' and no
        /// preview is shown.
        /// </summary>
        public GIDImageBrowsePrefix(Database db, string startDir, Object model, string modelProperty,
            GIDDialogProperties yesProperties, string headerText, string lessText, string labelText,
            string defaultValue, string dialogFilter, string dialogTitle, GIDIDialogNeedsAsking needsAsking) :
            base(db, startDir, model, modelProperty, yesProperties, headerText, lessText, labelText,
                defaultValue, dialogFilter, dialogTitle, true, needsAsking) {
        }
    }
}
