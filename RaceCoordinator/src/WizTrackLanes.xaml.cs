/*
 * Wizard page editing the track's lanes. Each lane is a row in the first table of model_.LaneData
 * holding a color, a null second column and a length. The lane list box binds to that DataSet, and
 * the color and length boxes feed Add and Update for the selected row. UpdateButtonState derives
 * which buttons are enabled and runs after every edit, selection change and length change. The
 * page counts as valid once at least one lane row exists.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using Microsoft.Win32;

namespace RaceCoordinator
{
/// <summary>
/// Interaction logic for WIZTrackLanes.xaml
/// </summary>
public partial class WIZTrackLanes : UserControl, IProceedureComponent
{
private TrackModel model_;
private ProceedureDialog manager_;
/// <summary>
/// Set by LaneLength_TextChanged: true only when the text parses as a double of zero or more.
/// </summary>
private bool lengthValid_;
private bool dirty_;

public string KeyText 
   { 
   get 
      { 
      return "Lanes"; 
      } 
   }
public void Activated() 
   {
   UpdateButtonState();
   }
public bool IsValid 
   { 
   get 
      { 
      // Reads table zero directly; with zero rows the page is invalid.
      return model_.LaneData.Tables[0].Rows.Count > 0; 
      } 
   }
public bool IsDirty
   {
   get
      {
      return dirty_;
      }
   set
      {
      dirty_ = value;
      }
   }
public void SetManager(ProceedureDialog manager)
{
manager_ = manager;
}
public WIZTrackLanes(TrackModel model)
   {
   model_ = model;

   InitializeComponent();
   UpdateButtonState();

   LaneColor.Text = "Red";
   // The default 0.0 passes the length check, since zero is accepted.
   LaneLength.Text = "0.0";

   LaneListBox.DataContext = model_.LaneData;

   dirty_ = false;
   }
#region Button Support
/// <summary>
/// Add needs a valid length and a non-empty color. Update additionally needs a selected row, and
/// Remove needs only a selection. For example, length "-1" with a row selected disables Add and
/// Update but leaves Remove enabled.
/// </summary>
private void UpdateButtonState()
   {
   if (!lengthValid_ || LaneColor.Text.Length == 0)
      {
      LaneUpdate.IsEnabled = false;
      LaneAdd.IsEnabled = false;
      }
   else
      {
      if (LaneListBox.SelectedIndex >= 0)
         LaneUpdate.IsEnabled = true;
      else
         LaneUpdate.IsEnabled = false;

      LaneAdd.IsEnabled = true;
      }

   if (LaneListBox.SelectedIndex >= 0)
      LaneRemove.IsEnabled = true;
   else
      LaneRemove.IsEnabled = false;
   }

private void UpdateLane_Click(object sender, RoutedEventArgs e)
   {
   try
      {
      // Parsing first means a bad length throws before either column is written, so a row is never
      // half updated.
      double len = Convert.ToDouble(LaneLength.Text);
      int index = LaneListBox.SelectedIndex;
      this.model_.LaneData.Tables[0].Rows[index]["Color"] = LaneColor.Text;
      this.model_.LaneData.Tables[0].Rows[index]["Length"] = len;

      dirty_ = true;

      if (manager_ != null)
         manager_.ComponentDirty(this);
      }
   catch
      {
      System.Windows.Forms.MessageBox.Show("Length is not a valid double",
                                           "Parameter Error",
                                           System.Windows.Forms.MessageBoxButtons.OK,
                                           System.Windows.Forms.MessageBoxIcon.Exclamation);
      }
   UpdateButtonState();
   }

private void AddLane_Click(object sender, RoutedEventArgs e)
   {
   // There is no try here: Add is enabled only while lengthValid_ is true, which means the text
   // has already parsed.
   double len = Convert.ToDouble(LaneLength.Text);
   // Values go in the table's column order: color, a null second column, then length.
   this.model_.LaneData.Tables[0].Rows.Add(new object[] {LaneColor.Text, null, len});

   dirty_ = true;
   if (manager_ != null)
      manager_.ComponentDirty(this);

   UpdateButtonState();
   // Adding a row can turn IsValid from false to true, hence the ComponentChanged call.
   manager_.ComponentChanged(this);
   }

private void RemoveLane_Click(object sender, RoutedEventArgs e)
   {
   int index = LaneListBox.SelectedIndex;
   // Removing the last row turns IsValid false, which ComponentChanged below reports.
   this.model_.LaneData.Tables[0].Rows.RemoveAt(index);

   dirty_ = true;
   if (manager_ != null)
      manager_.ComponentDirty(this);

   UpdateButtonState();
   manager_.ComponentChanged(this);
   }

private void LaneListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
   {
   UpdateButtonState();
   }

/// <summary>
/// Any parse failure, including empty text, counts as invalid.
/// </summary>
private void LaneLength_TextChanged(object sender, TextChangedEventArgs e)
   {
   try
      {
      double l = Convert.ToDouble(LaneLength.Text);
      if (l >= 0)
         lengthValid_ = true;
      else
         lengthValid_ = false;
      }
   catch (Exception)
      {
      lengthValid_ = false;
      }
   UpdateButtonState();
   }
#endregion
   
} //class WIZTrackLanes
} //RaceCoordinator namespace
