/*
 * Drives a test window for a serial slotmaster interface: every edit to the name, voltage or
 * relay-invert inputs rebuilds the SlotmasterProtocol from the current inputs, and the buttons
 * send power, leader and start-light commands through it. Protocol events arrive on another thread
 * through ConnectionEventCB, which queues them on the UI dispatcher.
 * MainThreadManageSlotmasterDataReceived then flashes lap, fuel and call lights green, each reset
 * to red by a 500 ms one-shot timer, and shows throttle volts per lane. Closing disposes the
 * protocol, and Config hands back the settings only after Accept.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using ProtocolEvent = RaceCoordinator.DataType;

#endregion

namespace RaceCoordinator
{
    public partial class ManageSlotmaster : Window
    {
        private delegate void ManageSlotmasterThreadDelegate(ProtocolEventArgs args);

        /// <summary>
        /// startDir_ must be set before LoadImage runs, because LoadImage resolves image paths
        /// against it. initialized_ stays false while the controls are filled in, so the
        /// TextChanged and Checked events this fires do not open a protocol early; dirty_ is reset
        /// afterwards because those same events set it.
        /// </summary>
        public ManageSlotmaster(string startDir, SlotmasterConfig config)
        {
            startDir_ = startDir;
            origConfig_ = config;
            config_ = config;
            uiDispatcher_ = Dispatcher.CurrentDispatcher;

            int invertRelays = config_.invertRelay_;
            double voltage = config_.voltage_;
            initialized_ = false;
            InitializeComponent();

            red_ = LoadImage("data\\images\\ui\\led_red.png");
            green_ = LoadImage("data\\images\\ui\\led_green.png");
            red.Source = red_;
            green.Source = green_;
            // protocol_ is still null here, so this only turns all five start lights green.
            SetStartTree();
            if (invertRelays != 0) {
                InvertRelays.IsChecked = true;
            }
            else {
                InvertRelays.IsChecked = false;
            }

            Voltage.Text = voltage.ToString();

            // build array of images per lane
            lapImages_ = new Image[8];
            lapTimers_ = new System.Windows.Forms.Timer[8];
            lapImages_[0] = Lane1;
            lapImages_[1] = Lane2;
            lapImages_[2] = Lane3;
            lapImages_[3] = Lane4;
            lapImages_[4] = Lane5;
            lapImages_[5] = Lane6;
            lapImages_[6] = Lane7;
            lapImages_[7] = Lane8;

            fuelImages_ = new Image[8];
            fuelTimers_ = new System.Windows.Forms.Timer[8];
            fuelImages_[0] = Fuel1;
            fuelImages_[1] = Fuel2;
            fuelImages_[2] = Fuel3;
            fuelImages_[3] = Fuel4;
            fuelImages_[4] = Fuel5;
            fuelImages_[5] = Fuel6;
            fuelImages_[6] = Fuel7;
            fuelImages_[7] = Fuel8;

            relayImages_ = new Image[8];
            relayImages_[0] = Relay1;
            relayImages_[1] = Relay2;
            relayImages_[2] = Relay3;
            relayImages_[3] = Relay4;
            relayImages_[4] = Relay5;
            relayImages_[5] = Relay6;
            relayImages_[6] = Relay7;
            relayImages_[7] = Relay8;

            leaderImages_ = new Image[8];
            leaderImages_[0] = Leader1;
            leaderImages_[1] = Leader2;
            leaderImages_[2] = Leader3;
            leaderImages_[3] = Leader4;
            leaderImages_[4] = Leader5;
            leaderImages_[5] = Leader6;
            leaderImages_[6] = Leader7;
            leaderImages_[7] = Leader8;

            throttleLabels_ = new Label[8];
            throttleLabels_[0] = Throttle1;
            throttleLabels_[1] = Throttle2;
            throttleLabels_[2] = Throttle3;
            throttleLabels_[3] = Throttle4;
            throttleLabels_[4] = Throttle5;
            throttleLabels_[5] = Throttle6;
            throttleLabels_[6] = Throttle7;
            throttleLabels_[7] = Throttle8;

            voltageLevels_ = new double[8];

            voltageTimer_ = new RaceTimer();
            voltageTime_ = 0.0;

            // Each lane gets its own lap and fuel timer, so a flash on one lane does not cut short
            // the flash on another.
            for (int ii = 0; ii < 8; ii++) {
                lapImages_[ii].Source = red_;
                lapTimers_[ii] = new System.Windows.Forms.Timer();
                lapTimers_[ii].Interval = 500;
                lapTimers_[ii].Tick += new EventHandler(LEDLapTimerTick);

                fuelImages_[ii].Source = red_;
                fuelTimers_[ii] = new System.Windows.Forms.Timer();
                fuelTimers_[ii].Interval = 500;
                fuelTimers_[ii].Tick += new EventHandler(LEDFuelTimerTick);

                relayImages_[ii].Source = green_;
                leaderImages_[ii].Source = red_;

                voltageLevels_[ii] = 0.0;

            }

            callbuttonTimer_ = new System.Windows.Forms.Timer();
            callbuttonTimer_.Interval = 500;
            callbuttonTimer_.Tick += new EventHandler(CallbuttonTimerTick);

            ConnectionStatus.Source = red_;
            CallButton.Source = red_;

            this.InterfaceName.Text = config.name_;

            this.Closing += new System.ComponentModel.CancelEventHandler(this.HandleWindowClosing);

            dirty_ = false;
            accepted_ = false;
            initialized_ = true;
            // Called once directly, since every input event before this point returned early.
            CreateProtocol();

            voltageTimer_.Start();
        }

        /// <summary>
        /// Answering No keeps the window open. Otherwise any live protocol is stopped and disposed,
        /// including after Accept, which clears dirty_ first so no prompt appears.
        /// </summary>
        private void HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs cArgs)
        {
            if (dirty_ == true) {
                string msg = "Inputs have been changed. Close without updating serial slotmaster configuration?";
                MessageBoxResult res = MessageBox.Show(msg, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (res == MessageBoxResult.No) {
                    cArgs.Cancel = true;
                    return;
                }
                config_ = origConfig_;
            }

            if (protocol_ != null) {
                protocol_.StopTimer();
                protocol_.Dispose();
                protocol_ = null;
            }
        }

        /// <summary>
        /// Reads two hex digits per byte, so "0AFF" gives {0x0A, 0xFF}; the length must be even,
        /// because an odd length makes the last Substring run past the end and throw.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }



        /// <summary>
        /// The sender is matched by reference to find its lane. Stopping the timer on its first
        /// tick makes it one-shot, so the light goes back to red 500 ms after the last LapGoGreen.
        /// </summary>
        private void LEDLapTimerTick(object sender, EventArgs e)
        {
            for (int index = 0; index < lapImages_.Length; index++) {
                if (lapTimers_[index] == (System.Windows.Forms.Timer)sender) {
                    lapTimers_[index].Stop();
                    lapImages_[index].Source = red_;
                    break;
                }
            }
        }

        private void LEDFuelTimerTick(object sender, EventArgs e)
        {
            for (int index = 0; index < fuelImages_.Length; index++) {
                if (fuelTimers_[index] == (System.Windows.Forms.Timer)sender) {
                    fuelTimers_[index].Stop();
                    fuelImages_[index].Source = red_;
                    break;
                }
            }
        }

        private void CallbuttonTimerTick(object sender, EventArgs e)
        {
            callbuttonTimer_.Stop();
            CallButton.Source = red_;
        }

        /// <summary>
        /// Stop followed by Start restarts the 500 ms countdown, so calls arriving quickly keep the
        /// light green until 500 ms after the last one.
        /// </summary>
        private void CallbuttonGoGreen()
        {
            CallButton.Source = green_;
            callbuttonTimer_.Stop();
            callbuttonTimer_.Start();
        }

        private void LapGoGreen(int index)
        {
            lapImages_[index].Source = green_;
            lapTimers_[index].Stop();
            lapTimers_[index].Start();
        }

        private void FuelGoGreen(int index)
        {
            fuelImages_[index].Source = green_;
            fuelTimers_[index].Stop();
            fuelTimers_[index].Start();
        }

        /// <summary>
        /// DataContext holds the zero-based lane as a string ("0" to "7") from the XAML. Clicking
        /// the lane that is already leader does nothing. Any other lane is sent to the protocol and
        /// becomes the only green leader light.
        /// </summary>
        private void ToggleLeader(object sender, RoutedEventArgs e)
        {
            if (protocol_ != null) {
                Button button = sender as Button;
                string laneString = (string)button.DataContext;

                int lane = Convert.ToInt32(laneString);
                if (leaderImages_[lane].Source == red_) {
                    protocol_.SetRaceLeader(lane);
                    for (int ii = 0; ii < leaderImages_.Length; ii++) {
                        if (ii != lane) {
                            leaderImages_[ii].Source = red_;
                        }
                        else {
                            leaderImages_[ii].Source = green_;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// startTree_ counts the red lights from the left. For example, 3 turns ST1 to ST3 red,
        /// leaves ST4 and ST5 green and sends Starting with 3. A value of 0 leaves all five green
        /// and sends -2 instead.
        /// </summary>
        private void SetStartTree()
        {
            ST1.Source = green_;
            ST2.Source = green_;
            ST3.Source = green_;
            ST4.Source = green_;
            ST5.Source = green_;

            if (protocol_ != null) {
                if (startTree_ > 0) {
                    ST1.Source = red_;
                    if (startTree_ > 1) {
                        ST2.Source = red_;

                        if (startTree_ > 2) {
                            ST3.Source = red_;

                            if (startTree_ > 3) {
                                ST4.Source = red_;

                                if (startTree_ > 4) {

                                    ST5.Source = red_;
                                }
                            }
                        }
                    }

                    protocol_.SetRaceState(Race.RaceState.Starting, startTree_, null);
                }
                else {
                    protocol_.SetRaceState(Race.RaceState.Starting, -2, null);
                }
            }
        }

        /// <summary>
        /// The count steps 0, 1, 2, 3, 4, 5 and then wraps back to 0, so every sixth click clears
        /// the tree.
        /// </summary>
        private void CycleStartTree(object sender, RoutedEventArgs e)
        {
            if (protocol_ != null) {

                startTree_ += 1;
                if (startTree_ == 6) {
                    startTree_ = 0;
                }
                SetStartTree();
            }
        }

        /// <summary>
        /// A red relay image means the lane's power is off. Each click flips the image and sends
        /// the matching PowerOn or PowerOff call for that zero-based lane.
        /// </summary>
        private void ToggleRelay(object sender, RoutedEventArgs e)
        {
            if (protocol_ != null) {
                Button button = sender as Button;
                string laneString = (string)button.DataContext;

                int lane = -1;
                lane = Convert.ToInt32(laneString);
                if (relayImages_[lane].Source == red_) {
                    relayImages_[lane].Source = green_;
                    protocol_.PowerOn(lane, true);
                }
                else {
                    relayImages_[lane].Source = red_;
                    protocol_.PowerOff(lane, true);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread, queued there by ConnectionEventCB. Lane ids in the event data are
        /// one-based, hence the "- 1" when indexing the arrays.
        /// </summary>
        void MainThreadManageSlotmasterDataReceived(ProtocolEventArgs args)
        {
            int type = args.type_;

            switch (type) {
                case (int)ProtocolEvent.LAP:
                    {
                        LapData lapData = args.context_ as LapData;
                        LapGoGreen(lapData.id_ - 1);
                        // The lap's lane is also sent as race leader, but leaderImages_ is not
                        // changed here.
                        if (protocol_ != null)
                            protocol_.SetRaceLeader(lapData.id_ - 1);
                    }
                    break;
                case (int)ProtocolEvent.CAR:
                    {
                        CarData carData = args.context_ as CarData;
                        if (carData.location_ == Race.Location.TRACK) {
                            // Throttle is scaled by the configured supply voltage, so 0.5 with
                            // 12.0 gives 6.0 volts. Car events from anywhere other than the track
                            // flash the fuel light instead.
                            double level = carData.carThrottlePCT_ * config_.voltage_;
                            voltageLevels_[carData.lane_ - 1] = level;
                        }
                        else {
                            FuelGoGreen(carData.lane_ - 1);
                        }

                        // voltageTimer_.Time is added up across events. When the total passes 0.1,
                        // all eight labels are refreshed and only 0.1 is taken off, so a total of
                        // 0.12 leaves 0.02 toward the next refresh.
                        voltageTime_ += voltageTimer_.Time;
                        // only update voltage labels ten times per second max
                        if (voltageTime_ > 0.100) {
                            for (int ii = 0; ii < throttleLabels_.Length; ii++) {
                                throttleLabels_[ii].Content = ElementUtils.FormatDecimal(voltageLevels_[ii], 3, false) + "v";
                            }
                            voltageTime_ -= 0.100;
                        }
                    }
                    break;
                case (int)ProtocolEvent.CALL:
                    CallbuttonGoGreen();
                    break;
                case (int)ProtocolEvent.DISCONNECTED:
                    ConnectionStatus.Source = red_;
                    break;
                case (int)ProtocolEvent.CONNECTED:
                    ConnectionStatus.Source = green_;
                    break;
                case (int)ProtocolEvent.HEARTBEAT:
                default:
                    break;
            }
        }

        private void HeartbeatCB(Object source, EventArgs e)
        {
        }

        /// <summary>
        /// Queues the event asynchronously with BeginInvoke, so the protocol's thread is not held
        /// up by UI work.
        /// </summary>
        private double ConnectionEventCB(object o, ProtocolEventArgs e)
        {
            uiDispatcher_.BeginInvoke(new ManageSlotmasterThreadDelegate(MainThreadManageSlotmasterDataReceived), e);
            return 0.0;
        }

        /// <summary>
        /// Runs on every input edit. If the voltage text does not parse, it returns before anything
        /// is disposed, so the existing protocol and config_ stay as they were.
        /// </summary>
        private void CreateProtocol()
        {
            if (!initialized_) {
                return;
            }
            double value = 25.0;
            try {
                value = Convert.ToDouble(Voltage.Text);
            }
            catch {
                return;
            }

            if (protocol_ != null) {
                protocol_.Dispose();
                protocol_ = null;
            }

            int invertRelays = 0;
            if (InvertRelays.IsChecked.Value)
                invertRelays = 1;

            // config_ always reflects the last inputs that parsed, which is what Config returns
            // after Accept.
            config_ = new SlotmasterConfig(InterfaceName.Text, invertRelays, value);
            
            protocol_ = new SlotmasterProtocol(uiDispatcher_, startDir_, config_);
            protocol_.EventCB_ += this.ConnectionEventCB;
            // After a successful Open, the protocol is sent -1 for power and for leader, its timer
            // is started with empty lists, and the start tree is reset so -2 is sent. If Open
            // fails, the new protocol is kept but the status light shows red.
            if (protocol_.Open()) {
                ConnectionStatus.Source = green_;
                protocol_.PowerOn(-1, false);
                protocol_.SetRaceLeader(-1);
                protocol_.StartTimer(new List<LocationData>(), new List<PaceCarData>(), true);
                startTree_ = 0;
                SetStartTree();
            }
            else {
                ConnectionStatus.Source = red_;
            }
        }


        /// <summary>
        /// Switches the working directory to startDir_ so the relative path resolves there, then
        /// restores the previous directory.
        /// </summary>
        private BitmapFrame LoadImage(string relativePath)
        {
            string currDir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(startDir_);

            ImageConverter converter = new RaceCoordinator.ImageConverter();
            BitmapFrame image = (BitmapFrame)converter.Convert(relativePath, null, null, null);

            Directory.SetCurrentDirectory(currDir);
            return image;
        }

        private void InputDirty(object sender, RoutedEventArgs args)
        {
            dirty_ = true;
            CreateProtocol();
        }

        /// <summary>
        /// Returns null unless Accept was clicked, so a caller can tell a cancelled dialog from an
        /// accepted one.
        /// </summary>
        public SlotmasterConfig Config {
            get {
                if (accepted_) {
                    return config_;
                }
                return null;
            }
        }
        /// <summary>
        /// dirty_ is cleared before Close so HandleWindowClosing does not ask for confirmation.
        /// </summary>
        void accept_Click(object sender, RoutedEventArgs e)
        {
            dirty_ = false;
            accepted_ = true;
            this.Close();
        }

        private string startDir_;
        private SlotmasterConfig origConfig_;
        private SlotmasterConfig config_;
        private Dispatcher uiDispatcher_;
        private SlotmasterProtocol protocol_;
        private bool dirty_;
        private bool accepted_;
        private bool initialized_;
        /// <summary>
        /// Number of red start lights, from 0 to 5; it is changed only by CycleStartTree and
        /// CreateProtocol.
        /// </summary>
        private int startTree_;
        private BitmapFrame red_;
        private BitmapFrame green_;

        private Image[] lapImages_;
        private System.Windows.Forms.Timer[] lapTimers_;

        private Image[] fuelImages_;
        private System.Windows.Forms.Timer[] fuelTimers_;

        private Image[] relayImages_;

        private Image[] leaderImages_;

        private RaceTimer voltageTimer_;
        private double voltageTime_;
        /// <summary>
        /// Latest volts per lane at zero-based index, written by car events and shown on the labels
        /// at most ten times a second.
        /// </summary>
        private double[] voltageLevels_;
        private Label[] throttleLabels_;

        private System.Windows.Forms.Timer callbuttonTimer_;
    }
}
