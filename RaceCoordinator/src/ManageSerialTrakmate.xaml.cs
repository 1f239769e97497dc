/*
 * Runs a live test of a serial lap-counter interface while its settings are edited. The
 * constructor fills the controls from the given config and lists the COM ports. After that, every
 * edit marks the inputs dirty and calls CreateConfig, which builds a new config and reopens the
 * protocol on the chosen port. Protocol events drive the indicator images: lap and call events
 * light an image green until its half-second timer turns it red again, and heartbeats light the
 * connection image until the five-second monitor resets it. Closing disposes the protocol, and
 * Config returns the built config only after Accept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Timer = System.Windows.Forms.Timer;

using Microsoft.Win32;

namespace RaceCoordinator {
    /// <summary>
    /// Interaction logic for ManageSerialTrakmate.xaml
    /// </summary>
    public partial class ManageSerialTrakmate : Window, IDisposable {
        private bool isDisposed_;

        /// <summary>
        /// With disposing true this stops every timer and disposes the protocol; the finalizer path
        /// only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if(!isDisposed_) {
                if(disposing) {
                    heartbeatMonitor_.Stop();
                    heartbeatMonitor_ = null;

                    for(int i = 0; i<timers_.Count; i++) {
                        timers_[i].Stop();
                        timers_[i] = null;
                    }


                    if(comm_!=null) {
                        comm_.Dispose();
                        comm_ = null;
                    }
                }
            }
            isDisposed_ = true;
        }

        ~ManageSerialTrakmate() { Dispose(false); }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private string startDir_;
        private bool dirty_;
        /// <summary>
        /// origConfig_ is put back on a confirmed close without Accept, while config_ is replaced
        /// by each CreateConfig call.
        /// </summary>
        private TrakmateConfig origConfig_;
        private TrakmateConfig config_;

        private bool accepted_;

        /// <summary>
        /// Captured on the thread that builds the window and passed to every protocol instance.
        /// </summary>
        private System.Windows.Threading.Dispatcher uiDispatcher_;
        private ICommunicationProtocol comm_;

        private BitmapFrame red_;
        private BitmapFrame green_;
        /// <summary>
        /// images_ and timers_ are parallel lists: indexes 0 to 7 are lanes 1 to 8, index 8 is the
        /// call button, and timer i turns image i back to red.
        /// </summary>
        private List<Image> images_;
        private List<Timer> timers_;
        private Timer heartbeatMonitor_;

        public ManageSerialTrakmate(string startDir, TrakmateConfig config) {
            startDir_ = startDir;
            origConfig_ = config;
            config_ = config;

            accepted_ = false;

            uiDispatcher_ = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            string comPort = config_.COMPort;
            int invertRelays = config_.InvertRelay;
            int irSensors = config_.IRSensors;
            int debounce = config_.Debounce;

            // Setting control values below fires the InputDirty handlers, and CreateConfig returns
            // early while images_ is still null. Once images_ exists, checking a box or setting
            // Debounce can already open a connection, which CreateConfig disposes and replaces on
            // its next call.
            InitializeComponent();

            BackgroundImage.Visibility = Visibility.Collapsed;   // maximize screen real estate

            red_ = LoadImage("data/images/ui/led_red.png");
            green_ = LoadImage("data/images/ui/led_green.png");

            red.Source = red_;
            green.Source = green_;

            InterfaceName.Text = config.Name;

            // Get the serial COM ports and populate the list box
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
            // Without the registry key there is no port list to read, so COM1 to COM10 are offered
            // instead.
            if(rk==null) {
                // I've seen this happen on Windows 8 64bit - some sort of Windows bug.
                // In this case, just add COM1-COM10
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
            } else {
                // Each value under the key holds a port name in its data, and that data is what
                // the list shows.
                string[] ports = rk.GetValueNames();
                foreach(string s in ports) {
                    object val = rk.GetValue(s);
                    string strVal = val as string;
                    portListBox_.Items.Add(strVal);
                }
                rk.Close();
            }

            // Try to select the right port
            for(int i = 0; i<portListBox_.Items.Count; ++i) {
                if(portListBox_.Items[i] as string == comPort) {
                    portListBox_.SelectedIndex = i;
                    break;
                }
            }
  

            images_ = new List<Image>();
            timers_ = new List<Timer>();
            // One 500 ms timer per image; LEDTimerTick stops each timer on its first tick, so each
            // acts as a one-shot.
            for(int i = 0; i<9; ++i) {
                Timer t = new Timer();
                t.Interval = 500;
                t.Tick += new EventHandler(LEDTimerTick);
                timers_.Add(t);
            }

            //Setup a timer so we can display a message if the serial trakmate disappears
            heartbeatMonitor_ = new Timer();
            heartbeatMonitor_.Tick += new EventHandler(HeartbeatMonitorCB);
            heartbeatMonitor_.Interval = 5000;
            // This timer is never stopped before Dispose, so it turns the connection image red
            // every five seconds.
            heartbeatMonitor_.Start();


            images_.Add(led_lap1);
            images_.Add(led_lap2);
            images_.Add(led_lap3);
            images_.Add(led_lap4);
            images_.Add(led_lap5);
            images_.Add(led_lap6);
            images_.Add(led_lap7);
            images_.Add(led_lap8);
            images_.Add(callbutton);

            for(int i = 0; i<images_.Count; i++) {
                images_[i].Source = red_;
            }

            connection.Source = red_;

            if(invertRelays!=0) {
                InvertRelays.IsChecked = true;
            } else {
                InvertRelays.IsChecked = false;
            }

            if(irSensors!=0) {
                IRSensors.IsChecked = true;
            } else {
                IRSensors.IsChecked = false;
            }

            Debounce.Value = debounce;

            Closing += new System.ComponentModel.CancelEventHandler(HandleWindowClosing);

            // Builds the protocol from the final control values, then clears dirty_, because the
            // setup above went through InputDirty.
            CreateConfig();     // create the config for the lane we found

            dirty_ = false;     // don't prompt if no changes were actually made
        }

        private void CreateConfig() {
            // The constructor's own control updates trigger this method before images_ exists.
            if(images_ == null) return;      // window not fully up yet

            if(portListBox_.SelectedIndex<0) return;   // nothing selected

            int invertRelay = 0;
            if(InvertRelays.IsChecked.Value) invertRelay = 1;

            int irSensors = 0;
            if(IRSensors.IsChecked.Value) irSensors = 1;

            int debounce = Debounce.Value.Value;

            string comPort = portListBox_.Items[portListBox_.SelectedIndex] as string;

            // NumLanes is not shown on the form, so it is carried over from the original config.
            this.config_ = new TrakmateConfig(InterfaceName.Text,
                                              comPort,
                                              invertRelay,
                                              irSensors,
                                              origConfig_.NumLanes,
                                              debounce);

            // The old protocol is disposed first so that its port is released before a new
            // connection opens it.
            if(comm_ != null) {
                comm_.Dispose();
                comm_ = null;
            }

            // Red until the new protocol reports a heartbeat.
            connection.Source = red_;

            // Start listening - we need to start the protocol to get the heartbeats
            IConnection conn = new SerialConnection(config_.COMPort);
            // The 0/1 config fields are turned back into bools for the protocol.
            comm_ = new TrakmateProtocol(startDir_, this.uiDispatcher_, config_.InvertRelay == 1, config_.IRSensors==1, config_.Debounce, config_.NumLanes, conn);
            comm_.EventCB_ += new ProtocolEventHandler(TrackEventCB);
            comm_.Open();
            // Makes the same call as the Power On button as soon as the port opens.
            comm_.PowerOn(-1, false);
        }

        private BitmapFrame LoadImage(string relativePath) {
            // The relative image path is resolved against startDir_ by switching the working
            // directory for the duration of the conversion, then restoring it.
            string oldPath = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(startDir_);

            
            ImageConverter ic = new ImageConverter();
            BitmapFrame bframe = (BitmapFrame)ic.Convert(relativePath, null, null, null);
            Directory.SetCurrentDirectory(oldPath);
            return bframe;
        }

        /// <summary>
        /// Matches the ticking timer to its index, stops it and turns the paired image red.
        /// </summary>
        private void LEDTimerTick(object sender, EventArgs e) {
            for(int i = 0; i<images_.Count; i++) {
                if(timers_[i]==sender) {
                    timers_[i].Stop();
                    images_[i].Source = red_;
                    return;
                }
            }
        }

        /// <summary>
        /// Stopping and restarting resets the 500 ms countdown. For example, triggers 300 ms apart
        /// keep the light green until 500 ms after the last one.
        /// </summary>
        private void GoGreen(int index) {
            images_[index].Source = green_;
            timers_[index].Stop();
            timers_[index].Start();
        }

        /// <summary>
        /// Each heartbeat paints the image green again, so it stays green only while heartbeats
        /// keep arriving; once they stop, the next tick leaves it red.
        /// </summary>
        private void HeartbeatMonitorCB(Object source, EventArgs e) {
            connection.Source = red_;
        }

        private void HeartBeatCB() {
            connection.Source = green_;
        }

        // Normally we want these trigger events to also call out to the main interface via
        // some kind of callback.  But, we are only using it for testing, so just update the UI
        private double TrackEventCB(object o, ProtocolEventArgs e) {

            // Type 1 carries LapData with a 1-based id_, so lane 3 lights index 2 (led_lap3). Type
            // 2 is a heartbeat, and type 3 lights index 8, the call button.
            if(e.type_ == 1) {
                int delta;
                LapData ld = e.context_ as LapData;
                delta = ld.id_-1;
                GoGreen(delta);
            } else if(e.type_ == 2) {
                HeartBeatCB();
            } else if(e.type_ == 3) {
                GoGreen(8);
            }
            return 0.0f;
        }

        /// <summary>
        /// When inputs are dirty, answering No cancels the close and keeps the protocol open.
        /// Answering Yes restores the original config. Every close that goes ahead disposes the
        /// protocol.
        /// </summary>
        private void HandleWindowClosing(object sender, EventArgs cArgs) {
            if(dirty_) {
                string info = "Inputs have been changed. Close without updating serial trakmate configuration?";
                MessageBoxResult result = MessageBox.Show(info, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if(result==MessageBoxResult.No) {                   
                    ((System.ComponentModel.CancelEventArgs)cArgs).Cancel = true;
                    return;
                } else
                    config_ = origConfig_; // restore the original configuration to what it was at start 
            }

            if(comm_!=null) {
                comm_.Dispose();
                comm_ = null;
            }
        }

        private void PowerOnCB(object sender, RoutedEventArgs e) {
            if(comm_ == null) return;
            comm_.PowerOn(-1, false);
        }

        private void PowerOffCB(object sender, RoutedEventArgs e) {
            if(comm_ == null) return;
            comm_.PowerOff(-1, false);
        }

        private void accept__Click(object sender, RoutedEventArgs e) {
            // Without a port, CreateConfig never built a config, so accepting is refused.
            if(portListBox_.SelectedIndex<0) {
                MessageBox.Show("You must select a COM port before accepting the configuration", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Clearing dirty_ skips the prompt in HandleWindowClosing, which would otherwise
            // restore origConfig_.
            dirty_ = false;     // don't prompt when closing
            accepted_ = true;
            this.Close();
        }

        /// <summary>
        /// Every edit rebuilds the config and reconnects at once, so the live test always uses the
        /// current inputs.
        /// </summary>
        private void InputDirty(object sender, RoutedEventArgs args) {
            dirty_ = true;
            CreateConfig();
        }

        /// <summary>
        /// Returns null unless Accept closed the window; a close by any other route yields null.
        /// </summary>
        public TrakmateConfig Config {
            get {
                if(accepted_)
                    return config_;
                else
                    return null;
            }
        }
    }
}
