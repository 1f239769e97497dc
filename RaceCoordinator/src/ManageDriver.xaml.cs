/*
 * Provides a window for listing, adding, updating and removing race drivers, including each
 * driver's audio callouts, state images and ghost car settings. The drivers come from the Database
 * into a DataSet bound to the list box, so list indices and table rows line up. Selecting a row
 * copies that row into every input control and into the image path fields. Add and Update validate
 * the inputs, send them to the database and then reload the list. A shared dirty flag is set by
 * edits and browsing and cleared by loading or saving a driver; the closing handler checks it
 * before letting the window close.
 */
#define WITH_DIGITAL
#define WITH_THROTTLE_CONTROL

using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace RaceCoordinator
{
  public partial class ManageDriver : Window
  {
    /// <summary>
    /// Every driver read and write goes through this database, which the caller passes to the
    /// constructor.
    /// </summary>
    Database                  db_;
    /// <summary>
    /// Start directory with a trailing backslash. Browsed paths have it stripped so they are stored
    /// relative, and image loading makes it the current directory so those relative paths resolve.
    /// </summary>
    string                    startDir_;

    /// <summary>
    /// True once the inputs differ from the driver last loaded or saved; HandleWindowClosing asks
    /// before discarding such changes.
    /// </summary>
    bool                      dirty_;

    /// <summary>
    /// Codes stored in the driver's Controller column. When a row is loaded, any value other than
    /// CONTROLLER_SCORPIUS selects the None radio button.
    /// </summary>
    public const int CONTROLLER_NONE = 0;
    public const int CONTROLLER_SCORPIUS = 1;

    #region Available Driver Data

    /// <summary>
    /// Result of the last GetDrivers call, bound as the list box DataContext; row i of table 0 is
    /// the driver shown at list index i, which every handler relies on.
    /// </summary>
    DataSet                   availableDriverSet_;

    /// <summary>
    /// These hold the selected driver's image paths, because images have no text box to read back.
    /// SetupImage fills them when a row is selected, the browse callbacks replace them, and Add and
    /// Update send them to the database.
    /// </summary>
    string                    imagePath_;
    string                    racingPath_;
    string                    pausePath_;
    string                    lastLapPath_;
    string                    finishedPath_;
    string                    dqPath_;
    string                    pitPath_;
    string                    deslotPath_;
    string                    outOfOrderPath_;

    #endregion Available Driver Data

    /// <summary>
    /// Calls to this method are compiled only while WITH_THROTTLE_CONTROL is defined, as it is at
    /// the top of this file; it shows the throttle and black flag groups.
    /// </summary>
    [Conditional("WITH_THROTTLE_CONTROL")]
    private void SetupWithThrottleControl()
    {
      ThrottleGroup.Visibility = Visibility.Visible;
      ThrottleGroup.IsEnabled = true;

      BlackFlagGroup.Visibility = Visibility.Visible;
      BlackFlagGroup.IsEnabled = true;

    }

    /// <summary>
    /// Compiled in only with WITH_DIGITAL, which is defined above; it hides the lane record groups
    /// and shows both state image groups instead.
    /// </summary>
    [Conditional("WITH_DIGITAL")]
    private void SetupWithDigital()
    {
      ORecordLaneGroup.Visibility = Visibility.Collapsed;
      ORecordLaneGroup.IsEnabled = false;

      RBestLaneGroup.Visibility = Visibility.Collapsed;
      RBestLaneGroup.IsEnabled = false;

      StateGroup1.Visibility = Visibility.Visible;
      StateGroup1.IsEnabled = true;

      StateGroup2.Visibility = Visibility.Visible;
      StateGroup2.IsEnabled = true;
    }

    /// <summary>
    /// WITH_CONTROLLERS is not defined in this file, so calls to this method compile only if the
    /// build defines that symbol.
    /// </summary>
    [Conditional("WITH_CONTROLLERS")]
    private void SetupWithControllers()
    {
      ControllerGroup.Visibility = Visibility.Visible;
      ControllerGroup.IsEnabled = true;
    }

    /// <summary>
    /// The position of each GhostCarType item is the number stored as the driver's ghost car type,
    /// so the order of these Add calls fixes the codes: "Human" is 0 and "Constant Speed" is 1.
    /// Selecting index 0 after the first two items is unaffected by the items appended later.
    /// </summary>
    public ManageDriver(Database db, string startDir, bool allowDelete)
    {
      InitializeComponent();

      // Insert code required on object creation below this point.
      GhostCarType.Items.Add("Human");
      GhostCarType.Items.Add("Constant Speed");
      GhostCarType.SelectedIndex = 0;
      BackgroundImage.Visibility = Visibility.Collapsed;
      GhostCarType.Items.Add("Recorded Path (Left Start)");
      GhostCarType.Items.Add("Recorded Path (Right Start)");
      GhostCarType.Items.Add("Smart Path (Left Start)");
      GhostCarType.Items.Add("Smart Path (Right Start)");
      ThrottlePCT.Text = "100";

      dirty_ = false;

      db_ = db;

      // The trailing separator makes the later Replace calls strip "C:\Race\" from
      // "C:\Race\img\a.png", which leaves "img\a.png" with no leading backslash.
      startDir_ = startDir + "\\";

      Closing += HandleWindowClosing;

      // Selects the first driver, if there is one, which fills the inputs through the selection
      // handler.
      InitDriverList(0, 0);

      // When deletion is not allowed, the Remove button is both disabled and hidden, but it keeps
      // its layout space.
      if (!allowDelete)
      {
        Remove.IsEnabled = false;
        Remove.Visibility = System.Windows.Visibility.Hidden;
      }

      // Runs after InitializeComponent because both setups change named controls that exist only
      // once the XAML is loaded.
      SetupWithThrottleControl();
      SetupWithDigital();
    }

    /// <summary>
    /// Setting Cancel keeps the window open when the user answers No; answering Yes, or having no
    /// pending edits, lets it close.
    /// </summary>
    private void HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs cArgs)
    {
      if (dirty_) 
      {
        string message = "Inputs have been changed. Close without updating/adding the altered driver?";
        MessageBoxResult result = MessageBox.Show(message, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result == MessageBoxResult.No)
        {
          cArgs.Cancel = true;
        }
      }
    }

    /// <summary>
    /// A nonzero id takes priority: rows are scanned for a matching DriverId and the first match is
    /// selected. Otherwise defaultSelection is applied only if it is in range; with 3 rows, a
    /// defaultSelection of 3 selects nothing. If GetDrivers returns false, the list keeps its
    /// previous DataContext.
    /// </summary>
    private void InitDriverList(int defaultSelection, long id)
    {
      if (db_.GetDrivers(false, out availableDriverSet_))
      {
        DriverListBox.DataContext = availableDriverSet_;
        if (id != 0)
        {
          for (int index = 0; index < availableDriverSet_.Tables[0].Rows.Count; index++)
          {
            if (Database.RowKeyToLong(availableDriverSet_.Tables[0].Rows[index], "DriverId") == id)
            {
              DriverListBox.SelectedIndex = index;
              break;
            }
          }
        }
        else
        {
          if (defaultSelection >= 0 && defaultSelection < availableDriverSet_.Tables[0].Rows.Count)
          {
            DriverListBox.SelectedIndex = defaultSelection;
          }
        }
      }
    }

    /// <summary>
    /// The &amp;&amp; chain stops at the first field that fails, so later fields are not checked
    /// once one is rejected. Only the fields named here are passed to the validator.
    /// </summary>
    private bool ValidateAudio()
    {
      GIDAudioValidator validator = new GIDAudioValidator(startDir_);
      return validator.Validate("Personal Best Audio", PersonalBestLapAudioPath.Text) &&
        validator.Validate("Personal Best Heat Audio", PersonalBestHeatLapAudioPath.Text) &&
        validator.Validate("Personal Lap Audio", PersonalLapAudioPath.Text) &&
        validator.Validate("False Start Audio", FalseStartAudioPath.Text) &&
        validator.Validate("Pit In Audio", PitInAudioPath.Text) &&
        validator.Validate("Fuel Warning Audio Prefix", FuelWarningAudioPrefixPath.Text, 3) &&
        validator.Validate("Min Lap Time Warning Audio", MinLapTimeAudioPath.Text) &&
        validator.Validate("Breakout Time Warning Audio", BreakoutTimeAudioPath.Text) &&
        validator.Validate("Black Flag Audio", StopAndGoPenaltyAudioPath.Text) &&
        validator.Validate("Overall Record Audio", RecordLapAudioPath.Text) &&
        validator.Validate("New Race Leader Audio", NewRaceLeaderAudioPath.Text) &&
        validator.Validate("New Heat Leader Audio", NewHeatLeaderAudioPath.Text) &&
        validator.Validate("Race Best Audio", BestLapAudioPath.Text) &&
        validator.Validate("Race Best Heat Audio", BestHeatLapAudioPath.Text);
    }

    /// <summary>
    /// The checks run in order: a selected row, a nonempty name, an integer throttle, sane start
    /// delays, then valid audio. The first failure returns before the database is touched.
    /// </summary>
    private void UpdateCB(object sender, RoutedEventArgs e)
    {
      int index = DriverListBox.SelectedIndex;
      if (index < 0)
      {
        System.Windows.Forms.MessageBox.Show("Please select a driver to update",
          "Selection Error",
          System.Windows.Forms.MessageBoxButtons.OK,
          System.Windows.Forms.MessageBoxIcon.Warning);
        return;
      }

      if (DriverName.Text.Length < 1)
      {
        System.Windows.Forms.MessageBox.Show("Please enter a valid driver name",
          "Parameter Error",
          System.Windows.Forms.MessageBoxButtons.OK,
          System.Windows.Forms.MessageBoxIcon.Warning);
        return;
      }

      // Only the format is checked: Convert.ToInt32 with base 10 throws on text such as "abc" or
      // an empty box, and the catch reports that. No range is enforced on the value.
      int throttle = 100;
      try
      {
        throttle = Convert.ToInt32(ThrottlePCT.Text, 10);
      }
      catch
      {
        System.Windows.Forms.MessageBox.Show("Throttle Percentage is not a valid integer.",
          "Parameter Error",
          System.Windows.Forms.MessageBoxButtons.OK,
          System.Windows.Forms.MessageBoxIcon.Warning);
        return;
      }

      // Rejects a negative minimum or a minimum above the maximum. For example, min 2 with max 1
      // is rejected, while equal values pass.
      if ((GhostCarStartDelayMin.Value > GhostCarStartDelayMax.Value)
        || GhostCarStartDelayMin.Value < 0.0)
      {
        System.Windows.Forms.MessageBox.Show("Pace car start delay min must be less than or equal to Pace car start delay max.",
          "Parameter Error",
          System.Windows.Forms.MessageBoxButtons.OK,
          System.Windows.Forms.MessageBoxIcon.Warning);
        return;
      }

      // Validate the audio in all the text boxes
      if (!ValidateAudio())
      {
        return;
      }

      // The row at the list index gives the driver's key, which relies on the list and table 0
      // being aligned.
      long driverId = Database.RowKeyToLong(availableDriverSet_.Tables[0].Rows[index], "DriverId");

      // The two radio buttons map to the stored controller code; anything not checked as Scorpius
      // is saved as none.
      int controller = ManageDriver.CONTROLLER_NONE;
      if (ControllerScorpius.IsChecked.Value)
      {
        controller = ManageDriver.CONTROLLER_SCORPIUS;
      }

      // Shows the wait cursor during the database call; both the failure branch and the normal end
      // put the arrow back.
      this.Cursor = System.Windows.Input.Cursors.Wait;
      // Percentage sliders run from 0 to 100 and are stored as fractions, so 75 becomes 0.75; the
      // selection handler multiplies them back. Check boxes are stored as 1 or 0, and the ghost
      // car type as its list index.
      if (!db_.UpdateDriver(driverId, DriverName.Text, DriverNickname.Text, imagePath_,
                            PersonalBestLapAudioPath.Text, PersonalBestHeatLapAudioPath.Text, PersonalLapAudioPath.Text,
                            RecordLapAudioPath.Text, RecordLaneLapAudioPath.Text,
                            NewRaceLeaderAudioPath.Text, NewHeatLeaderAudioPath.Text,
                            BestLapAudioPath.Text, BestLaneLapAudioPath.Text, BestHeatLapAudioPath.Text,
                            FalseStartAudioPath.Text, PitInAudioPath.Text,
                            FuelWarningAudioPrefixPath.Text, StopAndGoPenaltyAudioPath.Text,
                            MinLapTimeAudioPath.Text, BreakoutTimeAudioPath.Text,
                            throttle,
                            racingPath_, pausePath_, lastLapPath_, finishedPath_, dqPath_, pitPath_, deslotPath_, 
                            outOfOrderPath_,
                            controller,
                            GhostCarType.SelectedIndex,
                            (double)GhostCarThrottlePCT.Value / 100.0,
                            (double)GhostCarLCAttemptTime.Value,
                            (double)GhostCarLCPCT.Value,
                            GhostResetLaneChange.IsChecked.Value == true ? 1 : 0,
                            GhostCarFile.Text,
                            (double)GhostCarSafeThrottlePCT.Value / 100.0,
                            GhostIsReal.IsChecked.Value == true ? 1 : 0,
                            GhostIsSafetyCar.IsChecked.Value == true ? 1 : 0,
                            (double)GhostCarPitStopDelay.Value,
                            (double)GhostCarPitBayStopDelay.Value,
                            (double)GhostCarPitStopFuelLevelPCT.Value / 100.0,
                            (double)GhostCarStartDelayMin.Value,
                            (double)GhostCarStartDelayMax.Value,
                            (double)GhostCarPitApproachSpeed.Value))
      {
        this.Cursor = System.Windows.Input.Cursors.Arrow;
        System.Windows.Forms.MessageBox.Show("Cannot update driver.  Does it exist?",
          "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        return;
      }

      DriverListBox.SelectedIndex = index;
      // Reloads from the database so the list shows the saved values, and reselects the same
      // position.
      InitDriverList(index, 0);

      // The saved values are now the baseline, so closing no longer prompts.
      dirty_ = false;

      this.Cursor = System.Windows.Input.Cursors.Arrow;
    }

    /// <summary>
    /// Uses the same validation as UpdateCB except that no list selection is needed, because the
    /// driver is new.
    /// </summary>
    private void AddCB(object sender, RoutedEventArgs e)
    {
      if (DriverName.Text.Length < 1)
      {
        System.Windows.Forms.MessageBox.Show("Please enter a valid driver name",
          "Parameter Error",
          System.Windows.Forms.MessageBoxButtons.OK,
          System.Windows.Forms.MessageBoxIcon.Warning);
        return;
      }

      int throttle = 100;
      try
      {
        throttle = Convert.ToInt32(ThrottlePCT.Text, 10);
      }
      catch
      {
        System.Windows.Forms.MessageBox.Show("Throttle Percentage is not a valid integer.",
          "Parameter Error",
          System.Windows.Forms.MessageBoxButtons.OK,
          System.Windows.Forms.MessageBoxIcon.Warning);
        return;
      }

      if ((GhostCarStartDelayMin.Value > GhostCarStartDelayMax.Value)
        || GhostCarStartDelayMin.Value < 0.0)
      {
        System.Windows.Forms.MessageBox.Show("Pace car start delay min must be less than or equal to Pace car start delay max.",
          "Parameter Error",
          System.Windows.Forms.MessageBoxButtons.OK,
          System.Windows.Forms.MessageBoxIcon.Warning);
        return;
      }

      // Validate the audio in all the text boxes
      if (!ValidateAudio())
      {
        return;
      }

      int controller = ManageDriver.CONTROLLER_NONE;
      if (ControllerScorpius.IsChecked.Value)
      {
        controller = ManageDriver.CONTROLLER_SCORPIUS;
      }

      this.Cursor = System.Windows.Input.Cursors.Wait;
      if (!db_.AddDriver(DriverName.Text, DriverNickname.Text, imagePath_, 
                         PersonalBestLapAudioPath.Text, PersonalBestHeatLapAudioPath.Text, PersonalLapAudioPath.Text,
                         RecordLapAudioPath.Text, RecordLaneLapAudioPath.Text,
                         NewRaceLeaderAudioPath.Text, NewHeatLeaderAudioPath.Text,
                         BestLapAudioPath.Text, BestLaneLapAudioPath.Text, BestHeatLapAudioPath.Text,
                         FalseStartAudioPath.Text, PitInAudioPath.Text, 
                         FuelWarningAudioPrefixPath.Text, StopAndGoPenaltyAudioPath.Text,
                         MinLapTimeAudioPath.Text, BreakoutTimeAudioPath.Text,
                         throttle,
                         racingPath_, pausePath_, lastLapPath_, finishedPath_, dqPath_, pitPath_, deslotPath_,
                         outOfOrderPath_, 
                         controller,
                         GhostCarType.SelectedIndex,
                         (double)GhostCarThrottlePCT.Value / 100.0,
                         (double)GhostCarLCAttemptTime.Value,
                         (double)GhostCarLCPCT.Value,
                         GhostResetLaneChange.IsChecked.Value == true ? 1 : 0,
                         GhostCarFile.Text,
                         (double)GhostCarSafeThrottlePCT.Value / 100.0,
                         GhostIsReal.IsChecked.Value == true ? 1 : 0,
                         GhostIsSafetyCar.IsChecked.Value == true ? 1 : 0,
                         (double)GhostCarPitStopDelay.Value,
                         (double)GhostCarPitBayStopDelay.Value,
                         (double)GhostCarPitStopFuelLevelPCT.Value / 100.0,
                         (double)GhostCarStartDelayMin.Value,
                         (double)GhostCarStartDelayMax.Value,
                         (double)GhostCarPitApproachSpeed.Value))
      {
        this.Cursor = System.Windows.Input.Cursors.Arrow;
        System.Windows.Forms.MessageBox.Show("Cannot add driver.  Are the name and nickname both unique?",
          "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        return;
      }

      // The new driver is found by name and reselected by id. If the lookup leaves driverId at 0,
      // InitDriverList falls back to selecting the first row.
      long driverId;
      db_.GetDriverId(DriverName.Text, out driverId);
      DriverListBox.SelectedIndex = availableDriverSet_.Tables[0].Rows.Count - 1;
      InitDriverList(0, driverId);

      dirty_ = false;

      this.Cursor = System.Windows.Input.Cursors.Arrow;
    }

    /// <summary>
    /// Deletes by the Name column of the selected row rather than by DriverId, then reloads and
    /// selects the first remaining driver.
    /// </summary>
    private void RemoveCB(object sender, RoutedEventArgs e)
    {
      int index = DriverListBox.SelectedIndex;
      if (index < 0)
      {
        System.Windows.Forms.MessageBox.Show("Please select a driver to remove",
          "Selection", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        return;
      }

      string driver = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "Name");

      this.Cursor = System.Windows.Input.Cursors.Wait;
      if (!db_.RemoveDriver(driver))
      {
        this.Cursor = System.Windows.Input.Cursors.Arrow;
        System.Windows.Forms.MessageBox.Show("Cannot remove driver.  Is the database writable?",
          "Database Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        return;
      }

      InitDriverList(0, 0);

      this.Cursor = System.Windows.Input.Cursors.Arrow;
    }

    /// <summary>
    /// Returns null when the dialog is cancelled; otherwise it returns the chosen path with every
    /// occurrence of startDir_ removed, and shows the image. A file outside the start directory
    /// keeps its absolute path.
    /// </summary>
    private string GetImage(Image image)
    {
      // Show the dialog;
      string result = ElementUtils.BrowseImageFile(
        ".",
        "All files (*.*)|*.*|jpg files (*.jpg)|*.jpg|bmp files (*.bmp)|*.bmp|png files (*.png)|*.png|gif files (*.gif)|*.gif",
        "Select an Image file");

      if (result != null)
      {
        result = result.Replace(startDir_, "");

        // The current directory is switched to startDir_ only while converting, so a relative path
        // handed to the converter points inside the start directory; it is then restored for the
        // rest of the program.
        string currentDir = System.IO.Directory.GetCurrentDirectory();

        System.IO.Directory.SetCurrentDirectory(startDir_);
        ImageConverter bc = new ImageConverter();
        System.Windows.Media.Imaging.BitmapFrame b = (System.Windows.Media.Imaging.BitmapFrame)bc.Convert(result, null, null, null);
        image.Source = b;
        System.IO.Directory.SetCurrentDirectory(currentDir);

        // A new image path is an unsaved change, even though no text box changed.
        dirty_ = true;
      }
      return result;
    }

    /// <summary>
    /// Each browse callback replaces its path field only on a real pick, so cancelling the dialog
    /// keeps the previous image.
    /// </summary>
    private void BrowseImageCB(object sender, RoutedEventArgs e)
    {
      string path = GetImage(image1);
      if (path != null) { imagePath_ = path; }
    }

    private void BrowseRacingStateImageCB(object sender, RoutedEventArgs e)
    {
      string path = GetImage(RacingStateImage);
      if (path != null) { racingPath_ = path; }
    }

    private void BrowsePauseStateImageCB(object sender, RoutedEventArgs e)
    {
      string path = GetImage(PauseStateImage);
      if (path != null) { pausePath_ = path; }
    }
    private void BrowseLastLapStateImageCB(object sender, RoutedEventArgs e)
    {
      string path = GetImage(LastLapStateImage);
      if (path != null) { lastLapPath_ = path; }
    }

    private void BrowseHeatFinishedStateImageCB(object sender, RoutedEventArgs e)
    {
      string path = GetImage(HeatFinishedStateImage);
      if (path != null) { finishedPath_ = path; }
    }

    private void BrowseDQStateImageCB(object sender, RoutedEventArgs e)
    {
      string path = GetImage(DQStateImage);
      if (path != null) { dqPath_ = path; }
    }

    private void BrowseInPitsStateImageCB(object sender, RoutedEventArgs e)
    {
      string path = GetImage(InPitsStateImage);
      if (path != null) { pitPath_ = path; }
    }

    private void BrowseDeslotStateImageCB(object sender, RoutedEventArgs e)
    {
      string path = GetImage(DeslotStateImage);
      if (path != null) { deslotPath_ = path; }
    }

    private void BrowseOutOfOrderStateImageCB(object sender, RoutedEventArgs e)
    {
      string path = GetImage(OutOfOrderStateImage);
      if (path != null) { outOfOrderPath_ = path; }
    }

    /// <summary>
    /// Pressing Enter in an audio path box plays the typed file from the start directory; every
    /// other key is ignored.
    /// </summary>
    private void AudioKeyUp(object sender, KeyEventArgs e) 
    {
      if (e.Key != Key.Return)
      {
        return;
      }

      TextBox textBox = sender as TextBox;
        IAudioCallout.Create(startDir_, textBox.Text, true);
    }

    // Given a file browser, if the selected file is a wav file, play it and put the path into the edit box
    private string BrowseWav(TextBox text)
    {
      // Show the dialog;
      string result = ElementUtils.BrowseImageFile(".", "wav files (*.wav)|*.wav|All files (*.*)|*.*", "Select an audio file");
      // With a null text box the browsed path is returned unchanged and absolute; otherwise it is
      // stored relative and played at once so the user hears the choice.
      if (text != null && result != null)
      {
        result = result.Replace(startDir_, "");
        text.Text = result;
        IAudioCallout audio = IAudioCallout.Create(startDir_, result, true);
      }
      return result;
    }

    private void BrowsePersonalBestLapAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(PersonalBestLapAudioPath);
    }

    private void BrowsePersonalBestHeatLapAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(PersonalBestHeatLapAudioPath);
    }

    private void BrowsePersonalLapAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(PersonalLapAudioPath);
    }

    private void BrowseRecordLapAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(RecordLapAudioPath);
    }

    private void BrowseRecordLaneLapAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(RecordLaneLapAudioPath);
    }

    private void BrowseNewRaceLeaderAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(NewRaceLeaderAudioPath);
    }

    private void BrowseNewHeatLeaderAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(NewHeatLeaderAudioPath);
    }

    private void BrowseBestLapAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(BestLapAudioPath);
    }

    private void BrowseBestLaneLapAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(BestLaneLapAudioPath);
    }

    private void BrowsePitInAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(PitInAudioPath);
    }

    private void BrowseBestHeatLapAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(BestHeatLapAudioPath);
    }

    private void BrowseFalseStartAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(FalseStartAudioPath);
    }

    /// <summary>
    /// Only the prefix up to and including the last underscore is kept. For example,
    /// "audio\fuel_3.wav" becomes "audio\fuel_". A name without an underscore stays as the full
    /// relative path.
    /// </summary>
    private void BrowseFuelWarnignAudioPrefixCB(object sender, MouseButtonEventArgs e)
    {
      string str = BrowseWav(FuelWarningAudioPrefixPath);
      if (str != null)
      {
        int index = str.LastIndexOf('_');
        if (index >= 0)
        {
          FuelWarningAudioPrefixPath.Text = str.Substring(0, index + 1);
        }
      }
    }

    private void BrowseBreakoutTimeWarningAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(BreakoutTimeAudioPath);
    }

    private void BrowseMinLapTimeWarningAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(MinLapTimeAudioPath);
    }

    private void BrowseStopAndGoPenaltyAudioCB(object sender, MouseButtonEventArgs e)
    {
      BrowseWav(StopAndGoPenaltyAudioPath);
    }

    /// <summary>
    /// Copies every column of the selected row into its control, using the same column names Add
    /// and Update write. Programmatic selections from InitDriverList arrive here too.
    /// </summary>
    private void DriverListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      ListBox Lb = sender as ListBox;
      if (Lb != null)
      {
        int index = Lb.SelectedIndex;
        if (index >= 0)
        {
          DriverName.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "Name");
          DriverNickname.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "Nickname");

          PersonalBestLapAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "BestLapSoundURI");
          PersonalBestHeatLapAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "BestHeatLapSoundURI");
          PersonalLapAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "LapSoundURI");
          RecordLapAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "NewRecordLapSoundURI");
          RecordLaneLapAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "NewRecordLaneLapSoundURI");
          NewRaceLeaderAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "NewRaceLeaderSoundURI");
          NewHeatLeaderAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "NewHeatLeaderSoundURI");
          BestLapAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "NewBestLapSoundURI");
          BestLaneLapAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "NewBestLaneLapSoundURI");
          BestHeatLapAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "NewBestHeatLapSoundURI");
          FalseStartAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "FalseStartSoundURI");
          PitInAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "FuelPitInURI");
          FuelWarningAudioPrefixPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "FuelWarningSoundPrefix");
          MinLapTimeAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "MinLapTimeSoundURI");
          BreakoutTimeAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "BreakoutTimeSoundURI");
          StopAndGoPenaltyAudioPath.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "StopAndGoPenaltySoundURI");
          // ThrottlePCT is stored as a whole number and shown as text, unlike the ghost car
          // percentages, which are fractions.
          ThrottlePCT.Text = (Database.RowKeyToLong(availableDriverSet_.Tables[0].Rows[index], "ThrottlePCT")).ToString();

          // Each call loads the image into its control and also returns the stored path, so the
          // path fields stay matched to the row shown.
          imagePath_ = SetupImage(image1, "ImageURI", index);
          racingPath_ = SetupImage(RacingStateImage, "RacingStateImageURI", index);
          pausePath_ = SetupImage(PauseStateImage, "PauseStateImageURI", index);
          lastLapPath_ = SetupImage(LastLapStateImage, "LastLapStateImageURI", index);
          finishedPath_ = SetupImage(HeatFinishedStateImage, "FinishedStateImageURI", index);
          dqPath_ = SetupImage(DQStateImage, "DQStateImageURI", index);
          pitPath_ = SetupImage(InPitsStateImage, "PitStateImageURI", index);
          deslotPath_ = SetupImage(DeslotStateImage, "DeslotStateImageURI", index);
          outOfOrderPath_ = SetupImage(OutOfOrderStateImage, "OutOfOrderStateImageURI", index);

          // The stored number is used directly as the combo box index, matching the order of items
          // added in the constructor.
          GhostCarType.SelectedIndex = (int)Database.RowKeyToLong(availableDriverSet_.Tables[0].Rows[index], "GhostCarType");
          // Stored fractions are scaled back to slider percentages, so 0.75 shows as 75.
          GhostCarThrottlePCT.Value = Database.RowKeyToDouble(availableDriverSet_.Tables[0].Rows[index], "GhostCarThrottlePCT") * 100.0;
          GhostCarLCAttemptTime.Value = Database.RowKeyToDouble(availableDriverSet_.Tables[0].Rows[index], "GhostCarLCAttemptTime");
          GhostCarLCPCT.Value = Database.RowKeyToDouble(availableDriverSet_.Tables[0].Rows[index], "GhostCarLCPercent");
          // Flags are stored as integers; any nonzero value checks the box.
          GhostResetLaneChange.IsChecked = (int)Database.RowKeyToLong(availableDriverSet_.Tables[0].Rows[index], "GhostCarResetLC") != 0;
          GhostCarFile.Text = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[index], "GhostCarFile");
          GhostCarSafeThrottlePCT.Value = Database.RowKeyToDouble(availableDriverSet_.Tables[0].Rows[index], "GhostCarSafeThrottlePCT") * 100.0;
          GhostIsReal.IsChecked = (int)Database.RowKeyToLong(availableDriverSet_.Tables[0].Rows[index], "GhostCarIsReal") != 0;
          GhostIsSafetyCar.IsChecked = (int)Database.RowKeyToLong(availableDriverSet_.Tables[0].Rows[index], "GhostCarIsSafetyCar") != 0;
          GhostCarPitStopDelay.Value = Database.RowKeyToDouble(availableDriverSet_.Tables[0].Rows[index], "GhostCarPitStopDelay");
          GhostCarPitBayStopDelay.Value = Database.RowKeyToDouble(availableDriverSet_.Tables[0].Rows[index], "GhostCarPitBayStopDelay");
          GhostCarPitStopFuelLevelPCT.Value = Database.RowKeyToDouble(availableDriverSet_.Tables[0].Rows[index], "GhostCarPitStopFuelLevelPCT") * 100.0;
          GhostCarStartDelayMin.Value = Database.RowKeyToDouble(availableDriverSet_.Tables[0].Rows[index], "GhostCarStartDelayMin");
          GhostCarStartDelayMax.Value = Database.RowKeyToDouble(availableDriverSet_.Tables[0].Rows[index], "GhostCarStartDelayMax");
          GhostCarPitApproachSpeed.Value = Database.RowKeyToDouble(availableDriverSet_.Tables[0].Rows[index], "GhostCarPitApproachSpeed");

          // Only the Scorpius code checks its radio button; every other stored value falls back to
          // None.
          int controller = (int)Database.RowKeyToLong(availableDriverSet_.Tables[0].Rows[index], "Controller");
          if (controller == ManageDriver.CONTROLLER_SCORPIUS)
          {
            ControllerScorpius.IsChecked = true;
          }
          else
          {
            ControllerNone.IsChecked = true;
          }

          // Keeps the selection visible, including after a reload reselects a row out of view.
          Lb.ScrollIntoView(Lb.SelectedItem);
          // Cleared only after every control has been filled, so the loaded values are the
          // unchanged baseline for the closing prompt.
          dirty_ = false;
        }
      }
    }

    /// <summary>
    /// Reads the image path from the given column of the selected row and returns it for the
    /// caller's path field. A null path clears the image control; otherwise the path is converted
    /// with startDir_ as the current directory, which is restored afterwards.
    /// </summary>
    private string SetupImage(Image image, string dbName, int selected)
    {
      string url = Database.RowKeyToString(availableDriverSet_.Tables[0].Rows[selected], dbName);
      if (url != null)
      {
        ImageConverter ic = new ImageConverter();
        string prevDir = System.IO.Directory.GetCurrentDirectory();
        System.IO.Directory.SetCurrentDirectory(startDir_);
        System.Windows.Media.Imaging.BitmapFrame b = (System.Windows.Media.Imaging.BitmapFrame)ic.Convert(url, null, null, null);
        System.IO.Directory.SetCurrentDirectory(prevDir);
        image.Source = b;
      }
      else
      {
        image.Source = null;
      }
      return url;
    }

    /// <summary>
    /// Shared change handler that marks the inputs as edited so that closing asks for confirmation.
    /// </summary>
    private void InputDirty(object sender, RoutedEventArgs args)
    {
      dirty_ = true;
    }

    /// <summary>
    /// Any non-null pick marks the inputs dirty, even without a text box. When a box is given, the
    /// path is stored relative to the start directory, as with images and audio.
    /// </summary>
    private string BrowseJson(TextBox text)
    {
      // Show the dialog;
      string result = ElementUtils.BrowseImageFile(".", "json file (*.json)|*.json|All files (*.*)|*.*", "Select json file for dynamic ghost car");
      if (result != null)
      {
        dirty_ = true;
        if (text != null)
        {
          result = result.Replace(startDir_, "");
          text.Text = result;
        }
      }
      return result;
    }

    /// <summary>
    /// Opens the json picker for the ghost car file box.
    /// </summary>
    private void GhostCarFileCB(object sender, MouseButtonEventArgs e)
    {
      BrowseJson(GhostCarFile);
    }
  }
}
