/*
 * Runs a WPF dialog that edits a parallel-port pin mapping and tests it live on the hardware, and
 * provides static helpers that turn saved pin-id arrays into pin interfaces for lap, pit,
 * callbutton, relay, lamp and demux roles. Each pin combo's selected index is turned into an
 * integer role id through paired dictionaries. Every edit rebuilds a whole new config from the UI,
 * reopens the connection, drives each configured write pin to its red level and forces a read
 * refresh. Port readings arrive in DataReceived under a lock and are handed to the captured UI
 * dispatcher, which recolours the LEDs. Closing with unsaved edits asks first, and Config returns
 * the edited config only after Accept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for ManageParellelPort_v2.xaml
    /// </summary>
    public partial class ManageParellelPort_v2 : System.Windows.Window
    {
        /// <summary>
        /// Role ids. Values 0 to 7 name single roles. Each block of 1000 holds per-lane or
        /// per-light ids, where the offset from the base is the zero-based lane or light. So 1002
        /// is the item labelled "Lap: L3" and 3004 is "Off Light: 5". Every range test in this
        /// class depends on these blocks not overlapping.
        /// </summary>
        public readonly static int UNUSED = 0;
        public readonly static int MASTER_CALLBUTTON = 1;
        public readonly static int MASTER_RELAY = 2;
        public readonly static int DEMUX_ADDRESS_BIT_0_LSB = 3;
        public readonly static int DEMUX_ADDRESS_BIT_1 = 4;
        public readonly static int DEMUX_ADDRESS_BIT_2 = 5;
        public readonly static int DEMUX_ADDRESS_BIT_3 = 6;
        public readonly static int DEMUX_VALUE = 7;
        public readonly static int LAP_LANE_BASE = 1000; // laps are an array, so I can't use constants since array bounds are
        public readonly static int LAP_LANE_MAX = 1999;  // runtime values.  Instead we get to use ranges
        public readonly static int RELAY_LANE_BASE = 2000;
        public readonly static int RELAY_LANE_MAX = 2999;
        public readonly static int OFF_LIGHT_BASE = 3000;
        public readonly static int OFF_LIGHT_MAX = 3999;
        public readonly static int GO_LIGHT_BASE = 4000;
        public readonly static int GO_LIGHT_MAX = 4999;
        public readonly static int PIT_LANE_BASE = 5000;
        public readonly static int PIT_LANE_MAX = 5999;

        /// <summary>
        /// Directory that LoadImage switches into, so that the relative image paths resolve no
        /// matter what the process's current directory is.
        /// </summary>
        string startDir_;

        /// <summary>
        /// Set only by the Accept button. The Config getter returns null until it is true, so a
        /// cancelled dialog hands back nothing.
        /// </summary>
        bool accepted_;
        /// <summary>
        /// The config passed to the constructor. The Closing handler puts it back into config_ when
        /// the user discards changes.
        /// </summary>
        ParallelPortConfig_v2 origConfig_;
        /// <summary>
        /// Replaced with a new instance on every CreatePortConfig call, so it always mirrors the
        /// current state of the UI.
        /// </summary>
        ParallelPortConfig_v2 config_;
        /// <summary>
        /// Live port connection owned by this window. CreatePortConfig disposes and recreates it on
        /// every change, and the Closing handler disposes it.
        /// </summary>
        ParallelConnection connection_;
        /// <summary>
        /// Captured on the thread that builds the window. DataReceived posts LED updates through it
        /// because those updates must touch UI elements.
        /// </summary>
        System.Windows.Threading.Dispatcher uiDispatcher_;
        /// <summary>
        /// Signature used with BeginInvoke to run MainThreadManageParallelPortDataReceived_v2 on
        /// the UI thread.
        /// </summary>
        private delegate void ManageParallelPortThreadDelegate_v2(ProtocolEventArgs args);

        /// <summary>
        /// Set by any input change and cleared by the end of the constructor and by Accept. When it
        /// is set, closing prompts before changes are discarded.
        /// </summary>
        bool dirty_;

        /// <summary>
        /// LED images. They are index-parallel to the matching combo arrays and pin lists, so slot
        /// i of each refers to the same physical pin.
        /// </summary>
        System.Windows.Controls.Image[] statusImages_;
        System.Windows.Controls.Image[] dataImages_;
        System.Windows.Controls.Image[] controlImages_;
        System.Windows.Controls.Image[] addressImages_;

        System.Windows.Controls.ComboBox[] statusCombos_;
        System.Windows.Controls.ComboBox[] dataCombos_;
        System.Windows.Controls.ComboBox[] controlCombos_;
        System.Windows.Controls.ComboBox[] addressCombos_;

        /// <summary>
        /// Index-to-id maps, each with a reverse map, one pair per combo family. A whole family
        /// shares one pair because every combo in it receives the same items in the same order.
        /// "ReadWrite" covers the control combos, which offer both read and write roles.
        /// </summary>
        private Dictionary<int, int> readIdxToValue_ = new Dictionary<int, int>();
        private Dictionary<int, int> valueToReadIdx_ = new Dictionary<int, int>();
        private Dictionary<int, int> writeIdxToValue_ = new Dictionary<int,int>();
        private Dictionary<int, int> valueToWriteIdx_ = new Dictionary<int,int>();
        private Dictionary<int, int> readWriteIdxToValue_ = new Dictionary<int, int>();
        private Dictionary<int, int> valueToReadWriteIdx_ = new Dictionary<int,int>();
        private Dictionary<int, int> addressIdxToValue_ = new Dictionary<int,int>();
        private Dictionary<int, int> valueToAddressIdx_ = new Dictionary<int,int>();

        /// <summary>
        /// LED frames. ToggleWritePin compares Source against red_ by reference to decide the
        /// current state, so these exact instances must be used.
        /// </summary>
        System.Windows.Media.Imaging.BitmapFrame red_;
        System.Windows.Media.Imaging.BitmapFrame green_;

        /// <summary>
        /// Per-slot pin interfaces built by CreatePortConfig. A null entry means the slot's
        /// selection needs no pin of that direction.
        /// </summary>
        List<ParallelPortPinInterface> statusPins_;
        List<ParallelPortPinInterface> dataPins_;
        List<ParallelPortPinInterface> controlReadPins_;
        List<ParallelPortPinInterface> controlWritePins_;
        List<ParallelPortPinInterface> addressPins_;

        /// <summary>
        /// One flag per status or control slot, true when the selected id is a lap id. DataReceived
        /// uses them to apply lane inversion only to lap inputs.
        /// </summary>
        List<bool> statusLapPins_;
        List<bool> controlLapPins_;

        /// <summary>
        /// Builds the combo and LED arrays, fills every combo and selects the item for the id
        /// stored in config, mirrors the config flags into the checkboxes, and then opens a live
        /// connection through CreatePortConfig. Assigning config to both origConfig_ and config_
        /// lets a discard on close restore the caller's object.
        /// </summary>
        public ManageParellelPort_v2(string startDir, ParallelPortConfig_v2 config)
        {
            origConfig_ = config;
            InitializeComponent();
            // The demux group stays hidden. Only PopulateDemuxWritePinData makes it visible and
            // widens the window.
            BackgroundImage.Visibility = System.Windows.Visibility.Hidden;
            DemuxGroup.Visibility = System.Windows.Visibility.Hidden;
            uiDispatcher_ = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            this.Closing += new CancelEventHandler(this.HandleWindowClosing);
            // setup necessary data
            startDir_ = startDir;
            config_ = config;
            accepted_ = false;

            red_ = LoadImage("data\\images\\ui\\led_red.png");
            green_ = LoadImage("data\\images\\ui\\led_green.png");

            red.Source = red_;
            green.Source = green_;

            // The array order has to match StatusIdxToPin, DataIdxToPin and ControlIdxToPin. For
            // example, statusCombos_[0] is S3 because StatusIdxToPin(0) returns HardwareIOPort.S3.
            statusCombos_ = new ComboBox[5];
            statusCombos_[0] = S3;
            statusCombos_[1] = S4;
            statusCombos_[2] = S5;
            statusCombos_[3] = S6;
            statusCombos_[4] = S7;
            dataCombos_ = new ComboBox[8];
            dataCombos_[0] = D0;
            dataCombos_[1] = D1;
            dataCombos_[2] = D2;
            dataCombos_[3] = D3;
            dataCombos_[4] = D4;
            dataCombos_[5] = D5;
            dataCombos_[6] = D6;
            dataCombos_[7] = D7;
            controlCombos_ = new ComboBox[4];
            controlCombos_[0] = C0;
            controlCombos_[1] = C1;
            controlCombos_[2] = C2;
            controlCombos_[3] = C3;
            // add in the data context to the combos
            for (int i = 0; i < controlCombos_.Length; ++i)
            {
                // Each control combo gets its own position (0 to 3) as DataContext.
                controlCombos_[i].DataContext = i;
            }
            // Fifteen address slots, A1 to Af. Slot i is driven as demux address i + 1, so A1 is
            // address 1 and Af is address 15, which covers every non-zero value of the four
            // address bits.
            addressCombos_ = new ComboBox[15];
            addressCombos_[0] = A1;
            addressCombos_[1] = A2;
            addressCombos_[2] = A3;
            addressCombos_[3] = A4;
            addressCombos_[4] = A5;
            addressCombos_[5] = A6;
            addressCombos_[6] = A7;
            addressCombos_[7] = A8;
            addressCombos_[8] = A9;
            addressCombos_[9] = Aa;
            addressCombos_[10] = Ab;
            addressCombos_[11] = Ac;
            addressCombos_[12] = Ad;
            addressCombos_[13] = Ae;
            addressCombos_[14] = Af;

            // LED arrays in the same slot order as the combos above, so CreatePortConfig and
            // ToggleWritePin can index both with the same i.
            statusImages_ = new Image[5];
            statusImages_[0] = led_S3;
            statusImages_[1] = led_S4;
            statusImages_[2] = led_S5;
            statusImages_[3] = led_S6;
            statusImages_[4] = led_S7;

            dataImages_ = new Image[8];
            dataImages_[0] = led_D0;
            dataImages_[1] = led_D1;
            dataImages_[2] = led_D2;
            dataImages_[3] = led_D3;
            dataImages_[4] = led_D4;
            dataImages_[5] = led_D5;
            dataImages_[6] = led_D6;
            dataImages_[7] = led_D7;

            controlImages_ = new Image[4];
            controlImages_[0] = led_C0;
            controlImages_[1] = led_C1;
            controlImages_[2] = led_C2;
            controlImages_[3] = led_C3;

            addressImages_ = new Image[15];
            addressImages_[0] = led_A1;
            addressImages_[1] = led_A2;
            addressImages_[2] = led_A3;
            addressImages_[3] = led_A4;
            addressImages_[4] = led_A5;
            addressImages_[5] = led_A6;
            addressImages_[6] = led_A7;
            addressImages_[7] = led_A8;
            addressImages_[8] = led_A9;
            addressImages_[9] = led_Aa;
            addressImages_[10] = led_Ab;
            addressImages_[11] = led_Ac;
            addressImages_[12] = led_Ad;
            addressImages_[13] = led_Ae;
            addressImages_[14] = led_Af;

            InterfaceName.Text = config.name_;

            portListBox_.Items.Add("LPT1");
            portListBox_.Items.Add("LPT2");
            portListBox_.Items.Add("LPT3");
            portListBox_.Items.Add("Manual");
            // The hex text is set before the list selection. With address 888 the box shows "378".
            // An address not in the list, such as 1000, selects Manual and shows "3e8", which
            // IdxToPortAddress then parses back to 1000.
            ManualPortAddr.Text = config.portAddress_.ToString("x");
            // Any address other than the three fixed ones selects index 3, Manual.
            portListBox_.SelectedIndex = PortAddressToIdx(config.portAddress_);

            // The five status combos share one dictionary pair. The first call fills it, and later
            // calls add nothing new because AddToDictionary keeps existing keys. Each later combo
            // still receives identical items, so the shared indices hold for all of them.
            PopulateReadPinData(S3, readIdxToValue_, valueToReadIdx_, config.statusPinIds_[0]);
            PopulateReadPinData(S4, readIdxToValue_, valueToReadIdx_, config.statusPinIds_[1]);
            PopulateReadPinData(S5, readIdxToValue_, valueToReadIdx_, config.statusPinIds_[2]);
            PopulateReadPinData(S6, readIdxToValue_, valueToReadIdx_, config.statusPinIds_[3]);
            PopulateReadPinData(S7, readIdxToValue_, valueToReadIdx_, config.statusPinIds_[4]);
            PopulateWritePinData(D0, writeIdxToValue_, valueToWriteIdx_, config.dataPinIds_[0]);
            PopulateWritePinData(D1, writeIdxToValue_, valueToWriteIdx_, config.dataPinIds_[1]);
            PopulateWritePinData(D2, writeIdxToValue_, valueToWriteIdx_, config.dataPinIds_[2]);
            PopulateWritePinData(D3, writeIdxToValue_, valueToWriteIdx_, config.dataPinIds_[3]);
            PopulateWritePinData(D4, writeIdxToValue_, valueToWriteIdx_, config.dataPinIds_[4]);
            PopulateWritePinData(D5, writeIdxToValue_, valueToWriteIdx_, config.dataPinIds_[5]);
            PopulateWritePinData(D6, writeIdxToValue_, valueToWriteIdx_, config.dataPinIds_[6]);
            PopulateWritePinData(D7, writeIdxToValue_, valueToWriteIdx_, config.dataPinIds_[7]);
            // Each control combo gets the read items first (indices 0 to 25) and then the write
            // items appended after them. The read call selects Unused, and the write call then
            // selects the saved id, whichever kind it is, because valueToReadWriteIdx_ knows both
            // kinds. For example, 1003 selects index 4 and MASTER_RELAY selects index 26.
            PopulateReadPinData(C0, readWriteIdxToValue_, valueToReadWriteIdx_, UNUSED);
            PopulateWritePinData(C0, readWriteIdxToValue_, valueToReadWriteIdx_, config.controlPinIds_[0]);
            PopulateReadPinData(C1, readWriteIdxToValue_, valueToReadWriteIdx_, UNUSED);
            PopulateWritePinData(C1, readWriteIdxToValue_, valueToReadWriteIdx_, config.controlPinIds_[1]);
            PopulateReadPinData(C2, readWriteIdxToValue_, valueToReadWriteIdx_, UNUSED);
            PopulateWritePinData(C2, readWriteIdxToValue_, valueToReadWriteIdx_, config.controlPinIds_[2]);
            PopulateReadPinData(C3, readWriteIdxToValue_, valueToReadWriteIdx_, UNUSED);
            PopulateWritePinData(C3, readWriteIdxToValue_, valueToReadWriteIdx_, config.controlPinIds_[3]);

            // Address combos receive only the write items, the same 28 items that the data combos
            // have.
            PopulateWritePinData(A1, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[0]);
            PopulateWritePinData(A2, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[1]);
            PopulateWritePinData(A3, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[2]);
            PopulateWritePinData(A4, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[3]);
            PopulateWritePinData(A5, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[4]);
            PopulateWritePinData(A6, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[5]);
            PopulateWritePinData(A7, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[6]);
            PopulateWritePinData(A8, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[7]);
            PopulateWritePinData(A9, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[8]);
            PopulateWritePinData(Aa, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[9]);
            PopulateWritePinData(Ab, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[10]);
            PopulateWritePinData(Ac, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[11]);
            PopulateWritePinData(Ad, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[12]);
            PopulateWritePinData(Ae, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[13]);
            PopulateWritePinData(Af, addressIdxToValue_, valueToAddressIdx_, config.addressIds_[14]);

            // Any non-zero config flag checks its box. CreatePortConfig turns a checked box back
            // into 1.
            if (config.globalInvertLanes_ == 0)
            {
                InvertLanes.IsChecked = false;
            }
            else
            {
                InvertLanes.IsChecked = true;
            }

            if (config.globalInvertRelays_ == 0)
            {
                InvertRelays.IsChecked = false;
            }
            else
            {
                InvertRelays.IsChecked = true;
            }

            if (config.globalInvertLights_ == 0)
            {
                InvertLEDs.IsChecked = false;
            }
            else
            {
                InvertLEDs.IsChecked = true;
            }

            if (config.useLapsForPits_ == 0)
            {
                LapsForPits.IsChecked = false;
            }
            else
            {
                LapsForPits.IsChecked = true;
            }

            if (config.usePitsAsLaps_ == 0)
            {
                PitAsLap.IsChecked = false;
            }
            else
            {
                PitAsLap.IsChecked = true;
            }

            // Opens the port with the loaded mapping so the LEDs are live as soon as the window
            // appears.
            CreatePortConfig();
            // Clears any dirty flag set by selection-change handlers that ran while the combos
            // were being filled, so closing at once gives no warning.
            dirty_ = false;
        }

        /// <summary>
        /// On No, cancels the close and keeps the window. Otherwise it restores origConfig_ (when
        /// dirty) and releases the port. Accept clears dirty_ before closing, so an accepted edit
        /// skips the prompt.
        /// </summary>
        private void HandleWindowClosing(object sender, CancelEventArgs cArgs)
        {
            if (dirty_)
            {
                string warningString = "Inputs have been changed. Close without updating parallel port configuration?";
                MessageBoxResult result = MessageBox.Show(warningString, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                if (result == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                    return;
                }
                else
                {
                    // they really didn't want to change anything, revert back
                    config_ = origConfig_;
                }
            }
            // clean up our use of the port before leaving
            if (connection_ != null)
            {
                // Releases the port on every path that actually closes, including after Accept.
                connection_.Dispose();
                connection_ = null;
            }
        }

        /// <summary>
        /// Switches the process current directory to startDir_, converts the relative path to a
        /// BitmapFrame, and then restores the previous directory. The current directory is
        /// process-wide, so it is changed only for the length of the call.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapFrame LoadImage(string relativePath)
        {
            string currentDir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(startDir_);
            ImageConverter c = new ImageConverter();
            System.Windows.Media.Imaging.BitmapFrame image = (System.Windows.Media.Imaging.BitmapFrame)c.Convert(relativePath, null, null, null);
            Directory.SetCurrentDirectory(currentDir);
            return image;
        }

        /// <summary>
        /// Keeps the first mapping for a key and silently ignores later adds. Repeated population
        /// of combos that share a dictionary relies on this.
        /// </summary>
        private void AddToDictionary(Dictionary<int,int> dictionary, int key, int value)
        {
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, value);
            }
        }

        /// <summary>
        /// On an empty combo this builds 26 items: index 0 Unused; indices 1 to 16 Lap L1 to L16
        /// (ids 1000 to 1015); index 17 Callbutton (id 1); indices 18 to 25 Pit L1 to L8 (ids 5000
        /// to 5007). It then selects the item for defaultId.
        /// </summary>
        private void PopulateReadPinData(System.Windows.Controls.ComboBox combo, Dictionary<int,int> idxToValue, Dictionary<int,int> valueToIdx, int defaultId)
        {
            if (combo.Items.Count == 0)
            {
                AddToDictionary(idxToValue, 0, UNUSED);
                AddToDictionary(valueToIdx, UNUSED, 0);
                combo.Items.Add("Unused");
            }
            // Each id is recorded at combo.Items.Count before the item is added, which is exactly
            // the index the new item will take.
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE);
            AddToDictionary(valueToIdx, LAP_LANE_BASE, combo.Items.Count);
            combo.Items.Add("Lap: L1");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 1);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 1, combo.Items.Count);
            combo.Items.Add("Lap: L2");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 2);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 2, combo.Items.Count);
            combo.Items.Add("Lap: L3");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 3);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 3, combo.Items.Count);
            combo.Items.Add("Lap: L4");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 4);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 4, combo.Items.Count);
            combo.Items.Add("Lap: L5");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 5);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 5, combo.Items.Count);
            combo.Items.Add("Lap: L6");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 6);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 6, combo.Items.Count);
            combo.Items.Add("Lap: L7");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 7);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 7, combo.Items.Count);
            combo.Items.Add("Lap: L8");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 8);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 8, combo.Items.Count);
            combo.Items.Add("Lap: L9");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 9);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 9, combo.Items.Count);
            combo.Items.Add("Lap: L10");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 10);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 10, combo.Items.Count);
            combo.Items.Add("Lap: L11");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 11);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 11, combo.Items.Count);
            combo.Items.Add("Lap: L12");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 12);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 12, combo.Items.Count);
            combo.Items.Add("Lap: L13");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 13);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 13, combo.Items.Count);
            combo.Items.Add("Lap: L14");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 14);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 14, combo.Items.Count);
            combo.Items.Add("Lap: L15");
            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE + 15);
            AddToDictionary(valueToIdx, LAP_LANE_BASE + 15, combo.Items.Count);
            combo.Items.Add("Lap: L16");
            // Index 17 when populated from empty.
            AddToDictionary(idxToValue, combo.Items.Count, MASTER_CALLBUTTON);
            AddToDictionary(valueToIdx, MASTER_CALLBUTTON, combo.Items.Count);
            combo.Items.Add("Callbutton");
            // Pit items follow the callbutton, so Pit L1 is index 18 and Pit L8 is index 25.
            AddToDictionary(idxToValue, combo.Items.Count, PIT_LANE_BASE);
            AddToDictionary(valueToIdx, PIT_LANE_BASE, combo.Items.Count);
            combo.Items.Add("Pit: L1");
            AddToDictionary(idxToValue, combo.Items.Count, PIT_LANE_BASE + 1);
            AddToDictionary(valueToIdx, PIT_LANE_BASE + 1, combo.Items.Count);
            combo.Items.Add("Pit: L2");
            AddToDictionary(idxToValue, combo.Items.Count, PIT_LANE_BASE + 2);
            AddToDictionary(valueToIdx, PIT_LANE_BASE + 2, combo.Items.Count);
            combo.Items.Add("Pit: L3");
            AddToDictionary(idxToValue, combo.Items.Count, PIT_LANE_BASE + 3);
            AddToDictionary(valueToIdx, PIT_LANE_BASE + 3, combo.Items.Count);
            combo.Items.Add("Pit: L4");
            AddToDictionary(idxToValue, combo.Items.Count, PIT_LANE_BASE + 4);
            AddToDictionary(valueToIdx, PIT_LANE_BASE + 4, combo.Items.Count);
            combo.Items.Add("Pit: L5");
            AddToDictionary(idxToValue, combo.Items.Count, PIT_LANE_BASE + 5);
            AddToDictionary(valueToIdx, PIT_LANE_BASE + 5, combo.Items.Count);
            combo.Items.Add("Pit: L6");
            AddToDictionary(idxToValue, combo.Items.Count, PIT_LANE_BASE + 6);
            AddToDictionary(valueToIdx, PIT_LANE_BASE + 6, combo.Items.Count);
            combo.Items.Add("Pit: L7");
            AddToDictionary(idxToValue, combo.Items.Count, PIT_LANE_BASE + 7);
            AddToDictionary(valueToIdx, PIT_LANE_BASE + 7, combo.Items.Count);
            combo.Items.Add("Pit: L8");

            // An id with no item leaves idx at 0 because TryGetValue writes default(int) on a
            // miss, so unknown ids fall back to Unused.
            int idx = 0;
            valueToIdx.TryGetValue(defaultId, out idx);
            combo.SelectedIndex = idx;
        }

        /// <summary>
        /// Appends the five demux roles (ids 3 to 7) after whatever items the combo already has,
        /// and reveals the demux panel by widening the window to 800. It selects nothing.
        /// </summary>
        private void PopulateDemuxWritePinData(System.Windows.Controls.ComboBox combo, Dictionary<int, int> idxToValue, Dictionary<int, int> valueToIdx)
        {
            // Makes room for the demux group, which the constructor hides.
            MainView.Width = 800;
            DemuxGroup.Visibility = System.Windows.Visibility.Visible;
            AddToDictionary(idxToValue, combo.Items.Count, DEMUX_ADDRESS_BIT_0_LSB);
            AddToDictionary(valueToIdx, DEMUX_ADDRESS_BIT_0_LSB, combo.Items.Count);
            combo.Items.Add("Addr LSB");
            AddToDictionary(idxToValue, combo.Items.Count, DEMUX_ADDRESS_BIT_1);
            AddToDictionary(valueToIdx, DEMUX_ADDRESS_BIT_1 , combo.Items.Count);
            combo.Items.Add("Addr B1");
            AddToDictionary(idxToValue, combo.Items.Count, DEMUX_ADDRESS_BIT_2);
            AddToDictionary(valueToIdx, DEMUX_ADDRESS_BIT_2, combo.Items.Count);
            combo.Items.Add("Addr B2");
            AddToDictionary(idxToValue, combo.Items.Count, DEMUX_ADDRESS_BIT_3);
            AddToDictionary(valueToIdx, DEMUX_ADDRESS_BIT_3, combo.Items.Count);
            combo.Items.Add("Addr B3");
            AddToDictionary(idxToValue, combo.Items.Count, DEMUX_VALUE);
            AddToDictionary(valueToIdx, DEMUX_VALUE, combo.Items.Count);
            combo.Items.Add("Addr Value");
        }

        /// <summary>
        /// On an empty combo this builds 28 items: 0 Unused; 1 Master Relay (id 2); 2 to 17 Relay
        /// L1 to L16 (2000 to 2015); 18 to 22 Off Light 1 to 5 (3000 to 3004); 23 to 27 Go Light 1
        /// to 5 (4000 to 4004). After the 26 read items on a control combo, the same list starts at
        /// 26.
        /// </summary>
        private void PopulateWritePinData(System.Windows.Controls.ComboBox combo, Dictionary<int, int> idxToValue, Dictionary<int, int> valueToIdx, int defaultId)
        {
            if (combo.Items.Count == 0)
            {
                AddToDictionary(idxToValue, 0, UNUSED);
                AddToDictionary(valueToIdx, UNUSED, 0);
                combo.Items.Add("Unused");
            }
            // The Unused item is skipped when the combo already has items, so on a control combo
            // Master Relay comes right after Pit L8.
            AddToDictionary(idxToValue, combo.Items.Count, MASTER_RELAY);
            AddToDictionary(valueToIdx, MASTER_RELAY, combo.Items.Count);
            combo.Items.Add("Master Relay");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE, combo.Items.Count);
            combo.Items.Add("Relay: L1");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 1);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 1, combo.Items.Count);
            combo.Items.Add("Relay: L2");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 2);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 2, combo.Items.Count);
            combo.Items.Add("Relay: L3");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 3);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 3, combo.Items.Count);
            combo.Items.Add("Relay: L4");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 4);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 4, combo.Items.Count);
            combo.Items.Add("Relay: L5");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 5);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 5, combo.Items.Count);
            combo.Items.Add("Relay: L6");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 6);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 6, combo.Items.Count);
            combo.Items.Add("Relay: L7");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 7);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 7, combo.Items.Count);
            combo.Items.Add("Relay: L8");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 8);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 8, combo.Items.Count);
            combo.Items.Add("Relay: L9");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 9);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 9, combo.Items.Count);
            combo.Items.Add("Relay: L10");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 10);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 10, combo.Items.Count);
            combo.Items.Add("Relay: L11");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 11);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 11, combo.Items.Count);
            combo.Items.Add("Relay: L12");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 12);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 12, combo.Items.Count);
            combo.Items.Add("Relay: L13");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 13);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 13, combo.Items.Count);
            combo.Items.Add("Relay: L14");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 14);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 14, combo.Items.Count);
            combo.Items.Add("Relay: L15");
            AddToDictionary(idxToValue, combo.Items.Count, RELAY_LANE_BASE + 15);
            AddToDictionary(valueToIdx, RELAY_LANE_BASE + 15, combo.Items.Count);
            combo.Items.Add("Relay: L16");
            // Off lights follow the 16 relays: indices 18 to 22 on a data or address combo, and 43
            // to 47 on a control combo.
            AddToDictionary(idxToValue, combo.Items.Count, OFF_LIGHT_BASE);
            AddToDictionary(valueToIdx, OFF_LIGHT_BASE, combo.Items.Count);
            combo.Items.Add("Off Light: 1");
            AddToDictionary(idxToValue, combo.Items.Count, OFF_LIGHT_BASE + 1);
            AddToDictionary(valueToIdx, OFF_LIGHT_BASE + 1, combo.Items.Count);
            combo.Items.Add("Off Light: 2");
            AddToDictionary(idxToValue, combo.Items.Count, OFF_LIGHT_BASE + 2);
            AddToDictionary(valueToIdx, OFF_LIGHT_BASE + 2, combo.Items.Count);
            combo.Items.Add("Off Light: 3");
            AddToDictionary(idxToValue, combo.Items.Count, OFF_LIGHT_BASE + 3);
            AddToDictionary(valueToIdx, OFF_LIGHT_BASE + 3, combo.Items.Count);
            combo.Items.Add("Off Light: 4");
            AddToDictionary(idxToValue, combo.Items.Count, OFF_LIGHT_BASE + 4);
            AddToDictionary(valueToIdx, OFF_LIGHT_BASE + 4, combo.Items.Count);
            combo.Items.Add("Off Light: 5");
            AddToDictionary(idxToValue, combo.Items.Count, GO_LIGHT_BASE);
            AddToDictionary(valueToIdx, GO_LIGHT_BASE, combo.Items.Count);
            combo.Items.Add("Go Light: 1");
            AddToDictionary(idxToValue, combo.Items.Count, GO_LIGHT_BASE + 1);
            AddToDictionary(valueToIdx, GO_LIGHT_BASE + 1, combo.Items.Count);
            combo.Items.Add("Go Light: 2");
            AddToDictionary(idxToValue, combo.Items.Count, GO_LIGHT_BASE + 2);
            AddToDictionary(valueToIdx, GO_LIGHT_BASE + 2, combo.Items.Count);
            combo.Items.Add("Go Light: 3");
            AddToDictionary(idxToValue, combo.Items.Count, GO_LIGHT_BASE + 3);
            AddToDictionary(valueToIdx, GO_LIGHT_BASE + 3, combo.Items.Count);
            combo.Items.Add("Go Light: 4");
            AddToDictionary(idxToValue, combo.Items.Count, GO_LIGHT_BASE + 4);
            AddToDictionary(valueToIdx, GO_LIGHT_BASE + 4, combo.Items.Count);
            combo.Items.Add("Go Light: 5");

            // As in PopulateReadPinData, an id that has no item selects index 0, Unused.
            int idx = 0;
            valueToIdx.TryGetValue(defaultId, out idx);
            combo.SelectedIndex = idx;
        }

        /// <summary>
        /// Turns a list index into a port address. Indices 0 to 2 are fixed (888, 632, 956), which
        /// the manual box shows as 378, 278 and 3bc. Manual parses the box as hex, so "3bc" gives
        /// 956. An empty box or an out-of-range index gives 888.
        /// </summary>
        int IdxToPortAddress(int index)
        {
            int addr;
            switch (index)
            {
            case 0: addr = 888; break;
            case 1: addr = 632; break;
            case 2: addr = 956; break;
            case 3: 
                addr = 888;
                // Empty manual text keeps 888 without a warning.
                if (ManualPortAddr.Text.Length > 0)
                {
                    // manual hex address per http://support.microsoft.com/kb/70303
                    try
                    {
                        // Base-16 parse, so text such as "0x378" or "378" both yield 888, while
                        // non-hex text throws.
                        addr = Convert.ToInt32(ManualPortAddr.Text, 16);
                    }
                    catch
                    {
                        // The warning names 0x378, which is the 888 already stored in addr, so a
                        // bad entry still yields a usable address.
                        System.Windows.Forms.MessageBox.Show("Manual Port Address is not a valid integer, forcing 0x378", "Parameter Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    }
                }
                break;
            default: addr = 888; break;
            }
            return addr;
        }

        /// <summary>
        /// Inverse of the fixed cases in IdxToPortAddress. Every other address maps to Manual (3).
        /// </summary>
        static int PortAddressToIdx(int address)
        {
            int idx;
            switch (address)
            {
            case 888: idx = 0; break;
            case 632: idx = 1; break;
            case 956: idx = 2; break;
            default: idx = 3; break;
            }
            return idx;
        }

        /// <summary>
        /// Resolves one demux role to a raw pin, searching data slots before control slots. It
        /// returns null if neither register holds the id.
        /// </summary>
        private static HardwareIOPort.Pin GetDemuxPin(int[] dataPinIds, int[] controlPinIds, int id)
        {
            HardwareIOPort.Pin demuxPin = GetDemuxWritePin(dataPinIds, id, true);
            if (demuxPin == null)
            {
                demuxPin = GetDemuxWritePin(controlPinIds, id, false);
            }
            return demuxPin;
        }

        /// <summary>
        /// Resolves all five demux roles in one call. Any of them may come back null, and
        /// CreateInterface then builds addressed interfaces with no pins.
        /// </summary>
        public static void GetDemuxPin(int[] dataPinIds, int[] controlPinIds, out HardwareIOPort.Pin demuxAddrBit0LSB, out HardwareIOPort.Pin demuxAddrBit1, out HardwareIOPort.Pin demuxAddrBit2, out HardwareIOPort.Pin demuxAddrBit3, out HardwareIOPort.Pin demuxValue)
        {
            demuxAddrBit0LSB = GetDemuxPin(dataPinIds, controlPinIds, DEMUX_ADDRESS_BIT_0_LSB);
            demuxAddrBit1 = GetDemuxPin(dataPinIds, controlPinIds, DEMUX_ADDRESS_BIT_1);
            demuxAddrBit2 = GetDemuxPin(dataPinIds, controlPinIds, DEMUX_ADDRESS_BIT_2);
            demuxAddrBit3 = GetDemuxPin(dataPinIds, controlPinIds, DEMUX_ADDRESS_BIT_3);
            demuxValue = GetDemuxPin(dataPinIds, controlPinIds, DEMUX_VALUE);
        }

        /// <summary>
        /// Returns null unless the dialog was closed through Accept. Callers can treat null as
        /// "keep the old config".
        /// </summary>
        public ParallelPortConfig_v2 Config
        {
            get 
            {
                if (accepted_) 
                    return config_;
                return null;
            }
        }

        /// <summary>
        /// Every selection change rebuilds the config and reopens the port, so the LEDs test the
        /// new mapping straight away.
        /// </summary>
        private void ComboDirty(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
        {
            dirty_ = true;
            CreatePortConfig();
        }

        /// <summary>
        /// Index 3 makes the hex box editable. Any other choice writes that port's address into the
        /// box in hex and locks it, so the box always shows the address in use.
        /// </summary>
        private void PortChanged(object sender, System.Windows.RoutedEventArgs args)
        {
            if (portListBox_.SelectedIndex == 3)
            {
                ManualPortAddr.IsEnabled = true;
            }
            else
            {
                // For example, index 1 gives 632, shown as "278".
                ManualPortAddr.Text = IdxToPortAddress(portListBox_.SelectedIndex).ToString("x");
                ManualPortAddr.IsEnabled = false;
            }
            InputDirty(sender, args);
        }

        /// <summary>
        /// Shared handler for non-combo inputs such as checkboxes and the name and address text.
        /// </summary>
        private void InputDirty(object sender, System.Windows.RoutedEventArgs args)
        {
            dirty_ = true;
            CreatePortConfig();
        }

        /// <summary>
        /// dirty_ is cleared before Close, so HandleWindowClosing neither prompts nor reverts, and
        /// config_ stays as the last CreatePortConfig built it.
        /// </summary>
        private void accept__Click(object sender, RoutedEventArgs e)
        {
            dirty_ = false;
            accepted_ = true;
            this.Close();
        }

        /// <summary>
        /// Turns each combo's selected index into its role id through the family's dictionary. An
        /// index missing from the dictionary (such as -1 for no selection) gives 0, which is
        /// UNUSED.
        /// </summary>
        private int[] BuildIDArray(ComboBox[] registers, Dictionary<int,int> dictionary)
        {
            int[] ids = new int[registers.Length];
            for (int i = 0; i < registers.Length; ++i)
            {
                int val = UNUSED;
                // TryGetValue overwrites val with 0 on a miss, which matches UNUSED here.
                dictionary.TryGetValue(registers[i].SelectedIndex, out val);
                ids[i] = val;
            }
            return ids;
        }

        /// <summary>
        /// Returns true when the slot's id is governed by a global invert that is on: relays
        /// (MASTER_RELAY or 2000 to 2999) under globalInvertRelays_, and lamps (3000 to 4999) under
        /// globalInvertLights_. For example, with relay invert on, data index 3 maps to 2001 and
        /// returns true, while index 18 maps to 3000 and returns false unless light invert is also
        /// on.
        /// </summary>
        private bool invertWritePin(Dictionary<int,int> idxToValue, int idx)
        {
            bool invert = false;
            if (config_.globalInvertRelays_ != 0)
            {
                int val = UNUSED;
                idxToValue.TryGetValue(idx, out val);
                if (val == MASTER_RELAY || (val >= RELAY_LANE_BASE && val <= RELAY_LANE_MAX))
                {
                    invert = true;
                }
            }
            if (config_.globalInvertLights_ != 0)
            {
                int val = UNUSED;
                idxToValue.TryGetValue(idx, out val);
                if ((val >= OFF_LIGHT_BASE && val <= OFF_LIGHT_MAX) || (val >= GO_LIGHT_BASE && val <= GO_LIGHT_MAX))
                {
                    invert = true;
                }
            }
            return invert;
        }

        /// <summary>
        /// Rebuilds config_ from the whole UI, replaces the connection, rebuilds every pin list,
        /// and drives each write pin to the level paired with a red LED. It then forces a full read
        /// refresh. Edits call it repeatedly, so nothing here may depend on the previous
        /// connection.
        /// </summary>
        private void CreatePortConfig()
        {
            // Shares the window lock with DataReceived, so a reading cannot walk the pin lists
            // while they are being replaced.
            lock (this)
            {
                // if called from sender before we've initialized things, ignore
                if (statusCombos_ == null) return;
                // Checkbox states become the 0/1 ints that the config stores. IsChecked.Value
                // assumes the boxes are never left indeterminate.
                int invertLanes = 0;
                if (InvertLanes.IsChecked.Value) invertLanes = 1;
                int invertRelays = 0;
                if (InvertRelays.IsChecked.Value) invertRelays = 1;
                int invertLEDs = 0;
                if (InvertLEDs.IsChecked.Value) invertLEDs = 1;
                int lapsForPits = 0;
                if (LapsForPits.IsChecked.Value) lapsForPits = 1;
                int pitAsLap = 0;
                if (PitAsLap.IsChecked.Value) pitAsLap = 1;

                // Each family uses its own dictionary, because the same index means different ids
                // in different families. For example, index 3 is 1002 for status and 2001 for
                // data.
                int[] statusPinIds = BuildIDArray(statusCombos_, readIdxToValue_);
                int[] dataPinIds = BuildIDArray(dataCombos_, writeIdxToValue_);
                int[] controlPinIds = BuildIDArray(controlCombos_, readWriteIdxToValue_);
                int[] addressPinIds = BuildIDArray(addressCombos_, addressIdxToValue_);

                // The port address is recomputed from the list and the manual box on every call,
                // so a bad manual entry shows its warning each time anything changes.
                config_ = new ParallelPortConfig_v2(InterfaceName.Text,
                    IdxToPortAddress(portListBox_.SelectedIndex), invertLanes, invertRelays, invertLEDs, lapsForPits, pitAsLap,
                    statusPinIds, dataPinIds, controlPinIds, addressPinIds);

                // The old connection must be released before a new one opens the same port.
                if (connection_ != null)
                {
                    connection_.Dispose();
                    connection_ = null;
                }


                // One entry per status slot, with null where the slot is not a callbutton, lap or
                // pit input.
                statusPins_ = GetReadPins(statusPinIds, true);
                // Rebuilt in step with statusPins_ so DataReceived indexes both with the same i.
                statusLapPins_ = new List<bool>();
                for (int i = 0; i < statusCombos_.Length; ++i)
                {
                    int val = UNUSED;
                    readIdxToValue_.TryGetValue(statusCombos_[i].SelectedIndex, out val);
                    if (val >= LAP_LANE_BASE && val <= LAP_LANE_MAX)
                    {
                        statusLapPins_.Add(true);
                    }
                    else
                    {
                        statusLapPins_.Add(false);
                    }
                }

                // One entry per data slot, with null where the slot holds no write role.
                dataPins_ = GetWritePins(dataPinIds, true);
                // Control slots are read and written through separate lists. A slot with a read
                // role has a null write entry, and the reverse also holds.
                controlReadPins_ = GetReadPins(controlPinIds, false);
                // readIdxToValue_ is enough here because control combos begin with the same 26
                // read items. Write selections at index 26 and above are missing from it and come
                // out as UNUSED, so they are not lap.
                controlLapPins_ = new List<bool>();
                for (int i = 0; i < controlCombos_.Length; ++i)
                {
                    int val = UNUSED;
                    readIdxToValue_.TryGetValue(controlCombos_[i].SelectedIndex, out val);
                    if (val >= LAP_LANE_BASE && val <= LAP_LANE_MAX)
                    {
                        controlLapPins_.Add(true);
                    }
                    else
                    {
                        controlLapPins_.Add(false);
                    }
                }

                // Write entries for control slots that hold relay, lamp or demux roles.
                controlWritePins_ = GetWritePins(controlPinIds, false);
                // The demux pins are read back from the new config_ rather than resolved here, so
                // the address slots use the same demux wiring as the saved config.
                addressPins_ = GetAddressPins(addressPinIds, config_.demuxAddrBit0LSB_, config_.demuxAddrBit1_,
                    config_.demuxAddrBit2_, config_.demuxAddrBit3_, config_.demuxValue_);
                // The DataReceived handler is attached before Open and Start so no reading is
                // missed.
                connection_ = new ParallelConnection(config_, 1);
                connection_.DataReceived_ += new DataReceivedEventHandler(this.DataReceived);
                connection_.Open();
                connection_.Start();

                // The second argument to SetHigh is the level paired with the red LED, invert, as
                // ToggleWritePin shows. So each write pin starts in its off state and its LED is
                // reset to red to match.
                for (int i = 0; i < dataPins_.Count; ++i)
                {
                    if (dataPins_[i] != null)
                    {
                        bool invert = invertWritePin(writeIdxToValue_, dataCombos_[i].SelectedIndex);
                        dataPins_[i].SetHigh(connection_.Port, invert);
                    }
                    dataImages_[i].Source = red_;
                }
                // All four control LEDs are reset. Read slots are recoloured by the refresh below,
                // and write slots match the invert level written next.
                for (int i = 0; i < controlImages_.Length; ++i)
                {
                    controlImages_[i].Source = red_;
                }
                for (int i = 0; i < controlWritePins_.Count; ++i)
                {
                    if (controlWritePins_[i] != null)
                    {
                        bool invert = invertWritePin(readWriteIdxToValue_, controlCombos_[i].SelectedIndex);
                        controlWritePins_[i].SetHigh(connection_.Port, invert);
                    }
                }
                for (int i = 0; i < addressPins_.Count; ++i)
                {
                    if (addressPins_[i] != null)
                    {
                        bool invert = invertWritePin(addressIdxToValue_, addressCombos_[i].SelectedIndex);
                        addressPins_[i].SetHigh(connection_.Port, invert);
                    }
                    addressImages_[i].Source = red_;
                }
            }
            // A null event makes DataReceived report every read slot, not only changes, so the
            // LEDs reflect the new mapping straight away. It runs after the lock is released, and
            // DataReceived takes the lock again itself.
            DataReceived(null, null);   
        }

        /// <summary>
        /// Flips one write slot. The LED colour is the stored state: red to green writes !invert
        /// and green to red writes invert. The images array, compared by reference, picks which
        /// dictionary gives the slot's id for invertWritePin. A null pin (a slot with nothing to
        /// write) does nothing.
        /// </summary>
        private void ToggleWritePin(Image[] images, List<ParallelPortPinInterface> pins, int idx)
        {
            if (pins[idx] != null)
            {
                bool invert = false;
                // Reference comparison against the field arrays. A caller must pass one of these
                // three exact arrays, or invert stays false.
                if (images == dataImages_)
                {
                    invert = invertWritePin(writeIdxToValue_, dataCombos_[idx].SelectedIndex);
                }
                else if (images == controlImages_)
                {
                    invert = invertWritePin(readWriteIdxToValue_, controlCombos_[idx].SelectedIndex);
                }
                else if (images == addressImages_)
                {
                    invert = invertWritePin(addressIdxToValue_, addressCombos_[idx].SelectedIndex);
                }
                // Reading the LED instead of the port keeps the toggle consistent with what
                // CreatePortConfig last wrote.
                if (images[idx].Source == red_)
                {
                    images[idx].Source = green_;
                    pins[idx].SetHigh(connection_.Port, !invert);
                }
                else
                {
                    images[idx].Source = red_;
                    pins[idx].SetHigh(connection_.Port, invert);
                }
            }
        }

        /// <summary>
        /// The button's DataContext must be a string holding the slot number. The cast throws on
        /// anything else, and an index outside 0 to 7 would overrun the arrays.
        /// </summary>
        private void ToggleData(object sender, System.Windows.RoutedEventArgs e)
        {
            Button button = sender as Button;
            // Same pattern in ToggleControl and ToggleAddress. The string index goes into
            // ToggleWritePin with that family's images and pins.
            string dataContext = (string)button.DataContext;
            int idx = -1;
            idx = Convert.ToInt32(dataContext);
            ToggleWritePin(dataImages_, dataPins_, idx);
        }

        private void ToggleControl(object sender, System.Windows.RoutedEventArgs e)
        {
            Button button = sender as Button;
            string dataContext = (string)button.DataContext;
            int idx = -1;
            idx = Convert.ToInt32(dataContext);
            ToggleWritePin(controlImages_, controlWritePins_, idx);
        }

        private void ToggleAddress(object sender, System.Windows.RoutedEventArgs e)
        {
            Button button = sender as Button;
            string dataContext = (string)button.DataContext;
            int idx = -1;
            idx = Convert.ToInt32(dataContext);
            ToggleWritePin(addressImages_, addressPins_, idx);
        }

        /// <summary>
        /// Runs on the UI thread. context_ carries the slot index set in DataReceived, and the
        /// event type picks the array and the colour: HIGH means green and LOW means red.
        /// </summary>
        private void MainThreadManageParallelPortDataReceived_v2(ProtocolEventArgs args)
        {
            if (args.type_ == ProtocolEventType.SET_STATUS_PORT_HIGH)
            {
                statusImages_[(int)args.context_].Source = green_;
            }
            else if (args.type_ == ProtocolEventType.SET_STATUS_PORT_LOW)
            {
                statusImages_[(int)args.context_].Source = red_;
            }
            else if (args.type_ == ProtocolEventType.SET_CONTROL_PORT_READ_HIGH)
            {
                controlImages_[(int)args.context_].Source = green_;
            }
            else if (args.type_ == ProtocolEventType.SET_CONTROL_PORT_READ_LOW)
            {
                controlImages_[(int)args.context_].Source = red_;
            }
        }

        /// <summary>
        /// Recolours the read LEDs. A real event (non-null e) is handled only when its length_ is
        /// positive, and then only slots whose state changed since the last read. A null e, sent by
        /// CreatePortConfig, reports every slot. UI work is posted through BeginInvoke because this
        /// may run off the UI thread.
        /// </summary>
        private void DataReceived(object sender, DataReceivedEventArgs e)
        {
            lock (this)
            {
                // A null event always processes. An event with zero length is ignored.
                bool process = true;
                if (e != null)
                {
                    process = e.length_ > 0;
                }
                if (process)
                {
                    for (int i = 0; i < statusPins_.Count; ++i)
                    {
                        if (statusPins_[i] != null)
                        {
                            // By default the LED turns green when IsCurHigh returns true. When
                            // global lane inversion is on and the slot is a lap input, that flips,
                            // so a lap pin reading low shows green.
                            bool invert = true;
                            if (config_.globalInvertLanes_ != 0 && statusLapPins_[i])
                            {
                                invert = false;
                            }
                            // On a real event only edges are reported. The forced refresh reports
                            // every slot.
                            if (e == null || statusPins_[i].IsCurHigh(connection_.Port) != statusPins_[i].IsLastHigh(connection_.Port))
                            {
                                // With invert true, a pin reading high sends SET_STATUS_PORT_HIGH.
                                // With invert false, the same reading sends LOW.
                                if (statusPins_[i].IsCurHigh(connection_.Port) == invert)
                                {
                                    uiDispatcher_.BeginInvoke(new ManageParallelPortThreadDelegate_v2(MainThreadManageParallelPortDataReceived_v2),
                                        new ProtocolEventArgs(ProtocolEventType.SET_STATUS_PORT_HIGH, 0, i));
                                }
                                else
                                {
                                    uiDispatcher_.BeginInvoke(new ManageParallelPortThreadDelegate_v2(MainThreadManageParallelPortDataReceived_v2),
                                        new ProtocolEventArgs(ProtocolEventType.SET_STATUS_PORT_LOW, 0, i));
                                }
                            }
                        }
                        else if (e == null)
                        {
                            // During a forced refresh, slots with no read pin are shown red so
                            // that stale colours from the previous mapping are cleared.
                            uiDispatcher_.BeginInvoke(new ManageParallelPortThreadDelegate_v2(MainThreadManageParallelPortDataReceived_v2),
                                        new ProtocolEventArgs(ProtocolEventType.SET_STATUS_PORT_LOW, 0, i));
                        }
                    }
                    // Same logic for the control read slots, using controlLapPins_ and the control
                    // event types.
                    for (int i = 0; i < controlReadPins_.Count; ++i)
                    {
                        if (controlReadPins_[i] != null)
                        {
                            bool invert = true;
                            if (config_.globalInvertLanes_ != 0 && controlLapPins_[i])
                            {
                                invert = false;
                            }
                            if (e == null || controlReadPins_[i].IsCurHigh(connection_.Port) != controlReadPins_[i].IsLastHigh(connection_.Port))
                            {
                                if (controlReadPins_[i].IsCurHigh(connection_.Port) == invert)
                                {
                                    uiDispatcher_.BeginInvoke(new ManageParallelPortThreadDelegate_v2(MainThreadManageParallelPortDataReceived_v2),
                                        new ProtocolEventArgs(ProtocolEventType.SET_CONTROL_PORT_READ_HIGH, 0, i));
                                }
                                else
                                {
                                    uiDispatcher_.BeginInvoke(new ManageParallelPortThreadDelegate_v2(MainThreadManageParallelPortDataReceived_v2),
                                        new ProtocolEventArgs(ProtocolEventType.SET_CONTROL_PORT_READ_LOW, 0, i));
                                }
                            }
                        }
                        else if (e == null)
                        {
                            uiDispatcher_.BeginInvoke(new ManageParallelPortThreadDelegate_v2(MainThreadManageParallelPortDataReceived_v2),
                                        new ProtocolEventArgs(ProtocolEventType.SET_CONTROL_PORT_READ_LOW, 0, i));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps control slot 0 to 3 to the C0 to C3 constants. Any other index falls back to C3.
        /// </summary>
        private static uint ControlIdxToPin(int idx)
        {
            uint pin = HardwareIOPort.C3;
            switch (idx)
            {
            case 0:
                pin = HardwareIOPort.C0;
                break;
            case 1:
                pin = HardwareIOPort.C1;
                break;
            case 2:
                pin = HardwareIOPort.C2;
                break;
            case 3:
                pin = HardwareIOPort.C3;
                break;
            default:
                pin = HardwareIOPort.C3;
                break;
            }
            return pin;
        }

        /// <summary>
        /// Maps data slot 0 to 7 to D0 to D7. Out-of-range indices fall back to D7.
        /// </summary>
        private static uint DataIdxToPin(int idx)
        {
            uint pin = HardwareIOPort.D7;
            switch (idx)
            {
            case 0:
                pin = HardwareIOPort.D0;
                break;
            case 1:
                pin = HardwareIOPort.D1;
                break;
            case 2:
                pin = HardwareIOPort.D2;
                break;
            case 3:
                pin = HardwareIOPort.D3;
                break;
            case 4:
                pin = HardwareIOPort.D4;
                break;
            case 5:
                pin = HardwareIOPort.D5;
                break;
            case 6:
                pin = HardwareIOPort.D6;
                break;
            case 7:
                pin = HardwareIOPort.D7;
                break;
            default:
                pin = HardwareIOPort.D7;
                break;
            }
            return pin;
        }

        /// <summary>
        /// Maps status slot 0 to 4 to S3 to S7, matching the order of statusCombos_. Out-of-range
        /// indices fall back to S7.
        /// </summary>
        private static uint StatusIdxToPin(int idx)
        {
            uint pin = HardwareIOPort.S7;
            switch (idx)
            {
            case 0:
                pin = HardwareIOPort.S3;
                break;
            case 1:
                pin = HardwareIOPort.S4;
                break;
            case 2:
                pin = HardwareIOPort.S5;
                break;
            case 3:
                pin = HardwareIOPort.S6;
                break;
            case 4:
                pin = HardwareIOPort.S7;
                break;
            default:
                pin = HardwareIOPort.S7;
                break;
            }
            return pin;
        }

        /// <summary>
        /// Builds one pin interface. A zero address wraps the single direct pin. A non-zero address
        /// wraps the four demux address pins plus the value pin, set to that address. The result is
        /// never null.
        /// </summary>
        private static ParallelPortPinInterface CreateInterface(HardwareIOPort.Pin pin, 
            HardwareIOPort.Pin demuxAddrBit0LSB, HardwareIOPort.Pin demuxAddrBit1, HardwareIOPort.Pin demuxAddrBit2, HardwareIOPort.Pin demuxAddrBit3, HardwareIOPort.Pin demuxValue,
            uint address)
        {
            ParallelPortPinInterface ppPinInterface = new ParallelPortPinInterface();
            // Zero is kept for direct pins, which is why address slots are numbered from 1.
            if (address > 0)
            {
                // it's an address, verify we're ready for one
                if (demuxAddrBit0LSB != null && demuxAddrBit1 != null && demuxAddrBit2 != null && demuxAddrBit3 != null && demuxValue != null)
                {
                    // Address bits are added from the least significant bit up. If any demux pin
                    // is missing, none are added and the interface comes back without pins.
                    ppPinInterface.AddPin(demuxAddrBit0LSB);
                    ppPinInterface.AddPin(demuxAddrBit1);
                    ppPinInterface.AddPin(demuxAddrBit2);
                    ppPinInterface.AddPin(demuxAddrBit3);
                    ppPinInterface.SetAddress(address, demuxValue);
                }
            }
            else
            {
                ppPinInterface.AddPin(pin);
            }
            return ppPinInterface;
        }

        /// <summary>
        /// Builds a list parallel to the register, with a direct interface where the id is a
        /// callbutton, lap or pit input and null elsewhere. This slot-ordered form is what
        /// DataReceived walks.
        /// </summary>
        private List<ParallelPortPinInterface> GetReadPins(int[] register, bool status)
        {
            List<ParallelPortPinInterface> list = new List<ParallelPortPinInterface>();
            for (int i = 0; i < register.Length; ++i)
            {
                // Only these three id kinds are inputs, so write ids on a control slot get null
                // here.
                if (register[i] == MASTER_CALLBUTTON ||
                    (register[i] >= LAP_LANE_BASE && register[i] <= LAP_LANE_MAX) ||
                    (register[i] >= PIT_LANE_BASE && register[i] <= PIT_LANE_MAX))
                {
                    ParallelPortPinInterface pin;
                    if (status)
                    {
                        pin = CreateInterface(HardwareIOPort.GetPin(StatusIdxToPin(i)), null, null, null, null, null, 0);
                    }
                    else
                    {
                        pin = CreateInterface(HardwareIOPort.GetPin(ControlIdxToPin(i)), null, null, null, null, null, 0);
                    }
                    list.Add(pin);
                }
                else
                {
                    list.Add(null);
                }
            }
            return list;
        }

        /// <summary>
        /// Places an input pin in the list at id minus min, not at its slot. The list then runs by
        /// lane. For example, S5 (slot 2) holding 1003 with min 1000 puts S5's interface at index
        /// 3, with nulls added in front as needed. If a later match targets the same index, it
        /// overwrites the earlier one.
        /// </summary>
        private static void GetReadPins(List<ParallelPortPinInterface> list, int[] register, bool status, int min, int max)
        {
            for (int i = 0; i < register.Length; ++i)
            {
                if (register[i] >= min && register[i] <= max)
                {
                    // Zero-based lane or pit number derived from the id.
                    int listIdx = register[i] - min;
                    // Pads up to listIdx so the add below lands exactly at listIdx. For example,
                    // an empty list with listIdx 3 gets three nulls and then the pin.
                    while (list.Count < listIdx)
                    {
                        list.Add(null);
                    }
                    ParallelPortPinInterface pin;
                    if (status)
                    {
                        pin = CreateInterface(HardwareIOPort.GetPin(StatusIdxToPin(i)), null, null, null, null, null, 0);
                    }
                    else
                    {
                        pin = CreateInterface(HardwareIOPort.GetPin(ControlIdxToPin(i)), null, null, null, null, null, 0);
                    }
                    // fill in the pin
                    if (list.Count <= listIdx)
                    {
                        // The list was just padded to count == listIdx, so this add lands at
                        // listIdx. The else branch replaces an entry that already exists.
                        list.Add(pin);
                    }
                    else
                    {
                        list[listIdx] = pin;
                    }
                }
            }
        }

        /// <summary>
        /// Places lap pins by lane number into a list that may already hold entries.
        /// </summary>
        private static void GetLapPins(List<ParallelPortPinInterface> list, int[] register, bool status)
        {
            GetReadPins(list, register, status, LAP_LANE_BASE, LAP_LANE_MAX);
        }

        /// <summary>
        /// Builds a per-lane list of pit inputs. When laps double as pits, the lap pins are laid
        /// down first and any real pit pin on the same lane then replaces them. For example, lap on
        /// S4 (1001) and pit on C0 (5001) leave C0 at index 1. Control entries also replace status
        /// entries on the same lane.
        /// </summary>
        public static List<ParallelPortPinInterface> GetPitPins(bool useLapForPits, int[] statusPinIds, int[] controlPinIds)
        {
            List<ParallelPortPinInterface> list = new List<ParallelPortPinInterface>();
            if (useLapForPits)
            {
                GetLapPins(list, statusPinIds, true);
                GetLapPins(list, controlPinIds, false);
            }
            GetReadPins(list, statusPinIds, true, PIT_LANE_BASE, PIT_LANE_MAX);
            GetReadPins(list, controlPinIds, false, PIT_LANE_BASE, PIT_LANE_MAX);
            return list;
        }

        /// <summary>
        /// Per-lane lap inputs, with status slots first and control slots replacing them on the
        /// same lane.
        /// </summary>
        public static List<ParallelPortPinInterface> GetLapPins(int[] statusPinIds, int[] controlPinIds)
        {
            List<ParallelPortPinInterface> list = new List<ParallelPortPinInterface>();
            GetLapPins(list, statusPinIds, true);
            GetLapPins(list, controlPinIds, false);
            return list;
        }

        /// <summary>
        /// Returns a direct interface for the first slot holding id, or null if none does. Any
        /// later duplicates are ignored.
        /// </summary>
        private static ParallelPortPinInterface GetReadPin(int[] register, int id, bool status)
        {
            for (int i = 0; i < register.Length; ++i)
            {
                if (register[i] == id)
                {
                    if (status)
                    {
                        return CreateInterface(HardwareIOPort.GetPin(StatusIdxToPin(i)), null, null, null, null, null, 0);
                    }
                    else
                    {
                        return CreateInterface(HardwareIOPort.GetPin(ControlIdxToPin(i)), null, null, null, null, null, 0);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Status slots take priority. Control slots are searched only if no status slot holds the
        /// callbutton.
        /// </summary>
        public static ParallelPortPinInterface GetMasterCallbuttonPin(int[] statusPinIds, int[] controlPinIds)
        {
            ParallelPortPinInterface pin = GetReadPin(statusPinIds, MASTER_CALLBUTTON, true);
            if (pin == null)
            {
                pin = GetReadPin(controlPinIds, MASTER_CALLBUTTON, false);
            }
            return pin;
        }

        /// <summary>
        /// Like GetReadPin, but returns the raw HardwareIOPort.Pin for a data or control slot,
        /// because demux pins are wired into interfaces rather than used alone.
        /// </summary>
        private static HardwareIOPort.Pin GetDemuxWritePin(int[] register, int id, bool data)
        {
            for (int i = 0; i < register.Length; ++i)
            {
                if (register[i] == id)
                {
                    if (data)
                    {
                        return HardwareIOPort.GetPin(DataIdxToPin(i));
                    }
                    else
                    {
                        return HardwareIOPort.GetPin(ControlIdxToPin(i));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a demux-addressed interface for the first address slot holding id. Slot i
        /// becomes address i + 1, so slot 0 (A1) is address 1.
        /// </summary>
        private static ParallelPortPinInterface GetAddressWritePin(int[] register, int id, 
            HardwareIOPort.Pin demuxAddrBit0LSB, HardwareIOPort.Pin demuxAddrBit1, HardwareIOPort.Pin demuxAddrBit2, HardwareIOPort.Pin demuxAddrBit3, HardwareIOPort.Pin demuxValue)
        {
            for (uint i = 0; i < register.Length; ++i)
            {
                if (register[i] == id)
                {
                    // addr val is 1 + address index
                    return CreateInterface(null, demuxAddrBit0LSB, demuxAddrBit1, demuxAddrBit2, demuxAddrBit3, demuxValue, i + 1);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a direct output interface for the first data or control slot holding id, or
        /// null.
        /// </summary>
        private static ParallelPortPinInterface GetWritePin(int[] register, int id, bool data)
        {
            for (int i = 0; i < register.Length; ++i)
            {
                if (register[i] == id)
                {
                    if (data)
                    {
                        return CreateInterface(HardwareIOPort.GetPin(DataIdxToPin(i)), null, null, null, null, null, 0);
                    }
                    else
                    {
                        return CreateInterface(HardwareIOPort.GetPin(ControlIdxToPin(i)), null, null, null, null, null, 0);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Search order is data, then control, then address slots. The first match wins, so a
        /// direct pin beats a demux address for the master relay.
        /// </summary>
        public static ParallelPortPinInterface GetMasterRelayPin(int[] dataPinIds, int[] controlPinIds, int[] addressPinIds,
            HardwareIOPort.Pin demuxAddrBit0LSB, HardwareIOPort.Pin demuxAddrBit1, HardwareIOPort.Pin demuxAddrBit2, HardwareIOPort.Pin demuxAddrBit3, HardwareIOPort.Pin demuxValue)
        {
            ParallelPortPinInterface pin = GetWritePin(dataPinIds, MASTER_RELAY, true);
            if (pin == null)
            {
                pin = GetWritePin(controlPinIds, MASTER_RELAY, false);
            }
            if (pin == null)
            {
                pin = GetAddressWritePin(addressPinIds, MASTER_RELAY, demuxAddrBit0LSB, demuxAddrBit1, demuxAddrBit2, demuxAddrBit3, demuxValue);
            }
            return pin;
        }

        /// <summary>
        /// Per-lane relay list, filled in order from data, control and address slots. A later
        /// source replaces an earlier one on the same lane, so an addressed relay takes precedence
        /// over a direct one.
        /// </summary>
        public static List<ParallelPortPinInterface> GetLaneRelayPins(int[] dataPinIds, int[] controlPinIds, int[] addressPinIds,
            HardwareIOPort.Pin demuxAddrBit0LSB, HardwareIOPort.Pin demuxAddrBit1, HardwareIOPort.Pin demuxAddrBit2, HardwareIOPort.Pin demuxAddrBit3, HardwareIOPort.Pin demuxValue)
        {
            List<ParallelPortPinInterface> list = new List<ParallelPortPinInterface>();
            GetWritePins(list, dataPinIds, RELAY_LANE_BASE, RELAY_LANE_MAX, true);
            GetWritePins(list, controlPinIds, RELAY_LANE_BASE, RELAY_LANE_MAX, false);
            GetAddressWritePins(list, addressPinIds, demuxAddrBit0LSB, demuxAddrBit1, demuxAddrBit2, demuxAddrBit3, demuxValue, RELAY_LANE_BASE, RELAY_LANE_MAX);
            return list;
        }

        /// <summary>
        /// True for every output role: master relay, the five demux roles, lane relays and both
        /// lamp ranges. Input ids and UNUSED give false.
        /// </summary>
        private bool IsWriteID(int id)
        {
            if (id == MASTER_RELAY || id == DEMUX_ADDRESS_BIT_0_LSB || id == DEMUX_ADDRESS_BIT_1 || id == DEMUX_ADDRESS_BIT_2 || id == DEMUX_ADDRESS_BIT_3 || id == DEMUX_VALUE ||
                (id >= RELAY_LANE_BASE && id <= RELAY_LANE_MAX) ||
                (id >= GO_LIGHT_BASE && id <= GO_LIGHT_MAX) ||
                (id >= OFF_LIGHT_BASE && id <= OFF_LIGHT_MAX))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// One entry per address slot, parallel to addressCombos_. Each slot holding any write id
        /// gets an interface addressed at slot + 1, and every other slot gets null.
        /// </summary>
        private List<ParallelPortPinInterface> GetAddressPins(int[] register, 
            HardwareIOPort.Pin demuxAddrBit0LSB, HardwareIOPort.Pin demuxAddrBit1, HardwareIOPort.Pin demuxAddrBit2, HardwareIOPort.Pin demuxAddrBit3, HardwareIOPort.Pin demuxValue)
        {
            List<ParallelPortPinInterface> list = new List<ParallelPortPinInterface>();
            for (uint i = 0; i < register.Length; ++i)
            {
                if (IsWriteID(register[i]))
                {
                    // addr val is 1 + address index
                    ParallelPortPinInterface pin = CreateInterface(null, demuxAddrBit0LSB, demuxAddrBit1, demuxAddrBit2, demuxAddrBit3, demuxValue, i + 1);
                    list.Add(pin);
                }
                else
                {
                    list.Add(null);
                }
            }
            return list;
        }

        /// <summary>
        /// One entry per data or control slot, with a direct interface where the id is an output
        /// role and null elsewhere, so the result lines up with that family's combos.
        /// </summary>
        private List<ParallelPortPinInterface> GetWritePins(int[] register, bool data)
        {
            List<ParallelPortPinInterface> list = new List<ParallelPortPinInterface>();
            for (int i = 0; i < register.Length; ++i)
            {
                if (IsWriteID(register[i]))
                {
                    ParallelPortPinInterface pin;
                    if (data)
                    {
                        pin = CreateInterface(HardwareIOPort.GetPin(DataIdxToPin(i)), null, null, null, null, null, 0);
                    }
                    else
                    {
                        pin = CreateInterface(HardwareIOPort.GetPin(ControlIdxToPin(i)), null, null, null, null, null, 0);
                    }
                    list.Add(pin);
                }
                else
                {
                    list.Add(null);
                }
            }
            return list;
        }

        /// <summary>
        /// Places direct output pins by role number (id minus idMin), padding with nulls. For
        /// example, D2 holding 2004 lands at index 4. A later match for the same index replaces an
        /// earlier one.
        /// </summary>
        private static void GetWritePins(List<ParallelPortPinInterface> list, int[] register, int idMin, int idMax, bool data)
        {
            for (int i = 0; i < register.Length; ++i)
            {
                if (register[i] >= idMin && register[i] <= idMax)
                {
                    int listIdx = register[i] - idMin;
                    while (list.Count < listIdx)
                    {
                        list.Add(null);
                    }
                    ParallelPortPinInterface pin;
                    if (data)
                    {
                        pin = CreateInterface(HardwareIOPort.GetPin(DataIdxToPin(i)), null, null, null, null, null, 0);
                    }
                    else
                    {
                        pin = CreateInterface(HardwareIOPort.GetPin(ControlIdxToPin(i)), null, null, null, null, null, 0);
                    }
                    // fill in the pin
                    if (list.Count <= listIdx)
                    {
                        list.Add(pin);
                    }
                    else
                    {
                        list[listIdx] = pin;
                    }
                }
            }
        }

        /// <summary>
        /// One entry per register slot: an interface addressed at slot + 1 for output ids and null
        /// for the rest.
        /// </summary>
        private List<ParallelPortPinInterface> GetWritePins(int[] register,                    
            HardwareIOPort.Pin demuxAddrBit0LSB, HardwareIOPort.Pin demuxAddrBit1, HardwareIOPort.Pin demuxAddrBit2, HardwareIOPort.Pin demuxAddrBit3, HardwareIOPort.Pin demuxValue)
        {
            List<ParallelPortPinInterface> list = new List<ParallelPortPinInterface>();
            for (uint i = 0; i < register.Length; ++i)
            {
                if (IsWriteID(register[i]))
                {
                    // addr val is 1 + address index
                    ParallelPortPinInterface pin = CreateInterface(null, demuxAddrBit0LSB, demuxAddrBit1, demuxAddrBit2, demuxAddrBit3, demuxValue, i + 1);
                    list.Add(pin);
                }
                else
                {
                    list.Add(null);
                }
            }
            return list;
        }

        // ids must be greater than or equal to idMin and less than or equal to idMax
        // all of these are in addresses on the device, so the only value changed is
        // the demuxValue, and for each matching id, there should be exactly one matching index
        // which is going to get stored in the proper location in the list -- the remainder of
        // the code here is defensive to help us manage if something unexpected occurs
        private static void GetAddressWritePins(List<ParallelPortPinInterface> list, int[] register,
            HardwareIOPort.Pin demuxAddrBit0LSB, HardwareIOPort.Pin demuxAddrBit1, HardwareIOPort.Pin demuxAddrBit2, HardwareIOPort.Pin demuxAddrBit3, HardwareIOPort.Pin demuxValue,
            int idMin, int idMax)
        {
            // For example, Ab (slot 10) holding 2003 gives listIdx 3 and an interface at demux
            // address 11. It replaces any data or control pin already placed at lane index 3.
            for (uint i = 0; i < register.Length; ++i)
            {
                if (register[i] >= idMin && register[i] <= idMax)
                {
                    int listIdx = register[i] - idMin;
                    while (list.Count < listIdx)
                    {
                        list.Add(null);
                    }
                    // addr val is 1 + address index
                    ParallelPortPinInterface pin = CreateInterface(null, demuxAddrBit0LSB, demuxAddrBit1, demuxAddrBit2, demuxAddrBit3, demuxValue, i + 1);
                    if (list.Count <= listIdx)
                    {
                        list.Add(pin);
                    }
                    else
                    {
                        list[listIdx] = pin;
                    }
                }
            }
        }

        /// <summary>
        /// Per-light list for off lamps, indexed by light number (3000 gives 0). It is filled from
        /// data, then control, then address slots, and later sources replace earlier ones.
        /// </summary>
        public static List<ParallelPortPinInterface> GetOffLampPins(int[] dataPinIds, int[] controlPinIds, int[] addressPinIds,
            HardwareIOPort.Pin demuxAddrBit0LSB, HardwareIOPort.Pin demuxAddrBit1, HardwareIOPort.Pin demuxAddrBit2, HardwareIOPort.Pin demuxAddrBit3, HardwareIOPort.Pin demuxValue)
        {
            List<ParallelPortPinInterface> list = new List<ParallelPortPinInterface>();
            GetWritePins(list, dataPinIds, OFF_LIGHT_BASE, OFF_LIGHT_MAX, true);
            GetWritePins(list, controlPinIds, OFF_LIGHT_BASE, OFF_LIGHT_MAX, false);
            GetAddressWritePins(list, addressPinIds, demuxAddrBit0LSB, demuxAddrBit1, demuxAddrBit2, demuxAddrBit3, demuxValue, OFF_LIGHT_BASE, OFF_LIGHT_MAX);
            return list;
        }

        /// <summary>
        /// Same as GetOffLampPins for the go-lamp range 4000 to 4999. For example, Go Light 2
        /// (4001) ends up at index 1.
        /// </summary>
        public static List<ParallelPortPinInterface> GetGoLampPins(int[] dataPinIds, int[] controlPinIds, int[] addressPinIds,
            HardwareIOPort.Pin demuxAddrBit0LSB, HardwareIOPort.Pin demuxAddrBit1, HardwareIOPort.Pin demuxAddrBit2, HardwareIOPort.Pin demuxAddrBit3, HardwareIOPort.Pin demuxValue)
        {
            List<ParallelPortPinInterface> list = new List<ParallelPortPinInterface>();
            GetWritePins(list, dataPinIds, GO_LIGHT_BASE, GO_LIGHT_MAX, true);
            GetWritePins(list, controlPinIds, GO_LIGHT_BASE, GO_LIGHT_MAX, false);
            GetAddressWritePins(list, addressPinIds, demuxAddrBit0LSB, demuxAddrBit1, demuxAddrBit2, demuxAddrBit3, demuxValue, GO_LIGHT_BASE, GO_LIGHT_MAX);
            return list;
        }
    }
}
