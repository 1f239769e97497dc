/*
 * A wizard question page that lets the user build a list of custom heat files, plus a text
 * validator for a custom round-robin rotation. The list lives only in the list box until the page
 * is confirmed. The constructor, through SetDefaults, empties both the box and the model's
 * CustomHeatFiles, and the Add and Remove buttons edit only the box. Deactivate(true) then copies
 * the box into the model and switches the rotation type to custom heats. HandleYes refuses to
 * advance on an empty list, and HandleMore hands a copy of the list to a rotation details panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace RaceCoordinator {
/// <summary>
/// Interaction logic for GIDRaceHeatCustomFiles.xaml
/// </summary>
public partial class GIDRaceHeatCustomFiles : UserControl, GIDIQuestion {
   private Database db_;
   private RaceConfig model_;
   private string startDir_;
   private WindowPlacementManager placementManager_;

   /// <summary>
   /// Set in Active and used by HandleYes, so Active must run before the Yes button is handled.
   /// </summary>
   private GIDIQuestionResponseHandler responseHandler_;
 
   public GIDRaceHeatCustomFiles(Database db, RaceConfig model, string startDir, WindowPlacementManager placementManager) {
      db_ = db;
      model_ = model;
      startDir_ = startDir;
      placementManager_ = placementManager;

      this.InitializeComponent();       // let the compiler load up the xaml file for the dialog      	  
      // SetDefaults clears the model's CustomHeatFiles, so building this page discards any list
      // the model already held.
      SetDefaults();
      
      Localization.Set(GID_RHeader, "GID_RHeatCustomFilesHeader");
      Localization.Set(GID_RLess, "GID_RHeatCustomFilesLess");

      GID_RLabel.Content = Localization.Get("GID_RHeatCustomFilesLabel", "GID_RHeatCustomFilesLabel");
		GID_RAddFile.Content = Localization.Get("GID_RHeatCustomFilesAddFile", "GID_RHeatCustomFilesAddFile");
      GID_RRemoveFile.Content = Localization.Get("GID_RHeatCustomFilesRemoveFile", "GID_RHeatCustomFilesRemoveFile");
      GID_RRotationEditor.Content = Localization.Get("GID_RHeatCustomFilesRotationEditor", "GID_RHeatCustomFilesRotationEditor");
   }

   public void SetDefaults() {
      GID_RListBox.Items.Clear();
      model_.CustomHeatFiles.Clear();
   }

   /// <summary>
   /// The "more" button is only made visible here and is never hidden again by this page; the
   /// handler is stored whether or not the page is opaque.
   /// </summary>
   public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque) {
      if (opaque) {
         Button moreButton = (Button)actionButtons["more"];
         moreButton.Visibility = Visibility.Visible;
      }

      responseHandler_ = handler;
   }

   public void Deactivate(bool yesSelected) {
      if (yesSelected) {    // commit changes to the model
         model_.CustomHeatFiles.Clear();
         // The model list is cleared first and then refilled from the box, so files removed in the
         // dialog do not linger; answering no leaves the model untouched.
         for (int i = 0; i< GID_RListBox.Items.Count; i++) {
            model_.CustomHeatFiles.Add((string)GID_RListBox.Items.GetItemAt(i));
         }
         model_.RotationType = (int)eRotationTypes.ROTATION_CUSTOM_HEATS;
      }
   }

   public void HandleYes() {
      // Advances only when at least one file is listed; otherwise a localized warning is shown and
      // the wizard stays on this page.
      if (GID_RListBox.Items.Count > 0)
         responseHandler_.NextQuestion(true, false, 1);
      else {
         string msg = Localization.Get("GID_RHeatCustomFilesEmptyError", "GID_RHeatCustomFilesEmptyError");
         string caption = Localization.Get("GID_DialogParameterError", "GID_DialogParameterError");
         System.Windows.Forms.MessageBox.Show(msg, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
      }
   }

   public void HandleNo() {
   }

   public void HandleMore() {
      // take all the custom files and send them to the more dialog.
      List<string> customFiles = new List<string>();
      // A separate list is built from the box items, so the details panel gets the current entries
      // even though they are not yet committed to the model.
      for (int i = 0; i < GID_RListBox.Items.Count; i++)
         customFiles.Add((string)GID_RListBox.Items[i]);
      UserControl morePanel = new GIDRaceMoreRotations(db_, startDir_, model_, (int)eRotationTypes.ROTATION_CUSTOM_HEATS, customFiles, null,
         "GID_RHeatCustomFilesMoreTitle", "GID_RHeatCustomFilesMore", "GID_RHeatCustomFilesMoreLabel");
      GIDMoreDialog mDlg = new GIDMoreDialog("GID_RHeatCustomRRMoreWinTitle", morePanel);
      mDlg.ShowDialog();
   }

   public bool NeedsAsking() { return true; }

   #region GUI event handers
   private void RotationEditor_Click(object sender, RoutedEventArgs e) {
      // Opens the heat editor for the model's current track; the window is registered with the
      // placement manager before the modal call.
      ManageHeat manageHeatDlg = new ManageHeat(db_, startDir_, model_.Track.Id, placementManager_);
      placementManager_.AddWindow(manageHeatDlg, "SYSSETUP_ManageHeat", true);
      manageHeatDlg.ShowDialog();
   }

   private void AddCustomFile_Click(object sender, RoutedEventArgs e) {
      // A null result adds nothing to the list.
      string[] imageFiles = ElementUtils.BrowseImageFiles(".", Localization.Get("GID_RHeatCustomFilesFilter", "GID_RHeatCustomFilesFilter"), 
         Localization.Get("GID_RHeatCustomFilesTitle", "GID_RHeatCustomFilesTitle"));
      if (imageFiles != null) {
         foreach (string f in imageFiles) {
            // Replace strips every occurrence of startDir_, so a path under the start directory
            // becomes relative (startDir_ "C:\RC\" turns "C:\RC\heats\a.png" into "heats\a.png"),
            // while other paths are kept whole; duplicates are not checked.
            string mf = f.Replace(startDir_, "");
            GID_RListBox.Items.Add(mf);
         }
      }
   }

   private void RemoveCustomFile_Click(object sender, RoutedEventArgs e) {
      // Always takes selected item 0, because removing an item from Items also drops it from
      // SelectedItems; the loop ends when nothing is selected.
      while (GID_RListBox.SelectedItems.Count > 0) {
         string file = GID_RListBox.SelectedItems[0] as string;
         GID_RListBox.Items.Remove(file);
      }
   }
   #endregion // GUI event handlers
}   // end of class GIDRaceHeatCustomFiles


//=======================================================================================
public class GIDRaceHeatCustomRRValidator : GIDIDialogTextValidator {
   private RaceConfig model_;
  
   public GIDRaceHeatCustomRRValidator(RaceConfig model)    { model_ = model; }

   /// <summary>
   /// Parses the text as JSON, and a non-array yields null, so the foreach throws and the catch
   /// handles it. Each element is unboxed as a double, so any other element type also throws and is
   /// caught. For example, "[1,2,3]" gives three ints, sets the rotation to CRR and returns true,
   /// while "[]" or "abc" shows the error box and returns false.
   /// </summary>
   public bool Validate(String json) {
      try {
         List<object> customRR = HCJSON.parseJSONString(json) as List<object>; 
         List<int> ints = new List<int>();
         foreach (double d in customRR)
            ints.Add((int)d);
         if (ints.Count > 0) {
            model_.RotationType = (int)eRotationTypes.ROTATION_CRR;
            return true;
         }
      } catch { };

      string caption = Localization.Get("GID_RHeatCustomRRTitle", "GID_RHeatCustomRRTitle");
      string msg = Localization.Get("GID_RHeatCustomRRError", "GID_RHeatCustomRRError");
      System.Windows.Forms.MessageBox.Show(msg, caption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
      return false;
   }
} // end of class GIDRaceHeatCustomRRValidator

} // end of namespace RaceCoordinator
