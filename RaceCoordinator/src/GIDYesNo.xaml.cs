using Microsoft.Win32;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
    /// <summary>
    /// Yes or No.  Non standard labels are offered.
    /// </summary>
    public partial class GIDYesNo : UserControl, GIDIQuestion {
        private Database db_;
        private Object model_;
        private string modelProperty_;
        private GIDIBoolDefault defaultValue_;
        private bool invert_;
        private GIDDialogProperties yesProperties_;
        private GIDDialogProperties noProperties_;
        private GIDIDialogNeedsAsking needsAsking_;
        private GIDIMoreDialog moreFactory_;
        private GIDIQuestionResponseHandler responseHandler_;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="db">Our database</param>
        /// <param name="model">Object that the question refers to</param>
        /// <param name="modelProperty">Property to test/set</param>
        /// <param name="defaultValue">Default true/false</param>
        /// <param name="invert">If true, invert the resulting boolean value before
        /// setting the property in the model.  This is the last step set
        /// just before updating the model.
        /// </param>
        /// <param name="yesProperties">Continuation properties for Yes button
        /// click</param>
        /// <param name="noProperties">Continuation properties for No button
        /// click</param>
        /// <param name="headerText">Show when question is active and not 'more' is
        /// active.
        /// </param>
        /// <param name="lessText">Show when question is not active or 'more' is
        /// active.
        /// </param>
        /// <param name="needsAsking">Expression asking whether this question is
        /// applicable (true) right now or not (false).</param>
        /// <param name="moreFactory">If non-null has the capability to drive
        /// a help for the more button.</param>
        public GIDYesNo(Database db,
            Object model, string modelProperty,
            GIDIBoolDefault defaultValue, bool invert,
            GIDDialogProperties yesProperties, GIDDialogProperties noProperties,
            string headerText, string lessText,
            GIDIDialogNeedsAsking needsAsking,
            GIDIMoreDialog moreFactory = null) {
            this.db_ = db;
            this.model_ = model;
            this.modelProperty_ = modelProperty;
            this.defaultValue_ = defaultValue;
            this.invert_ = invert;
            this.yesProperties_ = yesProperties;
            this.noProperties_ = noProperties;
            this.needsAsking_ = needsAsking;
            this.moreFactory_ = moreFactory;

            InitializeComponent();

            SetDefaults();

            // Set text once components constructed.
            Localization.Set(GID_DHeader, headerText);
            Localization.Set(GID_DLess, lessText);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="db">Our database</param>
        /// <param name="model">Object that the question refers to</param>
        /// <param name="modelProperty">Property to test/set</param>
        /// <param name="defaultValue">Default true/false</param>
        /// <param name="yesProperties">Continuation properties for Yes button
        /// click</param>
        /// <param name="noProperties">Continuation properties for No button
        /// click</param>
        /// <param name="headerText">Show when question is active and not 'more' is
        /// active.
        /// </param>
        /// <param name="lessText">Show when question is not active or 'more' is
        /// active.
        /// </param>
        /// <param name="needsAsking">Expression asking whether this question is
        /// applicable (true) right now or not (false).</param>
        public GIDYesNo(Database db,
            Object model, string modelProperty,
            GIDIBoolDefault defaultValue,
            GIDDialogProperties yesProperties, GIDDialogProperties noProperties,
            string headerText, string lessText,
            GIDIDialogNeedsAsking needsAsking,
            GIDIMoreDialog moreFactory = null) :
            this(db, model, modelProperty, defaultValue, false,
            yesProperties, noProperties, headerText, lessText, needsAsking, moreFactory) {
        }

        /// <summary>
        /// Constructor.  This is for yes/no questions that are not bound to
        /// a model.  They will always offer the defaultValue to the responseHandler
        /// as yes or no.  The model will not be updated with any value.
        /// </summary>
        /// <param name="db">Our database</param>
        /// <param name="yesProperties">Continuation properties for Yes button
        /// click</param>
        /// <param name="noProperties">Continuation properties for No button
        /// click</param>
        /// <param name="headerText">Show when question is active and not 'more' is
        /// active.
        /// </param>
        /// <param name="lessText">Show when question is not active or 'more' is
        /// active.
        /// </param>
        /// <param name="needsAsking">Expression asking whether this question is
        /// applicable (true) right now or not (false).</param>
        public GIDYesNo(Database db,
            GIDDialogProperties yesProperties, GIDDialogProperties noProperties,
            string headerText, string lessText, GIDIDialogNeedsAsking needsAsking,
            GIDIMoreDialog moreFactory = null) :
            this(db, null, null, null, false,
            yesProperties, noProperties,
            headerText, lessText, needsAsking, moreFactory) {
        }

        #region GIDIQuestion Members
        /// <summary>
        /// Set our default value from the model object we are shadowing.
        /// </summary>
        public void SetDefaults() {
            if (model_ != null) {
                Type type = model_.GetType();
                System.Reflection.PropertyInfo pi = type.GetProperty(modelProperty_);
                Boolean val = defaultValue_.GetDefault();
                if (invert_) {
                    val = !val;
                }
                if (pi.PropertyType == val.GetType()) {
                    pi.SetValue(model_, val, null);
                } else {
                    // The simulation data tables store Booleans as Int32 and so we have
                    // to be a little smart here to get the right result.
                    if (val) {
                        pi.SetValue(model_, 1, null);
                    } else {
                        pi.SetValue(model_, 0, null);
                    }
                }
            }
        }

        /// <summary>
        /// We have been made active, do any needed GUI activities.
        /// </summary>
        /// <param name="handler">Object to handle yes/no questions</param>
        /// <param name="opaque">If true, covers the display and so the yes/no
        /// buttons can be labelled.
        /// controls updates.</param>
        public void Active(Hashtable actionButtons,
            GIDIQuestionResponseHandler handler, bool opaque) {
            responseHandler_ = handler;
            if (opaque) {
                Button noButton = (Button)actionButtons["no"];
                noButton.Visibility = Visibility.Visible;
                Button yesButton = (Button)actionButtons["yes"];
                yesButton.Content = Localization.Get("GID_DialogYes", "Yes");
                if (moreFactory_ != null) {
                    Button moreButton = (Button)actionButtons["more"];
                    moreButton.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// We are exiting the dialog, so update any variables that need changing.
        /// </summary>
        /// <param name="yesSelected">Whether yes was selected</param>
        public void Deactivate(bool yesSelected) {
            if (model_ != null) {
                Type type = model_.GetType();
                System.Reflection.PropertyInfo pi = type.GetProperty(modelProperty_);
                Boolean val = yesSelected;
                if (invert_) {
                    val = !val;
                }
                if (pi.PropertyType == val.GetType()) {
                    pi.SetValue(model_, val, null);
                } else {
                    // The simulation data tables store Booleans as Int32 and so we have
                    // to be a little smart here to get the right result.
                    if (val) {
                        pi.SetValue(model_, 1, null);
                    } else {
                        pi.SetValue(model_, 0, null);
                    }
                }
            }
        }

        /// <summary>
        /// Perform the Yes action for the dialog.
        /// </summary>
        public void HandleYes() {
            responseHandler_.NextQuestion(yesProperties_.isYes_,
                yesProperties_.contineQuestionaire_,
                yesProperties_.GetSkipCount);
        }
        /// <summary>
        /// Perform the No action for the dialog.
        /// </summary>
        public void HandleNo() {
            responseHandler_.NextQuestion(noProperties_.isYes_,
                noProperties_.contineQuestionaire_,
                noProperties_.GetSkipCount);
        }
        /// <summary>
        /// Perform the More action for the dialog.
        /// </summary>
        public void HandleMore() {
            if (moreFactory_ != null) {
                GIDMoreDialog dlg = moreFactory_.Get();
                dlg.ShowDialog();
            }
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
    }
}
