/*
 * Lets the user edit a race that is under way: its driver list, car assignments and heat lineup,
 * while heats that have already run stay protected. The constructor copies the config's drivers
 * and heats into working lists, drivers_ and heats_. Every edit changes only those copies and then
 * calls UpdateHeats to rebuild the bound heat DataSet and lock rows up to heatNumber_. Edits come
 * from drag and drop between the driver, car, step-up and heat-lane list boxes, or from the
 * heat-generation buttons. AcceptButton_Click writes the copies back to the RaceConfig and tells
 * the race; until then dirty_ makes closing warn about lost changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;

namespace RaceCoordinator
{
    public partial class ManageLateJoiner : Window
    {
        /// <summary>
        /// Drag feedback visual. MouseDownHandler creates it on containerGrid's adorner layer when
        /// a drag starts, and RemoveAdorner takes it off when the drop ends.
        /// </summary>
        private AdornerDragDrop adorner = null;
        /// <summary>
        /// List box the current drag started from, set in MouseDownHandler. DropHandler branches on
        /// it to decide what a drop means, together with the list box that received the drop.
        /// </summary>
        private ListBox dragSource = null;
        private Database db_;
        private string startDir_;
        private WindowPlacementManager placementManager_;

        /// <summary>
        /// Race being edited. Its HeatNumber is the base for heatNumber_, and AcceptButton_Click
        /// calls its HeatsChanged once the config has been rewritten.
        /// </summary>
        private Race race_;
        /// <summary>
        /// Supplies track, rotation and group settings while editing. AddDriver appends to its
        /// Groups, and AcceptButton_Click rewrites its Heats, Groups and Drivers.
        /// </summary>
        private RaceConfig config_;
        private Standings_v2 standings_;

        private DriverModelView driverModelView_;
        private CarModelView carModelView_;

        /// <summary>
        /// Absolute index of the last heat that must stay unchanged; only heats with a greater
        /// index may be edited. For example, race.HeatNumber 3 with a constructor argument of -1
        /// gives 2, so heat rows 0 to 2 are locked.
        /// </summary>
        int heatNumber_;
        /// <summary>
        /// Number of drivers when the window opened.
        /// </summary>
        int origNumDrivers_;
        /// <summary>
        /// Heat index of the heat lane a drag started from, set in MouseDownHandler. Together with
        /// dragHeatIndex_ it is reset to -1 by SourceDrop, and -1 means no heat-lane drag is
        /// pending.
        /// </summary>
        int dragHeatNumber_ = -1;
        /// <summary>
        /// Lane index within that heat for a pending heat-lane drag, or -1.
        /// </summary>
        int dragHeatIndex_ = -1;
        /// <summary>
        /// Working copy of the heats. Lane edits replace array elements here and reach config_ only
        /// on accept.
        /// </summary>
        List<HeatModel> heats_;
        /// <summary>
        /// Working driver list in seed order. Its indexes run parallel to the rows of
        /// driverModelView_.CurrentDrivers, which is why DropHandler swaps and removes in both
        /// together.
        /// </summary>
        List<RaceParticpant> drivers_;
        /// <summary>
        /// DataSet bound to HeatListBox, with one row per heat in table 0 plus the Enabled and
        /// BackgroundColor columns added by UpdateHeats. ValidHeatLaneSelection reads Enabled to
        /// refuse edits to locked heats.
        /// </summary>
        DataSet heatModel_;
        bool dirty_;

        //For 'heatNumber' - relative to the race's heat: heat about to run => -1, heat just finished => 0; heats up to
        //the race's heat number plus this value have been run and stay as they are
        public ManageLateJoiner(Database db, string startDir, WindowPlacementManager placementManager, Race race, RaceConfig config, Standings_v2 standings, int heatNumber)
        {
            InitializeComponent();
            MainGrid.Background = null;
            // The step-up list holds a single string item. Dragging it onto a heat lane inserts
            // step-up placeholders through HeatAddStepup.
            StepupListBox.Items.Add("      Step Up >>");
            db_ = db;
            startDir_ = startDir;
            placementManager_ = placementManager;
            race_ = race;
            config_ = config;
            standings_ = standings;
            // Turns the relative argument into the absolute heat index used by every lock check.
            heatNumber_ = race.HeatNumber + heatNumber;

            // Builds a separate list so that adding, removing or reordering drivers doesn't change
            // the contents of config_.Drivers before accept.
            drivers_ = new List<RaceParticpant>();
            foreach (RaceParticpant driver in config_.Drivers)
            {
                drivers_.Add(driver);
            }
            // Recorded before any edit, so it keeps the driver count at opening.
            origNumDrivers_ = drivers_.Count;
            // Must come before SetupAll, because UpdateHeats builds the heat model from heats_.
            GetConfiguredHeats();

            SetupAll();
            GroupNumber.Text = "1";
            // The group number box is only used when the race uses groups; HeatAddHeatButton_Click
            // reads it to pick the group of a new heat.
            if (!config.GroupUse)
            {
                GroupNumber.IsEnabled = false;
            }
            else
            {
                GroupNumber.IsEnabled = true;
            }

            // Hooked so that closing with unsaved edits asks for confirmation.
            Closing += new CancelEventHandler(HandleWindowClosing);

            dirty_ = false;
        }

        /// <summary>
        /// Rebuilds heats_ from config_.Heats, giving each heat a new HeatModel and a new lane
        /// array. Edits write new DriverHeatData objects into these arrays rather than changing
        /// existing ones, so the config's heat arrays stay as they were until accept.
        /// </summary>
        void GetConfiguredHeats()
        {
            heats_ = new List<HeatModel>();
            foreach (HeatModel heat in config_.Heats)
            {
                DriverHeatData[] raceparticipants = new DriverHeatData[heat.Drivers.Length];
                for (int i = 0; i < heat.Drivers.Length; i++)
                {
                    raceparticipants[i] = heat.Drivers[i];
                }
                HeatModel newHeat = new HeatModel(heat.Group, heat.StepNumber, raceparticipants);
                heats_.Add(newHeat);
            }
        }

        /// <summary>
        /// Creates a fresh driver view and marks each working driver as in the race, with the car
        /// row of any assigned car. It reads carModelView_, so InitCarList must have run first;
        /// UseCar also marks that car as taken in the car view.
        /// </summary>
        private void InitDriverLists()
        {
            driverModelView_ = new DriverModelView(db_);
            foreach (RaceParticpant driver in drivers_)
            {
                DataRow carRow = null;
                if (driver.Car != null)
                {
                    carRow = carModelView_.UseCar(driver.Car.CarId);
                }
                driverModelView_.UseDriver(driver.Driver.DriverId, carRow);
            }

            // The left list shows drivers not in the race, the right list shows the race drivers
            // in seed order.
            LeftListBox.DataContext = driverModelView_.AvailableDrivers;
            RightListBox.DataContext = driverModelView_.CurrentDrivers;
        }

        /// <summary>
        /// Creates a new car view from the database, filtered by the race's rotation type and race
        /// filter, and binds it to the car list.
        /// </summary>
        private void InitCarList()
        {
            string raceFilter = config_.RaceFilter;
            carModelView_ = new CarModelView(db_, config_.RotationType, raceFilter);
            CarListBox.DataContext = carModelView_.AvailableCars;
        }

        /// <summary>
        /// The order matters: cars first, because InitDriverLists takes car rows from
        /// carModelView_; then drivers; then the heat model.
        /// </summary>
        private void SetupAll()
        {
            InitCarList();
            InitDriverLists();
            UpdateHeats();
        }

        /// <summary>
        /// Regenerates the heat DataSet from heats_ and marks each heat row as editable or locked.
        /// Every change to heats_ ends with this call so the display and the lock flags stay
        /// current.
        /// </summary>
        private void UpdateHeats()
        {
            // Rebuilds when there are drivers or when no model exists yet. With zero drivers, an
            // existing model is kept and only its flags are refreshed.
            if (drivers_.Count > 0 || heatModel_ == null)
            {
                HeatView heatView = new HeatView(db_);
                heatModel_ = heatView.GetModel(config_.Track, heats_, false);
            }
            // A freshly built model lacks these extra columns, while a kept model already has
            // them, so each column is added only when missing.
            if (!heatModel_.Tables[0].Columns.Contains("Enabled"))
            {
                heatModel_.Tables[0].Columns.Add("Enabled", typeof(Boolean));
            }
            if (!heatModel_.Tables[0].Columns.Contains("BackgroundColor"))
            {
                heatModel_.Tables[0].Columns.Add("BackgroundColor", typeof(String));
            }
            for (int i = 0; i < heatModel_.Tables[0].Rows.Count; i++)
            {
                // Rows up to heatNumber_ are disabled and grey; later rows are enabled and
                // transparent. For example, with heatNumber_ 2, rows 0, 1 and 2 are locked and row
                // 3 onward can be edited.
                if (i > heatNumber_)
                {
                    heatModel_.Tables[0].Rows[i]["Enabled"] = true;
                    heatModel_.Tables[0].Rows[i]["BackgroundColor"] = "Transparent";
                }
                else
                {
                    heatModel_.Tables[0].Rows[i]["Enabled"] = false;
                    heatModel_.Tables[0].Rows[i]["BackgroundColor"] = "DarkGray";
                }
            }
            HeatListBox.DataContext = heatModel_;
        }

        /// <summary>
        /// Opens the driver editor modally, then brings this window in line with the database. Race
        /// drivers and available drivers that no longer exist are removed. Database drivers found
        /// in neither list are imported into the available list. Finally every view is rebuilt.
        /// </summary>
        private void DriverManagementCB(object sender, RoutedEventArgs e)
        {
            #region Driver Management
            ManageDriver manageWindow = new ManageDriver(db_, startDir_, false);
            manageWindow.ShowDialog();

            //now drop stuff that doesn't exist and add stuff that does exist
            DriverModelView availableDrivers = new DriverModelView(db_);
            CarModelView availableCars = new CarModelView(db_, 0, null);
            DataSet availableDriverSet = availableDrivers.AvailableDrivers;
            DataSet currentAvailableDriverSet = driverModelView_.AvailableDrivers;
            DataSet raceDrivers = driverModelView_.CurrentDrivers;
            // Walks from the last row down, so removing a row doesn't shift rows that haven't been
            // visited yet.
            for (int i = raceDrivers.Tables[0].Rows.Count - 1; i >= 0; i--)
            {
                DataRow row = raceDrivers.Tables[0].Rows[i];
                long key = Database.RowKeyToLong(row, "DriverId");
                bool found = false;
                foreach (DataRow checkRow in availableDriverSet.Tables[0].Rows)
                {
                    long checkKey = Database.RowKeyToLong(checkRow, "DriverId");
                    if (checkKey == key)
                    {
                        found = true;
                        break;
                    }
                }
                // A race driver that was deleted from the database leaves both the view and
                // drivers_, and the deletion counts as an unsaved edit.
                if (!found)
                {
                    driverModelView_.Remove(key);
                    drivers_.RemoveAll(d => d.Driver.DriverId == key);
                    dirty_ = true;
                }
            }
            // Same check for the available list. It doesn't set dirty_, because the race itself is
            // unaffected.
            for (int i = currentAvailableDriverSet.Tables[0].Rows.Count - 1; i >= 0; i--)
            {
                DataRow row = currentAvailableDriverSet.Tables[0].Rows[i];
                long key = Database.RowKeyToLong(row, "DriverId");
                bool found = false;
                foreach (DataRow checkRow in availableDriverSet.Tables[0].Rows)
                {
                    long checkKey = Database.RowKeyToLong(checkRow, "DriverId");
                    if (checkKey == key)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    driverModelView_.Remove(key);
                }
            }
            // A database driver that is neither in the race nor already available is imported as a
            // new available row.
            foreach (DataRow row in availableDriverSet.Tables[0].Rows)
            {
                long key = Database.RowKeyToLong(row, "DriverId");
                bool found = false;
                foreach (DataRow checkRow in raceDrivers.Tables[0].Rows)
                {
                    long checkKey = Database.RowKeyToLong(checkRow, "DriverId");
                    if (key == checkKey)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    foreach (DataRow checkRow in currentAvailableDriverSet.Tables[0].Rows)
                    {
                        long checkKey = Database.RowKeyToLong(checkRow, "DriverId");
                        if (key == checkKey)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                    {
                        currentAvailableDriverSet.Tables[0].ImportRow(row);
                    }
                }
            }
            SetupAll();
            #endregion
        }

        /// <summary>
        /// Opens the car editor modally, then rebuilds car, driver and heat views so that added or
        /// deleted cars show up.
        /// </summary>
        private void CarManagementCB(object sender, RoutedEventArgs e)
        {
            #region Car Management            
            ManageCar manageWindow = new ManageCar(db_, startDir_, false);
            manageWindow.ShowDialog();

            SetupAll();
            #endregion
        }
        /// <summary>
        /// Shows the about dialog modally.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            ScorpiusAbout about = new ScorpiusAbout();
            about.ShowDialog();
        }

        /// <summary>
        /// Handle dropping, causes the adorner to be removed and creates the appropriate item at the appropriate place
        /// Drops can occur between one of two listboxes (drivers), one of three listboxes (heat lanes), or these 
        ///     listboxes and a "scrap" listbox which discards the data on a drag
        /// When moving a driver around the heat lanes, the two drivers involved switch lanes
        /// When move a driver from the heat lanes back to the drivers list, the drivers named is marked with an
        ///     error driver in the lane they occupied (ie the driver is deleted from the race)
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DropHandler(object sender, DragEventArgs e)
        {
            ListBox target = sender as ListBox;
            UIElement dataContainer;
            int index = -1;
            if (target != null)
            {
                // Finds the item under the pointer in the target list. index stays -1 when the
                // drop lands on empty space.
                object o = GetObjectDataFromPoint(target, e.GetPosition(target), out dataContainer);
                for (int i = 0; i < target.Items.Count; i++)
                {
                    if (o == target.Items[i])
                    {
                        index = i;
                        break;
                    }
                }

                // Data-bound lists drag a DataRowView, while the step-up list drags its string.
                // Finding that object in dragSource gives its source index i.
                object data = e.Data.GetData(typeof(DataRowView));
                if (data == null)
                {
                    data = e.Data.GetData(typeof(string));
                }
                // Only the first matching item is handled. A failed check breaks out early, which
                // skips the rest of its branch but still removes the adorner below.
                for (int i = 0; i < dragSource.Items.Count; i++)
                {
                    if (dragSource.Items[i] == data)
                    {
                        // An available driver dropped anywhere joins the race at the end of the
                        // driver list.
                        if (dragSource == LeftListBox)
                        {
                            AddDriver(i, -1);                            
                        }
                        else if (dragSource == RightListBox)
                        {
                            if (target == RightListBox)
                            {
                                //Changing Driver Order!!!!!!!!!!
                                if (index == -1)
                                {
                                    // A drop below the last driver targets the last position. For
                                    // example, with 5 race drivers, dropping driver index 1 on
                                    // empty space swaps indexes 1 and 4, and their seeds become 2
                                    // and 5.
                                    index = RightListBox.Items.Count - 1;
                                }
                                // Swaps in both drivers_ and the view so the parallel indexes stay
                                // aligned, and renumbers both seeds to their 1-based positions.
                                RaceParticpant temp = drivers_[i];
                                drivers_[i] = drivers_[index];
                                drivers_[i].Seed = i + 1;
                                drivers_[index] = temp;
                                drivers_[index].Seed = index + 1;
                                
                                driverModelView_.Swap(i, index);
                            }
                            else if (target == LeftListBox)
                            {
                                // Taking a driver out of the race turns each of their lanes in
                                // editable heats into an Empty placeholder. Heats are visited in
                                // index order and locked heats have the lowest indexes, so a lane
                                // in a locked heat is met, and aborts with a message, before any
                                // later heat is changed.
                                bool success = true;
                                //Check first if we're moving one of this driver's fixed cars to the available driver list it would orphan them                                
                                for (int j = 0; j < heats_.Count; j++)
                                {
                                    if (!success) break;
                                    for (int k = 0; k < heats_[j].Drivers.Length; k++)
                                    {
                                        if (heats_[j].Drivers[k].Driver.Driver.DriverId == drivers_[i].Driver.DriverId)
                                        {
                                            if (heatNumber_ < j)
                                            {                                                
                                                // The Empty placeholder has DriverId 0, no car and
                                                // seed -1. Later checks treat ids of 0 or less as
                                                // not being a real driver.
                                                heats_[j].Drivers[k] =
                                                    new DriverHeatData(new RaceParticpant(
                                                        new DriverModel(startDir_, 0, "Empty"), null, -1), heats_[j].StepNumber);
                                            }
                                            else
                                            {
                                                System.Windows.Forms.MessageBox.Show("Cannot remove driver from the heat, they've already raced in at least one heat", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                                                success = false;
                                                break;
                                            }
                                        }
                                    }
                                }

                                // Leaves the item loop so the driver is neither unused nor
                                // removed.
                                if (!success) break;

                                // Removes the driver from the view and the list at the same index,
                                // then reseeds 1 to n. For example, removing seed 2 of 4 leaves
                                // seeds 1, 2 and 3.
                                driverModelView_.UnuseDriverByIndex(i);
                                drivers_.RemoveAt(i);
                                for (int j = 0; j < drivers_.Count; j++)
                                {
                                    drivers_[j].Seed = j + 1;
                                }

                                UpdateHeats();

                                dirty_ = true;
                            }
                            else if (target != null && target != CarListBox)
                            {
                                int heatIndex;
                                if (!ValidHeatLaneSelection(target, index, "Cannot select driver, heat has already been run", out heatIndex))
                                {
                                    break;
                                }
                                HeatChangeDriver(heatIndex, index, drivers_[i]);
                            }
                        }
                        else if (dragSource == CarListBox)
                        {
                            // index is the race-driver row under the pointer. Any previous car of
                            // that driver is released before the dragged car is assigned.
                            if (!driverModelView_.IsValidDriver(index)) break;
                            
                            //To work around drag and drop problems with code re-arranging car box on each "use" (ie causing whatever 
                            // their index was at time of drag initiaton to no longer be accurate), we have to break the drop 
                            // initiation into two stages as below                            
                            RemoveCar(index);
                            DataRow row = carModelView_.UseCarByIndex(i);
                            driverModelView_.UpdateCarByIndex(index, row);
                        }
                        else if (dragSource == StepupListBox)
                        {
                            int heatIndex;
                            if (!ValidHeatLaneSelection(target, index, "Cannot select driver, heat has already been run", out heatIndex))
                            {
                                break;
                            }
                            HeatAddStepup(heatIndex, index);
                        }
                        else if (sender == RightListBox || sender == CarListBox || sender == LeftListBox)
                        {
                            if (dragHeatIndex_ < 0 || dragHeatNumber_ < 0)
                            {
                                break;
                            }
                            HeatChangeDriver(dragHeatNumber_, dragHeatIndex_, null);
                            InitCarList();
                            InitDriverLists();
                        }
                        else
                        {
                            int heatIndex;
                            if (dragSource != target || !ValidHeatLaneSelection(target, index, "Cannot select driver, heat has already been run", out heatIndex))
                            {
                                break;
                            }
                            
                            // Example with lanes A, B, C: dragging lane 0 onto lane 2 empties lane
                            // 0 and puts A in lane 2, returning C. The next call puts C into lane
                            // 0, giving C, B, A. A null return means the group check refused the
                            // move.
                            DriverHeatData oldOccupant = HeatChangeDriver(heatIndex, index, heats_[heatIndex].Drivers[i].Driver);
                            if (oldOccupant == null || i == index)
                            {
                                break;
                            }
                            HeatChangeDriver(heatIndex, i, oldOccupant.Driver);
                        }
                        break;
                    }
                }
            }
            // Runs for every drop, including those that broke out early, so the drag visual never
            // stays on screen.
            RemoveAdorner();
            e.Handled = true;
        }

        /// <summary>
        /// Moves the available driver at index into the race through the view and appends a
        /// matching participant with seed n+1 and no car. It returns false when the view refuses,
        /// which ends the loop in AddAllButton_Click. The DriverId is read from the last current
        /// row, where the view placed the new driver for addIndex -1.
        /// </summary>
        private bool AddDriver(int index, int addIndex)
        {            
            if (!driverModelView_.UseDriverByIndex(index, addIndex))
            {
                return false;
            }

            int rowIndex = driverModelView_.CurrentDrivers.Tables[0].Rows.Count - 1;
            DataRow row = driverModelView_.CurrentDrivers.Tables[0].Rows[rowIndex];
            DriverModel driver =
                new DriverModel(db_, startDir_, Database.RowKeyToLong(row, "DriverId"), "DriverError");            
            RaceParticpant participant = new RaceParticpant(driver, null, drivers_.Count + 1);
            drivers_.Add(participant);
            if (config_.Groups != null)
            {
                // Appends a -1 group entry for the new driver; AcceptButton_Click later fills in
                // the groups from the heats.
                config_.Groups.Add(-1);
            }
            dirty_ = true;
            return true;
        }

        /// <summary>
        /// Keeps adding the first available driver until AddDriver returns false.
        /// </summary>
        private void AddAllButton_Click(object sender, RoutedEventArgs e)
        {
            while (AddDriver(0, -1)) ;
        }

        /// <summary>
        /// Releases the car assigned to the race driver at driverIndex back to the car view. It
        /// returns false for a negative index, such as -1 when nothing is selected, or when the
        /// driver has no car.
        /// </summary>
        private bool RemoveCar(int driverIndex)
        {
            if (driverIndex >= 0)
            {
                DataRow carRow = driverModelView_.CarRow(driverIndex);
                if (carRow != null)
                {
                    carModelView_.UnuseCarByRow(carRow);
                    driverModelView_.UpdateCarByIndex(driverIndex, null);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds both views from the working lists, then releases the car of every race driver.
        /// </summary>
        private void CarRemoveAllButton_Click(object sender, RoutedEventArgs e)
        {
            InitCarList();
            InitDriverLists();
            DataSet ds = driverModelView_.CurrentDrivers;
            for (int dex = 0; dex < ds.Tables[0].Rows.Count; dex++)
            {
                RemoveCar(dex);
            }
        }

        private void CarRemoveButton_Click(object sender, RoutedEventArgs e)
        {
            RemoveCar(RightListBox.SelectedIndex);
        }

        /// <summary>
        /// lb is one heat's lane list, whose DataContext is that heat's row view. The heat is found
        /// by matching its HeatData DataSet by reference against HeatListBox's rows. Returns true
        /// with the heat index when the heat is enabled. Returns heatIndex -1 with a warning when
        /// the heat is locked, and -2 without a message for a negative lane or an unmatched heat.
        /// </summary>
        private bool ValidHeatLaneSelection(ListBox lb, int laneIdx, string body, out int heatIndex)
        {
            if (laneIdx < 0)
            {
                heatIndex = -2;
                return false;
            }
            DataRowView drv = lb.DataContext as DataRowView;
            DataSet ds = drv.Row["HeatData"] as DataSet;
            DataRow row = ds.Tables[0].Rows[laneIdx];
            
            DataSet heatListBox = HeatListBox.DataContext as DataSet;
            for (int i = 0; i < heatListBox.Tables[0].Rows.Count; i++)
            {
                DataRow checkRow = heatListBox.Tables[0].Rows[i];                
                DataSet hds = checkRow["HeatData"] as DataSet;
                if (hds == ds)
                {
                    // heatModel_ is the DataSet that UpdateHeats bound to HeatListBox, so row i
                    // here is the same heat row checked above.
                    if ((bool)heatModel_.Tables[0].Rows[i]["Enabled"])
                    {
                        heatIndex = i;
                        return true;
                    }
                    else
                    {
                        heatIndex = -1;
                        System.Windows.Forms.MessageBox.Show(body, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                        return false;
                    }
                }
            }
            heatIndex = -2;
            return false;            
        }

        /// <summary>
        /// Puts driver, or an Empty placeholder when driver is null, into one lane and returns the
        /// lane's previous occupant. A driver already in a heat of a different group is refused
        /// with a message and null is returned; groups are 0-based, so the message adds 1. Before
        /// placing, any lane of the same heat holding the same DriverId is emptied, so a driver
        /// appears only once per heat.
        /// </summary>
        private DriverHeatData HeatChangeDriver(int heatIndex, int heatLaneIdx, RaceParticpant driver)
        {
            if (driver != null)
            {
                foreach (HeatModel heat in heats_)
                {
                    for (int i = 0; i < heat.Drivers.Length; i++)
                    {
                        // Participants are compared by reference here, while the same-heat check
                        // below compares by DriverId.
                        if (heat.Drivers[i].Driver == driver && heat.Group != heats_[heatIndex].Group)
                        {
                            System.Windows.Forms.MessageBox.Show("Cannot add driver to heat.  New heat group " + (heats_[heatIndex].Group + 1) + " does not equal driver group " + (heat.Group + 1), 
                                "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                            return null;
                        }
                    }
                }
            }

            //First, get driver from previous select, if any
            if (driver != null)
            {
                for (int i = 0; i < heats_[heatIndex].Drivers.Length; i++)
                {
                    if (heats_[heatIndex].Drivers[i].Driver.Driver.DriverId == driver.Driver.DriverId)
                    {
                        heats_[heatIndex].Drivers[i] =
                            new DriverHeatData(new RaceParticpant(
                                new DriverModel(startDir_, 0, "Empty"), null, -1), heats_[heatIndex].StepNumber);
                        break;
                    }
                }
            }

            //Now, replace driver, if any
            DriverHeatData original = heats_[heatIndex].Drivers[heatLaneIdx];
            if (driver != null)
            {
                heats_[heatIndex].Drivers[heatLaneIdx] = new DriverHeatData(driver, heats_[heatIndex].StepNumber);
            }
            else
            {
                heats_[heatIndex].Drivers[heatLaneIdx] =
                    new DriverHeatData(new RaceParticpant(new DriverModel(startDir_, 0, "Empty"), null, -1), heats_[heatIndex].StepNumber);
            }
            UpdateHeats();
            dirty_ = true;
            return original;
        }

        /// <summary>
        /// Empties every lane of every heat after heatNumber_. Each lane goes through
        /// HeatChangeDriver, so the model is rebuilt once per lane.
        /// </summary>
        private void HeatRemoveAllButton_Click(object sender, RoutedEventArgs e)
        {
            for (int i = 0; i < heats_.Count; i++)
            {
                if (heatNumber_ < i)
                {
                    for (int j = 0; j < heats_[i].Drivers.Length; j++)
                    {
                        HeatChangeDriver(i, j, null);
                    }
                }
            }
        }

        /// <summary>
        /// Only step-up races allow this, and never in heat 0. Step-up lanes hold placeholders with
        /// DriverId -1, -2 and so on, numbered in lane order.
        /// </summary>
        private void HeatAddStepup(int heatIndex, int heatLaneIdx)
        {
            if (!config_.StepUp)
            {
                System.Windows.Forms.MessageBox.Show("Cannot add a step up lane.  This is not a step up race.", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            if (heatIndex == 0)
            {
                System.Windows.Forms.MessageBox.Show("Cannot add a step up lane to the first heat in the race", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            
            //Remove heat lane of this type somewhere else in the race (or else we'll end up running more than one from the same lane on back to back heats)
            int lanes = config_.Track.Lanes.Length;
            // When the target lane holds a driver or an Empty placeholder (id 0 or more), the lane
            // holding the highest step-up number, -StepUpCount, is emptied first so the count of
            // step-up lanes stays the same.
            if (heats_[heatIndex].Drivers[heatLaneIdx].Driver.Driver.DriverId >= 0)
            {
                for (int i = 0; i < lanes; i++)
                {
                    if (heats_[heatIndex].Drivers[i].Driver.Driver.DriverId == -config_.StepUpCount)
                    {                        
                        heats_[heatIndex].Drivers[i] =
                            new DriverHeatData(new RaceParticpant(
                                new DriverModel(startDir_, 0, "Empty"), null, -1), heats_[heatIndex].StepNumber);
                            break;
                    }
                }
            }

            //Now, change drivers in the heat to the selected heat lane
            int nextLane = 1;            
            // Every negative lane and the chosen lane are renumbered in lane order. Example with 4
            // lanes and StepUpCount 2: lanes [driver 5, -1, -2, 0] and a drop on lane 0 first
            // empty lane 2, then give [-1, -2, 0, 0].
            for (int i = 0; i < lanes; i++)
            {                
                if (heats_[heatIndex].Drivers[i].Driver.Driver.DriverId < 0 || i == heatLaneIdx)
                {
                    heats_[heatIndex].Drivers[i] =
                        new DriverHeatData(new RaceParticpant(
                            new DriverModel(startDir_, -nextLane, "Step Up"), null, -1), heats_[heatIndex].StepNumber);
                        nextLane++;
                }
            }
            UpdateHeats();
            dirty_ = true;
        }

        /// <summary>
        /// Appends an all-empty heat for the group typed in the box, shown 1-based and stored
        /// 0-based, so "2" becomes group 1. The step number is copied from the last existing heat
        /// of that group, or is 0 when the group has none yet.
        /// </summary>
        private void HeatAddHeatButton_Click(object sender, RoutedEventArgs e)
        {
            int groupIndex = 0;
            try
            {
                groupIndex = Convert.ToInt32(GroupNumber.Text);
            }
            catch { }
            if (groupIndex < 1)
            {
                System.Windows.Forms.MessageBox.Show("Cannot add heat.  Group number must be an integer between 1 and infinity", "Group Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            groupIndex--;

            int lanes = config_.Track.Lanes.Length;
            DriverHeatData[] driverData = new DriverHeatData[lanes];
            for (int i = 0; i < lanes; i++)
            {
                driverData[i] = new DriverHeatData(new RaceParticpant(
                        new DriverModel(startDir_, 0, "Empty"), null, -1), 0);
            }

            bool found = false;
            for (int i = heats_.Count - 1; i >= 0; i--)
            {
                if (heats_[i].Group  == groupIndex)
                {
                    HeatModel addOnHeat = new HeatModel(groupIndex, heats_[i].StepNumber, driverData);
                    heats_.Add(addOnHeat);
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                HeatModel newHeat = new HeatModel(groupIndex, 0, driverData);
                heats_.Add(newHeat);
            }
            UpdateHeats();
            dirty_ = true;
        }

        /// <summary>
        /// Removes every heat after heatNumber_, and refuses when only one heat exists. The index
        /// only moves on when a heat is kept.
        /// </summary>
        private void HeatRemoveAllHeatsButton_Click(object sender, RoutedEventArgs e)
        {
            if (heats_.Count <= 1)
            {
                System.Windows.Forms.MessageBox.Show("Cannot remove heat.  You must have at least one heat", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            for (int i = 0; i < heats_.Count; )
            {
                if (i > heatNumber_)
                {
                    // Only reached when heatNumber_ is negative. Heat 0 is emptied instead of
                    // removed, so one heat always remains. For example, with 5 heats and
                    // heatNumber_ -1, heat 0 is emptied and heats 1 to 4 are removed.
                    if (i == 0)
                    {
                        HeatRemoveAllButton_Click(null, null);
                        i++;
                    }
                    else { heats_.RemoveAt(i); }
                    dirty_ = true;
                }
                else { i++; }
            }
            UpdateHeats();
        }

        /// <summary>
        /// Throws away working edits: drivers are reloaded from race_.Config and heats from
        /// config_, then driver lists and the heat model are rebuilt and dirty_ is cleared.
        /// </summary>
        private void RevertButton_Click(object sender, RoutedEventArgs e)
        {
            drivers_ = new List<RaceParticpant>();
            foreach (RaceParticpant driver in race_.Config.Drivers)
            {
                drivers_.Add(driver);
            }
            GetConfiguredHeats();
            InitDriverLists();
            UpdateHeats();            
            dirty_ = false;
        }

        /// <summary>
        /// Returns the position of the first driver with the same DriverId, or -1 when none
        /// matches.
        /// </summary>
        private int DriverToIndex(List<RaceParticpant> drivers, RaceParticpant driver)
        {
            for (int i = 0; i < drivers.Count; i++)
            {
                if (drivers[i].Driver.DriverId == driver.Driver.DriverId)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Checks the working heats and lists problems in a separate non-modal window, or reports
        /// success in a message box. heatDriverMap[driver][lane] collects the 1-based heat numbers
        /// in which that driver used that lane.
        /// </summary>
        private void ValidateButton_Click(object sender, RoutedEventArgs e)
        {
            List < RaceParticpant > drivers = drivers_;
            List<int>[][] heatDriverMap = new List<int>[drivers.Count][];
            List<string> errors = new List<string>();
            TrackModel track = config_.Track;
            for (int i = 0; i < drivers.Count; i++)
            {
                heatDriverMap[i] = new List<int>[track.Lanes.Length];
                for (int j = 0; j < track.Lanes.Length; j++)
                {
                    heatDriverMap[i][j] = new List<int>();
                }
            }

            for (int i = 0; i < heats_.Count; i++)
            {
                HeatModel heat = heats_[i];
                bool emptyHeat = true;
                for (int j = 0; j < track.Lanes.Length; j++)
                {
                    // Only ids above 0 count, so Empty (0) and step-up placeholders (negative) are
                    // ignored. Each heat must have at least as many lane entries as the track has
                    // lanes.
                    if (heat.Drivers[j].Driver.Driver.DriverId > 0)
                    {
                        int index = DriverToIndex(drivers, heat.Drivers[j].Driver);
                        if (index >= 0)
                        {
                            // For example, a driver in lane 1 in heats 2 and 5 gets [2, 5] in slot
                            // 0 and the error "... is in lane 1 in heat 2 and in heat 5".
                            heatDriverMap[index][j].Add(i + 1);
                            if (heatDriverMap[index][j].Count > 1)
                            {
                                errors.Add(drivers_[index].Driver.Name + " is in lane " + (j + 1) + " in heat " + heatDriverMap[index][j][0] +
                                    " and in heat " + heatDriverMap[index][j][1]);
                            }
                            emptyHeat = false;
                        }
                    }
                }
                // A heat counts as empty when none of its lanes holds a driver found in drivers_.
                if (emptyHeat)
                {
                    errors.Add("Heat " + (i + 1) + " has no drivers");
                }
            }

            for (int i = 0; i < drivers.Count; i++)
            {
                // A dashed line comes before the first missing-lane message of each driver,
                // grouping that driver's messages.
                bool seperator = true;
                for (int j = 0; j < track.Lanes.Length; j++)
                {
                    if (heatDriverMap[i][j].Count == 0)
                    {
                        if (seperator)
                        {
                            errors.Add("------------------------");
                            seperator = false;
                        }
                        errors.Add(drivers_[i].Driver.Name + " does not race in lane " + (j + 1));
                    }
                }
            }

            // Compares each pair of lanes j < j2 for the same driver. A heat number found in both
            // means two lanes in one heat. The break only leaves the innermost loop.
            for (int i = 0; i < drivers.Count; i++)
            {
                for (int j = 0; j < track.Lanes.Length; j++)
                {
                    for (int j2 = j + 1; j2 < track.Lanes.Length; j2++)
                    {
                        for (int y1 = 0; y1 < heatDriverMap[i][j].Count; y1++)
                        {
                            for (int y2 = 0; y2 < heatDriverMap[i][j2].Count; y2++)
                            {
                                if (heatDriverMap[i][j][y1] == heatDriverMap[i][j2][y2])
                                {
                                    errors.Add(drivers_[i].Driver.Name + " is driving in multiple lanes in heat " + heatDriverMap[i][j][y1]);
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            if (errors.Count > 0)
            {
                ManageHeatErrors errorWindow = new ManageHeatErrors(errors);
                // The error window is registered with the placement manager under a fixed key
                // before it is shown.
                placementManager_.AddWindow(errorWindow, "SYSSETUP_ManageHeatErrors", true);
                errorWindow.Show();
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("No problems were found", "Validation Success", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Writes the working state back to config_. Heats up to heatNumber_ are taken from the
        /// config's original list, and all later heats from heats_. Each driver's group is the
        /// group of the first heat they appear in, stored at that driver's index in drivers_, and
        /// group counts are recomputed.
        /// </summary>
        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            List<HeatModel> origHeatModels = new List<HeatModel>(config_.Heats);
            config_.Heats.Clear();
            if (config_.GroupUse)
            {
                config_.Groups.Clear();
            }
            // groupTest collects the distinct group numbers. driverTest makes sure each
            // participant object is handled only once.
            Dictionary<int, int> groupTest = new Dictionary<int, int>();
            Dictionary<RaceParticpant, RaceParticpant> driverTest = new Dictionary<RaceParticpant, RaceParticpant>();
            for (int i = 0; i < heats_.Count; i++)
            {
                if (i <= heatNumber_)
                {
                    config_.Heats.Add(origHeatModels[i]);
                }
                else
                {
                    config_.Heats.Add(heats_[i]);
                }
                if (config_.GroupUse)
                {  
                    int value;
                    if (!groupTest.TryGetValue(config_.Heats[i].Group, out value))
                    {
                        groupTest.Add(config_.Heats[i].Group, 1);
                    }
                    foreach (DriverHeatData driverData in config_.Heats[i].Drivers)
                    {                        
                        RaceParticpant driver;
                        if (!driverTest.TryGetValue(driverData.Driver, out driver))
                        {
                            driverTest.Add(driverData.Driver, driverData.Driver);
                            // Placeholders are not in drivers_, so they assign no group. Groups is
                            // padded with -1 up to the driver's index before the slot is written.
                            for (int j = 0; j < drivers_.Count; j++)
                            {
                                if (drivers_[j] == driverData.Driver)
                                {
                                    while (config_.Groups.Count <= j)
                                    {
                                        config_.Groups.Add(-1);
                                    }
                                    config_.Groups[j] = config_.Heats[i].Group;
                                }
                            }
                        }
                    }
                }
            }

            // Example: 10 drivers in groups across 3 distinct groups give GroupExtras 10 % 3 = 1
            // and GroupMax = ceil(10 / 3) = 4. Drivers left at -1 are not counted.
            if (config_.GroupUse)
            {
                int drivGroups, driversPerGroup, driversInRace, driversRemainder;
                drivGroups = groupTest.Keys.Count;
                while (config_.Groups.Count < drivers_.Count)
                {
                    config_.Groups.Add(-1);
                }
                driversInRace = 0;
                for (int i = 0; i < config_.Groups.Count; i++)
                {
                    if (config_.Groups[i] >= 0)
                    {
                        driversInRace++;
                    }
                }
                driversRemainder = driversInRace % drivGroups;
                driversPerGroup = (int)Math.Ceiling((double)driversInRace / (double)drivGroups);
                config_.GroupExtras = driversRemainder;
                config_.GroupMax = driversPerGroup;
            }

            config_.Drivers.Clear();
            foreach (RaceParticpant driver in drivers_)
            {
                config_.Drivers.Add(driver);
            }

            // Saves the current drivers and their cars as the last race setup.
            LastRaceSetup.SaveDriverList(driverModelView_.CurrentDrivers, driverModelView_.CurrentCars);

            // Teams are assigned after the driver list is replaced, and the race is told only once
            // the config is complete.
            config_.AssignTeams();

            race_.HeatsChanged();

            // Cleared before Close so the closing handler doesn't ask about losing changes.
            dirty_ = false;
            Close();
        }

        /// <summary>
        /// Asks before discarding unsaved edits, and No cancels the close. When the close goes
        /// ahead, config_.Drivers are reseeded 1 to n by position.
        /// </summary>
        void HandleWindowClosing(object sender, CancelEventArgs cArgs)
        {
            if (dirty_)
            {
                String message = "Heats have been changed. Hit <accept> to accept the changes.  Do you want to close now and lose the changes?";
                MessageBoxResult res = MessageBox.Show(message, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (res == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                }
            }
            if (!cArgs.Cancel)
            {
                for (int i = 0; i < config_.Drivers.Count; i++)
                {
                    config_.Drivers[i].Seed = i + 1;
                }
            }
        }

        /// <summary>
        /// Reports whether any lane of the heats through heatNumber_ differs between the two lists,
        /// using the lane count of newHeatList's first heat. Both lists need more than heatNumber_
        /// heats.
        /// </summary>
        private bool HeatsChanged(List<HeatModel> origHeatList, List<HeatModel> newHeatList, int heatNumber)
        {
            for (int i = 0; i <= heatNumber_; i++)
            {
                for (int j = 0; j < newHeatList[0].Drivers.Length; j++)
                {
                    if (newHeatList[i].Drivers[j].Driver != origHeatList[i].Drivers[j].Driver)
                    {
                        // Participants are compared by reference, so two different placeholder
                        // objects always differ. A difference only counts when either side holds a
                        // real driver (id above 0).
                        if (newHeatList[i].Drivers[j].Driver.Driver.DriverId > 0 || origHeatList[i].Drivers[j].Driver.Driver.DriverId > 0)
                        {
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Regenerates all heats as a round robin, euro or standard, from drivers_, with group
        /// division when groups are used. The result replaces heats_ only when the locked heats
        /// would stay unchanged; otherwise a message is shown and nothing changes.
        /// </summary>
        private void SetupRoundRobin(bool euro)
        {
            int lanes = config_.Track.Lanes.Length;
            int timesTest;
            if (origNumDrivers_ > lanes)
            {
                timesTest = origNumDrivers_;
            }
            else
            {
                timesTest = lanes;
            }
            List<int> divisionArray = null;
            List<int> rotationArray;
            if (euro)
            {
                rotationArray = ManageHeat.GetEuroRoundRobinRotationSequence(lanes);
            }
            else
            {
                rotationArray = ManageHeat.GetRoundRobinRotationSequence(lanes);
            }
            int actualGroupMax;
            int actualGroupsInRace;
            if (config_.GroupUse)
            {

                divisionArray = ManageHeat.GetGroups(
                    drivers_, lanes, config_.GroupMaxGroups, config_.GroupBalanceSeeds, config_.GroupEmptyLanes, config_.GroupForceMultiple, out actualGroupMax, out actualGroupsInRace);
            }
            List<HeatModel> heats = ManageHeat.RoundRobinByLaneCount(db_, startDir_, lanes, drivers_, rotationArray, divisionArray, config_.RepeatHeatsCount,
                config_.ScoringMethod, config_.OverallAccumulate, config_.GroupEmptyLanes, null, false, 0, config_.GroupRotateHeats, false, config_.ReverseHeats, false);
            bool changed = HeatsChanged(heats_, heats, heatNumber_);
            if (changed)
            {
                System.Windows.Forms.MessageBox.Show("Cannot configure the heats for a round robin race.  The changes would modify heats already run", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            else
            {
                heats_ = heats;
                UpdateHeats();
                dirty_ = true;
                return;
            }
        }

        private void HeatRoundRobinButton_Click(object sender, RoutedEventArgs e)
        {
            SetupRoundRobin(false);
        }

        private void HeatEuroRoundRobinButton_Click(object sender, RoutedEventArgs e)
        {
            SetupRoundRobin(true);
        }

        /// <summary>
        /// Step-up heats are regenerated only when no heat is locked yet (heatNumber_ below 0),
        /// using current standings and the configured step-up count.
        /// </summary>
        private void HeatStepUpButton_Click(object sender, RoutedEventArgs e)
        {
            if (heatNumber_ >= 0)
            {
                System.Windows.Forms.MessageBox.Show("Cannot configure the heats for a step-up race.  The changes would modify heats already run", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            int lanes = config_.Track.Lanes.Length;
            List<int> divisionArray = null;
            int actualGroupMax, actualGroupsInRace;
            if (config_.GroupUse)
            {
                divisionArray = ManageHeat.GetGroups(
                    drivers_, lanes, config_.GroupMaxGroups, config_.GroupBalanceSeeds, config_.GroupEmptyLanes, config_.GroupForceMultiple, out actualGroupMax, out actualGroupsInRace);
            }
            heats_ = ManageHeat.SingleLaneByLaneCount(db_, startDir_, lanes, drivers_, divisionArray,
                standings_, config_.RepeatHeatsCount, config_.ScoringMethod, config_.OverallAccumulate, true, config_.StepUpCount, config_.GroupRotateHeats, 
                config_.ReverseHeats, false);
            UpdateHeats();

            dirty_ = true;
        }

        /// <summary>
        /// True when any lane of the working heats holds this DriverId; placeholders match by their
        /// own ids.
        /// </summary>
        private bool DriverInRace(long driverId)
        {
            foreach (HeatModel heat in heats_)
            {
                foreach (DriverHeatData heatData in heat.Drivers)
                {
                    if (heatData.Driver.Driver.DriverId == driverId)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Regenerates heats from every config setting through ManageHeat.GetHeats and passes them
        /// to race_.ApplyDeferredHeats. They replace heats_ only when heats through heatNumber_
        /// would stay the same.
        /// </summary>
        private void HeatAutomateButton_Click(object sender, RoutedEventArgs e)
        {
            List<int> divisionArray;
            int actualGroupMax, actualGroupsInRace;
            List<HeatModel> heats = ManageHeat.GetHeats(
                db_, startDir_, config_.Track.Id, config_.AudioPracticeBestLapPrefix, config_.AudioPracticeLap, config_.RotationType, 
                config_.RepeatHeatsCount, config_.AddGhostCars, config_.ScoringMethod, config_.OverallAccumulate, config_.StepUp, config_.StepUpCount, config_.CustomHeatFiles,
                config_.CustomSequence, drivers_, standings_, config_.GroupUse,
                config_.GroupMaxGroups, config_.GroupBalanceSeeds, config_.GroupEmptyLanes, config_.GroupForceMultiple, config_.GroupRotateHeats,
                out divisionArray, out actualGroupMax, out actualGroupsInRace, config_.ReverseHeats, false);
            // For solo rotations, heats whose lane-0 driver isn't in the current heats are moved
            // to the end, or to the front when heats are reversed. The earlier positions compared
            // by HeatsChanged then hold drivers who were already scheduled.
            if (config_.RotationType == ManageHeat.SOLO_ANY_LANE_ || config_.RotationType == ManageHeat.SOLO_)
            {
                List<HeatModel> leavers = new List<HeatModel>();
                for (int i = 0; i < heats.Count; i++)
                {
                    if (!DriverInRace(heats[i].Drivers[0].Driver.Driver.DriverId))
                    {
                        leavers.Add(heats[i]);
                    }
                }
                foreach (HeatModel heat in leavers)
                {
                    heats.Remove(heat);
                    if (config_.ReverseHeats)
                    {
                        // Inserting each at position 0 reverses their order: moved heats a, b end
                        // up at the front as b, a.
                        heats.Insert(0, heat);
                    }
                    else
                    {
                        heats.Add(heat);
                    }                    
                }
            }
            race_.ApplyDeferredHeats(heats);
            if (!HeatsChanged(heats_, heats, heatNumber_))
            {
                heats_ = heats;
                UpdateHeats();
                dirty_ = true;
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Cannot configure automated heats.  The changes would modify heats already run", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Hit-tests the list at the point and walks up the visual tree until an element is an item
        /// container. Returns the bound item and its container. Returns null when the walk reaches
        /// the list box itself or runs out of parents, such as on empty space or the scroll bar.
        /// </summary>
        private static object GetObjectDataFromPoint(ListBox source, Point point, out UIElement dataContainer)
        {   
            dataContainer = null;
            UIElement element = source.InputHitTest(point) as UIElement;
            if (element != null)
            {
                object data = DependencyProperty.UnsetValue;
                while (data == DependencyProperty.UnsetValue)
                {
                    data = source.ItemContainerGenerator.ItemFromContainer(element);
                    if (data == DependencyProperty.UnsetValue)
                    {
                        element = VisualTreeHelper.GetParent(element) as UIElement;
                    }
                    if (element == source)
                    {
                        return null;
                    }
                    if (element == null)
                    {
                        return null;
                    }
                }
                if (data != DependencyProperty.UnsetValue)
                {
                    dataContainer = element;
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the drag visual off containerGrid's adorner layer when one exists.
        /// </summary>
        private void RemoveAdorner()
        {
            if (adorner != null)
            {
                AdornerLayer.GetAdornerLayer(containerGrid).Remove(adorner);
            }
        }

        /// <summary>
        /// Handles drops on source lists. A drag from the race-driver list goes through DropHandler
        /// for reordering or removal; any other drag only drops its visual. Either way the recorded
        /// heat-lane drag is cleared.
        /// </summary>
        private void SourceDrop(object sender, DragEventArgs e)
        {
            if (dragSource == RightListBox)
            {
                DropHandler(sender, e);
            }
            else
            {
                RemoveAdorner();
            }
            dragHeatNumber_ = -1;
            dragHeatIndex_ = -1;
            e.Handled = true;
        }

        /// <summary>
        /// Double-clicking an available driver adds the selected one to the race. With no
        /// selection, index -1 is passed and AddDriver returns false.
        /// </summary>
        private void MouseDoubleClickAutoAddHandler(object sender, MouseButtonEventArgs e)
        {
            ListBox target = (ListBox)sender;
            int index = target.SelectedIndex;
            AddDriver(index, -1);
        }

        /// <summary>
        /// Keeps the drag visual under the pointer, in containerGrid coordinates.
        /// </summary>
        private void DragOverHandler(object sender, DragEventArgs e)
        {
            if (adorner != null)
            {
                adorner.UpdatePosition(e.GetPosition(containerGrid));
            }
        }

        /// <summary>
        /// Starts a drag from any list. Race drivers with a negative DriverId can't be dragged, and
        /// cars only when the car view marks them enabled. Heat lanes can only be dragged from
        /// editable heats, and their heat and lane are recorded. Available drivers and the step-up
        /// item can always be dragged. DoDragDrop blocks until the drop completes.
        /// </summary>
        private void MouseDownHandler(object sender, MouseButtonEventArgs e)
        {
            ListBox lb = sender as ListBox;
            if (lb != null)
            {
                dragSource = lb;                
                UIElement dataContainer;
                object data = GetObjectDataFromPoint(lb, e.GetPosition(lb), out dataContainer);
                bool allowDrag = true;
                if (lb == RightListBox)
                {
                    for (int i = 0; i < lb.Items.Count; i++)
                    {
                        if (data == lb.Items[i])
                        {
                            // DriverId is stored as a long in the row, so it is unboxed to long
                            // before narrowing.
                            if ((int)(long)driverModelView_.CurrentDrivers.Tables[0].Rows[i]["DriverId"] >= 0)
                            {
                                break;
                            }
                            else
                            {
                                allowDrag = false;
                                break;
                            }
                        }
                    }
                }
                else if (lb == CarListBox)
                {
                    for (int i = 0; i < lb.Items.Count; i++)
                    {
                        if (data == lb.Items[i])
                        {
                            if (carModelView_.IsEnabled(i))
                            {
                                break;
                            }
                            else
                            {
                                allowDrag = false;
                                break;
                            }
                        }
                    }
                }
                else if (lb != LeftListBox && lb != StepupListBox)
                {
                    for (int i = 0; i < lb.Items.Count; i++)
                    {
                        if (data == lb.Items[i])
                        {
                            int heatIndex;
                            if (!ValidHeatLaneSelection(lb, i, "Cannot select driver, heat has already been run", out heatIndex))
                            {
                                allowDrag = false;
                                break;
                            }
                            dragHeatNumber_ = heatIndex;
                            dragHeatIndex_ = i;
                            break;
                        }
                    }
                }
                if (allowDrag)
                {
                    if (data != null)
                    {
                        RemoveAdorner();
                        adorner = new AdornerDragDrop(containerGrid, dataContainer);
                        AdornerLayer.GetAdornerLayer(containerGrid).Add(adorner);                        
                        DragDrop.DoDragDrop(lb, data, DragDropEffects.Move);
                    }
                }
            }
        }

        /// <summary>
        /// Clears any selection in the heat list at once, so heat rows never stay selected.
        /// </summary>
        private void HeatListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox ListBox = sender as ListBox;
            if (ListBox != null)
            {
                ListBox.SelectedIndex = -1;
            }
        }
    }
}
