/*
 * Wizard page for choosing how the track is wired. The Parallel, SerialTrakmate, GamePort and
 * WebCam controls each have a Checked handler that replaces the TrackModel's interface lists with
 * one default config. The constructor gives the model four fresh empty lists, so the handlers can
 * clear and add without creating them. Configure opens the matching dialog on the current or a
 * default config and stores the result only when one comes back. Each change sets dirty_ and calls
 * ComponentDirty once SetManager has supplied the dialog.
 */
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace RaceCoordinator
{
/// <summary>
/// Interaction logic for WIZTrackInterface.xaml
/// </summary>
public partial class WIZTrackInterface : UserControl, IProceedureComponent
{
/// <summary>
/// Directory handed to each configuration dialog it opens.
/// </summary>
private string startDir_;
/// <summary>
/// Each configuration dialog is registered with this manager under its own key before being shown.
/// </summary>
private WindowPlacementManager placementManager_;
private TrackModel model_;
private bool dirty_;
/// <summary>
/// Null until SetManager is called, so every notification checks it first.
/// </summary>
private ProceedureDialog manager_;

public string KeyText 
   { 
   get 
      { 
      return "Interface"; 
      } 
   }
   
public void Activated() 
   {
   }
public bool IsValid 
   { 
   get 
      { 
      //return true since there is a decent default component
      return true; 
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
public WIZTrackInterface(string startDir, WindowPlacementManager placementManager, TrackModel model)
   {
   startDir_ = startDir;
   placementManager_ = placementManager;
   model_ = model;
   // Assigning new lists drops whatever interface settings the model arrived with.
   model_.ParallelPort = new List<ParallelPortConfig_v2>();
   model_.Trakmate = new List<TrakmateConfig>();
   model_.WebCam = new List<WebCamConfig>();
   model_.GamePort = new List<GamePortPortConfig>();

   InitializeComponent();
    
   // Setting the default selection may raise Checked handlers that set dirty_. Resetting it
   // afterwards keeps the page clean at start. manager_ is still null here, so no ComponentDirty
   // call goes out.
   Parallel.IsChecked = true; //default
   dirty_ = false;
   }
   
/// <summary>
/// Empties all four lists so that only one interface is ever configured. It does nothing if model_
/// is null.
/// </summary>
void ClearConfigurations()
   {
   if (model_ != null)
      {
      model_.ParallelPort.Clear();
      model_.Trakmate.Clear();
      model_.WebCam.Clear();
      model_.GamePort.Clear();
      }
   }
   
void SerialTrakmate_Checked(object sender, RoutedEventArgs e)
   {
   TrakmateConfig trakmate = new TrakmateConfig("Trakmate 1");

   // Clearing before adding leaves one entry in one list. For example, switching from Parallel to
   // Trakmate empties ParallelPort and leaves Trakmate with exactly one item.
   ClearConfigurations();
   model_.Trakmate.Add(trakmate);

   dirty_ = true;
   if (manager_ != null)
      manager_.ComponentDirty(this);
   }

void Parallel_Checked(object sender, RoutedEventArgs e)
   {
   ParallelPortConfig_v2 config = new ParallelPortConfig_v2("Parallel 1");

   ClearConfigurations();
   model_.ParallelPort.Add(config);

   dirty_ = true;
   if (manager_ != null)
      manager_.ComponentDirty(this);
   }

void GamePort_Checked(object sender, RoutedEventArgs e)
   {
   // ConfigureButton_Click repeats these same default arguments when no game port config exists
   // yet.
   GamePortPortConfig config = new GamePortPortConfig("Game Port 1", 
                                                      -1, 
                                                      0, 0, 1, 2, 3, 4, 5, 6, 7);

   ClearConfigurations();
   model_.GamePort.Add(config);

   dirty_ = true;
   if (manager_ != null)
      manager_.ComponentDirty(this);
   }

void WebCam_Checked(object sender, RoutedEventArgs e)
   {
   // No name or settings are given, consistent with the Configure button offering no dialog for
   // this interface.
   WebCamConfig config = new WebCamConfig();

   ClearConfigurations();
   model_.WebCam.Add(config);

   dirty_ = true;
   if (manager_ != null)
      manager_.ComponentDirty(this);
   }

/// <summary>
/// Checks Parallel, then SerialTrakmate, then GamePort. Any other state, including WebCam, falls
/// through to the message box.
/// </summary>
void ConfigureButton_Click(object sender, RoutedEventArgs e)
   {
   if (Parallel.IsChecked == true)
      {
      ParallelPortConfig_v2 config;

      // Edits the existing first entry if one exists, otherwise a fresh default, so reopening the
      // dialog starts from the last stored settings.
      if (model_.ParallelPort.Count > 0)
         config = model_.ParallelPort[0];
      else
         config = new ParallelPortConfig_v2("Parallel 1");

      ManageParellelPort_v2 pp = new ManageParellelPort_v2(startDir_, config);
      placementManager_.AddWindow(pp, "SYSSETUP_ManageParallelPort", true);
      // ShowDialog blocks until the window closes, which is why Config is read only afterwards.
      pp.ShowDialog();

      config = pp.Config;

      // A null Config leaves the model and dirty flag untouched; only a returned config replaces
      // the lists.
      if (config != null)
         {
         ClearConfigurations();
         model_.ParallelPort.Add(config);

         dirty_ = true;
         if (manager_ != null)
            manager_.ComponentDirty(this);
         }
      }
   else if (SerialTrakmate.IsChecked == true)
      {
      TrakmateConfig config;

      if (model_.Trakmate.Count > 0)
         config = model_.Trakmate[0];
      else
         config = new TrakmateConfig("Trakmate 1");

      ManageSerialTrakmate smanager = new ManageSerialTrakmate(startDir_, config);
      placementManager_.AddWindow(smanager, "SYSSETUP_ManageSerialTrakmate", true);
      smanager.ShowDialog();

      config = smanager.Config;

      if (config != null)
         {
         ClearConfigurations();
         model_.Trakmate.Add(config);

         dirty_ = true;
         if (manager_ != null)
            manager_.ComponentDirty(this);
         }
      }
   else if (GamePort.IsChecked == true)
      {
      GamePortPortConfig config;

      if (model_.GamePort.Count > 0)
         config = model_.GamePort[0];
      else
         config = new GamePortPortConfig("Game Port 1", -1, 0, 0, 1, 2, 3, 4, 5, 6, 7);

      ManageGamePort gp = new ManageGamePort(startDir_, config);
      placementManager_.AddWindow(gp, "SYSSETUP_ManageGamePort", true);
      gp.ShowDialog();
      config = gp.Config;

      if (config != null)
         {
         ClearConfigurations();
         model_.GamePort.Add(config);

         dirty_ = true;
         if (manager_ != null)
            manager_.ComponentDirty(this);
         }
      }
   else
      {
      // This path changes nothing in the model.
      System.Windows.Forms.MessageBox.Show("Web Cam interface does not need configuration within Race Coordinator",
                                           "Configuration Error", 
                                           System.Windows.Forms.MessageBoxButtons.OK, 
                                           System.Windows.Forms.MessageBoxIcon.Exclamation);
      }
   }
   
} //class WIZTrackInterface
} //RaceCoordinator namespace
