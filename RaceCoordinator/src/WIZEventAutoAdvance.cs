/*
 * Wizard step that parses a non-negative whole number into EventModel.AutoAdvance. Each edit marks
 * the control dirty and re-parses the text. The ProceedureDialog is told of a change only when
 * validity flips.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZEventAutoAdvance.xaml
    /// </summary>
    public partial class WIZEventAutoAdvance : UserControl, IProceedureComponent
    {        
        public WIZEventAutoAdvance(EventModel model)
        {
            model_ = model;
            InitializeComponent();
            // 0 is a valid starting value. If the text-change handler runs for this assignment it
            // marks the control dirty, which the next line undoes.
            AutoAdvance.Text = "0";
            dirty_ = false;
        }

        #region IProceedureComponent interface

        public string KeyText
        {
            get { return "Auto Advance"; }
        }

        public void Activated()
        {
            
        }

        public bool IsValid
        {
            get { return valid_; }
        }

        public bool IsDirty
        {
            get { return dirty_; }
            set { dirty_ = value; }
        }

        public void SetManager(ProceedureDialog manager)
        {
            manager_ = manager;
        }

        private void AutoAdvanceTextChanged(object sender, TextChangedEventArgs e)
        {
            bool newValid = false;
            this.dirty_ = true;
            if (manager_ != null)
            {
                manager_.ComponentDirty(this);
            }
            
            try
            {
                int since = Convert.ToInt32(AutoAdvance.Text);
                if (since >= 0)
                {
                    newValid = true;
                    // The model is written only for valid input. While the box holds text such as
                    // "abc" or "-1", the model keeps the last accepted value.
                    model_.AutoAdvance = since;   
                }
            }
            catch
            {
                newValid = false;
            }

            // Because only a flip notifies the dialog, changing "5" to "6" sends no
            // ComponentChanged, while changing "5" to "x" does.
            if (valid_ != newValid)
            {
                valid_ = newValid;
                if (manager_ != null)
                {
                    manager_.ComponentChanged(this);
                }
            }
        }

        #endregion

        #region  private variables

        private EventModel model_;
        private ProceedureDialog manager_;
        private bool valid_;
        private bool dirty_;

        #endregion
    }
}
