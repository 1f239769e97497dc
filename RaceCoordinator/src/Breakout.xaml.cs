/*
 * Shows one lane of a race's current heat and binds to itself, so that bindings read Race, Driver
 * and Lane straight from the window. The constructor subscribes to the race's change events.
 * RacePropertyChanged passes each race change on as Race, and also as Driver when the heat
 * changed. IsChanged is a flag guarded by a lock that notifies only when its value flips, and
 * AcceptChanges clears it.
 */
namespace RaceCoordinator
{
    using System;
    using System.ComponentModel;
    using System.Windows;

    public partial class Breakout : Window, IChangeTracking, INotifyPropertyChanged
    {
        #region Object fields

        /// <summary>
        /// Must not be null, because the constructor subscribes to its PropertyChanged event
        /// straight away.
        /// </summary>
        IRace race_;
        /// <summary>
        /// Zero-based index into the current heat's driver list.
        /// </summary>
        int lane_;

        #endregion

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;
        void RacePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Driver is computed from race_.Heat, so a new heat can put a different driver in this
            // lane even though lane_ stays the same.
            if (e.PropertyName == "Heat")
            {
                NotifyPropertyChanged("Driver");
            }
            // Every race change, a heat change included, is passed on as Race.
            NotifyPropertyChanged("Race");
        }
        #endregion

        #region IChangeTracking, INotifyPropertyChanged implementation

        /// <summary>
        /// Flag used to manage IChangeTracking members.
        /// </summary>
        bool notifyingObjectIsChanged_;

        /// <summary>
        /// Synchronization object to lock on when the IsChanged flag is changed.
        /// </summary>
        readonly object notifyingObjectIsChangedSyncRoot_ = new object();

        public Breakout(IRace race, int lane)
        {
            race_ = race;
            race_.PropertyChanged += new PropertyChangedEventHandler(RacePropertyChanged);
            Closed += (sender, e) => race_.PropertyChanged -= RacePropertyChanged;
            lane_ = lane;
            InitializeComponent();
            // Bindings resolve against this window's own properties.
            DataContext = this;
            // Input exists only after InitializeComponent has run, so focusing it has to come
            // after that call.
            Input.Focus();
        }

        /// <summary>
        /// Raises the PropertyChanged event if needed.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        public void NotifyPropertyChanged(String propertyName)
        {
            // Copying the event to a local means the null check and the call use the same
            // delegate, even if a subscriber detaches between them.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Gets a value indicating whether the object or its descendent objects have been changed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is changed; otherwise, <c>false</c>.
        /// </value>
        public bool IsChanged
        {
            get
            {
                lock (notifyingObjectIsChangedSyncRoot_)
                {
                    return notifyingObjectIsChanged_;
                }
            }

            protected set
            {
                lock (notifyingObjectIsChangedSyncRoot_)
                {
                    // Only a real flip raises IsChanged, so setting true twice notifies once.
                    if (!object.Equals(notifyingObjectIsChanged_, value))
                    {
                        notifyingObjectIsChanged_ = value;

                        this.NotifyPropertyChanged("IsChanged");
                    }
                }
            }
        }

        /// <summary>
        /// Handles the PropertyChanged event of notified children.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">
        /// The <see cref="System.ComponentModel.PropertyChangedEventArgs"/> 
        /// instance containing the event data.
        /// </param>
        void OnNotifiedOfPropertyChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e != null && !String.Equals(
                e.PropertyName, "IsChanged", System.StringComparison.Ordinal))
                IsChanged = true;
        }

        /// <summary>
        /// Initializes the tracking of changes.
        /// </summary>
        public void AcceptChanges()
        {
            // Notifies only if the flag was set before.
            IsChanged = false;
        }

        #endregion

        #region Properties that notify of changes
        public IRace Race
        {
            get
            {
                return race_;
            }
        }

        public DriverHeatModel Driver
        {
            get
            {
                // Reads the current heat on every access, so lane_ must be a valid index into
                // Drivers.
                return race_.Heat.Drivers[lane_];
            }
        }
        public String Lane
        {
            get
            {
                // Shown one-based, so a lane_ of 0 displays as "Lane 1".
                return "Lane " + (lane_ + 1).ToString();
            }
        }
        #endregion
    }
}
