/*
 * A dialog for the demo mode's timing ranges and two switches. The constructor copies the stored
 * reaction and lap time limits and the multi-track flag into the controls. On closing, the four
 * text boxes are parsed and written back, and they are saved only if every value is above zero.
 * The multi-track box saves as soon as it is toggled, while the debug box only updates a static
 * field that IsDebugEnabled reads.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
  /// <summary>
  /// Interaction logic for ManageDemo.xaml
  /// </summary>
  public partial class ManageDemo : Window {

    private Settings settings_;
    /// <summary>
    /// Static, so the debug choice outlives this window and shows up checked in the next one for
    /// the rest of the process, but it is never saved.
    /// </summary>
    private static bool debugEnabled_ = false;

    public ManageDemo(Settings settings) {
      settings_ = settings;

      double reactMin = RaceCoordinator.LastRaceSetup.Default.DemoReactionTimeMin;
      double reactMax = RaceCoordinator.LastRaceSetup.Default.DemoReactionTimeMax;
      double lapMin = RaceCoordinator.LastRaceSetup.Default.DemoLapTimeMin;
      double lapMax = RaceCoordinator.LastRaceSetup.Default.DemoLapTimeMax;
      bool multiTrack = settings_.GetBool("TrkMultiInterface");
      bool debugEnabled = debugEnabled_;

      InitializeComponent();
      // The time values are committed when the window closes, not on each edit.
      this.Closed += new EventHandler(HandleWindowClosed);
      MinReactionTime.Text = reactMin.ToString();
      MaxReactionTime.Text = reactMax.ToString();
      MinLapTime.Text = lapMin.ToString();
      MaxLapTime.Text = lapMax.ToString();
      DMO_MultiTrack.IsChecked = multiTrack;
      DMO_EnableDebug.IsChecked = debugEnabled;
    }

    private void HandleWindowClosed(object sender, EventArgs cArgs) {
      try {
        double reactMin = System.Convert.ToDouble(MinReactionTime.Text);
        double reactMax = System.Convert.ToDouble(MaxReactionTime.Text);
        double lapMin = System.Convert.ToDouble(MinLapTime.Text);
        double lapMax = System.Convert.ToDouble(MaxLapTime.Text);

        // One value at or below zero blocks saving all four.
        if (reactMin <= 0 || reactMax <= 0 || lapMin <= 0 || lapMax <= 0) {
          System.Windows.Forms.MessageBox.Show("All time values must be greater than 0", "Setup Error",
                  System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
        } else {
          RaceCoordinator.LastRaceSetup.Default.DemoReactionTimeMin = reactMin;
          RaceCoordinator.LastRaceSetup.Default.DemoReactionTimeMax = reactMax;
          RaceCoordinator.LastRaceSetup.Default.DemoLapTimeMin = lapMin;
          RaceCoordinator.LastRaceSetup.Default.DemoLapTimeMax = lapMax;
          RaceCoordinator.LastRaceSetup.Default.Save();
        }
      } catch {
        System.Windows.Forms.MessageBox.Show("One or more parameters are not correct, results may vary...", "Setup Error",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
      }
    }

    public bool IsDebugEnabled {
      get { return debugEnabled_; }
    }

    private void DebugCB(Object sender, RoutedEventArgs e) {
      // Only the static field changes, and callers read it through IsDebugEnabled.
      debugEnabled_ = DMO_EnableDebug.IsChecked.Value;
    }

    private void MultiTrackCB(Object sender, RoutedEventArgs e) {
      // This is saved immediately, unlike the time fields, so it is kept even if parsing fails
      // when the window closes.
      settings_.Set("TrkMultiInterface", DMO_MultiTrack.IsChecked.Value);
      settings_.Save();
    }
  }
}
