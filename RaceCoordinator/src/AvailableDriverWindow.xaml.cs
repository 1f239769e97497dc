/*
 * Shows the drivers from the database so one can be chosen, with buttons for the default driver or
 * no driver. SetupDrivers binds the list to a new DriverModelView and selects the default index.
 * SelectedDriver wraps the chosen driver, loaded by its DriverId, in a RaceParticpant. The driver
 * management dialog can be opened from here, and the list is rebuilt once it closes.
 */
using System.Windows;

using RaceCoordinator;
using System.Data;

namespace RaceCoordinator
{
  /// <summary>
  /// Interaction logic for AvailableDriverWindow.xaml
  /// </summary>
  public partial class AvailableDriverWindow : Window
  {
    public AvailableDriverWindow(Database db, string startDir, int defaultDriver)
    {
      this.InitializeComponent();
      this.BackgroundImage.Visibility = System.Windows.Visibility.Collapsed;
      db_             = db;
      startDir_       = startDir;
      defaultDriver_  = defaultDriver;
      this.SetupDrivers();
    }

    private void SetupDrivers()
    {
      driverModelView_ = new DriverModelView(db_);
      DataSet availableDriverSet         = driverModelView_.AvailableDrivers;
      this.LeftListBox.DataContext      = availableDriverSet;

      // The default index is applied as given; -1 leaves the list with no driver selected.
      LeftListBox.SelectedIndex     = defaultDriver_;
    }

    public RaceParticpant SelectedDriver
    {
      get
      {
        // With nothing selected the property returns a placeholder driver with id 0 named "Empty"
        // rather than null, so callers always get a participant.
        if (this.LeftListBox.SelectedIndex < 0)
        {
          DriverModel model = new DriverModel(db_, startDir_, 0, "Empty");
          return new RaceParticpant(model, null, -1);
        }
        else
        {
          DataSet availableDriverSet          = driverModelView_.AvailableDrivers;
          // The driver is reloaded from the database by the DriverId of the selected row; the name
          // passed in is the one given when that load cannot supply one.
          DriverModel driver                = new DriverModel(db_, startDir_, Database.RowKeyToLong(availableDriverSet.Tables[0].Rows[this.LeftListBox.SelectedIndex], "DriverId"), "DriverError");
          return new RaceParticpant(driver, null, -1);
        }
      }
    }

    private void DriverManagementCB(object sender, RoutedEventArgs e)
    {
      ManageDriver driver = new ManageDriver(db_, startDir_, false);
      driver.ShowDialog();
      // Rebuilding after the dialog shows any added or changed drivers and returns the selection
      // to the default.
      this.SetupDrivers();
    }

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
      ScorpiusAbout scorpiusAbout = new ScorpiusAbout();
      scorpiusAbout.ShowDialog();
    }

    private void Default_Click(object sender, RoutedEventArgs e)
    {
      this.LeftListBox.SelectedIndex = defaultDriver_;
    }

    private void Empty_Click(object sender, RoutedEventArgs e)
    {
      this.LeftListBox.SelectedIndex = -1;
    }

    private Database        db_;
    private string          startDir_;
    private int             defaultDriver_;
    private DriverModelView driverModelView_;
  }
}
