/*
 * Edits the serial SSD interface settings while keeping a live connection to the interface, so the
 * user can watch its responses as they change things. Almost every input change rebuilds an
 * SSDConfig from the controls and reconnects SSDProtocol with it. Protocol events come back
 * through TrackEventCB and drive the lap LEDs, the connection light and the interference graph.
 * Pit lanes are kept twice, in config_.PitLanes and in the "Stats" table shown in the list box,
 * and the two must stay in the same order. Closing prompts about pending edits, and Config returns
 * a result only after Accept.
 */
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RaceCoordinator
{
  /// <summary>
  /// Interaction logic for SSD configuration.
  /// </summary>
  public partial class ManageSSD : System.Windows.Window, System.IDisposable
  {

    /// <summary>
    /// Parallel sample lists for the interference graph: x holds the 1-based sample number and y
    /// the reading, so both always have the same length.
    /// </summary>
    private System.Collections.Generic.List<int> xAxis_ = new System.Collections.Generic.List<int>();
    private System.Collections.Generic.List<int> yAxis_ = new System.Collections.Generic.List<int>();

    /// <summary>
    /// Initialize fields.
    /// </summary>
    public ManageSSD(string startDir, SSDConfig config)
    {
      // Remember the config file was we loaded it (so we can check for changes)
      startDir_ = startDir;
      // config_ starts as the same object as origConfig_, but the CreateConfig call at the end of
      // the constructor replaces config_ with a new object, which leaves origConfig_ as the value
      // handed in.
      origConfig_ = config;
      config_ = config;
      accepted_ = false;

      // Captured on the constructing thread and handed to every SSDProtocol created in
      // CreateConfig.
      uiDispatcher_ = System.Windows.Threading.Dispatcher.CurrentDispatcher;

      // Saved COM port
      string comPortSaved = config_.COMPort;

      // Handlers such as InputDirty can fire while the XAML loads, for example from
      // ControllerNone's IsChecked="True". CreateConfig ignores those calls because images_ is
      // still null.
      InitializeComponent();

      BackgroundImage.Visibility = System.Windows.Visibility.Collapsed;

      // Row order in "Stats" must match config_.PitLanes, because the list box selection index is
      // used to index the config list.
      pitLaneData_ = new System.Data.DataSet();
      System.Data.DataTable statsTable = new System.Data.DataTable("Stats");
      statsTable.Columns.Add("Name", typeof(string));
      statsTable.Columns.Add("CommPort", typeof(string));
      statsTable.Columns.Add("HasExit", typeof(bool));
      statsTable.Columns.Add("LapOnExit", typeof(bool));
      pitLaneData_.Tables.Add(statsTable);

      CurrentPitLanes.DataContext = pitLaneData_;

      // Load the images.
      red_ = LoadImage("data/images/ui/led_red.png");
      green_ = LoadImage("data/images/ui/led_green.png");

      red.Source = red_;
      green.Source = green_;

      InterfaceName.Text = config.Name;

      // Locate all serial devices (XP only)
      RegistryKey comRegistry = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
      // Without the registry key, both port lists fall back to the fixed names COM1 to COM10.
      if (comRegistry == null)
      {
        portListBox_.Items.Add("COM1");
        portListBox_.Items.Add("COM2");
        portListBox_.Items.Add("COM3");
        portListBox_.Items.Add("COM4");
        portListBox_.Items.Add("COM5");
        portListBox_.Items.Add("COM6");
        portListBox_.Items.Add("COM7");
        portListBox_.Items.Add("COM8");
        portListBox_.Items.Add("COM9");
        portListBox_.Items.Add("COM10");

        portListBoxPL_.Items.Add("COM1");
        portListBoxPL_.Items.Add("COM2");
        portListBoxPL_.Items.Add("COM3");
        portListBoxPL_.Items.Add("COM4");
        portListBoxPL_.Items.Add("COM5");
        portListBoxPL_.Items.Add("COM6");
        portListBoxPL_.Items.Add("COM7");
        portListBoxPL_.Items.Add("COM8");
        portListBoxPL_.Items.Add("COM9");
        portListBoxPL_.Items.Add("COM10");
      }
      else
      {
        // Each registry value holds a port name. Every name is added to both list boxes in the
        // same order, so an index means the same port in either list.
        string[] comNames = comRegistry.GetValueNames();
        foreach (string s in comNames)
        {
          object res = comRegistry.GetValue(s);
          System.Console.WriteLine(res.ToString());
          string com = res as string;

          portListBox_.Items.Add(com);
          portListBoxPL_.Items.Add(com);
        }
        comRegistry.Close();
      }

      // Pick out the com port
      bool select_first = true;
      // A stored port that is not in the list, or a null one, falls back to the first entry. An
      // empty list leaves nothing selected.
      if (comPortSaved != null)
      {
        for (int ind = 0; ind < portListBox_.Items.Count; ++ind)
        {
          string port = portListBox_.Items[ind] as string;
          if (comPortSaved.CompareTo(port) == 0)
          {
            portListBox_.SelectedIndex = ind;
            select_first = false;
            break;
          }
        }
      }

      // If we haven't selected a port, select the first one
      if (select_first && portListBox_.Items.Count > 0)
      {
        portListBox_.SelectedIndex = 0;
      }

      // Once images_ exists, CreateConfig stops returning early, so the control updates below each
      // trigger a rebuild and reconnect through InputDirty.
      images_ = new System.Collections.Generic.List<System.Windows.Controls.Image>();
      timers_ = new System.Collections.Generic.List<System.Windows.Forms.Timer>();

      // Polls the interface every 5 seconds. Heartbeat events arriving in between also turn the
      // light green.
      heartbeatMonitor_ = new System.Windows.Forms.Timer();
      heartbeatMonitor_.Tick += new EventHandler(HeartbeatMonitorCB);
      heartbeatMonitor_.Interval = 5000;
      heartbeatMonitor_.Start();

      images_.Add(led_lap1);
      images_.Add(led_lap2);
      images_.Add(led_lap3);
      images_.Add(led_lap4);
      images_.Add(led_lap5);
      images_.Add(led_lap6);

      // Each LED gets its own 500 ms timer. The timers are created stopped and are only started by
      // GoGreen.
      for (int ind = 0; ind < images_.Count; ++ind)
      {
        images_[ind].Source = red_;

        // Initialize LED timers.
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
        t.Interval = 500;
        t.Tick += new EventHandler(LEDTimerTick);
        timers_.Add(t);
      }

      connection.Source = red_;

      // Config flags are ints: 0 means unchecked and any other value checked. Each assignment can
      // raise InputDirty, which rebuilds the config.
      if (config.CB0Throttle == 0)
        CB_0Throttle.IsChecked = false;
      else
        CB_0Throttle.IsChecked = true;

      if (config.CBBrake == 0)
        CB_Brake.IsChecked = false;
      else
        CB_Brake.IsChecked = true;

      if (config.CBLaneChange == 0)
        CB_LaneChange.IsChecked = false;
      else
        CB_LaneChange.IsChecked = true;

      if (config.PSBrake == 0)
        PS_Brake.IsChecked = false;
      else
        PS_Brake.IsChecked = true;

      if (config.PSLaneChange == 0)
        PS_LaneChange.IsChecked = false;
      else
        PS_LaneChange.IsChecked = true;

      DynamicBraking.Value = config.DynamicBraking;

      if (config.UserBraking == 0)
        UserBraking.IsChecked = false;
      else
        UserBraking.IsChecked = true;

      // Only Scorpius is set here. Otherwise the XAML default, None, stays checked.
      if (config.UseScorpius)
        ControllerScorpius.IsChecked = true;

      if (config.Coast)
        InterferanceCoast.IsChecked = true;
      else
        InterferanceContinue.IsChecked = true;

      CoastValue.Value = config.CoastPCT;

      // Rows are added in list order, which keeps the table index equal to the config index.
      System.Collections.Generic.List<SSDPitLaneConfig> configs = config.PitLanes;
      foreach (SSDPitLaneConfig cfg in configs)
      {
        statsTable.Rows.Add(new object[] { cfg.Name, cfg.COMPort, cfg.HasExit, cfg.LapOnExit });
      }

      // Selecting row 0 raises PitLaneSelectionChanged, which fills in the pit-lane fields. With
      // no lanes, the name field gets a default instead.
      if (configs.Count > 0)
      {
        CurrentPitLanes.SelectedIndex = 0;
      }
      else
      {
        InterfaceNamePL.Text = "Pit Row 1";
      }

      // Watch for the form being closed by the user.
      this.Closing += new CancelEventHandler(HandleWindowClosing);

      // Builds the config from the fully loaded controls and opens the connection. The dirty flags
      // are then cleared, because the constructor's own control updates set them.
      CreateConfig();

      // Starting fresh, the config is clean
      dirty_ = false;
      pitLaneDirty_ = false;
    }

    ~ManageSSD()
    {
      Dispose(false);
    }

    /// <summary>
    /// Cleanup UI resources.
    /// </summary>

    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The managed timers and the protocol are released only on the explicit Dispose path. The
    /// finalizer path just marks the object disposed, and isDisposed_ makes repeat calls do
    /// nothing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!isDisposed_)
      {
        if (disposing)
        {
          heartbeatMonitor_.Stop();
          heartbeatMonitor_ = null;

          for (int ind = 0; ind < timers_.Count; ++ind)
          {
            timers_[ind].Stop();
            timers_[ind] = null;
          }

          if (comm_ != null)
            comm_.Dispose();
          comm_ = null;
        }
      }

      isDisposed_ = true;
    }

    /// <summary>
    /// Create a new configuration and reconnect to the interface with it.
    /// </summary>
    private void CreateConfig()
    {
      // images_ is null only until the constructor creates it, so calls raised while the controls
      // are still loading are skipped.
      if (images_ == null)
        return;

      // Keeps the previous port when nothing is selected in the list.
      string savedCOMPort = config_.COMPort;
      if (portListBox_.SelectedIndex >= 0)
      {
        savedCOMPort = portListBox_.Items[portListBox_.SelectedIndex] as string;
      }

      // Nullable IsChecked values are cast straight to bool and mapped to 1 or 0. The current
      // pit-lane list is passed into the new config.
      config_ = new SSDConfig(
        InterfaceName.Text,
        savedCOMPort,
        (bool)CB_LaneChange.IsChecked ? 1 : 0,
        (bool)CB_Brake.IsChecked ? 1 : 0,
        (bool)CB_0Throttle.IsChecked ? 1 : 0,
        (bool)PS_LaneChange.IsChecked ? 1 : 0,
        (bool)PS_Brake.IsChecked ? 1 : 0,
        (int)DynamicBraking.Value,
        (bool)UserBraking.IsChecked ? 1 : 0,
        config_.PitLanes,
        (bool)ControllerScorpius.IsChecked,
        (bool)InterferanceCoast.IsChecked,
        (int)CoastValue.Value
        );

      // Handle the connection to the SSD interface.
      if (comm_ != null)
      {
        // The old connection is disposed before the new one is opened. The light goes red until a
        // heartbeat confirms the new link.
        comm_.Dispose();
        comm_ = null;
      }
      connection.Source = red_;

      comm_ = new SSDProtocol(uiDispatcher_, config_);
      comm_.EventCB_ += new ProtocolEventHandler(TrackEventCB);
      comm_.Open();

      // Powers on and starts the protocol timer with empty location and pace car lists, so events
      // such as laps, heartbeats and interference readings start arriving.
      comm_.PowerOn(-1, false);

      comm_.StartTimer(new List<LocationData>(), new List<PaceCarData>(), true);

    }

    /// <summary>
    /// Load an image from a relative path.
    /// </summary>
    private BitmapFrame LoadImage(string relativePath)
    {
      // The working directory is switched to startDir_ so the relative path resolves there, then
      // set back. startDir_ must already be assigned.
      string origDir = System.IO.Directory.GetCurrentDirectory();
      System.IO.Directory.SetCurrentDirectory(startDir_);

      ImageConverter ic = new ImageConverter();
      BitmapFrame frame = ic.Convert(relativePath, null, null, null) as BitmapFrame;

      System.IO.Directory.SetCurrentDirectory(origDir);
      return frame;
    }

    /// <summary>
    /// LED Timer callback
    /// </summary>
    private void LEDTimerTick(object sender, EventArgs e)
    {
      // Finds which LED this timer belongs to by matching the sender's reference. Stopping it
      // makes each flash fire once.
      for (int ind = 0; ind < images_.Count; ++ind)
      {
        if (timers_[ind] == sender)
        {
          timers_[ind].Stop();
          images_[ind].Source = red_;
          return;
        }
      }
    }

    /// <summary>
    /// Make an LED flash green
    /// </summary>
    /// <param name="index">zero based index of LED to flash</param>
    private void GoGreen(int index)
    {
      // Stop then Start restarts the 500 ms countdown, so an LED hit again stays green until 500
      // ms after its latest lap.
      images_[index].Source = green_;
      timers_[index].Stop();
      timers_[index].Start();
    }


    /// <summary>
    /// Check if the interface is alive
    /// </summary>
    private void HeartbeatMonitorCB(object source, EventArgs e)
    {
      // A null connection or a failed heartbeat both show red.
      if (comm_ != null)
      {
        if (comm_.Heartbeat())
          connection.Source = green_;
        else
          connection.Source = red_;
      }
      else
        connection.Source = red_;
    }

    /// <summary>
    /// Callback for GUI event to handle heartbeat.
    /// </summary>
    private void HeartBeatCB()
    {
      connection.Source = green_;
    }

    /// <summary>
    /// Update the display with the track event
    /// </summary>
    private double TrackEventCB(object o, ProtocolEventArgs e)
    {
      // Player has completed a lap.
      if (e.type_ == 1)
      {
        // Lap ids are 1-based. For example, id 1 flashes led_lap1 at index 0, and id 6 flashes the
        // last LED.
        LapData ld = e.context_ as LapData;
        GoGreen(ld.id_ - 1);
      }
      // Interference reading.
      else if (e.type_ == 1003)
      {
        // The sample number is the count before adding plus one. The third reading is plotted at x
        // = 3, and the whole graph is redrawn.
        xAxis_.Add(xAxis_.Count() + 1);
        yAxis_.Add((int)e.context_);
        PlotInterferanceGraph();
      }
      // Heartbeat.
      else if (e.type_ == 2)
      {
        HeartBeatCB();
      }

      // The return value is always 0.
      return 0;
    }

    /// <summary>
    /// Check if parameters were changed without an accept
    /// </summary>
    private void HandleWindowClosing(object sender, CancelEventArgs cArgs)
    {
      // Warn the user if the pit lane parameters have been updated but not accepted.
      if (pitLaneDirty_)
      {
        // The pit-lane prompt comes first. Answering No to either prompt cancels the close and
        // leaves the connection open.
        string msg = "Pit Lane Inputs have been changed. Close without updating/adding the altered pit lane?";
        MessageBoxResult response = MessageBox.Show(
          msg,
          "Warning",
          MessageBoxButton.YesNo,
          MessageBoxImage.Warning);

        if (response == MessageBoxResult.No)
        {
          cArgs.Cancel = true;
          return;
        }
      }

      // Warn the user if the general config parameters have been updated but not accepted.
      if (dirty_)
      {
        string msg = "Inputs have been changed. Close without updating serial SSDs configuration?";
        MessageBoxResult response = MessageBox.Show(
          msg,
          "Warning",
          MessageBoxButton.YesNo,
          MessageBoxImage.Warning);

        if (response == MessageBoxResult.No)
        {
          cArgs.Cancel = true;
          return;
        }
        else
          config_ = origConfig_;
      }

      // Managed window, clenup on close.
      if (comm_ != null)
      {
        // Runs on every close that is not cancelled, including after Accept.
        comm_.StopTimer();
        comm_.Dispose();
        comm_ = null;
      }
    }

    #region Event Handlers

    /// <summary>
    /// Power on all devices.
    /// </summary>
    private void PowerOnCB(object sender, RoutedEventArgs e)
    {
      // The connection must exist. comm_ is null after closing or disposal.
      comm_.PowerOn(-1, false);
    }

    /// <summary>
    /// Power off all devices.
    /// </summary>
    private void PowerOffCB(object sender, RoutedEventArgs e)
    {
      comm_.PowerOff(-1, false);
    }

    /// <summary>
    /// Accept button handler.
    /// </summary>
    private void accept__Click(object sender, RoutedEventArgs e)
    {
      // The flags are cleared before Close so the closing handler does not prompt. accepted_ makes
      // Config return the edited settings.
      dirty_ = false;
      pitLaneDirty_ = false;
      accepted_ = true;
      this.Close();
    }

    /// <summary>
    /// Reset button handler.
    /// </summary>
    private void reset__Click(object sender, RoutedEventArgs e)
    {
      // Clears both sample lists together so they stay the same length, then redraws an empty
      // graph.
      xAxis_.Clear();
      yAxis_.Clear();
      PlotInterferanceGraph();
    }


    /// <summary>
    /// Added over the defaults to indicate that config updates are in the works.
    /// </summary>
    private void InputDirty(object sender, RoutedEventArgs args)
    {
      // Marks the config dirty and reconnects at once, so every edit is tried live on the
      // interface.
      dirty_ = true;
      CreateConfig();
    }

    /// <summary>
    /// Specify the pit lane com port
    /// </summary>
    private void SetPitLaneCOMPort(SSDPitLaneConfig config)
    {
      bool select_first = true;
      if (config.COMPort != null)
      {
        for (int ind = 0; ind < portListBoxPL_.Items.Count; ++ind)
        {
          string port = portListBoxPL_.Items[ind] as string;
          if (config.COMPort.CompareTo(port) == 0)
          {
            portListBoxPL_.SelectedIndex = ind;
            select_first = false;
            break;
          }
        }
      }
      // Clears the selection when the lane's port is null or not listed, instead of falling back
      // to the first entry.
      if (select_first)
      {
        portListBoxPL_.SelectedIndex = -1;
      }

    }

    /// <summary>
    /// Added over the defaults to indicate that pit lane add/update is in the works.
    /// </summary>
    private void PitLaneDirty(object sender, RoutedEventArgs args)
    {
      // Only flags pending pit-lane edits. The config itself is not rebuilt until Add, Update or
      // Remove.
      pitLaneDirty_ = true;
    }


    /// <summary>
    /// Pit lane was selected, display the contents in the lower left half.
    /// </summary>
    private void PitLaneSelectionChanged(object sender, RoutedEventArgs args)
    {
      // Filling the fields raises PitLaneDirty, so the flag is cleared afterwards. This relies on
      // the table and config list sharing indices.
      if (CurrentPitLanes.SelectedIndex >= 0)
      {
        InterfaceNamePL.Text = config_.PitLanes[CurrentPitLanes.SelectedIndex].Name;
        SetPitLaneCOMPort(config_.PitLanes[CurrentPitLanes.SelectedIndex]);

        if (config_.PitLanes[CurrentPitLanes.SelectedIndex].HasExit == 0)
          PitExit.IsChecked = false;
        else
          PitExit.IsChecked = true;

        if (config_.PitLanes[CurrentPitLanes.SelectedIndex].LapOnExit == 0)
          LapOnExit.IsChecked = false;
        else
          LapOnExit.IsChecked = true;

        pitLaneDirty_ = false;
      }
    }

    /// <summary>
    /// Handler for pit lane add button
    /// </summary>
    private void PitLaneAddButton_Click(object sender, RoutedEventArgs e)
    {
      if (portListBoxPL_.SelectedIndex >= 0)
      {
        List<SSDPitLaneConfig> configs = config_.PitLanes;

        string name = InterfaceNamePL.Text;
        // The index comes from the pit-lane list but the name is read from the interface list.
        // Both were filled with the same entries in the same order.
        string comPort = portListBox_.Items[portListBoxPL_.SelectedIndex] as string;
        int hasExit = (bool)PitExit.IsChecked ? 1 : 0;
        int lapOnExit = (bool)LapOnExit.IsChecked ? 1 : 0;
        int baudRate = 38400;

        try
        {
          // May throw an exception, do last
          configs.Add(new SSDPitLaneConfig(name, comPort, hasExit, lapOnExit, baudRate));

          // The table row is added only after the config entry was created and added, so a failure
          // leaves both collections unchanged and in step. Any exception shows the baud rate
          // message.
          pitLaneData_.Tables["Stats"].Rows.Add(new object[] { name, comPort, hasExit, lapOnExit });

          pitLaneDirty_ = false;
          dirty_ = true;
          CreateConfig();
        }
        catch
        {
          System.Windows.Forms.MessageBox.Show("Cannot add the pit lane.  Baud Rate is invalid",
                                                        "Setup Error",
                                                        System.Windows.Forms.MessageBoxButtons.OK,
                                                        System.Windows.Forms.MessageBoxIcon.Exclamation);
        }
      }
      else
      {
        System.Windows.Forms.MessageBox.Show("Cannot add the pit lane.  Please select a COM Port to use",
                                                      "Setup Error",
                                                      System.Windows.Forms.MessageBoxButtons.OK,
                                                      System.Windows.Forms.MessageBoxIcon.Exclamation);
      }
    }

    /// <summary>
    /// Handler for pit lane update button
    /// </summary>
    private void PitLaneUpdateButton_Click(object sender, RoutedEventArgs e)
    {
      // Clears the pending pit-lane flag, so closing no longer warns, and reconnects with the
      // current settings.
      pitLaneDirty_ = false;
      CreateConfig();
    }


    /// <summary>
    /// Handler for pit lane remove button
    /// </summary>
    private void PitLaneRemoveButton_Click(object sender, RoutedEventArgs e)
    {
      if (CurrentPitLanes.SelectedIndex >= 0)
      {
        List<SSDPitLaneConfig> configs = config_.PitLanes;
        // Removes the same index from the config list and the table to keep them aligned.
        configs.RemoveAt(CurrentPitLanes.SelectedIndex);
        pitLaneData_.Tables["Stats"].Rows.RemoveAt(CurrentPitLanes.SelectedIndex);

        pitLaneDirty_ = false;
        dirty_ = true;
        CreateConfig();
      }
      else
      {
        System.Windows.Forms.MessageBox.Show("Please select a pit lane to remove",
                                                      "Remove Error",
                                                      System.Windows.Forms.MessageBoxButtons.OK,
                                                      System.Windows.Forms.MessageBoxIcon.Exclamation);
      }


      CreateConfig();
    }


    /// <summary>
    /// Builds a new line graph from arrays of the current samples and removes the previous one, so
    /// the plot holds a single line. FitToView then rescales the view to all points.
    /// </summary>
    private Microsoft.Research.DynamicDataDisplay.LineGraph DoPlot(
      Microsoft.Research.DynamicDataDisplay.ChartPlotter plotter,
      Microsoft.Research.DynamicDataDisplay.LineGraph oldLineGraph,
      int[] xAxis,
      int[] yAxis)
    {
      var xDataSource = new EnumerableDataSource<int>(xAxis);
      var yDataSource = new EnumerableDataSource<int>(yAxis);

      CompositeDataSource compositeDataSource = new CompositeDataSource(xDataSource, yDataSource);

      if (oldLineGraph != null)
      {
        plotter.Children.Remove(oldLineGraph);
      }

      var newLineGraph = plotter.AddLineGraph(compositeDataSource, Colors.Black, 1.0);

      xDataSource.SetXMapping(x => Convert.ToInt32(x));
      yDataSource.SetYMapping(y => Convert.ToInt32(y));

      plotter.Legend.Visibility = System.Windows.Visibility.Hidden;
      plotter.Viewport.FitToView();

      return newLineGraph;
    }

    #endregion

    /// <summary>
    /// Interference graph currently shown.
    /// </summary>
    Microsoft.Research.DynamicDataDisplay.LineGraph lineGraph_;

    /// <summary>
    /// InterferancePlotter is null until the XAML has loaded, so the graph is drawn only after
    /// that. Each call redraws the full history.
    /// </summary>
    void PlotInterferanceGraph()
    {
      if (InterferancePlotter == null)
        return;

      lineGraph_ = DoPlot(InterferancePlotter, lineGraph_, xAxis_.ToArray(), yAxis_.ToArray());
    }



    #region Members

    // To detect redundant calls
    private bool isDisposed_;

    // So we can reload images.
    private string startDir_;

    // When dirty, changes to the base config aren't saved.
    private bool dirty_;
    /// <summary>
    /// Set by pit-lane field edits and cleared by Add, Update, Remove or selecting a lane. It is
    /// checked separately when closing.
    /// </summary>
    private bool pitLaneDirty_;

    // Initial config, restore in case user indicates so.
    private SSDConfig origConfig_;

    // What you program the interface with.
    private SSDConfig config_;

    // Used when the user accepts the config.
    private bool accepted_;
    /// <summary>
    /// Returns null unless Accept was pressed, so callers can treat null as "keep the old
    /// settings".
    /// </summary>
    public SSDConfig Config
    {
      get
      {
        if (accepted_)
          return config_;
        else
          return null;
      }
    }

    // Dispatcher.
    private System.Windows.Threading.Dispatcher uiDispatcher_;

    // Communications Protocol.
    private SSDProtocol comm_;

    // LED
    private BitmapFrame red_;
    /// <summary>
    /// Shared frames are reused by every LED and the connection light.
    /// </summary>
    private BitmapFrame green_;

    // LED images, one per lane.
    private System.Collections.Generic.List<Image> images_;
    // Timers for each LED.
    private System.Collections.Generic.List<System.Windows.Forms.Timer> timers_;

    // Monitors connections to the interface.
    System.Windows.Forms.Timer heartbeatMonitor_; 

    // Pit Lanes pit setup
    System.Data.DataSet pitLaneData_;

    #endregion
  }
}
