/*
 * Lets the user edit the setup of a serial lap-counting interface while a live protocol connection
 * reflects each edit. The constructor fills the controls from the given config, creates one LED
 * image and one 500 ms Windows Forms timer per lane, and starts a 5 s heartbeat monitor. Every
 * input change goes through CreateConfig, which builds a fresh DSxxxConfig and replaces the open
 * protocol object. That object's lap and heartbeat events light the lane and connection images.
 * Accept marks the result accepted so Config returns the edited settings; any other close makes
 * Config return null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace RaceCoordinator {
    /// <summary>
    /// Interaction logic for ManageDSxxx.xaml
    /// </summary>
    public partial class ManageDSxxx : Window, IDisposable
    {
        public ManageDSxxx(string startDir, DSxxxConfig config)
        {
            startDir_ = startDir;
            origConfig_ = config;
            // config_ starts as the caller's object and is replaced by a new DSxxxConfig on every
            // edit, while origConfig_ keeps the original for HandleWindowClosing.
            config_ = config;
            accepted_ = false;
            uiDispatcher_ = Dispatcher.CurrentDispatcher;

            //
            // Cache this now in case available ports change before we reconfigure it
            //
            string origPortName = config_.COMPort;

            // InitializeComponent hooks the XAML handlers, so the setup steps below (setting the
            // text, the port selection and the type) already fire InputDirty and TypeChanged
            // before the constructor ends.
            InitializeComponent();

            BackgroundImage.Visibility = Visibility.Collapsed;

            red_   = LoadImage("data/images/ui/led_red.png");            
            green_ = LoadImage("data/images/ui/led_green.png");
            
            red.Source = red_;
            green.Source = green_;

            InterfaceName.Text = config.Name;

            //
            // Populate available port list
            //
            RegistryKey ports = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
            // Each value under SERIALCOMM holds a port name. When the key is missing, the list
            // falls back to the fixed names COM1 through COM10.
            if (ports == null) {
                //
                // Port information unavailable so just give them all (upto limit) and let them try
                //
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
            }
            else {

                string[] names = ports.GetValueNames();

                foreach ( string name in names ) {

                    object port = ports.GetValue(name);

                    Console.WriteLine(port.ToString());
                
                    // A value that is not a string is added as null by the as cast.
                    string actualPort = port as string;
                
                    portListBox_.Items.Add(actualPort);                
                }
            }

            if (ports != null) {
                ports.Close();
            }

            // selected stays true unless the cached port name matches a listed port. In that case
            // the first port is chosen when the list is not empty.
            bool selected = true;

            if (origPortName != null) {

                for ( int i = 0; i < portListBox_.Items.Count; ++i ) {

                    string tmp = portListBox_.Items[i] as string;

                    if (origPortName.CompareTo(tmp) == 0) {

                        portListBox_.SelectedIndex = i;
                        selected = false;
                        break;
                    }
                }
            }

            if (selected && portListBox_.Items.Count > 0) {

                portListBox_.SelectedIndex = 0;
            }

            // images_ and timers_ are parallel lists: index i holds the LED and the timer for lap
            // id i + 1. images_ stays null until here, and CreateConfig checks it to tell whether
            // construction is finished.
            images_ = new List<Image>();
            timers_ = new List<System.Windows.Forms.Timer>();

            heartbeatMonitor_ = new System.Windows.Forms.Timer();
            heartbeatMonitor_.Tick += new EventHandler(HeartbeatMonitorCB);
            // A heartbeat turns the connection image green, and this tick turns it red every 5000
            // ms. A link therefore shows green only while heartbeats keep arriving between ticks.
            heartbeatMonitor_.Interval = 5000;
            heartbeatMonitor_.Start();

            images_.Add(led_lap1);
            images_.Add(led_lap2);
            images_.Add(led_lap3);
            images_.Add(led_lap4);
            images_.Add(led_lap5);
            images_.Add(led_lap6);
            images_.Add(led_lap7);
            images_.Add(led_lap8);

            for (int i = 0; i < images_.Count; ++i) {
                images_[i].Source = red_;

                var tmr = new System.Windows.Forms.Timer();
                // Timers are created stopped. GoGreen starts one when a lap arrives, and
                // LEDTimerTick stops it after 500 ms.
                tmr.Interval = 500;
                tmr.Tick += new EventHandler(LEDTimerTick);

                timers_.Add(tmr);
            }

            connection.Source = red_;

            // Checking a radio button here fires TypeChanged, which sets dsType_ and builds a
            // connection. When no case matches, no button is checked and dsType_ keeps its
            // default.
            switch (config.Type)
            {
                case DSxxxConfig.DSType.DS030:  DS030.IsChecked = true;   break;
                case DSxxxConfig.DSType.DS200:  DS200.IsChecked = true;   break;
                case DSxxxConfig.DSType.DS200_B:  DS200B.IsChecked = true; break;
                case DSxxxConfig.DSType.DS300:  DS300.IsChecked = true;   break;
                case DSxxxConfig.DSType.DS300RC:  DS300RC.IsChecked = true;   break;
                default:   break;
            }

            this.Closing += new System.ComponentModel.CancelEventHandler(HandleWindowClosing);

            CreateConfig();

            // The handlers that fired during setup set dirty_, so it is cleared here to make the
            // window start unchanged.
            dirty_ = false;
        }

        ~ManageDSxxx() {

            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so only Dispose() stops the timers and releases the protocol
        /// object. isDisposed_ makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed_)
            {
                if (disposing)
                {
                    heartbeatMonitor_.Stop();
                    heartbeatMonitor_ = null;

                    for ( int i = 0; i < timers_.Count; ++i) {
                        timers_[i].Stop();
                        timers_[i] = null;
                    }
                    
                    if (comm_ != null) {
                        comm_.Dispose();
                        comm_ = null;
                    }
                }
            }
            isDisposed_ = true;
        }

        private void CreateConfig() {

            // Returns early while the constructor is still populating controls. It also returns
            // when no port is selected, so a DSxxxConfig is never built without a port.
            if (images_ == null) {
                return;
            }

            if (portListBox_.SelectedIndex < 0) {

                return;
            }

            //
            // If any values change, recreate the serial protocol object
            //
            config_ = new DSxxxConfig(InterfaceName.Text,
                                      portListBox_.Items[portListBox_.SelectedIndex] as string,
                                      dsType_);

            // The previous protocol object is disposed before the new one opens, so the same port
            // can be opened again.
            if (comm_ != null) {

                comm_.Dispose();
                comm_ = null;
            }

		    // The connection light is reset to red so that it turns green only from the new
		    // connection's heartbeat.
		    connection.Source = red_;
			comm_ = new DSxxxProtocol(uiDispatcher_, config_);
            comm_.EventCB_ += new ProtocolEventHandler(TrackEventCB);
		    comm_.Open();
			comm_.PowerOn(-1, false);
        }

        private BitmapFrame LoadImage(string relativePath) {

		    // The relative path is resolved against startDir_ by switching the process working
		    // directory and then restoring it.
		    string currDir = Directory.GetCurrentDirectory();

		    //
		    // Load image relative to the start directory
		    //
		    Directory.SetCurrentDirectory(startDir_);
		    ImageConverter converter = new ImageConverter();

		    BitmapFrame image = ((BitmapFrame)converter.Convert(relativePath, null, null, null));
		    //
		    // Restore directory
		    //
		    Directory.SetCurrentDirectory(currDir);

            return image;
        }


        private void LEDTimerTick(Object sender, EventArgs e) {

            for ( int i = 0; i < images_.Count; ++i) {
                
                // The sender is matched by reference to find which lane's timer expired.
                if (timers_[i] == sender) {

                    timers_[i].Stop();
                    images_[i].Source = red_;
                    break;
                }
            }
        }

        private void GoGreen(int index) {

            images_[index].Source = green_;
            // Stop then Start restarts the 500 ms countdown. A lane that counts laps faster than
            // that stays green until 500 ms after its last lap.
            timers_[index].Stop();
            timers_[index].Start();
        }

        private void HeartbeatMonitorCB(object source, EventArgs e) {

            connection.Source = red_;
        }

        private void HeartBeatCB() {

            connection.Source = green_;
        }

        private double TrackEventCB( Object o, ProtocolEventArgs e )
        {
            switch (e.type_)
            {

                case ProtocolEventArgs.Type.LapCount:
                {
                    LapData data = e.context_ as LapData;
                    // Lap ids are 1-based, so id 3 lights led_lap3 at index 2.
                    int index = data.id_ - 1;
                    GoGreen(index);
                    break;
                }

                case ProtocolEventArgs.Type.HeartBeat:
                {
                    HeartBeatCB();
                    break;
                }

            }

            return 0;
        }

        private void HandleWindowClosing(Object sender, CancelEventArgs cArgs)
        {
            // When dirty_ is set, a No answer cancels the close and keeps the window open. A Yes
            // answer falls through to drop the connection.
            if (dirty_)
            {
                string msg = "Inputs have been changed. Close without updating serial trakmate configuration?";
                MessageBoxResult result = MessageBox.Show(msg, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.No)
                {
                    // User aborted
                    cArgs.Cancel = true;
                    return;
                }

                // Reset to the original configuration
                config_ = origConfig_;
            }

		    // The connection is disposed on every close, accepted or not, so the port is released
		    // when the window goes away.
		    if(comm_ != null) {
		        comm_.Dispose();
		        comm_ = null;
            }
        }

		private void PowerOnCB( object sender, RoutedEventArgs e ) {
		    comm_.PowerOn(-1, false);
		}

		private void PowerOffCB( object sender, RoutedEventArgs e ) {
		    comm_.PowerOff(-1, false);
		}

		private void accept__Click(object sender, RoutedEventArgs e)
		{
            // dirty_ is cleared before Close so HandleWindowClosing does not show the discard
            // warning.
            dirty_ = false;
            accepted_ = true;
            Close();
		}
        private void InputDirty(object sender, RoutedEventArgs args)
        {
            dirty_ = true;
            CreateConfig();
        }
        private void TypeChanged(object sender, RoutedEventArgs e)
        {

            // Checked fires only for the button that became checked, so reading each button in
            // turn finds it. The final else covers DS300RC.
            if ( DS030.IsChecked.Value )
            {
                dsType_ = DSxxxConfig.DSType.DS030;
            }
            else if ( DS200.IsChecked.Value )
            {
                dsType_ = DSxxxConfig.DSType.DS200;
            }
            else if ( DS200B.IsChecked.Value )
            {
                dsType_ = DSxxxConfig.DSType.DS200_B;
            }
            else if ( DS300.IsChecked.Value )
            {
                dsType_ = DSxxxConfig.DSType.DS300;
            }
            else
            {
                dsType_ = DSxxxConfig.DSType.DS300RC;
            }

            dirty_ = true;

            CreateConfig();
        }
        /// <summary>
        /// Returns null unless Accept was pressed, so callers can treat null as no change.
        /// </summary>
        public DSxxxConfig Config { get { return accepted_ ? config_ : null; } }

        private bool isDisposed_;
	    private string startDir_;

	    private bool dirty_;
        private DSxxxConfig origConfig_;
        private DSxxxConfig config_;
        private bool accepted_;
        private Dispatcher uiDispatcher_;
        ICommunicationProtocol comm_;
        private BitmapFrame red_;
        private BitmapFrame green_;

        List<Image> images_;
        List<System.Windows.Forms.Timer> timers_;
        System.Windows.Forms.Timer heartbeatMonitor_;

        DSxxxConfig.DSType dsType_;

    }
}
