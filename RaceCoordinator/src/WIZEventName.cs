/*
 * Wizard step that names a new event, accepting the name only if it is non-empty and not already
 * used by an event in the Database. Text changes copy the name into the shared EventModel and mark
 * the control dirty. When validity flips, the ProceedureDialog is also told of a change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Data;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZEventName.xaml
    /// </summary>
    public partial class WIZEventName : UserControl, IProceedureComponent
    {        
        public WIZEventName(Database db, EventModel model)
        {
            db_ = db;
            model_ = model;
            InitializeComponent();

            // Workaround: Force EventName_TextChanged to get invoked
            EventName.Text = " ";
            EventName.Text = "";
            dirty_ = false;
        }

        #region IProceedureComponent interface

        public string KeyText
        {
            get { return "Name"; }
        }

        public void Activated()
        {
            
        }

        public bool IsValid
        {
            // Every read of IsValid runs CheckValid, which loads all events from the database.
            get { return CheckValid(model_.Name); }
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

        private bool CheckValid(string oldName)
        {
            /** Check for non-null event name that is not taken */
            if (oldName != null && oldName.Length > 0)
            {
                DataSet events;
                db_.GetEvents(out events);
                foreach (DataRow r in events.Tables[0].Rows)
                {
                    string name = Database.RowKeyToString(r, "Name");
                    // CompareTo performs a culture-sensitive comparison, and the first event whose
                    // name compares equal rejects the candidate.
                    if (name.CompareTo(oldName) == 0)
                    {
                        return false;
                    }
                }
                return true;
            }

            return false;
        }

        private void EventName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The previous name's validity must be computed before model_.Name is overwritten.
            // Going from "" to an unused "Spring" flips false to true and calls ComponentChanged,
            // while typing on to "Springs" does not.
            bool oldValid = CheckValid(model_.Name);
            bool newValid = CheckValid(EventName.Text);

            model_.Name = EventName.Text;
            this.dirty_ = true;
            if (manager_ != null)
            {
                manager_.ComponentDirty(this);
            }
            
            if (oldValid != newValid)
            {
                if (manager_ != null)
                {
                    manager_.ComponentChanged(this);
                }
            }
        }

        #endregion

        #region  private variables

        private Database db_;
        private EventModel model_;
        private ProceedureDialog manager_;
        private bool dirty_;

        #endregion
    }
}
