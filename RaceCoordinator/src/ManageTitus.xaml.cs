/*
 * A WPF dialog for setting up a serial Titus interface: the user picks a COM port, a name and
 * relay inversion, and while the window is open a live TitusProtocol connection is built from
 * those inputs so that lap sensors, the call switch, the heartbeat and the relays can be tested.
 * The constructor fills the controls, builds per-lane LED, relay and timer lists, and then calls
 * CreateConfig to open the first connection. Each input change goes through InputDirty, which
 * rebuilds config_ and reopens the connection. Protocol events arrive in TrackEventCB and light
 * LEDs green for 500 ms. Config hands back the result only after Accept; closing with unsaved
 * changes asks first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO;
using System.Windows.Media.Animation;
using System.Threading;
using System.ServiceModel;
using System.ComponentModel;


namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for ManageTitus.xaml
    /// </summary>
    public partial class ManageTitus : Window
    {
        public static readonly int UNUSED = 0;
        /// <summary>
        /// CreateConfig numbers the eight lap sensor ids from this base, so lane indexes 0..7
        /// become ids 1000..1007.
        /// </summary>
        public static readonly int LAP_LANE_BASE = 1000;
        public static readonly int PIT_LANE_BASE = 2000;

        String startDir_;
        /// <summary>
        /// Kept so that closing with unsaved changes can put config_ back after CreateConfig has
        /// replaced it.
        /// </summary>
        TitusConfig origConfig_;
        TitusConfig config_;
        /// <summary>
        /// Set only by the Accept button; while it is false the Config property returns null.
        /// </summary>
        Boolean accepted_;
        Dispatcher uiDispatcher_;
        ICommunicationProtocol comm_;
        Boolean dirty_;

        /// <summary>
        /// LED state is read by comparing an Image's Source reference to these two frames, as
        /// ToggleRelay does.
        /// </summary>
        BitmapFrame red_, green_;
        /// <summary>
        /// images_, relayImages_ and timers_ are parallel lists indexed by lane 0..7, and
        /// timers_[i] turns images_[i] back to red.
        /// </summary>
        List<Image> images_;
        List<Image> relayImages_;
        List < System.Windows.Forms.Timer > timers_;

        public ManageTitus(String startDir, TitusConfig config)
        {
            startDir_ = startDir;
            origConfig_ = config;
            config_ = config;
            accepted_ = false;
            uiDispatcher_ = Dispatcher.CurrentDispatcher;

            // The original port and inversion are read before InitializeComponent and are then
            // applied to the new controls below.
            String origCom = config_.COMPort;
            Int32 origInvert = config_.InvertRelay;
            InitializeComponent();

            red_ = LoadImage("data/images/ui/led_red.png");
            green_ = LoadImage("data/images/ui/led_green.png");
            red.Source = red_;
            green.Source = green_;

            if (origInvert != 0)
            {
                InvertRelays.IsChecked = true;
            }
            else
            {
                InvertRelays.IsChecked = false;
            }
            InterfaceName.Text = config.Name;


            // Setup the list of available com ports the user may select from
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
            // If the SERIALCOMM registry key is absent, a fixed list from COM1 to COM10 is offered
            // instead.
            if (rk == null)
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
            }
            else
            {
                // The data of each value under SERIALCOMM is taken as a port name and listed.
                String[] valuenames = rk.GetValueNames();
                foreach (String valueName in valuenames)
                {
                    Object o = rk.GetValue(valueName);
                    String sName = o as String;
                    portListBox_.Items.Add(sName);
                }
                rk.Close();
            }

            // Annoyingly, the registry cannot be counted on to tell the truth.  We need
            // to scan and see if the port we thought we had is actually gone.
            Boolean useFirst = true;

            // The saved port is matched by exact string comparison. If it is null or not listed,
            // the first entry is chosen. If the list is empty nothing is selected, and
            // CreateConfig then opens no connection.
            if (origCom != null)
            {
                for (int i = 0; i < portListBox_.Items.Count; i++)
                {
                    String com = portListBox_.Items[i] as String;
                    if (origCom.CompareTo(com) == 0)
                    {
                        portListBox_.SelectedIndex = i;
                        useFirst = false;
                        break;
                    }
                }
            }

            if (useFirst && portListBox_.Items.Count > 0)
            {
                portListBox_.SelectedIndex = 0;
            }

            images_ = new List<Image>();
            timers_ = new List<System.Windows.Forms.Timer>();
            relayImages_ = new List<Image>();

            images_.Add(led_lap1);
            images_.Add(led_lap2);
            images_.Add(led_lap3);
            images_.Add(led_lap4);
            images_.Add(led_lap5);
            images_.Add(led_lap6);
            images_.Add(led_lap7);
            images_.Add(led_lap8);

            relayImages_.Add(Relay1);
            relayImages_.Add(Relay2);
            relayImages_.Add(Relay3);
            relayImages_.Add(Relay4);
            relayImages_.Add(Relay5);
            relayImages_.Add(Relay6);
            relayImages_.Add(Relay7);
            relayImages_.Add(Relay8);

            // Each lane gets its own 500 ms timer, which serves as a one-shot that turns its lap
            // LED off again.
            for (int i = 0; i < images_.Count; i++)
            {
                images_[i].Source = red_;
                relayImages_[i].Source = red_;
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
                t.Interval = 500;
                t.Tick += LEDTimerTick;
                timers_.Add(t);
            }

            connection.Source = red_;
            callswitch.Source = red_;

            Closing += HandleWindowClosing;

            // Opens the first connection from the initial control values; dirty_ is cleared
            // afterwards so that setup does not count as a user edit.
            CreateConfig();
            dirty_ = false;
        }

        /// <summary>
        /// If the inputs are dirty the user is asked. No cancels the close, while Yes restores the
        /// original config. On any close that goes ahead, the protocol timer is stopped and the
        /// connection disposed.
        /// </summary>
        private void HandleWindowClosing(object sender, CancelEventArgs cArgs)
        {
            if (dirty_)
            {
                String msg = "Inputs have been changed. Close without updating serial titus configuration?";
                MessageBoxResult result = System.Windows.MessageBox.Show(msg, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                    return;
                }
                config_ = origConfig_;
            }

            if (comm_ != null)
            {
                comm_.StopTimer();
                comm_.Dispose();
                comm_ = null;
            }
        }

        /// <summary>
        /// The current directory is switched to startDir_ so the relative image path resolves, then
        /// restored.
        /// </summary>
        private BitmapFrame LoadImage(String relativePath)
        {
            String current = System.IO.Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(startDir_);
            ImageConverter ic = new ImageConverter();
            BitmapFrame bmp = (BitmapFrame)ic.Convert(relativePath, null, null, null);
            Directory.SetCurrentDirectory(current);
            return bmp;
        }

        /// <summary>
        /// Finds which lane's timer fired, stops it so it fires only once, and returns that LED to
        /// red.
        /// </summary>
        private void LEDTimerTick(Object sender, EventArgs e)
        {
            for (int i = 0; i < images_.Count; i++)
            {
                if (timers_[i] == sender)
                {
                    timers_[i].Stop();
                    images_[i].Source = red_;
                    return;
                }
            }
            return;
        }

        /// <summary>
        /// Stop followed by Start restarts the countdown, so a burst of laps keeps the LED green
        /// until 500 ms after the last one.
        /// </summary>
        private void GoGreen(Int32 index)
        {
            images_[index].Source = green_;
            timers_[index].Stop();
            timers_[index].Start();
        }

        private void CreateConfig()
        {
            // images_ is still null during InitializeComponent, so input events raised then do
            // nothing.
            if (images_ == null)
            {
                // When this is called from the constructor, not all controls are initialized.  None of
                // the below will actually operate on initial creation, but we do need to not exit early.
                return;
            }

            if (portListBox_.SelectedIndex < 0)
            {
                // There is no valid com port yet
                return;
            }

            Int32 invertRelays = 0;
            if (InvertRelays.IsChecked.Value)
            {
                invertRelays = 1;
            }

            // Lane i gets id LAP_LANE_BASE + i, for example lane 2 gets 1002.
            Int32[] ids = new Int32[8];
            for (int i = 0; i < 8; i++)
            {
                ids[i] = LAP_LANE_BASE + i;
            }

            config_ = new TitusConfig(InterfaceName.Text,
                     portListBox_.Items[portListBox_.SelectedIndex] as String,
                     invertRelays,
                     9600, ids, 0);

            // The old connection is disposed before a new one is made for the possibly changed
            // port.
            if (comm_ != null)
            {
                comm_.Dispose();
                comm_ = null;
            }

            // The connection LED stays red until a heartbeat event from the new connection turns
            // it green.
            connection.Source = red_;
            comm_ = new TitusProtocol(startDir_, uiDispatcher_, config_);

            comm_.EventCB_ += TrackEventCB;

            comm_.Open();
            comm_.PowerOn(-1, false);


            // Polling starts with empty location and pace car lists.
            comm_.StartTimer(new List<LocationData>(), new List<PaceCarData>(), true);
        }

        private void HeartBeatCB()
        {
            connection.Source = green_;
        }

        /// <summary>
        /// Returns null unless the dialog was closed with Accept.
        /// </summary>
        public TitusConfig Config
        {
            get
            {
                if (accepted_)
                {
                    return config_;
                }
                return null;
            }
        }

        /// <summary>
        /// Event type 1 carries LapData whose id_ is 1-based, so id_ 3 lights led_lap3 at index 2.
        /// Types 13 and 14 set the call switch LED green and red, and type 2 marks a heartbeat.
        /// Other types are ignored, and the method always returns 0.
        /// </summary>
        private double TrackEventCB(Object o, ProtocolEventArgs e)
        {
            if (e.type_ == 1)
            {
                LapData ld = e.context_ as LapData;
                GoGreen(ld.id_ - 1);
            }
            else if (e.type_ == 13)
            {
                callswitch.Source = green_;
            }
            else if (e.type_ == 14)
            {
                callswitch.Source = red_;
            }
            else if (e.type_ == 2)
            {
                HeartBeatCB();
            }

            return 0;
        }

        /// <summary>
        /// dirty_ is cleared first so HandleWindowClosing neither prompts nor restores the original
        /// config.
        /// </summary>
        private void accept__Click(object sender, RoutedEventArgs e)
        {
            dirty_ = false;
            accepted_ = true;
            Close();
        }

        /// <summary>
        /// Every edit rebuilds config_ and reopens the port, so the test LEDs always reflect the
        /// current inputs.
        /// </summary>
        private void InputDirty(object sender, RoutedEventArgs args)
        {
            dirty_ = true;
            CreateConfig();
        }

        /// <summary>
        /// The button's DataContext holds the relay index as a string. The image's current colour
        /// decides the direction, so "2" while red turns green and calls PowerOn(2, true).
        /// </summary>
        private void ToggleRelay(object sender, RoutedEventArgs e)
        {
            if (comm_ == null)
            {
                return;
            }
            Button b = sender as Button;
            String id = (String)(b.DataContext);
            Int32 relay = -1;

            relay = Convert.ToInt32(id);

            if (relayImages_[relay].Source == red_)
            {
                relayImages_[relay].Source = green_;
                comm_.PowerOn(relay, true);
            }
            else
            {
                relayImages_[relay].Source = red_;
                comm_.PowerOff(relay, true);
            }
        }
    }
}
