/*
 * Asks for a number, whole or not, and keeps it in a model property found by name through
 * reflection. The number is converted to the property's type on write. Active reloads the spinner
 * from the model, HandleYes validates and then moves on by the answer's properties, and Deactivate
 * writes the value back after Yes. The protected fields and the virtual HandleYes let
 * GIDRBreakoutTimeSpinner choose its own path based on the value.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
    /// <summary>
    /// Asks for a number, kept in a property of the model.
    /// </summary>
    public partial class GIDSpinner : UserControl, GIDIQuestion {
        protected Object model_;
        protected string modelProperty_;
        private GIDIDialogSpinnerValidator validator_;
        protected GIDDialogProperties yesProperties_;
        private double defaultValue_;
        private bool wholeNumbers_;
        private GIDIDialogNeedsAsking needsAsking_;
        private GIDIMoreDialog moreFactory_;
        protected GIDIQuestionResponseHandler responseHandler_;

        /// <param name="max">No maximum unless greater than min.</param>
        /// <param name="wholeNumbers">Round the answer to a whole number.</param>
        public GIDSpinner(Object model, string modelProperty, GIDIDialogSpinnerValidator validator,
            GIDDialogProperties yesProperties, string headerText, string lessText, string labelText,
            double min, double max, double step, double defaultValue, bool wholeNumbers,
            GIDIDialogNeedsAsking needsAsking, GIDIMoreDialog moreFactory = null) {
            model_ = model;
            modelProperty_ = modelProperty;
            validator_ = validator;
            yesProperties_ = yesProperties;
            defaultValue_ = defaultValue;
            wholeNumbers_ = wholeNumbers;
            needsAsking_ = needsAsking;
            moreFactory_ = moreFactory;

            InitializeComponent();

            DValue.Minimum = min;
            // With max not above min, for example 0 and 0, the spinner keeps a minimum but no
            // maximum.
            if (max > min) {
                DValue.Maximum = max;
            }
            DValue.Increment = step;
            SetDefaults();

            Localization.Set(GID_DHeader, headerText);
            Localization.Set(GID_DLess, lessText);
            Localization.Set(GID_DLabel, labelText);
        }

        protected double Value {
            get {
                double value = DValue.Value.HasValue ? DValue.Value.Value : defaultValue_;
                // Math.Round rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
                return wholeNumbers_ ? Math.Round(value) : value;
            }
        }

        private void SetModel(double value) {
            System.Reflection.PropertyInfo pi = model_.GetType().GetProperty(modelProperty_);
            // Writing 2.7 to an int property stores 3, since ChangeType rounds as well; a value
            // out of the property type's range throws OverflowException.
            pi.SetValue(model_, Convert.ChangeType(value, pi.PropertyType), null);
        }

        #region GIDIQuestion Members
        public void SetDefaults() {
            DValue.Value = defaultValue_;
            // The default is written unrounded, even when wholeNumbers is set.
            SetModel(defaultValue_);
        }

        public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
            if (opaque && moreFactory_ != null) {
                Button moreButton = (Button)actionButtons["more"];
                moreButton.Visibility = Visibility.Visible;
            }
            object val = model_.GetType().GetProperty(modelProperty_).GetValue(model_, null);
            DValue.Value = Convert.ToDouble(val);
            responseHandler_ = handler;
        }

        public void Deactivate(bool yesSelected) {
            if (yesSelected) {
                SetModel(Value);
            }
        }

        public virtual void HandleYes() {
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
                moreFactory_.Get().ShowDialog();
            }
        }

        public virtual bool NeedsAsking() {
            return needsAsking_.NeedsAsking();
        }
        #endregion
    }

    /// <summary>
    /// The breakout time: with none (0) the questions about it that follow are skipped.
    /// </summary>
    public class GIDRBreakoutTimeSpinner : GIDSpinner {
        /// <summary>
        /// The answer properties given as noneProperties are used only when the time is 0 or less.
        /// </summary>
        public GIDRBreakoutTimeSpinner(Object model, string modelProperty, GIDIDialogSpinnerValidator validator,
            GIDDialogProperties noneProperties, string headerText, string lessText, string labelText,
            double min, double max, double step, double defaultValue, bool wholeNumbers,
            GIDIDialogNeedsAsking needsAsking, GIDIMoreDialog moreFactory = null) :
            base(model, modelProperty, validator, noneProperties, headerText, lessText, labelText,
                min, max, step, defaultValue, wholeNumbers, needsAsking, moreFactory) {
        }

        public override void HandleYes() {
            // A positive time goes on to the next question and skips the validator. Otherwise the
            // base path validates and, for example, with noneProperties of continue and skip 3,
            // jumps past the two questions about the breakout.
            if (Value > 0) {
                responseHandler_.NextQuestion(true, true, 1);
            } else {
                base.HandleYes();
            }
        }
    }
}
