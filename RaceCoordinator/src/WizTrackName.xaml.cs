/*
 * Wizard page for the new track's name. The name is valid only when it is non-empty and no
 * existing track in the database already uses it. Each edit copies the text into model_.Name and
 * marks the page dirty. ComponentChanged is raised only when an edit flips validity.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
/// <summary>
/// Interaction logic for WIZTrackName.xaml
/// </summary>
public partial class WIZTrackName : UserControl, IProceedureComponent
{
private Database db_;
private TrackModel model_;
private ProceedureDialog manager_;
private bool dirty_;

public string KeyText 
   { 
   get 
      { 
      return "Name"; 
      } 
   }
public void Activated() 
   {
   }   
public bool IsValid 
   { 
   get 
      { 
      string activeTrack = this.model_.Name;
      return CheckValid(activeTrack); 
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
public WIZTrackName(Database db, TrackModel model)
   {
   db_ = db;
   model_ = model;

   InitializeComponent();

   TrackName.Text = " "; //force the ComponentChanged to happen even if empty
   TrackName.Text = ""; //force empty as default
      
   // Clears any dirty flag set by the two text assignments above, so the page starts clean before
   // the user types.
   dirty_ = false;
   }

/// <summary>
/// Returns false for null or empty input without querying. Otherwise it reads all tracks on every
/// call and compares with string.CompareTo, which is case-sensitive, so "Oval" and "oval" count as
/// different names.
/// </summary>
bool CheckValid(string oldName)
   {
   if (oldName != null && oldName.Length > 0)
      {
      System.Data.DataSet trackData;
      db_.GetTracks(out trackData);

      foreach (System.Data.DataRow track in trackData.Tables[0].Rows)
         {
         string trackName = Database.RowKeyToString(track, "Name");
         if (trackName.CompareTo(oldName) == 0)
            return false;
         }
      return true;
      }
   else
      return false;
   }

void TrackName_TextChanged(object sender, TextChangedEventArgs e)
   {
   // Validity is checked before and after the name changes so the manager hears only transitions.
   // For example, typing the first letter of an unused name turns false into true.
   bool initial = CheckValid(model_.Name);
   bool final = CheckValid(TrackName.Text);

   model_.Name = TrackName.Text;

   dirty_ = true;
   if (manager_ != null)
      manager_.ComponentDirty(this);

   if (initial != final)
      if (manager_ != null)
         manager_.ComponentChanged(this);
   }

} //class WIZTrackName
} //RaceCoordinator namespace
