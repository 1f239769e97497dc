/*
 * A wizard page that asks for the maximum lap count of a race. The spinner starts at 0 and moves
 * in steps of 1. SetDefaults puts 20 in both the spinner and the model, Active reloads the spinner
 * from the model's MaxLaps, and confirming writes the spinner back while clearing MaxTime. The
 * page is skipped for practice and ghost rotations.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator {
/// <summary>
/// Interaction logic for GIDRaceLapBasedValue.xaml
/// </summary>
public partial class GIDRaceLapBasedValue : UserControl, GIDIQuestion {
   private Database db_;
   private RaceConfig model_;

   private GIDIQuestionResponseHandler responseHandler_;
   /// <summary>
   /// Static and not readonly, so one value is shared by every instance of the page.
   /// </summary>
   private static int DEFAULT_VALUE_ = 20;

   public GIDRaceLapBasedValue(Database db, RaceConfig model) {
      db_ = db;
      model_ = model;

      this.InitializeComponent();       // let the compiler load up the xaml file for the dialog      	  
      GID_RValue.Minimum = 0;
      GID_RValue.Increment = 1;
      SetDefaults();

      Localization.Set(GID_RHeader, "GID_RLapBasedValueHeader");
      Localization.Set(GID_RLess, "GID_RLapBasedValueLess");
      GID_RLabel.Content = Localization.Get("GID_RLapBasedValueLabel", "GID_RLapBasedValueLabel");
   }

   public void SetDefaults() {
      GID_RValue.Value = DEFAULT_VALUE_;
      // Writing the model here means MaxLaps is 20 even when the page is skipped.
      model_.MaxLaps = DEFAULT_VALUE_;
   }

   public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
      // Reloading from the model shows a value set since construction, instead of the spinner's
      // old content.
      GID_RValue.Value = model_.MaxLaps;

      responseHandler_ = handler;
   }

   public void Deactivate(bool yesSelected) {
      if (yesSelected) {
         // commit changes to the model
         model_.MaxLaps = GID_RValue.Value.Value;
         // Confirming a lap count clears any time limit stored in the model.
         model_.MaxTime = 0;
      }
   }

   public void HandleYes() {
      responseHandler_.NextQuestion(true, true, 2);
   }

   public void HandleNo() {
      
   }

   public void HandleMore() {
      
   }

   /// <summary>
   /// Same skip rule as the scoring page, without its needsAsking flag.
   /// </summary>
   public bool NeedsAsking() { return (model_.RotationType != (int)eRotationTypes.ROTATION_NONE) && (model_.RotationType != (int)eRotationTypes.ROTATION_G); }
}   // end of class GIDRaceLapBasedValue

} // end of namespace RaceCoordinator
