/*
 * Wizard page for the track scale, entered as text and accepted when it parses to 1 or more. Each
 * edit marks the page dirty. A valid value is written to model_.TrackScale, and ComponentChanged
 * fires only when validity flips.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace RaceCoordinator
{
/// <summary>
/// Interaction logic for WIZTrackScale.xaml
/// </summary>
public partial class WIZTrackScale : UserControl, IProceedureComponent
{
private TrackModel model_;
/// <summary>
/// Starts false and is changed only by TrackScale_TextChanged.
/// </summary>
private bool valid_;
private ProceedureDialog manager_;
private bool dirty_;

public string KeyText 
   { 
   get 
      { 
      return "Scale"; 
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
public WIZTrackScale(TrackModel model)
   {
   model_ = model;

   InitializeComponent();

   // The default 64 passes the 1-or-more check; dirty_ is reset after it.
   this.TrackScale.Text = "64";
      
   dirty_ = false;
   }


void TrackScale_TextChanged(object sender, TextChangedEventArgs e)
   {
   dirty_ = true;
   if (manager_ != null)
      manager_.ComponentDirty(this);

   bool original = valid_;
   try
      {
      double scale = Convert.ToDouble(this.TrackScale.Text);
      // Rejected input leaves the last accepted scale in the model. For example, "0.5" marks the
      // page invalid, but TrackScale keeps its earlier value.
      if (scale >= 1)
         {
         model_.TrackScale = scale;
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

} //class WIZTrackScale
} //RaceCoordinator namespace
