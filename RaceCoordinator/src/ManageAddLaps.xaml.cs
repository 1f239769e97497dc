/*
 * A dialog that sets a driver's lap adjustment, entered in track sections, and time adjustment,
 * then makes the race recompute. A non-null driver selects single-driver mode, showing that one
 * heat and closing after a successful accept; a null driver lists every heat up to the given index
 * and stays open. InitHeatListbox builds the DataSet bound to HeatListBox,
 * HeatDataListBox_SelectionChanged records the clicked driver, and accept_Click writes the values
 * to both the DriverHeatData model and the bound rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for ManageAddLaps.xaml
    /// </summary>
    /// 
    public partial class ManageAddLaps : Window
    {
        private Database db_;
        private Race race_;
        private List<HeatModel> heats_;
        private TrackModel track_;
        private DriverHeatData driver_;
        private int driverLane_;
        private int driverGroup_;
        private int driverHeatNumber_;
        /// <summary>
        /// Index of the chosen driver within the last clicked heat list; -1 until a selection is
        /// made.
        /// </summary>
        private int driverSelected_ = -1;

        /// <summary>
        /// Its DataContext is the heat row that accept_Click matches to find the heat index.
        /// </summary>
        private System.Windows.Controls.ListBox lastLBSelected_;

        /// <summary>
        /// If heats is null, no heat list is bound even when a driver is given.
        /// </summary>
        public ManageAddLaps(Database db, Race race, 
                             TrackModel track,
                             List<HeatModel> heats, int heatNumber, 
                             DriverHeatData driver, int driverLane, int driverGroup)
        {
            db_ = db;
            race_ = race;
            track_ = track;
            heats_ = heats;
            driver_ = driver;
            driverLane_ = driverLane;
            driverGroup_ = driverGroup;
            driverHeatNumber_ = heatNumber; // ID

            InitializeComponent();

            BackgroundImage.Visibility = System.Windows.Visibility.Collapsed; // just the backgrond image for a "frame" 
                                                                              // around the two list boxes. 

            label1.Content = "Total Sections Available: " + track_.NumTicks;
            // With NumTicks 4, entering 6 sections means one and a half laps.
            label2.Content = "*Adding " + track_.NumTicks + " sections = 1 Lap";

            adjust.Text = "0"; // tick addion - 
            timeAdjust.Text = "0"; // time addition - 

            InitHeatListbox(heatNumber);
            adjust.Focus();
         }

        private void InitHeatListbox(int heatNumber)
        {
            DataSet heatData = null;
             
            if (heats_ != null)
            {
                if (driver_ != null)
                {
                    HeatView heatView = new HeatView(db_);
                    // This mode requests heatNumber + 1, while the full-race branch uses
                    // heatNumber + 1 as a row count.
                    heatData = heatView.GetModel(track_, driver_, driverLane_, (heatNumber + 1), driverGroup_); // ignore display options. 

                    // Only row 0 of this heat's table receives the adjustment values below.
                    DataSet ds = heatData.Tables[0].Rows[0]["HeatData"] as DataSet;
                    // Adjust the DataSet with info from the Race.
                    ds.Tables[0].Columns.Add("DriverUserLapAdjustment", typeof(Int32)); // tick count
                    ds.Tables[0].Columns.Add("DriverTimeAdjustment", typeof(double)); // time in seconds
                    ds.Tables[0].Columns.Add("DriverBreakoutSegments", typeof(Int32)); // tick count
                    ds.Tables[0].Columns.Add("DriverAutoSegments", typeof(Int32)); // tick count
                    // The model stores laps; multiplying by NumTicks gives sections and the Int32
                    // cast truncates toward zero, e.g. 0.3 laps on a 4-section track gives 1.2 and
                    // shows 1.
                    ds.Tables[0].Rows[0]["DriverUserLapAdjustment"] = (Int32)(driver_.UserLapAdjustment * track_.NumTicks);
                    ds.Tables[0].Rows[0]["DriverTimeAdjustment"] = driver_.TimeAdjustment;
                    ds.Tables[0].Rows[0]["DriverBreakoutSegments"] = (Int32)(driver_.BreakoutLapAdjustment * track_.NumTicks);
                    ds.Tables[0].Rows[0]["DriverAutoSegments"] = (Int32)(driver_.AutoSegmentLapAdjustment * track_.NumTicks);

                }
                else
                {// Full races, multiple modes, we need to present them all the heats to map... 
                    HeatView heatView = new HeatView(db_);
                    heatData = heatView.GetModel(track_, heats_, false); // ignore display options. 
                    // Keeps heats 0 through heatNumber by removing the row just after them, e.g.
                    // heatNumber 2 with 5 rows removes index 3 twice, leaving 3 rows.
                    while (heatData.Tables[0].Rows.Count > heatNumber + 1) // + "HeatNumber offset"
                    {
                        heatData.Tables[0].Rows.RemoveAt(heatNumber + 1);
                    }

                    // The fill relies on row i matching heats_[i] and row j matching Drivers[j]; a
                    // heat with more rows than drivers throws here.
                    for (int i = 0; i < heatData.Tables[0].Rows.Count; i++)
                    {
                        DataSet ds = heatData.Tables[0].Rows[i]["HeatData"] as DataSet;

                        // Adjust the DataSet with info from the Race.
                        ds.Tables[0].Columns.Add("DriverUserLapAdjustment", typeof(Int32));
                        ds.Tables[0].Columns.Add("DriverTimeAdjustment", typeof(double));
                        ds.Tables[0].Columns.Add("DriverBreakoutSegments", typeof(Int32)); // tick count
                        ds.Tables[0].Columns.Add("DriverAutoSegments", typeof(Int32)); // tick count

                        for (int j = 0; j < ds.Tables[0].Rows.Count; j++)
                        {
                            ds.Tables[0].Rows[j]["DriverUserLapAdjustment"] = (Int32)(heats_[i].Drivers[j].UserLapAdjustment * track_.NumTicks);
                            ds.Tables[0].Rows[j]["DriverTimeAdjustment"] = heats_[i].Drivers[j].TimeAdjustment;
                            ds.Tables[0].Rows[j]["DriverBreakoutSegments"] = (Int32)(heats_[i].Drivers[j].BreakoutLapAdjustment * track_.NumTicks);
                            ds.Tables[0].Rows[j]["DriverAutoSegments"] = (Int32)(heats_[i].Drivers[j].AutoSegmentLapAdjustment * track_.NumTicks);
                        }
                    }                    
                }
                // Left unset when heats_ is null, so the list stays empty.
                HeatListBox.DataContext = heatData;
            }
        }

        /// <summary>
        /// Validates both inputs, resolves which DriverHeatData and which bound row to update, then
        /// recalculates the race. Entered values replace the stored lap and time adjustments rather
        /// than adding to them; breakout and auto segment values are left alone.
        /// </summary>
        private void accept_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // lastLBSelected_ populated in HeatDataListBox_SelectionChanged, saftey check
                if (lastLBSelected_ != null || driver_ != null)
                {
                    // convert values - 
                    Int32 value;
                    try
                    {
                        // Fractional text such as "1.5" throws, so sections must be whole;
                        // negative values are accepted and remove sections.
                        value = Convert.ToInt32(adjust.Text);
                    }
                    catch
                    {
                        System.Windows.Forms.MessageBox.Show("Tick value must be an integer value", "Parameter Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    double timeValue;
                    try
                    {
                        // Parsed with the current culture, so the decimal separator follows system
                        // settings.
                        timeValue = Convert.ToDouble(timeAdjust.Text);
                    }
                    catch
                    {
                        System.Windows.Forms.MessageBox.Show("Time adjustment must be a double value", "Parameter Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    DriverHeatData driverHeatData = null;
                    Int32 heatNumber = -1;
                    Int32 rawSelectedNumber = -1; // to be applied to the DataSetModel for a nice update

                    DataSet currentHeatsData = null;

                    // The bound DataSet holds one heat here, so the row updated is row 0 of its
                    // heat data.
                    if (driver_ != null)
                    { // single race... 
                        driverHeatData = driver_;
                        heatNumber = driverHeatNumber_;
                        rawSelectedNumber = 0;
                        currentHeatsData = HeatListBox.DataContext as System.Data.DataSet;
                        currentHeatsData = currentHeatsData.Tables[0].Rows[0]["HeatData"] as System.Data.DataSet;
                    }
                    else if (lastLBSelected_ != null) // Full race, we've got multi heats/races to handle
                    {
                        // Now validate the result, and determine which Driver # to submit back to the Race Model associated with. 
                        DataRowView drv = lastLBSelected_.DataContext as System.Data.DataRowView;
                        currentHeatsData = drv.Row["HeatData"] as System.Data.DataSet;

                        // DataSet does not overload ==, so only the instance bound to the clicked
                        // list matches, and its position i indexes heats_.
                        DataSet allHeats = HeatListBox.DataContext as System.Data.DataSet;
                        for (int i = 0; i < allHeats.Tables[0].Rows.Count; ++i)
                        {
                            DataSet ds = allHeats.Tables[0].Rows[i]["HeatData"] as System.Data.DataSet;
                            if (currentHeatsData == ds)
                            {
                                // If the selection was cleared, driverSelected_ is -1 and this
                                // throws, which the outer catch reports.
                                driverHeatData = heats_[i].Drivers[driverSelected_];
                                heatNumber = i;
                                rawSelectedNumber = driverSelected_;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // driverHeatData stays null, so the update below is skipped.
                        System.Windows.Forms.MessageBox.Show("Please select a driver within a heat to add/remove from", "Selection Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    // Finally trigger the DataSetModel change and force the Race to an update immediately. 
                    if (driverHeatData != null)
                    {
                        // Converts sections back to laps, e.g. 6 sections on a 4-section track
                        // gives 1.5; the double cast keeps the fraction.
                        double calcUserLapAdjustment = ((double)value / track_.NumTicks);
                        driverHeatData.UserLapAdjustment = calcUserLapAdjustment;
                        driverHeatData.TimeAdjustment = timeValue;

                        // Manual shit, get the DataSetModel per driver... 
                        currentHeatsData.Tables[0].Rows[rawSelectedNumber]["DriverUserLapAdjustment"] = value;
                        currentHeatsData.Tables[0].Rows[rawSelectedNumber]["DriverTimeAdjustment"] = timeValue;

                        // again, force the change in the race and it's statistics.  If we were in a group 
                        // configuration, this will kick off hooks that move the driver where they belong if 
                        // there was an inter-group exchange made (which this will create.... 
                        race_.AdjustLaps(heatNumber);
                        race_.NotifyAllDriversChanged(); // force the changes
                        race_.UpdateRaceStats();

                        if (driver_ != null)
                        {
                            // In full-race mode the window stays open for further edits.
                            this.Close();
                        }
                    }
                }
                else if (driver_ != null)
                {
                    this.Close();
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("An internal error has occured.  Instead of crashing, your sections have not been changed.  If the problem persists, try saving the race and re-loading it to resolve the issue.",
                                               "System Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void HeatListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void HeatDataListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // sender is the list box whose selection changed; accept_Click reads its DataContext
            // as that heat's row and SelectedIndex as the driver's position.
            lastLBSelected_ = sender as System.Windows.Controls.ListBox;
            driverSelected_ = lastLBSelected_.SelectedIndex;
        }
    }
}
