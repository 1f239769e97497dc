/*
 * A yes/no wizard page that sets how heats are ranked, with lapCount choosing between two modes.
 * In lap-count mode, yes ranks by laps and no leaves the ranking flags as they were. In
 * fastest-lap mode, yes ranks by fastest lap and no ranks by total time. Exactly one of the three
 * ranking flags is set on each path that writes them. NeedsAsking skips the page for practice and
 * ghost rotations, or when it was built with needsAsking false.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
//=======================================================================================
/// <summary>
/// Interaction logic for GIDRaceHeatScoring.xaml
/// </summary>
public partial class GIDRaceHeatScoring : UserControl, GIDIQuestion {
   private Database db_;
   private RaceConfig model_;
   private bool lapCount_;
   private bool needsAsking_;

   private GIDIQuestionResponseHandler responseHandler_;

   public GIDRaceHeatScoring(Database db, RaceConfig model, bool lapCount, bool needsAsking) {
      db_ = db;
      model_ = model;
      lapCount_ = lapCount;
      needsAsking_ = needsAsking;

      this.InitializeComponent();       // let the compiler load up the xaml file for the dialog      	  
      SetDefaults();
      if (lapCount_) {
         Localization.Set(GID_DHeader, "GID_RHeatLapCountHeader");
         Localization.Set(GID_DLess, "GID_RHeatLapCountLess");
      }
      else {
         Localization.Set(GID_DHeader, "GID_RHeatFastestLapHeader");
         Localization.Set(GID_DLess, "GID_RHeatFastestLapLess");
      }
   }

   public void SetDefaults() {
      // Lap ranking is preset when the page is in lap-count mode or will not be asked, so a
      // skipped page still leaves a defined ranking; for example, lapCount false with needsAsking
      // false gives RankLap true.
      if (lapCount_ || !needsAsking_) {
         model_.RankLap = true;
         model_.RankFastestLap = false;
         model_.RankTotalTime = false;
      }
   }

   public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
      responseHandler_ = handler;

      // This page is a real yes/no question, so an opaque page shows the No button and gives Yes
      // its plain "Yes" label.
      if (opaque) {
         Button noButton = (Button)actionButtons["no"];
         noButton.Visibility = Visibility.Visible;

         Button yesButton = (Button)actionButtons["yes"];
         yesButton.Content = Localization.Get("GID_DialogYes", "Yes");
      }
   }

   public void Deactivate(bool yesSelected) {
      if (yesSelected) {  // commit changes to the model
         if (lapCount_) {
            model_.RankLap = true;
            model_.RankFastestLap = false;
            model_.RankTotalTime = false;
         }
         else {
            model_.RankLap = false;
            model_.RankFastestLap = true;
            model_.RankTotalTime = false;
         }
      }
      else {
         // In lap-count mode, answering no writes nothing, keeping whatever SetDefaults or an
         // earlier page set.
         if (!lapCount_) {
            model_.RankLap = false;
            model_.RankFastestLap = false;
            model_.RankTotalTime = true;
         }
      }
   }

   /// <summary>
   /// Lap-count mode passes a step of 2 and fastest-lap mode a step of 1 to the handler.
   /// </summary>
   public void HandleYes() {
      if (lapCount_)
         responseHandler_.NextQuestion(true, true, 2);
      else
         responseHandler_.NextQuestion(true, true, 1);
   }

   public void HandleNo() {
      responseHandler_.NextQuestion(false, true, 1);
   }

   public void HandleMore() { // not used

   }

   /// <summary>
   /// Asked only if enabled at construction and the rotation is neither ROTATION_NONE nor
   /// ROTATION_G.
   /// </summary>
   public bool NeedsAsking() { return needsAsking_ && (model_.RotationType != (int)eRotationTypes.ROTATION_NONE) && (model_.RotationType != (int)eRotationTypes.ROTATION_G); }
}   // end of class GIDRaceHeatScoring

} // end of namespace RaceCoordinator
