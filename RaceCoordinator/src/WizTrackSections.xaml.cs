/*
 * Wizard page for model_.NumTicks, entered as text and accepted when it parses as a whole number
 * of at least 1. Each edit marks the page dirty, and ComponentChanged fires only when validity
 * flips. The constructor's default of 100 is a valid count, and dirty_ is reset after setting it.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace RaceCoordinator
{
/// <summary>
/// Interaction logic for WIZTrackSections.xaml
/// </summary>
public partial class WIZTrackSections : UserControl, IProceedureComponent
{
private TrackModel model_;
private bool valid_;
private ProceedureDialog manager_;
private bool dirty_;

public string KeyText 
   { 
   get 
      { 
      return "Sections"; 
      } 
   }
public void Activated() 
   {
   }
public bool IsValid 
   { 
   get 
      { 
      return valid_; 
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
public WIZTrackSections(TrackModel model)
   {
   model_ = model;

   InitializeComponent();

   TrackNumTicks.Text = "100";
      
   dirty_ = false;
   }

void TrackNumTicks_TextChanged(object sender, TextChangedEventArgs e)
   {
   dirty_ = true;
   if (manager_ != null)
      manager_.ComponentDirty(this);

   bool original = valid_;
   try
      {
      // Convert.ToInt32 throws on decimals such as "12.5" and on values beyond int range, and both
      // cases mark the page invalid.
      int ticks = Convert.ToInt32(TrackNumTicks.Text);
      // A rejected value leaves the model's earlier NumTicks in place.
      if (ticks >= 1)
         {
         model_.NumTicks = ticks;
         valid_ = true;
         }
      else
         valid_ = false;
      }
   catch (Exception)
      {
      valid_ = false;
      }
      
   if (valid_ != original)
      if (manager_ != null)
         manager_.ComponentChanged(this);
   }

} //class WIZTrackSections
} //RaceCoordinator namespace
