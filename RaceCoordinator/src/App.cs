/*
 * Starts the application, keeps it to one copy, loads language files and turns crashes into report
 * files before shutting down. OnStartup first sets the install path and data folder name, which
 * GetInstallDirectory, GetDataFolder and HandleCrash all read afterwards. A "-t" argument runs
 * only the autoconfiguration dialog and quits. Otherwise startup takes the single-instance handle,
 * hooks CrashHandler into unhandled exceptions, loads the locale's language files and calls
 * DigitalStart. DigitalStart then shows the splash screen, opens the database and shows the race
 * day setup window.
 */
using System;
using System.Windows;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Globalization;

namespace RaceCoordinator
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application
  {
    /// <summary>
    /// Kept in a static field so the named handle stays open for as long as the process runs.
    /// </summary>
    private static EventWaitHandle ewh_;  //!< Used to determine if more than one instance of RMS is running
    private static string gcd;            //!< Install path for RMS
    private static string filePath;       //!< Filepath for data path on Win7 or above
    /// <summary>
    /// Starts at zero and, across crashes in one process, only grows. It holds the first number
    /// with no existing crash text file.
    /// </summary>
    private static int count;             //!< Number of times the RMS crashed

    /// <summary>
    /// Get the Install directory for RaceCoordinator
    /// </summary>
    /// <returns>Path of the Race Coordinator Install Directory</returns>
    public static string GetInstallDirectory()
    {
      // Null until OnStartup sets it from the current directory, so any call before startup gets
      // null.
      return gcd;
    }

    /// <summary>
    /// Get the Data Folder for RaceCoordinator.
    /// This will be a subfolder to the CommonApplicationData folder which is location
    /// dependent on the OS.
    /// </summary>
    /// <returns>Path of the Race Coordinator Data Folder</returns>
    public static string GetDataFolder()
    {
      string d = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      // An empty or null system folder falls back to the install directory, so crash files and the
      // database still get a location.
      if (d == null || d.Length==0)
      {
        return gcd;
      }

      // The folder name is set in OnStartup. Before that it is null, and the concatenation gives
      // the bare system folder.
      return d + filePath;
    }

    /// <summary>
    /// Handle a crash in the application.  This will do the following:
    /// <list type="bullet">
    /// <item/> Flush the log so that it is read on crash
    /// <item/> Ask the user if a crash dump would be helpful
    /// <item/> Create a crash dump and a crash txt file
    /// <item/> Shut down the RMS
    /// </list>
    /// </summary>
    ///
    /// <param name="e">Exception e which is the cause of the crash</param>
    public static void HandleCrash(Exception e)
    {
      Logger.GetInstance().LogMsg(LogLevel.DEBUG, "App", "Flushing log and generating crash report");
      // Flushing first means the log on disk is complete before the dialog below can block.
      Logger.GetInstance().Flush();

      string TimeStamp = String.Format("TIME: {0:G}", DateTime.Now);
      string dfolder = GetDataFolder();
      // A null StackTrace or Source becomes an empty line when File.WriteAllLines writes the
      // array.
      string[] Data = { TimeStamp,
                          "STACK TRACE",
                          e.StackTrace,
                          "TO STRING",
                          e.ToString(),
                          "MESSAGE",
                          e.Message,
                          "SOURCE",
                          e.Source,
                          "VERSION",
                          Assembly.GetExecutingAssembly().GetName().Version.ToString() };

      String file;
      // Finds the first unused number. With RCCrash_0.txt and RCCrash_1.txt present, count ends at
      // 2 and the report is RCCrash_2.txt.
      while (true)
      {
        file = dfolder + "\\RCCrash_" + count.ToString() + ".txt";
        if (!File.Exists(file))
        {
          break;
        }

        count++;
      }

      String msgBoxText = "Scorpius RMS Exited Badly.  Would you like to create the files needed to help debug this issue?  These files may be very large and are only useful in non-beta releases or if you were asked to generate one.";
      String caption = "Crash Detected";

      // Always runs, whether or not a dump was requested. The report exists before any dialog
      // shows its path.
      File.WriteAllLines(file, Data);

      // Ask if the Crash Dump should be created
      if (MessageBox.Show(msgBoxText, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
      {
        // Shares the report's number and adds the assembly version, for example
        // RCDump_2_<version>.dmp. FileMode.Create below overwrites any existing dump of that name.
        String fileName = dfolder + "\\RCDump_" + count.ToString() + "_" + Assembly.GetExecutingAssembly().GetName().Version.ToString() + ".dmp";
        using (FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
        {
          // Writes a full-memory dump of the current process into the open file, with the current
          // exception information present.
          MiniDump.Write(fs.SafeFileHandle, MiniDump.Option.WithFullMemory, MiniDump.ExceptionInfo.Present);
        }

        // Show the crash dialog which gives instructions on how to sent the crash dump
        CrashDialog c = new CrashDialog(fileName, file);
        // Modal, so shutdown below happens only after the user closes this dialog.
        c.ShowDialog();
      }

      // Shut Down the RC
      App.Current.Shutdown();
    }

    /// <summary>
    /// Handle the App start for the Digital RMS. Do the following:
    /// <list type="bullet">
    /// <item/> Start the Splash Screen
    /// <item/> Load the database from disk
    /// <item/> Start the Race Day Setup window
    /// </list>
    /// </summary>
    ///
    [Conditional("WITH_DIGITAL")]
    private void DigitalStart()
    {
      try
      {
        SplashScreen splash = new SplashScreen();
        splash.ShowDialog();
        // A failed splash ends startup with no database loaded.
        if (splash.Success)
        {
          string dfolder = GetDataFolder();
          Database db = Database.InitDb(dfolder);

          WindowPlacementManager wpm = new WindowPlacementManager(Settings.GetInstance(db));
          OpenWindowManager owm = new OpenWindowManager(Settings.GetInstance(db));

          // Receives the install path, both managers and the database built from the data folder.
          RaceDaySetup r = new RaceDaySetup(gcd, wpm, owm, db);
          // Registers the setup window with the placement manager under a fixed key, before the
          // window is shown.
          wpm.AddWindow(r, "SYSSETUP_RaceDaySetup", true);
          r.ShowDialog();
        }
        else
        {
          App.Current.Shutdown();
        }
      }
      catch (Exception e)
      {
        // Any startup failure goes through the same crash report and shutdown.
        HandleCrash(e);
      }
    }

    /// <summary>
    /// Handle the App start for the Analog RMS. Do the following:
    /// <list type="bullet">
    /// <item/> Start the Splash Screen
    /// <item/> Load the database from disk
    /// <item/> Start the Race Day Setup window
    /// </list>
    /// </summary>
    ///
    [Conditional("WITH_ANALOG")]
    private void AnalogStart()
    {
      // Unlike DigitalStart, nothing here catches exceptions, so they leave this method.
      SplashScreen splash = new SplashScreen();
      splash.ShowDialog();
      if (splash.Success)
      {
        string dfolder = GetDataFolder();
        Database db = Database.InitDb(dfolder);

        WindowPlacementManager wpm = new WindowPlacementManager(Settings.GetInstance(db));
        OpenWindowManager owm = new OpenWindowManager(Settings.GetInstance(db));

        RaceDaySetup r = new RaceDaySetup(gcd, wpm, owm, db);
        wpm.AddWindow(r, "SYSSETUP_RaceDaySetup", true);
        r.ShowDialog();
      }
      else
      {
        App.Current.Shutdown();
      }
    }

    /// <summary>
    /// Default Constructor for RC App
    /// </summary>
    App()
    {
    }

    /// <summary>
    /// Callback for all RMS closes. This does the following:
    /// <list type="bullet">
    /// <item/> Clear the serial port cache and close all com ports
    /// </list>
    /// </summary>
    ///
    /// <param name="sender">Object that sent the message.  Not used</param>
    /// <param name="e">Quit message event args. Not used</param>
    private void Application_Exit(System.Object sender, System.Windows.ExitEventArgs e)
    {
      // Clear the serial port cache
      SerialPortCache.GetInstance().Clear();
    }

    /// <summary>
    /// Callback for all RMS startups. This does the following:
    /// <list type="bullet">
    /// <item/> Check the single instance event to see if the RMS is already running
    /// <item/> Get the Install path for the RMS
    /// <item/> Load the Language Data from the json files in the install folder
    /// <item/> Call the DigitalStart
    /// </list>
    /// </summary>
    ///
    /// <param name="e">Startup message arguments detailing which RMS to start</param>
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
      filePath = "\\Scorpius RMS";

      // Get GCD and initialize localization
      gcd = System.IO.Directory.GetCurrentDirectory();

      // Check arguments
      string[] args = e.Args;
      bool debugMode = false;

      for (int i = 0; i < args.Length; ++i)
      {
        if (args[i] == "-t")
        {
          // Takes the argument after "-t" as the tag and skips past it, so the tag is never read
          // as an option itself.
          if (i + 1 >= args.Length)
          {
            break;
          }
          string tag = args[++i];
          string dfolder = GetDataFolder();
          Database db = Database.InitDb(dfolder);
          // Debug logging with a flush rate of 1 applies only to this autoconfiguration run.
          Logger.GetInstance().SetLogLevel(LogLevel.DEBUG);
          Logger.GetInstance().SetFlushRate(1);
          Autoconfigure auto = new Autoconfigure(db, gcd, tag);
          auto.ShowDialog();
          // Each "-t" in the arguments opens its own dialog, and the loop keeps going after one.
          debugMode = true;
        }
      }

      // After autoconfiguration the program quits before the single-instance check, so that path
      // neither takes the handle nor starts the main windows.
      if (debugMode)
      {
        if (App.Current != null)
        {
          App.Current.Shutdown();
        }

        return;
      }

      // Check if RC is already running
      bool b_instance;
      // The out value is false when an event of this name already exists, meaning another copy
      // holds it.
      ewh_ = new EventWaitHandle(false, EventResetMode.ManualReset, "global/SRMSSINGLEINSTANCE", out b_instance);
      if (b_instance == false)
      {
        System.Windows.Forms.MessageBox.Show("Cannot run the RMS more than once at a time.  Error starting up", "RMS already running detected", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        App.Current.Shutdown();
        return;
      }

      //Attach a Unhandled Exception Handler
      AppDomain currentDomain = AppDomain.CurrentDomain;
      // Crashes before this line, such as a second copy or the "-t" path, don't reach HandleCrash
      // through this handler.
      currentDomain.UnhandledException += new UnhandledExceptionEventHandler(CrashHandler);

      // Load custom data
      string localCulture = CultureInfo.CurrentCulture.Name;
      string lang = localCulture;
      string country = "";
      // "en-US" gives lang "en" and country "US". A name without a dash keeps the whole name as
      // lang and leaves country empty, giving paths such as "fr-_scorpius.json".
      int dash_loc = localCulture.IndexOf("-");
      if (dash_loc > 0)
      {
        lang = localCulture.Substring(0, dash_loc);
        country = localCulture.Substring(dash_loc + 1);
      }

      // Listed from the custom file, through the locale's country and language files, to the
      // English files, in that order.
      List<string> files = new List<string>();
      files.Add(gcd + "\\data\\Languages\\custom.json");
      files.Add(gcd + "\\data\\Languages\\" + lang + "-" + country + "_scorpius.json");
      files.Add(gcd + "\\data\\Languages\\" + lang + "_scorpius.json");
      files.Add(gcd + "\\data\\Languages\\" + lang + "-" + country + "_analog.json");
      files.Add(gcd + "\\data\\Languages\\" + lang + "_analog.json");
      files.Add(gcd + "\\data\\Languages\\en_scorpius.json");
      files.Add(gcd + "\\data\\Languages\\en_analog.json");
      Localization.LoadLanguage(files);

      // The Conditional attribute removes this call unless WITH_DIGITAL is defined, and then
      // startup ends here with no window.
      DigitalStart();
    }

    /// <summary>
    /// Exceptoin Handler that is attached and calls HandleCrash
    /// </summary>
    ///
    /// <param name="sender">Object sending the message</param>
    /// <param name="args">Arguments that will detail the nature of the problem</param>
    private static void CrashHandler(Object sender, UnhandledExceptionEventArgs args)
    {
      // The cast assumes the thrown object is an Exception.
      Exception e = (Exception)args.ExceptionObject;
      HandleCrash(e);
    }
  }
}
