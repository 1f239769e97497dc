/*
 * Lets the user change which drivers take part in a race that already exists, loading it from its
 * stats file and saving it back on accept. The constructor loads the race and fills two list boxes
 * from a DriverModelView: LeftListBox shows AvailableDrivers and RightListBox shows
 * CurrentDrivers. MouseDownHandler starts a drag with an adorner that DragOverHandler moves, and
 * DropHandler, called directly or through SourceDrop, applies the move to both the race config and
 * the view. Edits set dirty_, which makes HandleWindowClosing ask before discarding them;
 * AcceptButton_Click saves the race and clears the flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RaceCoordinator;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using System.Windows.Media;
using System.IO;
using System.Data;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace RaceCoordinator
{
    public partial class RaceEditor : Window
    {
        private Database db_;
        private String startDir_;
        private WindowPlacementManager placementManager_;
        /// <summary>
        /// raceId_ picks the race whose stats rows GetRaceStats returns; statIndex_ picks which of
        /// those rows supplies the StatFile to load.
        /// </summary>
        private long raceId_;
        private int statIndex_;

        private Race race_;
        /// <summary>
        /// Holds the split between drivers in the race (CurrentDrivers) and the rest
        /// (AvailableDrivers); both list boxes bind to its data sets, so they are rebound whenever
        /// it is replaced or changed.
        /// </summary>
        DriverModelView driverModelView_;
        /// <summary>
        /// Set by each drop that changes the race and cleared only on accept, so closing the window
        /// while it is set asks for confirmation.
        /// </summary>
        private bool dirty_;

        public RaceEditor(Database db, String startDir, WindowPlacementManager placementManager, 
            long raceId, int statIndex)
        {
            InitializeComponent();
            MainGrid.Background = null;

            db_ = db;
            startDir_ = startDir;
            placementManager_ = placementManager;
            raceId_ = raceId;
            statIndex_ = statIndex;
            SetupAll();

            this.Closing += new System.ComponentModel.CancelEventHandler(HandleWindowClosing);
            // Cleared after SetupAll so that loading the race is not counted as an edit.
            dirty_ = false;
        }

        /// <summary>
        /// Builds a new view, passes each race participant's DriverId to UseDriver, then rebinds
        /// both list boxes; it runs at start-up and again after a driver is removed.
        /// </summary>
        void InitDriverLists()
        {
            driverModelView_ = new DriverModelView(db_);
            foreach (RaceParticpant p in race_.Config.Drivers)
            {
                DataRow rd = null;
                driverModelView_.UseDriver(p.Driver.DriverId, rd);
            }

            LeftListBox.DataContext = driverModelView_.AvailableDrivers;
            RightListBox.DataContext = driverModelView_.CurrentDrivers;
        }

        /// <summary>
        /// Loads race_ only when GetRaceStats succeeds; InitDriverLists reads race_.Config right
        /// after this.
        /// </summary>
        void GetRace()
        {
            DataSet raceSet;
            if (db_.GetRaceStats(raceId_, out raceSet))
            {
                // The StatFile value is used as a path first; if no file exists there it is taken
                // as a name inside the data folder's stats directory.
                String statFile = Database.RowKeyToString(raceSet.Tables[0].Rows[statIndex_], 
                    "StatFile");
                if (!File.Exists(statFile))
                {
                    statFile = App.GetDataFolder() +
                        "\\stats\\" + statFile;
                }
                race_ = Race.StartLoad(statFile, db_, startDir_, null, null, null);
            }
        }

        void SetupAll()
        {
            GetRace();
            InitDriverLists();
        }

        /// <summary>
        /// Runs after the modal driver manager closes and reconciles the lists with the database. A
        /// fresh DriverModelView, with no drivers used, gives the reference list availNewDrivers:
        /// drivers absent from it are removed, and drivers present in it but in neither list are
        /// added to the available set.
        /// </summary>
        private void DriverManagementCB(object sender, RoutedEventArgs e)
        {
            ManageDriver md = new ManageDriver(db_, startDir_ , false);
            md.ShowDialog();

            DriverModelView newFromScratch = new DriverModelView(db_);

            CarModelView carView = new CarModelView(db_, 0, null);
            DataSet availNewDrivers = newFromScratch.AvailableDrivers;
            DataSet availCurDrivers = driverModelView_.AvailableDrivers;
            DataSet curDrivers = driverModelView_.CurrentDrivers;
            // Walks from the last row down so that, if Remove deletes rows from this table, the
            // indices still to be visited stay valid.
            for (int i = curDrivers.Tables[0].Rows.Count - 1; i >= 0; i--)
            {
                DataRow dr = curDrivers.Tables[0].Rows[i];
                long drId = Database.RowKeyToLong(dr, "DriverId");
                bool foundIt = false;
                foreach (DataRow drAv in availNewDrivers.Tables[0].Rows)
                {
                    long idAv = Database.RowKeyToLong(drAv, "DriverId");
                    if (idAv == drId)
                    {
                        foundIt = true;
                        break;
                    }
                }
                if (!foundIt)
                    driverModelView_.Remove(drId);                
            }
            // Same check, applied to the available list.
            for (int i = availCurDrivers.Tables[0].Rows.Count - 1; i >= 0; i--)
            {
                DataRow dr = availCurDrivers.Tables[0].Rows[i];
                long drId = Database.RowKeyToLong(dr, "DriverId");
                bool foundIt = false;
                foreach (DataRow drAv in availNewDrivers.Tables[0].Rows)
                {
                    long idAv = Database.RowKeyToLong(drAv, "DriverId");
                    if (idAv == drId)
                    {
                        foundIt = true;
                        break;
                    }
                }
                if (!foundIt)
                    driverModelView_.Remove(drId);
            }
            // A driver from the reference list is copied in with ImportRow only when its DriverId
            // is in neither the current nor the available set, so it shows up on the left.
            foreach (DataRow drAv in availNewDrivers.Tables[0].Rows)
            {
                long idAv = Database.RowKeyToLong(drAv, "DriverId");
                bool inCur = false;
                foreach (DataRow dr in curDrivers.Tables[0].Rows)
                {
                    long drId = Database.RowKeyToLong(dr, "DriverId");
                    if (drId == idAv)
                    {
                        inCur = true;
                        break;
                    }
                }
                if (!inCur)
                {
                    foreach (DataRow dr in availCurDrivers.Tables[0].Rows)
                    {
                        long drId = Database.RowKeyToLong(dr, "DriverId");
                        if (drId == idAv)
                        {
                            inCur = true;
                            break;
                        }
                    }
                    if (!inCur)
                        availCurDrivers.Tables[0].ImportRow(drAv);
                }
            }
            // Rebinding makes the list boxes pick up the changed data sets.
            LeftListBox.DataContext = driverModelView_.AvailableDrivers;
            RightListBox.DataContext = driverModelView_.CurrentDrivers;
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            MeldetroAbout about = new MeldetroAbout();
            about.ShowDialog();
        }

        /// <summary>
        /// The RaceParticpant at fromSeed stays in place in Config.Drivers; only its DriverModel is
        /// swapped.
        /// </summary>
        private void ReplaceDriver(int fromSeed, DriverModel model)
        {
            RaceParticpant oldDriver = race_.Config.Drivers[fromSeed];
            oldDriver.Driver = model;
        }
        /// <summary>
        /// Every heat slot holding the removed DriverId gets a placeholder participant whose driver
        /// is named "Empty" with id 0, and each heat that changed has its laps adjusted. The
        /// participant is then removed from Config.Drivers, which shifts later seeds down by one,
        /// and the standings are recomputed.
        /// </summary>
        private void RemoveDriver(int seed)
        {
            RaceParticpant removeDriver = race_.Config.Drivers[seed];
            for (int i = 0; i < race_.Config.Heats.Count; i++)
            {
                HeatModel h = race_.Config.Heats[i];
                bool hasDriver = false;
                for (int j = 0; j < h.Drivers.Length; j++)
                {
                    DriverHeatData dh = h.Drivers[j];
                    if (dh.Driver.Driver.DriverId == removeDriver.Driver.DriverId)
                    {
                        h.Drivers[j] = new DriverHeatData(
                            new RaceParticpant(new DriverModel(startDir_, 0, "Empty"),
                            null, -1), h.StepNumber);
                        hasDriver = true;
                    }
                }
                if (hasDriver)
                    race_.AdjustLaps(i);
            }
            race_.Config.Drivers.RemoveAt(seed);
            race_.Standings.Update(race_.Config.OverallAccumulate,
                                   race_.Config.ScoringMethod,
                                   race_.Config.ScoringMethod);
        }
        /// <summary>
        /// seed is the index of the item under the drop point in the receiving list, or -1 if there
        /// is none; i is the index of the dragged item in dragSource. The code relies on list order
        /// matching row order in the view's tables and, for the right list, the order of
        /// race_.Config.Drivers.
        /// </summary>
        private void DropHandler(object sender, DragEventArgs e)
        {
            ListBox s = sender as ListBox;
            UIElement elementSource;
            int seed = -1;
            if (s != null)
            {
                object o = GetObjectDataFromPoint(s, e.GetPosition(s), out elementSource);
                for (int j = 0; j < s.Items.Count; j++)
                {
                    if (o == s.Items[j])
                    {
                        seed = j;
                        break;
                    }
                }
                // The payload is read as a DataRowView first, then as a string, and is matched by
                // reference against dragSource's items; a payload not found there changes nothing.
                object data = e.Data.GetData(typeof(DataRowView));
                if (data == null)
                    data = e.Data.GetData(typeof(System.String));
                for (int i = 0; i < dragSource.Items.Count; i++)
                {
                    if (dragSource.Items[i] == data)
                    {
                        // Dragging a current driver out removes it from the race and rebuilds both
                        // lists from the new Config.Drivers.
                        if (dragSource == RightListBox) //from old to 'available'
                        {
                            RemoveDriver(i);
                            dirty_ = true;
                            driverModelView_.UnuseDriverByIndex(i);
                            InitDriverLists();
                            break;
                        }
                        else if (dragSource == LeftListBox) //from available to old
                        {
                            // A driver from the left list must land on an existing entry; dropping
                            // on empty space does nothing. For example, dropping available row 2
                            // onto seed 0 gives seed 0 that driver, marks row 2 used and seed 0
                            // unused.
                            if (seed < 0)
                                break;
                            DataSet avDrivers = driverModelView_.AvailableDrivers;
                            DataRow drRow = avDrivers.Tables[0].Rows[i];
                            DriverModel driver = new DriverModel(db_, startDir_,
                                Database.RowKeyToLong(drRow, "DriverId"), "DriverError");
                            ReplaceDriver(seed, driver);
                            dirty_ = true;

                            driverModelView_.UseDriverByIndex(i, -1);
                            driverModelView_.UnuseDriverByIndex(seed);

                            break;
                        }
                    }
                }
            }
            RemoveAdorner();
            e.Handled = true;
        }
        /// <summary>
        /// Linear search by DriverId that returns the first matching index, or -1 when none
        /// matches.
        /// </summary>
        private int DriverToIndex(List<RaceParticpant> drivers, RaceParticpant driver)
        {
            for (int i = 0; i < drivers.Count; i++)
            {
                if (drivers[i].Driver.DriverId == driver.Driver.DriverId)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Saves to the data folder's stats directory under the race's StatFile value, which may
        /// differ from the path GetRace loaded from. Clearing dirty_ before Close stops the closing
        /// prompt.
        /// </summary>
        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            String newFolder = App.GetDataFolder() + "/stats/" + race_.StatFile;
            race_.Save(newFolder, false);
            dirty_ = false;
            Close();
        }

        /// <summary>
        /// Answering No cancels the close; answering Yes, or having no unsaved edits, lets the
        /// window close.
        /// </summary>
        void HandleWindowClosing(Object sender, System.ComponentModel.CancelEventArgs cArgs)
        {
            if (dirty_)
            {
                String message = "Heats have been changed. Hit <accept> to accept the changes.  Do you want to close now and lose the changes?";
                MessageBoxResult mb = MessageBox.Show(message, "Warning",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (mb == MessageBoxResult.No)
                    cArgs.Cancel = true;
            }
        }
        /// <summary>
        /// Maps a point to the list item under it by hit-testing, then climbing the visual tree
        /// until ItemContainerGenerator recognises an element as an item container. It returns null
        /// if nothing is hit or the climb reaches the list box or the top of the tree.
        /// dataContainer receives the container, which MouseDownHandler uses for the drag adorner.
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
                    // Try to get the data object for this element.
                    data = source.ItemContainerGenerator.ItemFromContainer(element);

                    // If this element isn't the container, go up the visual tree.
                    if (data == DependencyProperty.UnsetValue)
                    {
                        element = VisualTreeHelper.GetParent(element) as UIElement;
                    }

                    // If we have reached the original source itself and 
                    // still haven't found the container, there is no way that we can.
                    if (element == source)
                    {
                        return null;
                    }

                    if (element == null)
                    {
                        // Bail out if we can't get to the original element.
                        return null;
                    }
                }

                // We found the element, return it to the caller.
                if (data != DependencyProperty.UnsetValue)
                {
                    dataContainer = element;
                    return data;
                }
            }
            return null;
        }

        /// <summary>
        /// Takes the current adorner off containerGrid's layer; the field still holds its
        /// reference.
        /// </summary>
        private void RemoveAdorner()
        {
            if (adorner != null)
            {
                AdornerLayer.GetAdornerLayer(containerGrid).Remove(adorner);
            }
        }

        /// <summary>
        /// A drag that started in RightListBox is applied here, sending the driver out of the race;
        /// any other drag only has its adorner cleared.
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
            e.Handled = true;
        }

        private void MouseDoubleClickAutoAddHandler(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Drag state shared between the handlers: adorner is the visual that follows the pointer,
        /// and dragSource is the list the current drag began in.
        /// </summary>
        AdornerDragDrop adorner;
        private ListBox dragSource;

        private void DragOverHandler(object sender, DragEventArgs e)
        {
            // Update the adorner position.
            if (adorner != null)
            {
                adorner.UpdatePosition(e.GetPosition(containerGrid));
            }
        }

        /// <summary>
        /// Records the source list, finds the pressed item and its container, then starts a move
        /// drag with an adorner built on that container; DoDragDrop blocks until the drag ends.
        /// </summary>
        private void MouseDownHandler(object sender, MouseButtonEventArgs e)
        {
            ListBox source = sender as ListBox;
            if (source != null)
            {
                dragSource = source;
                UIElement dragElement;
                object data = GetObjectDataFromPoint(source, e.GetPosition(source), out dragElement);
                /* 
                 * Make sure for 'new drivers at end of list, can't drag
                 * they must add them first 
                 */
                bool canDrag = true;
                if (source == RightListBox)
                {
                    for (int j = 0; j < source.Items.Count; j++)
                    {
                        if (data == source.Items[j])
                        {
                            long id = (long)driverModelView_.CurrentDrivers.Tables[0].Rows[j]["DriverId"];
                            // Rows in the current list with a negative DriverId cannot be dragged;
                            // the id is cast directly to long from the row at the item's index.
                            if (id >= 0)
                                break;
                            else
                            {
                                canDrag = false;
                                break;
                            }
                        }
                    }
                }
                if (canDrag)
                {
                    if (data != null)
                    {
                        RemoveAdorner();
                        adorner = new AdornerDragDrop(containerGrid, dragElement);
                        AdornerLayer.GetAdornerLayer(containerGrid).Add(adorner);
                        DragDrop.DoDragDrop(source, data, DragDropEffects.Move);
                    }
                }
            }
        }

        /// <summary>
        /// Clears any selection as soon as it is made, so the list never shows an item as selected.
        /// </summary>
        private void HeatListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox v = sender as ListBox;
            if (v != null)
            {
                v.SelectedIndex = -1;
            }
        }
    }
}
