/*
 * A wizard question page for choosing a rotation that is not a round robin: practice, ghost, SLS,
 * a single heat, none, or a hidden SL option. Active keeps the action buttons so that
 * UpdateMoreButton can hide "more" whenever None is checked. The option change handler calls
 * UpdateMoreButton again on each change. Deactivate(true) turns the checked option into a rotation
 * type in the model, and HandleYes picks how the wizard continues. HandleMore opens a text page or
 * a rotation details panel for the checked option.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
/// <summary>
/// Interaction logic for GIDRaceHeatOther.xaml
/// </summary>
public partial class GIDRaceHeatOther : UserControl, GIDIQuestion {
   private Database db_;
   private string startDir_;
   private RaceConfig model_;

   /// <summary>
   /// Stored only when Active is called with opaque true; until then UpdateMoreButton does nothing.
   /// </summary>
   private Hashtable actionButtons_;
   private GIDIQuestionResponseHandler responseHandler_;

   public GIDRaceHeatOther(Database db, string startDir, RaceConfig model) {
      db_ = db;
      startDir_ = startDir;
      model_ = model;

      this.InitializeComponent();       // let the compiler load up the xaml file for the dialog      	  
      SetDefaults();

      Localization.Set(GID_RHeader, "GID_RHeatOtherHeader");
      Localization.Set(GID_RLess, "GID_RHeatOtherLess");

      GID_RLabel.Content              = Localization.Get("GID_RHeatOtherLabel", "GID_RHeatOtherLabel");
      GID_Practice.Content            = Localization.Get("GID_RHeatOtherPractice", "GID_RHeatOtherPractice");
      GID_Ghost.Content               = Localization.Get("GID_RHeatOtherGhost", "GID_RHeatOtherGhost");
      GID_SLS.Content                 = Localization.Get("GID_RHeatOtherSLS", "GID_RHeatOtherSLS");
      // GID_SL is hidden and disabled, yet SetDefaults checks it, so it is the starting selection
      // while out of view.
      GID_SL.Visibility               = Visibility.Collapsed;
      GID_SL.IsEnabled                = false;
      GID_SLSAny.Content              = Localization.Get("GID_RHeatOtherSingleHeat", "GID_RHeatOtherSingleHeat");
      GID_None.Content                = Localization.Get("GID_RHeatOtherNone", "GID_RHeatOtherNone");
      GID_RHint.Text                  = Localization.Get("GID_RHeatRotationHint", "GID_RHeatRotationHint");
   }

   public void SetDefaults() {
      GID_SL.IsChecked = true;
   }

   private void UpdateMoreButton() {
      if (actionButtons_ != null) {
         // When None is checked, "more" is hidden because HandleMore has no panel for None.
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
   /// The first checked option in this order wins; both SL and None fall through to the final else
   /// and store ROTATION_SL_ANY.
   /// </summary>
   public void Deactivate(bool yesSelected) {
      if (yesSelected) {    // commit changes to the model
         if (GID_Practice.IsChecked.Value)
            model_.RotationType = (int)eRotationTypes.ROTATION_NONE;
         else if (GID_SLSAny.IsChecked.Value)
            model_.RotationType =(int)eRotationTypes.ROTATION_SLS_ONE;
         else if (GID_SLS.IsChecked.Value)
            model_.RotationType = (int)eRotationTypes.ROTATION_SLS;
         else if (GID_Ghost.IsChecked.Value)
            model_.RotationType = (int)eRotationTypes.ROTATION_G;
         else
            model_.RotationType = (int)eRotationTypes.ROTATION_SL_ANY;
      }
   }

   public void HandleYes() {
      // None advances with NextQuestion(false, true, 1), Ghost ends the questionnaire through
      // LastQuestionaire, and every other choice calls NextQuestion(true, true, 4); the values are
      // passed to the handler as they stand.
      if (GID_None.IsChecked.Value)
         responseHandler_.NextQuestion(false, true, 1);
      else if (GID_Ghost.IsChecked.Value)
         responseHandler_.LastQuestionaire(true, 1);
      else
         responseHandler_.NextQuestion(true, true, 4);
   }

   public void HandleNo() {

   }

   /// <summary>
   /// Practice and Ghost show a plain text page, and the rotation options show a details panel for
   /// their rotation type. With None checked nothing opens.
   /// </summary>
   public void HandleMore() {
      if (GID_Practice.IsChecked.Value) {
         UserControl q = new GIDMoreText("GID_RHeatPracticeMoreHeader", "GID_RHeatPracticeMore");
         GIDMoreDialog mDlg = new GIDMoreDialog("GID_RHeatPracticeMoreWinTitle", q);
         mDlg.ShowDialog();
      }
      else if (GID_SLSAny.IsChecked.Value) {
         UserControl q = new GIDRaceMoreRotations(db_, startDir_, model_, (int)eRotationTypes.ROTATION_SLS_ONE, null, null,
            "GID_RHeatSingleHeatMoreTitle", "GID_RHeatSingleHeatMore", "GID_RHeatSingleHeatMoreLabel");
         GIDMoreDialog mDlg = new GIDMoreDialog("GID_RHeatSingleHeatMoreWinTitle", q);
         mDlg.ShowDialog();
      }
      else if (GID_SL.IsChecked.Value) {
         UserControl q = new GIDRaceMoreRotations(db_, startDir_, model_, (int)eRotationTypes.ROTATION_SL_ANY, null, null,
            "GID_RHeatSLMoreTitle", "GID_RHeatSLMore", "GID_RHeatSLMoreLabel");
         GIDMoreDialog mDlg = new GIDMoreDialog("GID_RHeatSLMoreWinTitle", q);
         mDlg.ShowDialog();
      }
      else if (GID_SLS.IsChecked.Value) {
         UserControl q = new GIDRaceMoreRotations(db_, startDir_, model_, (int)eRotationTypes.ROTATION_SLS, null, null,
            "GID_RHeatSLSMoreTitle", "GID_RHeatSLSMore", "GID_RHeatSLSMoreLabel");
         GIDMoreDialog mDlg = new GIDMoreDialog("GID_RHeatSLSMoreWinTitle", q);
         mDlg.ShowDialog();
      }
      else if (GID_Ghost.IsChecked.Value) {
         UserControl q = new GIDMoreText("GID_RHeatGhostMoreHeader", "GID_RHeatGhostMore");
         GIDMoreDialog mDlg = new GIDMoreDialog("GID_RHeatGhostMoreWinTitle", q);
         mDlg.ShowDialog();
      }
   }

   public bool NeedsAsking() { return true; }

   /// <summary>
   /// Event handler that re-evaluates the "more" button visibility each time the option changes.
   /// </summary>
   private void CheckCB(object sender, RoutedEventArgs e) {
      UpdateMoreButton();
   }
}   // end of class GIDRaceHeatOther

} // end of namespace RaceCoordinator
