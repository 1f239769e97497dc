/*
 * A wizard question page for picking a round-robin style: standard, friendly, Euro, or optionally
 * none. SetDefaults checks the standard option and writes ROTATION_RR to the model at once.
 * Deactivate(true) overwrites that with the checked style. The "more" button follows the None
 * option through UpdateMoreButton, and HandleMore opens a details panel for the checked style.
 * HandleYes picks one of two NextQuestion paths depending on whether None is checked.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
/// <summary>
/// Interaction logic for GIDRaceHeatRoundRobin.xaml
/// </summary>
public partial class GIDRaceHeatRoundRobin : UserControl, GIDIQuestion {
   private Database db_;
   private string startDir_;
   private RaceConfig model_;

   private Hashtable actionButtons_;
   private GIDIQuestionResponseHandler responseHandler_;

   public GIDRaceHeatRoundRobin(Database db, string startDir, RaceConfig model, bool canSelectNone) {
      db_ = db;
      startDir_ = startDir;
      model_ = model;

      this.InitializeComponent();       // let the compiler load up the xaml file for the dialog      	  
      // When None is not allowed, it is hidden and disabled, so HandleYes can only take the
      // round-robin path.
      if (!canSelectNone) {
         GID_None.Visibility = Visibility.Collapsed;
         GID_None.IsEnabled = false;
      }
      SetDefaults();

      Localization.Set(GID_RHeader, "GID_RHeatRoundRobinHeader");
      Localization.Set(GID_RLess, "GID_RHeatRoundRobinLess");
      Localization.Set(GID_RLabel, "GID_RHeatRoundRobinLabel");      
      Localization.Set(GID_RoundRobin, "GID_RHeatRoundRobinRR");
      Localization.Set(GID_RoundRobinFriendly, "GID_RHeatRoundRobinFRR");
      Localization.Set(GID_RoundRobinEuro, "GID_RHeatRoundRobinERR");
      Localization.Set(GID_None, "GID_RHeatRoundRobinNone");
      Localization.Set(GID_RHint, "GID_RHeatRotationHint");
   }

   public void SetDefaults() {
      GID_RoundRobin.IsChecked = true;
      // The model is written here, not only in Deactivate, so ROTATION_RR stays in the model even
      // if this page is never confirmed.
      model_.RotationType = (int)eRotationTypes.ROTATION_RR;
   }

   /// <summary>
   /// Hides "more" while None is checked, because HandleMore has no panel for it; it does nothing
   /// before an opaque Active call.
   /// </summary>
   private void UpdateMoreButton() {
      if (actionButtons_ != null) {
         if (GID_None.IsChecked.Value) {
            Button moreButton = (Button)actionButtons_["more"];
            moreButton.Visibility = Visibility.Hidden;
         }
         else {
            Button moreButton = (Button)actionButtons_["more"];
            moreButton.Visibility = Visibility.Visible;
         }
      }
   }

   public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
      if (opaque) {
         actionButtons_ = actionButtons;
         UpdateMoreButton();
      }

      responseHandler_ = handler;
   }

   /// <summary>
   /// Anything other than the standard or friendly option, including None, falls to the else and
   /// stores ROTATION_ERR.
   /// </summary>
   public void Deactivate(bool yesSelected) {
      if (yesSelected) {    // commit changes to the model
         if (GID_RoundRobin.IsChecked.Value)
            model_.RotationType = (int)eRotationTypes.ROTATION_RR;
         else if (GID_RoundRobinFriendly.IsChecked.Value)
            model_.RotationType = (int)eRotationTypes.ROTATION_FRR;
         else
            model_.RotationType = (int)eRotationTypes.ROTATION_ERR;
      }
   }

   /// <summary>
   /// The step counts 1 and 5 are passed to the handler unchanged.
   /// </summary>
   public void HandleYes() {
      if (GID_None.IsChecked.Value)
         responseHandler_.NextQuestion(false, true, 1);
      else
         responseHandler_.NextQuestion(true, true, 5);
   }

   public void HandleNo() {
      
   }

   /// <summary>
   /// Each style opens the details panel with its own rotation type and text keys; with None
   /// checked nothing is shown.
   /// </summary>
   public void HandleMore() {
      if (GID_RoundRobin.IsChecked.Value) {
         UserControl q = new GIDRaceMoreRotations(db_, startDir_, model_, (int)eRotationTypes.ROTATION_RR, null, null,
            "GID_RHeatRoundRobinMoreTitle", "GID_RHeatRoundRobinMore", "GID_RHeatRoundRobinMoreLabel");
         GIDMoreDialog mDlg = new GIDMoreDialog("GID_RHeatRoundRobinMoreWinTitle", q);
         mDlg.ShowDialog();
      }
      else if (GID_RoundRobinFriendly.IsChecked.Value) {
         UserControl q = new GIDRaceMoreRotations(db_, startDir_, model_, (int)eRotationTypes.ROTATION_FRR, null, null,
            "GID_RHeatRoundRobinFriendlyMoreTitle", "GID_RHeatRoundRobinFriendlyMore", "GID_RHeatRoundRobinFriendlyMoreLabel");
         GIDMoreDialog mDlg = new GIDMoreDialog("GID_RHeatRoundRobinFriendlyMoreWinTitle", q);
         mDlg.ShowDialog();
            
      }
      else if (GID_RoundRobinEuro.IsChecked.Value) {
         UserControl q = new GIDRaceMoreRotations(db_, startDir_, model_, (int)eRotationTypes.ROTATION_ERR, null, null,
            "GID_RHeatRoundRobinEuroMoreTitle", "GID_RHeatRoundRobinEuroMore", "GID_RHeatRoundRobinEuroMoreLabel");
         GIDMoreDialog mDlg = new GIDMoreDialog("GID_RHeatRoundRobinEuroMoreWinTitle", q);
         mDlg.ShowDialog();
      }
   }

   public bool NeedsAsking() { return true; }

   private void CheckCB(object sender, RoutedEventArgs e) {
      UpdateMoreButton();
   }
}   // end of class GIDRaceHeatRoundRobin

} // end of namespace RaceCoordinator
