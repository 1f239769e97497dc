/*
 * Edits program preferences in a dialog. The constructor reads the demo timing values from
 * LastRaceSetup.Default, the multi-track, web server and TCP server entries from the Settings
 * object, and the two debug values from static fields, then fills the controls. Change handlers
 * and the two browse handlers set dirty_, and HandleWindowClosing uses that flag to ask before a
 * window with unsaved edits closes. acceptClick parses and checks the inputs, writes them back to
 * the same three stores, clears dirty_ and closes. The debug values live in static fields, so they
 * carry over to the next Preferences window in the same process, and callers read them through
 * DebugCacheLevel and DebugLevel.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Forms;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for Preferences.xaml
    /// </summary>
    public partial class Preferences : Window
    {
        /// <summary>
        /// Settings store passed in by the caller; it is read in the constructor and written and
        /// saved in acceptClick.
        /// </summary>
        private Settings settings_;
        /// <summary>
        /// Static, so the value the user accepted outlives this window and seeds the next one; it
        /// is not written to settings_ or to LastRaceSetup.
        /// </summary>
        private static int debugCacheLevel_ = 0;
        /// <summary>
        /// Index into the DMO_DebugLevel list built in the constructor, where 0 is "Disabled" and 8
        /// is "Fatal"; it is static for the same reason as debugCacheLevel_.
        /// </summary>
        private static int debugLevel_ = 0;
        /// <summary>
        /// Set once any input changes after the window is filled; HandleWindowClosing asks for
        /// confirmation only while it is set.
        /// </summary>
        private bool dirty_ = false;

        public Preferences(Settings settings)
        {
            settings_ = settings;
            double min = LastRaceSetup.Default.DemoReactionTimeMin;
            double max = LastRaceSetup.Default.DemoReactionTimeMax;
            double minLap = LastRaceSetup.Default.DemoLapTimeMin;
            double maxLap = LastRaceSetup.Default.DemoLapTimeMax;
            bool multi = settings_.GetBool("TrkMultiInterface");
            int cacheLevel = debugCacheLevel_;
            int level = debugLevel_;

            bool webServerEnabled = settings_.GetBool("WebServerEnabled");
            string webListener = settings_.GetString("WebServerListener");
            string webStaticDir = settings.GetString("WebServerStaticBase");
            string webDefaultPage = settings.GetString("WebServerDefaultPage");
            double cacheMb = settings.GetDouble("WebServerCacheSizeMb");
            string webPassword = settings.GetString("WebServerPassword");

            bool tcpServerEnabled = settings_.GetBool("TCPServerEnabled");
            string tcpAddress = settings_.GetString("TCPServerAddress");
            int tcpPort = settings_.GetInt("TCPServerPort");

            // Controls exist only after this call, which is why every stored value is read into a
            // local first and assigned below.
            InitializeComponent();

            this.BackgroundImage.Visibility = System.Windows.Visibility.Hidden;

            // Routes every close through the confirmation check, including the close that
            // acceptClick starts.
            this.Closing += new System.ComponentModel.CancelEventHandler(this.HandleWindowClosing);

            MinReactionTime.Text = min.ToString();
            MaxReactionTime.Text = max.ToString();
            MinLapTime.Text = minLap.ToString();
            MaxLapTime.Text = maxLap.ToString();
            DMO_MultiTrack.IsChecked = multi;

            // The flush rate box shows the static cache level, which is 0 until a window has
            // accepted another value.
            DMO_DebugFlushRate.Text = cacheLevel.ToString();
            // The nine entries are added in this order so that the stored index maps back to the
            // same text; reordering them changes what an existing debugLevel_ value means.
            DMO_DebugLevel.Items.Add("Disabled");
            DMO_DebugLevel.Items.Add("Debug");
            DMO_DebugLevel.Items.Add("Debug Low");
            DMO_DebugLevel.Items.Add("Debug Medium");
            DMO_DebugLevel.Items.Add("Debug High");
            DMO_DebugLevel.Items.Add("Info");
            DMO_DebugLevel.Items.Add("Warning");
            DMO_DebugLevel.Items.Add("Error");
            DMO_DebugLevel.Items.Add("Fatal");
            DMO_DebugLevel.SelectedIndex = debugLevel_;

            // The box is filled from TrkMultiInterface above but then hidden and disabled, so the
            // user cannot change it; acceptClick still writes its checked value back.
            DMO_MultiTrack.Visibility = System.Windows.Visibility.Hidden;
            DMO_MultiTrack.IsEnabled = false;

            RDS_WebSererEnabled.IsChecked = webServerEnabled;
            RDS_WebServer.Text = webListener;
            RDS_WebServerBaseDir.Text = webStaticDir;
            RDS_WebServerDefaultPage.Text = webDefaultPage;
            RDS_WebServerCacheSize.Text = cacheMb.ToString();
            RDS_WebServerPassword.Text = webPassword;

            RDS_TcpSererEnabled.IsChecked = tcpServerEnabled;
            RDS_TcpServerAddress.Text = tcpAddress;
            RDS_TcpServerPort.Text = tcpPort.ToString();

            // Reset after the controls are filled in case a change handler such as InputDirty
            // fired while their values were assigned, so an unedited window closes without a
            // prompt.
            dirty_ = false;
        }

        /// <summary>
        /// Runs on every close attempt. Answering No sets Cancel, so the window stays open with its
        /// edits; Yes, or a window that is not dirty, lets the close go ahead.
        /// </summary>
        private void HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs cArgs)
        {
            if (dirty_)
            {
                string message = "Inputs have been changed. Close without updating options?";
                MessageBoxResult res = System.Windows.MessageBox.Show(message, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (res == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                    return;
                }
            }

 
        }

        /// <summary>
        /// Returns the static value from the last accepted dialog, so it can still be read after
        /// the window has closed.
        /// </summary>
        public int DebugCacheLevel
        {
            get { return debugCacheLevel_; }
        }
        public int DebugLevel
        {
            get { return debugLevel_; }
        }

        /// <summary>
        /// Parses the numeric boxes before changing anything, so a bad demo, flush rate or cache
        /// entry (for example "abc" or an empty box) throws into the catch and nothing is stored.
        /// </summary>
        private void acceptClick(object sender, RoutedEventArgs e)
        {
            try
            {
                double min = Convert.ToDouble(MinReactionTime.Text);
                double max = Convert.ToDouble(MaxReactionTime.Text);
                double minLap = Convert.ToDouble(MinLapTime.Text);
                double maxLap = Convert.ToDouble(MaxLapTime.Text);
                int cacheLevel = Convert.ToInt32(DMO_DebugFlushRate.Text);
                int levelindex = DMO_DebugLevel.SelectedIndex;
                double cacheMb = Convert.ToDouble(RDS_WebServerCacheSize.Text);

                // Zero or negative times are refused with a message and the window stays open; for
                // example MinLapTime "0" stops here while "0.5" passes. Minimum and maximum are
                // not compared with each other.
                if (min <= 0.0 || max <= 0.0 || minLap <= 0.0 || maxLap <= 0.0)
                {
                    System.Windows.Forms.MessageBox.Show("All demo time values must be greater than 0", 
                        "Setup Error", 
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
                
                // The debug values are committed only after the check above passes.
                debugCacheLevel_ = cacheLevel;
                debugLevel_ = levelindex;

                LastRaceSetup.Default.DemoReactionTimeMin = min;
                LastRaceSetup.Default.DemoReactionTimeMax = max;
                LastRaceSetup.Default.DemoLapTimeMin = minLap;
                LastRaceSetup.Default.DemoLapTimeMax = maxLap;
                // Persists the demo times in their own store, separately from settings_.Save
                // below.
                LastRaceSetup.Default.Save();

                // IsChecked.Value throws if a checkbox is in the indeterminate null state, and the
                // catch reports that the same way as a parse error.
                settings_.Set("TrkMultiInterface", DMO_MultiTrack.IsChecked.Value);
                settings_.Set("WebServerEnabled", RDS_WebSererEnabled.IsChecked.Value);
                settings_.Set("WebServerListener", RDS_WebServer.Text);
                settings_.Set("WebServerStaticBase", RDS_WebServerBaseDir.Text);
                settings_.Set("WebServerDefaultPage", RDS_WebServerDefaultPage.Text);
                settings_.Set("WebServerCacheSizeMb", cacheMb);
                settings_.Set("WebServerPassword", RDS_WebServerPassword.Text);
                settings_.Set("TCPServerEnabled", RDS_TcpSererEnabled.IsChecked.Value);
                settings_.Set("TCPServerAddress", RDS_TcpServerAddress.Text);
                // Parsed only here, after the demo times are saved and the earlier keys are set,
                // so a port that fails to parse reaches the catch with those changes already made.
                int port = Convert.ToInt32(RDS_TcpServerPort.Text);
                settings_.Set("TCPServerPort", port);
                settings_.Save();

                // Cleared before Close so HandleWindowClosing does not ask about edits that were
                // just saved.
                dirty_ = false;
                this.Close();
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("One or more parameters are not correct, please fix or cancel the setting changes", "Setup Error", 
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Exclamation);
                return;
            }
        }

        /// <summary>
        /// Only raises the flag; the constructor and a successful acceptClick are the only places
        /// here that clear it.
        /// </summary>
        private void InputDirty(
                object sender, 
                System.Windows.RoutedEventArgs e)
        {
            dirty_ = true;
        }

        /// <summary>
        /// Puts the chosen page path in the default page box; a null result leaves both the box and
        /// dirty_ unchanged.
        /// </summary>
        private void BrowseFileCB(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            String pickedFile = ElementUtils.BrowseImageFile(".",
                "html files (*.html)|*.html|All files (*.*)|*.*",
                "Select an default web page");
            if (pickedFile != null)
            {
                RDS_WebServerDefaultPage.Text = pickedFile;
                dirty_ = true;
            }
        }

        /// <summary>
        /// On OK, copies the chosen folder into the base directory box and marks the form dirty;
        /// any other result changes nothing.
        /// </summary>
        private void BrowseDirectoryCB(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog browser = new System.Windows.Forms.FolderBrowserDialog();
            browser.Description = "Select the directory that you want to use as the base directory for file serving.";

            browser.ShowNewFolderButton = true;

            System.Windows.Forms.DialogResult result = browser.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                RDS_WebServerBaseDir.Text = browser.SelectedPath;
                dirty_ = true;
            }
         }
    }
}
