/*
 * Lets the user pick a track and then fills in its lanes and track interfaces from a JSON config
 * file, or declines and closes to configure by hand. The track list is filled from the database in
 * the constructor, and the background worker is built once the window has rendered. The
 * auto-configure button hands the selected row index to that worker. The worker loads the track,
 * reads and parses the file, and runs the Arduino detection thread while reporting progress. It
 * then saves the track and closes the window on completion. The closing handler uses
 * autoConfigure_ and worker_ to refuse closing while the job runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using WF = System.Windows.Forms;

namespace RaceCoordinator
{
  /// <summary>
  /// Interaction logic for Autoconfigure.xaml
  /// </summary>
  public partial class Autoconfigure : Window
  {
    public Autoconfigure(Database db, string startDir, string configFile)
    {
      db_               = db;
      startDir_         = startDir;
      configFile_       = configFile;
      autoConfigure_    = false;
      this.InitializeComponent();
      // Starts with no selection, so the list stays empty-handed when the database has no tracks;
      // InitTrackList moves it to row 0 only if rows exist.
      TrackListBox.SelectedIndex = -1;
      InitTrackList();
      Closing += HandleWindowClosing;
    }


    //
    //  Method called once all other controls have been initialzied.  As such, set up
    //  the worker that runs our auto configuration task.
    //
    private void WindowContentRendered(object sender, EventArgs e)
    {
      // The worker exists only after content has rendered, so AutoConfigureCB depends on this
      // having run before it can start the job.
      worker_ = new BackgroundWorker();
      worker_.WorkerReportsProgress = true;
      worker_.DoWork              += worker_DoWork;
      worker_.ProgressChanged     += worker_ProgressChanged;
      worker_.RunWorkerCompleted  += worker_Completed;
    }


    private void worker_Completed(object sender, RunWorkerCompletedEventArgs e)
    {
      // Clearing worker_ before Close lets HandleWindowClosing pass its "still running" check, so
      // the close below goes through instead of being cancelled.
      worker_ = null;
      if (e.Error != null)
      {
        Logger.GetInstance().LogMsg(Logger.LogCategory_TrackManagement, "TM AutoConfig", "Auto configure failed: " + e.Error.Message);
        WF.MessageBox.Show("Auto configure failed: " + e.Error.Message, "Autoconfiguration Error",
                            WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Warning);
      }
      Close();
    }

    private void worker_DoWork(object sender, DoWorkEventArgs e)
    {
      //
      //  An auto track configuration has been requested.  Get the track selected and 
      //  update the lane specific info from the config file
      //
      int selectedRow = (int)e.Argument;
      // The list box index doubles as a row index into the first table of the track set, which
      // holds only while the list is bound to that table in its stored order.
      long trackId    = Database.RowKeyToLong(availableTrackSet_.Tables[0].Rows[selectedRow], "TrackId");
      TrackModel model = TrackModel.GetTrack(db_, startDir_, trackId);
      if (model == null)
      {
        Logger.GetInstance().LogMsg(Logger.LogCategory_TrackManagement, "TM AutoConfig", "Unable to load track from db");
        WF.MessageBox.Show("Unable to load track from database.  Can not auto configure", "Autoconfiguration Error",
                            WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Warning);
        // Returning here ends the job without an error, so worker_Completed still runs and closes
        // the window with nothing changed.
        return;
      }

      //
      //  The key to the env is getting the current working directory correct
      //
      string currDir = System.IO.Directory.GetCurrentDirectory();
      // Switching to startDir_ lets a relative configFile_ resolve against the start directory;
      // the finally block below restores the previous directory on every exit, including the early
      // returns.
      System.IO.Directory.SetCurrentDirectory(startDir_);
      try
      {
      string configStr = null;
      try
      {
        configStr = System.IO.File.ReadAllText(configFile_);
      }
      catch
      {
        // If the path fails relative to the start directory, the same relative path is retried
        // under the install directory before giving up.
        string altPath = App.GetInstallDirectory() + "\\" + configFile_;
        try
        {
          configStr = System.IO.File.ReadAllText(altPath);
        }
        catch
        {
          Logger.GetInstance().LogMsg(Logger.LogCategory_TrackManagement, "TM AutoConfig", "Unable to open '" + configFile_ + "'.  Can not auto configure");
          WF.MessageBox.Show("Unable to open '" + configFile_ + "'.  Can not auto configure", "Autoconfiguration Error",
                              WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Warning);
          return;
        }
      }

      if (configStr == null)
      {
        Logger.GetInstance().LogMsg(Logger.LogCategory_TrackManagement, "TM AutoConfig", "Unable to read track setup from " + configFile_);
        WF.MessageBox.Show("Unable to read track setup from '" + configFile_ + "'. Can not auto configure", "Autoconfiguration Error",
                            WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Warning);
        return;
      }

      // Every exception from here to the inner catch, such as a missing key, a failed cast or an
      // empty Arduino list, is reported as invalid JSON.
      Hashtable trackConfig = (Hashtable)HCJSON.parseJSONString(configStr);
      try
      {
        //
        //  Update the Lane data...We assume that the tracks have been defined first
        //
        List<object> lanes = (List<object>)trackConfig["Lanes"];
        for (int i = 0; i < lanes.Count; i++)
        {
          Hashtable sdata = lanes[i] as Hashtable;
          // Each lane adds one row in column order color, font color, length, and Length must
          // parse as a double or the cast throws.
          model.LaneData.Tables[0].Rows.Add(new object[] {
            (string)sdata["Color"], (string)sdata["FontColor"], (double)sdata["Length"]
          });
        }


        //
        //  Get the interface config data
        //
        List<object> interfaces = (List<object>)trackConfig["Interfaces"];
        List<ParallelPortConfig_v2> pp2ConfigList;
        List<TrakmateConfig> tmConfigList;
        List<WebCamConfig> wcConfigList;
        List<GamePortPortConfig> gpConfigList;
        List<SSDConfig> ssdConfigList;
        List<DSxxxConfig> dsConfigList;
        List<PhidgetConfig> phidgetConfigList;
        List<ScorpiusConfig> scorpiusConfigList;
        List<SlotmasterConfig> slotmasterConfigList;
        List<TitusConfig> titusConfigList;
        List<ArduinoConfig> arduinoConfigList;
        List<CarreraConfig> carreraConfigList;

        // The lane count is passed with the interface entries so the parsed configs can be sized
        // per lane; each list comes back through its own out parameter.
        TrackModel.GetInterfaceConfigsImpl(interfaces, lanes.Count,
                                           out pp2ConfigList, out tmConfigList,
                                           out wcConfigList, out gpConfigList,
                                           out ssdConfigList, out dsConfigList,
                                           out phidgetConfigList, out scorpiusConfigList,
                                           out slotmasterConfigList, out titusConfigList,
                                           out arduinoConfigList, out carreraConfigList);

        //
        //  Lets find the Arduiino 
        //
        var ardConfig = arduinoConfigList[0];
        this.progress_  = 0;
        this.timeout_   = 4000;
        // The wait budget is 4000 ms by default and 15000 ms for these two hardware types; the
        // same value is handed to the configuration thread.
        if (ardConfig.hardwareType_ == ManageArduino.Mega ||
            ardConfig.hardwareType_ == ManageArduino.ViasueHub)
        {
          this.timeout_ = 15000;
        }
        configThread_ = ardConfig.AutoConfigure(startDir_, timeout_);
        while (configThread_.IsAlive)
        {
          // Each pass adds 10 to progress_ and then sleeps 10 ms, so progress_ roughly tracks
          // elapsed milliseconds. With timeout 4000, after 200 passes progress_ is 2000 and the
          // bar shows 50. The modulo wraps the bar back to 0 if the thread outlives the timeout.
          this.progress_ += 10;
          (sender as BackgroundWorker).ReportProgress((int)(this.progress_ / (double)this.timeout_ * 100.0) % 100);
          System.Threading.Thread.Sleep(10);
        }

        // The interface string is built only after the configuration thread has ended, from the
        // same config objects, including ardConfig.
        string interfaceStr = TrackModel.GetInterfaceString(pp2ConfigList, tmConfigList,
                                                            wcConfigList, gpConfigList,
                                                            ssdConfigList, dsConfigList,
                                                            phidgetConfigList, scorpiusConfigList,
                                                            slotmasterConfigList, titusConfigList,
                                                            arduinoConfigList, carreraConfigList);

        //
        //  Before we get started, we are going to update the track parameters
        //  so that the configurations are updated appropriately
        //
        if (!db_.UpdateTrack(trackId, model.Name, model.NumTicks, model.ImageURI, 
                             model.LaneData, model.TrackScale, interfaceStr))
        {

          Logger.GetInstance().LogMsg(Logger.LogCategory_TrackManagement, "TM AutoConfig", "Unable to update track setup in database");
          WF.MessageBox.Show("Unable to update track setup in database.  Can not auto configure", "Autoconfiguration Error",
                              WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Warning);
          return;
        }
        // The track has already been saved at this point, so a missing COM port only adds a
        // warning and does not undo the update.
        if (ardConfig.commPort_.Length == 0)
        {
          WF.MessageBox.Show("Unable to detect Arduino COM port.  It must be manually configured", "Configuration Error",
                              WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Warning);
        }
      }
      catch
      {
        Logger.GetInstance().LogMsg(Logger.LogCategory_TrackManagement, "TM AutoConfig", "Invalid json format in file " + configFile_);
        WF.MessageBox.Show("Invalid json format in file '" + configFile_ + "'.  Can not auto configure", "Autoconfiguration Error",
                            WF.MessageBoxButtons.OK, WF.MessageBoxIcon.Warning);
        return;
      }
      }
      finally
      {
        System.IO.Directory.SetCurrentDirectory(currDir);
      }
    }

    private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
    {
      // Runs on the UI thread through BackgroundWorker, so the bar can be set directly from the
      // reported percentage.
      ProgressBar.Value = e.ProgressPercentage;
    }


    private void HandleWindowClosing(object sender, CancelEventArgs cArgs)
    {
      // autoConfigure_ separates a close caused by the auto-configure path from any other close,
      // such as the manual button or the title bar.
      if (autoConfigure_)
      {
        //
        //  Make sure we haven't attempted a closure prior to the autoconfigure
        //  task completing
        //
        if (worker_ != null)
        {
          cArgs.Cancel = true;
          return;
        }

        // Clearing autoConfigure_ here lets the user make a selection and press the auto-configure
        // button again.
        if (TrackListBox.SelectedIndex < 0)
        {
          String message = "Cannot auto configure with out first selecting a track!!!";
          MessageBoxResult mbb = MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
          cArgs.Cancel = true;
          autoConfigure_ = false;
          return;
        }
      }
      else
      {
        // Any close outside auto-configure asks for confirmation; answering No keeps the window
        // open.
        String message = "Are you sure you want to manually configure the track interface?";
        MessageBoxResult mbr = MessageBox.Show(message, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (mbr == MessageBoxResult.No)
        {
          cArgs.Cancel = true;
          return;
        }
      }
    }


    //
    //  Get the tracks available, and fill in the track list that is displayed.
    //
    private void InitTrackList()
    {
      // The list stays unbound when the database call fails, and the selection then remains at -1.
      if (db_.GetTracks(out availableTrackSet_))
      {
        TrackListBox.DataContext = availableTrackSet_;

        if (availableTrackSet_.Tables[0].Rows.Count > 0)
        {
          TrackListBox.SelectedIndex = 0;
        }
      }
    }

    private void AutoConfigureCB(object sender, RoutedEventArgs e)
    {
      // Ignores the click while a job is already running or when nothing is selected; the index is
      // passed as the worker argument.
      if (autoConfigure_ == false && TrackListBox.SelectedIndex >= 0)
      {
        autoConfigure_ = true;
        progress_           = 0;
        worker_.RunWorkerAsync(TrackListBox.SelectedIndex);
      }
    }

    private void ManualConfigureCB(object sender, RoutedEventArgs e)
    {
      // A manual close is allowed only when no auto-configure job has started, and it still goes
      // through the confirmation in HandleWindowClosing.
      if (autoConfigure_ == false)
      {
        this.Close();
      }
    }

    private Database    db_;
    private string      startDir_;
    private string      configFile_;
    private DataSet     availableTrackSet_;
    /// <summary>
    /// Set true when the job starts; it is cleared only when a close is refused for lack of a
    /// selection.
    /// </summary>
    private bool        autoConfigure_;
    private int         progress_;
    private int         timeout_;
    private BackgroundWorker worker_;
    /// <summary>
    /// Holds the thread returned by the Arduino auto-configure call; worker_DoWork polls it to
    /// drive the progress bar.
    /// </summary>
    private System.Threading.Thread configThread_;
  }
}
