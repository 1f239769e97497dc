/*
 * Asks for a whole number and keeps it in a model property found by name through reflection. The
 * number is converted to the property's own type on write. The constructor sets the spinner's
 * range and writes the default into the model. Active reloads the value from the model, HandleYes
 * runs the optional validator before moving on, and Deactivate writes the value back after Yes.
 * GIDRaceWarmup narrows NeedsAsking to races whose automatic advance or start time is set.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
    /// <summary>
    /// Asks for a whole number, kept in a property of the model.
    /// </summary>
    public partial class GIDIntSpinner : UserControl, GIDIQuestion {
        private Database db_;
        protected Object model_;
        private string modelProperty_;
        private GIDIDialogSpinnerValidator validator_;
        private GIDDialogProperties yesProperties_;
        private GIDIIntDefault defaultValue_;
        private GIDIDialogNeedsAsking needsAsking_;
        private GIDIMoreDialog moreFactory_;
        private GIDIQuestionResponseHandler responseHandler_;

        /// <param name="max">No maximum unless greater than min.</param>
        public GIDIntSpinner(Database db, Object model, string modelProperty, GIDIDialogSpinnerValidator validator,
            GIDDialogProperties yesProperties, string headerText, string lessText, string labelText,
            int min, int max, int step, GIDIIntDefault defaultValue,
            GIDIDialogNeedsAsking needsAsking, GIDIMoreDialog moreFactory = null) {
            db_ = db;
            model_ = model;
            modelProperty_ = modelProperty;
            validator_ = validator;
            yesProperties_ = yesProperties;
            defaultValue_ = defaultValue;
            needsAsking_ = needsAsking;
            moreFactory_ = moreFactory;

            InitializeComponent();

            DValue.Minimum = min;
            // Example: GIDRaceWarmup passes min 0 and max 0, so its spinner has a minimum of 0 and
            // no maximum.
            if (max > min) {
                DValue.Maximum = max;
            }
            DValue.Increment = step;
            SetDefaults();

            Localization.Set(GID_DHeader, headerText);
            Localization.Set(GID_DLess, lessText);
            Localization.Set(GID_DLabel, labelText);
        }

        private int Value {
            // An empty spinner counts as the default, which is fetched afresh on each read.
            get { return DValue.Value.HasValue ? DValue.Value.Value : defaultValue_.GetDefault(); }
        }

        private void SetModel(int value) {
            System.Reflection.PropertyInfo pi = model_.GetType().GetProperty(modelProperty_);
            // ChangeType lets the property be another numeric type: 5 becomes 5.0 for a double
            // property. It throws OverflowException when the value does not fit, such as 300 for a
            // byte.
            pi.SetValue(model_, Convert.ChangeType(value, pi.PropertyType), null);
        }

        #region GIDIQuestion Members
        public void SetDefaults() {
            DValue.Value = defaultValue_.GetDefault();
            // Reads the spinner back rather than the default itself, so the model gets whatever
            // value the control now holds.
            SetModel(DValue.Value.Value);
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            // The dialog passes opaque as true, so More appears whenever a help factory is given.
            if (opaque && moreFactory_ != null) {
                Button moreButton = (Button)actionButtons["more"];
                moreButton.Visibility = Visibility.Visible;
            }
            object val = model_.GetType().GetProperty(modelProperty_).GetValue(model_, null);
            // Convert.ToInt32 rounds a fractional model value to the nearest even number (2.5
            // gives 2) and turns null into 0.
            DValue.Value = Convert.ToInt32(val);
            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected) {
            if (yesSelected) {
                SetModel(Value);
            }
        }

        public void HandleYes() {
            // A rejected value keeps the dialog on this question.
            if (validator_ != null && !validator_.Validate(Value)) {
                return;
            }
            responseHandler_.NextQuestion(true, yesProperties_.contineQuestionaire_, yesProperties_.GetSkipCount);
        }

        public void HandleNo() {
        }

        public void HandleMore() {
            if (moreFactory_ != null) {
                // A new window is built for each click and shown modally.
                moreFactory_.Get().ShowDialog();
            }
        }

        public virtual bool NeedsAsking() {
            return needsAsking_.NeedsAsking();
        }
        #endregion
    }

    /// <summary>
    /// The warm-up time before an automatic heat advance or start; asked only when that
    /// automatic time is set.
    /// </summary>
    public class GIDRaceWarmup : GIDIntSpinner {
        private bool isAdvance_;

        public GIDRaceWarmup(Database db, RaceConfig model, bool isAdvance, GIDDialogProperties yesProperties,
            string headerText, string lessText, string labelText, bool needsAsking) :
            base(db, model, isAdvance ? "HeatAutoAdvanceWarmupTime" : "HeatAutoStartWarmupTime", null, yesProperties,
                headerText, lessText, labelText, 0, 0, 1, new GIDIntDefault(0), new GIDNeedsAsking(needsAsking)) {
            // The model property name is chosen from isAdvance in the base call; there is no
            // validator, the default is 0 and the step is 1.
            isAdvance_ = isAdvance;
        }

        public override bool NeedsAsking() {
            RaceConfig model = (RaceConfig)model_;
            // Reads the model when the question comes up, so an earlier answer that set the time
            // to 0 skips this question.
            int autoTime = isAdvance_ ? model.HeatAutoAdvanceTime : model.HeatAutoStartTime;
            return base.NeedsAsking() && autoTime > 0;
        }
    }
}
