/*
 * Shows the cars from the database so one can be chosen for a race, greying out those the race
 * filter rejects and preventing them from being selected. SetupCars builds a CarModelView from the
 * rotation type and filter and binds its available car set to the list. The selection handler
 * falls back to the last allowed index when a disabled car is picked. SelectedCar turns the
 * current list index into a CarModel loaded from the database.
 */
using System.Windows;

using RaceCoordinator;
using System.Data;

namespace RaceCoordinator
{
  /// <summary>
  /// Interaction logic for AvailableCarWindow.xaml
  /// </summary>
  public partial class AvailableCarWindow : Window
  {
    public AvailableCarWindow(Database db, string startDir, int rotationType, string raceFilter, int defaultCar)
    {
      this.InitializeComponent();
      this.BackgroundImage.Visibility = System.Windows.Visibility.Collapsed;
      db_                   = db;
      startDir_             = startDir;
      rotationType_         = rotationType;
      raceFilter_           = raceFilter;
      defaultCar_           = defaultCar;
      this.SetupCars();
    }

    private void SetupCars()
    {
      //
      //  Get the avaialble cars to race with reflecting the
      //  cars specified in the filter
      //
      carModelView_  = new CarModelView(db_, rotationType_, raceFilter_);
      DataSet availableCarSet = carModelView_.AvailableCars;
      this.CarListBox.DataContext = availableCarSet;
      // lastCarSelected_ starts at the default so a rejected pick can fall back to it even before
      // the user has chosen anything.
      lastCarSelected_            = defaultCar_;
      this.CarListBox.SelectedIndex = defaultCar_;
    }

    public CarModel SelectedCar
    {
      get
      {
        if (this.CarListBox.SelectedIndex < 0)
        {
          return null;
        }
        else
        {
          DataSet availableCarSet = carModelView_.AvailableCars;
          // A fresh CarModel is loaded by the CarId of the selected row on every read, so the
          // caller gets current database values rather than the list row.
          return new CarModel(db_, Database.RowKeyToLong(availableCarSet.Tables[0].Rows[this.CarListBox.SelectedIndex], "CarId") );
        }
      }
    }

    private void CarManagementCB(object sender, RoutedEventArgs e)
    {
      ManageCar car = new ManageCar(db_, startDir_, false);
      car.ShowDialog();
      // Rebuilding the view after the management dialog picks up added or edited cars and resets
      // the selection to the default.
      this.SetupCars();
    }

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
      ScorpiusAbout scorpiusAbout = new ScorpiusAbout();
      scorpiusAbout.ShowDialog();
    }

    private void Default_Click(object sender, RoutedEventArgs e)
    {
      this.CarListBox.SelectedIndex = defaultCar_;
    }

    private void Empty_Click(object sender, RoutedEventArgs e)
    {
      this.CarListBox.SelectedIndex = -1;
    }

    private void CarListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      // An index of -1 (no car) is always accepted. An index pointing at a disabled row is
      // reverted, which raises this handler again with the earlier, accepted index.
      if (CarListBox.SelectedIndex < 0 || carModelView_.IsEnabled(CarListBox.SelectedIndex) == true)
      {
        lastCarSelected_ = CarListBox.SelectedIndex;
      }
      else
      {
        CarListBox.SelectedIndex = lastCarSelected_;
      }
    }


    private Database      db_;
    private string        startDir_;
    private int           rotationType_;
    private string        raceFilter_;
    private int           defaultCar_;
    private CarModelView  carModelView_;
    /// <summary>
    /// Last index this window accepted, -1 meaning no car; used to undo a selection of a disabled
    /// row.
    /// </summary>
    private int           lastCarSelected_;
  }
}
