/*
 * Builds the window that binds a board's pin roles to an ArduinoModel, fills the serial-port list
 * and keeps a live ArduinoProtocol connection open for feedback while the user edits. The
 * constructor gathers the XAML pin controls into pin-indexed arrays and fills every combo box with
 * the same role list. While filling them it records index-to-role maps in static dictionaries,
 * which ValueToIndex and IndexToValue also read, and then opens the first connection through
 * CreatePortConfig. Later edits reopen the connection or resend pin modes or debounce settings,
 * and protocol callbacks recolour the pin and connection lamps. Model yields the model only after
 * the user accepts, and closing disposes the connection.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Windows.Threading;
using RaceCoordinator.Converters;
using System.IO;

namespace RaceCoordinator.Protocols
{
    public partial class ArduinoSetup : Window
    {
        //enumeration of GPIO pins that are in use
        private static Dictionary<int, int> analogToValue_ = new Dictionary<int, int>();
        /// <summary>
        /// Static, so the first window constructed fills these maps and every later instance, plus
        /// the static ValueToIndex and IndexToValue, shares them; AddToDictionary never overwrites
        /// a key, so later windows leave the entries as they were. analogToValue_ maps combo index
        /// to role code and this map goes the other way.
        /// </summary>
        private static Dictionary<int, int> valueToAnalog_ = new Dictionary<int, int>();

        /// <summary>
        /// Digital maps hold the input roles followed by the output roles, because each digital
        /// combo lists read entries first and write entries after them.
        /// </summary>
        private static Dictionary<int, int> digitalToValue_ = new Dictionary<int, int>();
        private static Dictionary<int, int> valueToDigital_ = new Dictionary<int, int>();

        /// <summary>
        /// Sizes of the pin-indexed control arrays; a pin number taken from a button or a protocol
        /// event is used directly as an index into them.
        /// </summary>
        public static readonly int MAX_ANALOG_PINS = 16;
        public static readonly int MAX_DIGITAL_PINS = 54;

        private string startDir_;
        /// <summary>
        /// Set only by accept__Click, and Model returns null until it is true.
        /// </summary>
        private bool accepted_;

        private ArduinoModel model_;

        /// <summary>
        /// Replaced on every CreatePortConfig call with newCom true and disposed when the window
        /// closes, so it is null only before the first open or after closing.
        /// </summary>
        private ArduinoProtocol connection_;
        /// <summary>
        /// Captured on the constructing UI thread and handed to each new ArduinoProtocol.
        /// </summary>
        private Dispatcher uiDispatcher_;
        /// <summary>
        /// Stays false while the constructor fills the controls, so any handler that reaches
        /// CreatePortConfig during construction returns without opening a connection.
        /// </summary>
        private bool initialized_;

        //Indicator "lamp" for input states
        private BitmapFrame red_;
        /// <summary>
        /// The toggle handlers read an output's current state by comparing its Image.Source with
        /// red_ by reference, so lamps should only ever be given these two instances.
        /// </summary>
        private BitmapFrame green_;
        private GroupBox[] analogGroups_;
        private Image[] analogImages_;
        private ComboBox[] analogCombos_;

        private GroupBox[] digitalGroups_;
        private Image[] digitalImages_;
        private ComboBox[] digitalCombos_;

        /// <summary>
        /// Combo index where the analog output roles begin. It is read before PopulateWritePinData
        /// adds "Unused", so for an initially empty combo it is 0 and "Unused" sits at that index.
        /// </summary>
        private int analogComboWriteIndexStart_;
        /// <summary>
        /// Combo index where the digital output roles begin. With initially empty combos the read
        /// list fills indices 0 to 14, so this is 15 and "Master Relay" is index 15.
        /// </summary>
        private int digitalComboWriteIndexStart_;

        public ArduinoSetup(string startDir, ArduinoModel model)
        {
            model_ = model;
            initialized_ = false;

            // The AIN, DOUT and lamp controls used below exist only after InitializeComponent has
            // run.
            InitializeComponent();
            this.DataContext = model_;   

            //Add in available ports
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");

			// Without the SERIALCOMM key (for example when no serial driver has registered a port)
			// a fixed COM1 to COM10 list is offered instead.
			if(rk == null)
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
                foreach (string s in rk.GetValueNames())
                {
                    // The port name is the value's data, not the value's name.
                    String val = rk.GetValue(s) as string;

                    portListBox_.Items.Add(val);
                }
                rk.Close();
			}

            if (model_.ComPort != null)
            {
                // Preselects the first list entry whose text equals the model's saved port; if
                // none matches, nothing is selected and accept__Click will refuse the
                // configuration.
                for (int i = 0; i < portListBox_.Items.Count; i++)
                {
                    string item = portListBox_.Items[i] as string;

                    if (model_.ComPort.CompareTo(item) == 0)
                    {
                        portListBox_.SelectedIndex = i;
                        break;
                    }
                }
            }

            uiDispatcher_ = Dispatcher.CurrentDispatcher;
            this.Closing += new System.ComponentModel.CancelEventHandler(HandleWindowClosing);

            // LoadImage resolves its path against startDir_, so startDir_ has to be assigned
            // before the lamp bitmaps are loaded below.
            startDir_ = startDir;
            accepted_ = false;

            //Load "lamp" indicators
            red_ = LoadImage(@"data\images\ui\led_red.png");
            green_ = LoadImage(@"data\images\ui\led_green.png");
            red.Source = red_;
            green.Source = green_;
            connection.Source = red_;

            // Every control array is indexed by pin number, so AIN5's combo, group and lamp all
            // sit at index 5.
            analogCombos_ = new ComboBox[MAX_ANALOG_PINS];
            analogCombos_[0] = AIN0;
            analogCombos_[1] = AIN1;
            analogCombos_[2] = AIN2;
            analogCombos_[3] = AIN3;
            analogCombos_[4] = AIN4;
            analogCombos_[5] = AIN5;
            analogCombos_[6] = AIN6;
            analogCombos_[7] = AIN7;
            analogCombos_[8] = AIN8;
            analogCombos_[9] = AIN9;
            analogCombos_[10] = AIN10;
            analogCombos_[11] = AIN11;
            analogCombos_[12] = AIN12;
            analogCombos_[13] = AIN13;
            analogCombos_[14] = AIN14;
            analogCombos_[15] = AIN15;

            analogGroups_ = new GroupBox[MAX_ANALOG_PINS];
            analogGroups_[0] = AINGroup0;
            analogGroups_[1] = AINGroup1;
            analogGroups_[2] = AINGroup2;
            analogGroups_[3] = AINGroup3;
            analogGroups_[4] = AINGroup4;
            analogGroups_[5] = AINGroup5;
            analogGroups_[6] = AINGroup6;
            analogGroups_[7] = AINGroup7;
            analogGroups_[8] = AINGroup8;
            analogGroups_[9] = AINGroup9;
            analogGroups_[10] = AINGroup10;
            analogGroups_[11] = AINGroup11;
            analogGroups_[12] = AINGroup12;
            analogGroups_[13] = AINGroup13;
            analogGroups_[14] = AINGroup14;
            analogGroups_[15] = AINGroup15;

            analogImages_ = new Image[MAX_ANALOG_PINS];
            analogImages_[0] = led_AIN0;
            analogImages_[1] = led_AIN1;
            analogImages_[2] = led_AIN2;
            analogImages_[3] = led_AIN3;
            analogImages_[4] = led_AIN4;
            analogImages_[5] = led_AIN5;
            analogImages_[6] = led_AIN6;
            analogImages_[7] = led_AIN7;
            analogImages_[8] = led_AIN8;
            analogImages_[9] = led_AIN9;
            analogImages_[10] = led_AIN10;
            analogImages_[11] = led_AIN11;
            analogImages_[12] = led_AIN12;
            analogImages_[13] = led_AIN13;
            analogImages_[14] = led_AIN14;
            analogImages_[15] = led_AIN15;

            for (int i = 0; i < analogImages_.Length; i++)
            {
                analogImages_[i].Source = red_;
            }

            // Each analog combo gets only output roles. For an empty combo, index 0 is "Unused", 1
            // is "Master Relay" and 17 is "Winner Led: L2".
            for (int i = 0; i < analogCombos_.Length; i++)
            {
                analogComboWriteIndexStart_ = analogCombos_[i].Items.Count;
                PopulateWritePinData(analogCombos_[i], analogToValue_, valueToAnalog_);
            }

            digitalCombos_ = new ComboBox[MAX_DIGITAL_PINS];
            digitalCombos_[0] = DOUT0;
            digitalCombos_[1] = DOUT1;
            digitalCombos_[2] = DOUT2;
            digitalCombos_[3] = DOUT3;
            digitalCombos_[4] = DOUT4;
            digitalCombos_[5] = DOUT5;
            digitalCombos_[6] = DOUT6;
            digitalCombos_[7] = DOUT7;
            digitalCombos_[8] = DOUT8;
            digitalCombos_[9] = DOUT9;
            digitalCombos_[10] = DOUT10;
            digitalCombos_[11] = DOUT11;
            digitalCombos_[12] = DOUT12;
            digitalCombos_[13] = DOUT13;
            digitalCombos_[14] = DOUT14;
            digitalCombos_[15] = DOUT15;
            digitalCombos_[16] = DOUT16;
            digitalCombos_[17] = DOUT17;
            digitalCombos_[18] = DOUT18;
            digitalCombos_[19] = DOUT19;
            digitalCombos_[20] = DOUT20;
            digitalCombos_[21] = DOUT21;
            digitalCombos_[22] = DOUT22;
            digitalCombos_[23] = DOUT23;
            digitalCombos_[24] = DOUT24;
            digitalCombos_[25] = DOUT25;
            digitalCombos_[26] = DOUT26;
            digitalCombos_[27] = DOUT27;
            digitalCombos_[28] = DOUT28;
            digitalCombos_[29] = DOUT29;
            digitalCombos_[30] = DOUT30;
            digitalCombos_[31] = DOUT31;
            digitalCombos_[32] = DOUT32;
            digitalCombos_[33] = DOUT33;
            digitalCombos_[34] = DOUT34;
            digitalCombos_[35] = DOUT35;
            digitalCombos_[36] = DOUT36;
            digitalCombos_[37] = DOUT37;
            digitalCombos_[38] = DOUT38;
            digitalCombos_[39] = DOUT39;
            digitalCombos_[40] = DOUT40;
            digitalCombos_[41] = DOUT41;
            digitalCombos_[42] = DOUT42;
            digitalCombos_[43] = DOUT43;
            digitalCombos_[44] = DOUT44;
            digitalCombos_[45] = DOUT45;
            digitalCombos_[46] = DOUT46;
            digitalCombos_[47] = DOUT47;
            digitalCombos_[48] = DOUT48;
            digitalCombos_[49] = DOUT49;
            digitalCombos_[50] = DOUT50;
            digitalCombos_[51] = DOUT51;
            digitalCombos_[52] = DOUT52;
            digitalCombos_[53] = DOUT53;

            digitalGroups_ = new GroupBox[MAX_DIGITAL_PINS];
            digitalGroups_[0] = DOUTGroup0;
            digitalGroups_[1] = DOUTGroup1;
            digitalGroups_[2] = DOUTGroup2;
            digitalGroups_[3] = DOUTGroup3;
            digitalGroups_[4] = DOUTGroup4;
            digitalGroups_[5] = DOUTGroup5;
            digitalGroups_[6] = DOUTGroup6;
            digitalGroups_[7] = DOUTGroup7;
            digitalGroups_[8] = DOUTGroup8;
            digitalGroups_[9] = DOUTGroup9;
            digitalGroups_[10] = DOUTGroup10;
            digitalGroups_[11] = DOUTGroup11;
            digitalGroups_[12] = DOUTGroup12;
            digitalGroups_[13] = DOUTGroup13;
            digitalGroups_[14] = DOUTGroup14;
            digitalGroups_[15] = DOUTGroup15;
            digitalGroups_[16] = DOUTGroup16;
            digitalGroups_[17] = DOUTGroup17;
            digitalGroups_[18] = DOUTGroup18;
            digitalGroups_[19] = DOUTGroup19;
            digitalGroups_[20] = DOUTGroup20;
            digitalGroups_[21] = DOUTGroup21;
            digitalGroups_[22] = DOUTGroup22;
            digitalGroups_[23] = DOUTGroup23;
            digitalGroups_[24] = DOUTGroup24;
            digitalGroups_[25] = DOUTGroup25;
            digitalGroups_[26] = DOUTGroup26;
            digitalGroups_[27] = DOUTGroup27;
            digitalGroups_[28] = DOUTGroup28;
            digitalGroups_[29] = DOUTGroup29;
            digitalGroups_[30] = DOUTGroup30;
            digitalGroups_[31] = DOUTGroup31;
            digitalGroups_[32] = DOUTGroup32;
            digitalGroups_[33] = DOUTGroup33;
            digitalGroups_[34] = DOUTGroup34;
            digitalGroups_[35] = DOUTGroup35;
            digitalGroups_[36] = DOUTGroup36;
            digitalGroups_[37] = DOUTGroup37;
            digitalGroups_[38] = DOUTGroup38;
            digitalGroups_[39] = DOUTGroup39;
            digitalGroups_[40] = DOUTGroup40;
            digitalGroups_[41] = DOUTGroup41;
            digitalGroups_[42] = DOUTGroup42;
            digitalGroups_[43] = DOUTGroup43;
            digitalGroups_[44] = DOUTGroup44;
            digitalGroups_[45] = DOUTGroup45;
            digitalGroups_[46] = DOUTGroup46;
            digitalGroups_[47] = DOUTGroup47;
            digitalGroups_[48] = DOUTGroup48;
            digitalGroups_[49] = DOUTGroup49;
            digitalGroups_[50] = DOUTGroup50;
            digitalGroups_[51] = DOUTGroup51;
            digitalGroups_[52] = DOUTGroup52;
            digitalGroups_[53] = DOUTGroup53;

            digitalImages_ = new Image[MAX_DIGITAL_PINS];
            digitalImages_[0] = led_DOUT0;
            digitalImages_[1] = led_DOUT1;
            digitalImages_[2] = led_DOUT2;
            digitalImages_[3] = led_DOUT3;
            digitalImages_[4] = led_DOUT4;
            digitalImages_[5] = led_DOUT5;
            digitalImages_[6] = led_DOUT6;
            digitalImages_[7] = led_DOUT7;
            digitalImages_[8] = led_DOUT8;
            digitalImages_[9] = led_DOUT9;
            digitalImages_[10] = led_DOUT10;
            digitalImages_[11] = led_DOUT11;
            digitalImages_[12] = led_DOUT12;
            digitalImages_[13] = led_DOUT13;
            digitalImages_[14] = led_DOUT14;
            digitalImages_[15] = led_DOUT15;
            digitalImages_[16] = led_DOUT16;
            digitalImages_[17] = led_DOUT17;
            digitalImages_[18] = led_DOUT18;
            digitalImages_[19] = led_DOUT19;
            digitalImages_[20] = led_DOUT20;
            digitalImages_[21] = led_DOUT21;
            digitalImages_[22] = led_DOUT22;
            digitalImages_[23] = led_DOUT23;
            digitalImages_[24] = led_DOUT24;
            digitalImages_[25] = led_DOUT25;
            digitalImages_[26] = led_DOUT26;
            digitalImages_[27] = led_DOUT27;
            digitalImages_[28] = led_DOUT28;
            digitalImages_[29] = led_DOUT29;
            digitalImages_[30] = led_DOUT30;
            digitalImages_[31] = led_DOUT31;
            digitalImages_[32] = led_DOUT32;
            digitalImages_[33] = led_DOUT33;
            digitalImages_[34] = led_DOUT34;
            digitalImages_[35] = led_DOUT35;
            digitalImages_[36] = led_DOUT36;
            digitalImages_[37] = led_DOUT37;
            digitalImages_[38] = led_DOUT38;
            digitalImages_[39] = led_DOUT39;
            digitalImages_[40] = led_DOUT40;
            digitalImages_[41] = led_DOUT41;
            digitalImages_[42] = led_DOUT42;
            digitalImages_[43] = led_DOUT43;
            digitalImages_[44] = led_DOUT44;
            digitalImages_[45] = led_DOUT45;
            digitalImages_[46] = led_DOUT46;
            digitalImages_[47] = led_DOUT47;
            digitalImages_[48] = led_DOUT48;
            digitalImages_[49] = led_DOUT49;
            digitalImages_[50] = led_DOUT50;
            digitalImages_[51] = led_DOUT51;
            digitalImages_[52] = led_DOUT52;
            digitalImages_[53] = led_DOUT53;

            for (int i = 0; i < digitalImages_.Length; i++)
            {
                digitalImages_[i].Source = red_;
            }
            

            // Read roles go in first and the start index is taken between the two calls, so every
            // index at or above digitalComboWriteIndexStart_ is an output role. With empty combos
            // each one ends with 32 items.
            for (int i = 0; i < digitalCombos_.Length; i++)
            {
                PopulateReadPinData(digitalCombos_[i], digitalToValue_, valueToDigital_);
                digitalComboWriteIndexStart_ = digitalCombos_[i].Items.Count;
                PopulateWritePinData(digitalCombos_[i], digitalToValue_, valueToDigital_);
            }


            // The flag has to be set before this call, or CreatePortConfig would return without
            // opening the first connection.
            initialized_ = true;
            CreatePortConfig(true, true);
            
                
        }

        /// <summary>
        /// Runs for any close, including the Close call in accept__Click. Cancelling keeps the
        /// window open with the connection intact, and otherwise the connection is disposed so its
        /// timers and port do not outlive the window.
        /// </summary>
        private void HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs cArgs)
        {
            // The Arduino is operating with the pinset defined in ArduinoModel, so unaccepted
            // changes are confirmed before the connection is cleaned up.
            if (model_.IsChanged && MessageBox.Show("Inputs have been changed. Close without updating arduino configuration?", "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
            {
                cArgs.Cancel = true;
            }
            else
            {
                if (connection_ != null)
                {
                    connection_.Dispose();
                    connection_ = null;
                }
            }
        }

        /// <summary>
        /// Turns each combo's selected index into a role code through the given index-to-value map,
        /// producing one entry per pin in pin order.
        /// </summary>
        private int[] BuildIDArray(ComboBox[] registers, Dictionary<int, int> dictionary)
        {
            //Scan the combo box indicies and convert to the pin value
            int[] ret = new int[registers.Length];

            for (int i = 0; i < registers.Length; i++)
            {
                int pin = ArduinoModel.UNUSED;

                dictionary.TryGetValue(registers[i].SelectedIndex, out pin);

                ret[i] = pin;
            }

            return ret;
        }

        

        /// <summary>
        /// First write wins: because every combo adds the same roles at the same indices, repeated
        /// calls leave the mapping unchanged instead of throwing on a duplicate key.
        /// </summary>
        private void AddToDictionary(Dictionary<int, int> dictionary, int key, int value)
        {

            if (dictionary.ContainsKey(key) == false)
            {
                dictionary.Add(key, value);
            }
        }

        /// <summary>
        /// Indexes the static maps directly, so a value that was never added throws
        /// KeyNotFoundException, and that includes every value before any window has filled the
        /// maps.
        /// </summary>
        public static int ValueToIndex(int value, bool analog)
        {
            if (analog)
            {
                return valueToAnalog_[value];
            }
            else
            {
                return valueToDigital_[value];
            }
        }

        /// <summary>
        /// Inverse of ValueToIndex, with the same KeyNotFoundException for an index that was never
        /// added.
        /// </summary>
        public static int IndexToValue(int index, bool analog)
        {
            if (analog)
            {
                return analogToValue_[index];
            }
            else
            {
                return digitalToValue_[index];
            }
        }

        /// <summary>
        /// Appends the output roles in a fixed order and records each one under the index it is
        /// about to occupy, that is, Items.Count before the Add. "Unused" is added only when the
        /// combo is still empty, so a digital combo that already holds read roles does not get a
        /// second one.
        /// </summary>
        private void PopulateWritePinData(ComboBox combo, Dictionary<int, int> idxToValue, Dictionary<int, int> valueToIdx)
        {
            if (combo.Items.Count == 0)
            {
                AddToDictionary(idxToValue, 0, ArduinoModel.UNUSED);
                AddToDictionary(valueToIdx, ArduinoModel.UNUSED, 0);
                combo.Items.Add("Unused");
            }

            AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.MASTER_RELAY);
            AddToDictionary(valueToIdx, ArduinoModel.MASTER_RELAY, combo.Items.Count);
            combo.Items.Add("Master Relay");

            for (int i = 0; i < 2; i++)
            {
                AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.FALSE_START_LANE_LED_BASE + i);
                AddToDictionary(valueToIdx, ArduinoModel.FALSE_START_LANE_LED_BASE + i, combo.Items.Count);
                combo.Items.Add("False Start Led: L" + (i + 1));
            }

            for (int i = 0; i < 2; i++)
            {
                AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.PRESTAGED_LANE_LED_BASE + i);
                AddToDictionary(valueToIdx, ArduinoModel.PRESTAGED_LANE_LED_BASE + i, combo.Items.Count);
                combo.Items.Add("Prestaged Led: L" + (i + 1));
                
            }

            for (int i = 0; i < 2; i++)
            {
                AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.STAGED_LANE_LED_BASE + i);
                AddToDictionary(valueToIdx, ArduinoModel.STAGED_LANE_LED_BASE + i, combo.Items.Count);
                combo.Items.Add("Staged Led: L" + (i + 1));
            }

            // Start lights are listed from 4 down to 1, so the first start entry for lane 1 maps
            // to START_LED_LANE1_BASE + 3.
            for (int i = 3; i >= 0; i--)
            {
                AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.START_LED_LANE1_BASE + i);
                AddToDictionary(valueToIdx, ArduinoModel.START_LED_LANE1_BASE + i, combo.Items.Count);
                combo.Items.Add("Start Led " + (i + 1) + ": L1");
            }

            for (int i = 3; i >= 0; i--)
            {
                AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.START_LED_LANE2_BASE + i);
                AddToDictionary(valueToIdx, ArduinoModel.START_LED_LANE2_BASE + i, combo.Items.Count);
                combo.Items.Add("Start Led " + (i + 1) + ": L2");
            }

            for(int i = 0; i < 2; i++)
            {
                AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.WINNER_LANE_LED_BASE + i);
                AddToDictionary(valueToIdx, ArduinoModel.WINNER_LANE_LED_BASE + i, combo.Items.Count);
                combo.Items.Add("Winner Led: L" + (i + 1));
            }
            
        }

        /// <summary>
        /// Appends the input roles in a fixed order, 15 entries counting "Unused", and records the
        /// index of each. The order has to match across calls, since the shared maps keep only the
        /// first index seen for each role.
        /// </summary>
        private void PopulateReadPinData(ComboBox combo, Dictionary<int, int> idxToValue, Dictionary<int, int> valueToIdx)
        {
            if (combo.Items.Count == 0)
            {
                AddToDictionary(idxToValue, 0, ArduinoModel.UNUSED);
                AddToDictionary(valueToIdx, ArduinoModel.UNUSED, 0);
                combo.Items.Add("Unused");
            }

            for (int i = 0; i < 2; i++)
            {
                AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.START_LANE_BASE + i);
                AddToDictionary(valueToIdx, ArduinoModel.START_LANE_BASE + i, combo.Items.Count);
                combo.Items.Add("Start: L" + (i + 1));
            }

            for (int i = 0; i < 2; i++)
            {
                AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.FINISH_LANE_BASE + i);
                AddToDictionary(valueToIdx, ArduinoModel.FINISH_LANE_BASE + i, combo.Items.Count);
                combo.Items.Add("Finish: L" + (i + 1));
            }

            for (int i = 0; i < 2; i++)
            {
                AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.SEGMENT_LANE_BASE + i);
                AddToDictionary(valueToIdx, ArduinoModel.SEGMENT_LANE_BASE + i, combo.Items.Count);
                combo.Items.Add("Segment: L" + (i + 1));
            }
            
            for (int i = 0; i < 2; i++)
            {
                AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.PRESTAGE_LANE_BASE + i);
                AddToDictionary(valueToIdx, ArduinoModel.PRESTAGE_LANE_BASE + i, combo.Items.Count);
                combo.Items.Add("Pre-Stage: L" + (i + 1));
            }

            for (int i = 0; i < 2; i++)
            {
                AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.STAGE_LANE_BASE + i);
                AddToDictionary(valueToIdx, ArduinoModel.STAGE_LANE_BASE + i, combo.Items.Count);
                combo.Items.Add("Stage: L" + (i + 1));
            }

            AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.MASTER_CALLBUTTON);
            AddToDictionary(valueToIdx, ArduinoModel.MASTER_CALLBUTTON, combo.Items.Count);
            combo.Items.Add("Callbutton");
            

            for (int i = 0; i < 2; i++)
            {
                AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.CALLBUTTON_LANE_BASE + i);
                AddToDictionary(valueToIdx, ArduinoModel.CALLBUTTON_LANE_BASE + i, combo.Items.Count);
                combo.Items.Add("Callbutton: L" + (i + 1));
            }

            AddToDictionary(idxToValue, combo.Items.Count, ArduinoModel.SWAP_LANES);
            AddToDictionary(valueToIdx, ArduinoModel.SWAP_LANES, combo.Items.Count);
            combo.Items.Add("Swap Lanes");
        }

        /// <summary>
        /// The converter resolves relativePath against the process's current directory, so that
        /// directory is switched to startDir_ for the load and then restored.
        /// </summary>
        private BitmapFrame LoadImage(String relativePath)
        {
            String currentPath = Directory.GetCurrentDirectory();
            ImageConverter converter = new ImageConverter();

            Directory.SetCurrentDirectory(startDir_);
            BitmapFrame frame = (BitmapFrame)converter.Convert(relativePath, null, null, null);
            Directory.SetCurrentDirectory(currentPath);

            return frame;
        }

        /* This actually is a toogle
         */
        private void ToggleDigitalOut(object sender, System.Windows.RoutedEventArgs e)
        {
            // The button's DataContext carries the pin number as a string, and Convert.ToInt32
            // throws if it is not numeric.
            String pinS = (String)(sender as System.Windows.Controls.Button).DataContext;
            int pin = -1;

            pin = Convert.ToInt32(pinS);

            // Only a combo set to an output role (index at or above the write start, 15 for empty
            // combos) reacts to the button; input pins are left untouched.
            if (digitalCombos_[pin].SelectedIndex >= digitalComboWriteIndexStart_)
            {
                // The lamp doubles as the on/off state: red means off, so the click sends ON and
                // turns it green, and otherwise sends OFF.
                if (digitalImages_[pin].Source == red_)
                {
                    digitalImages_[pin].Source = green_;
                    connection_.WritePin(ArduinoProtocol.DIGITAL_WRITE, (byte)pin, (byte)ArduinoProtocol.ON);
                }
                else
                {
                    digitalImages_[pin].Source = red_;
                    connection_.WritePin(ArduinoProtocol.DIGITAL_WRITE, (byte)pin, (byte)ArduinoProtocol.OFF);
                }
            }
        }

        /* This actually is a toogle
         */
        private void ToggleAnalogOut(object sender, System.Windows.RoutedEventArgs e)
        {
            String pinS = (String)(sender as System.Windows.Controls.Button).DataContext;
            int pin = -1;

            pin = Convert.ToInt32(pinS);

            // Only selections strictly above analogComboWriteIndexStart_ toggle, which for empty
            // combos is index 1 ("Master Relay") onward.
            if (analogCombos_[pin].SelectedIndex > analogComboWriteIndexStart_)
            {
                // As with digital pins, the lamp colour is the stored state that decides between
                // ON and OFF.
                if (analogImages_[pin].Source == red_)
                {
                    analogImages_[pin].Source = green_;
                    connection_.WritePin(ArduinoProtocol.ANALOG_WRITE, (byte)pin, (byte)ArduinoProtocol.ON);
                }
                else
                {
                    analogImages_[pin].Source = red_;
                    connection_.WritePin(ArduinoProtocol.ANALOG_WRITE, (byte)pin, (byte)ArduinoProtocol.OFF);
                }
            }
        }

        /// <summary>
        /// A role change keeps the current connection and only resends the pin modes built from the
        /// model.
        /// </summary>
        private void ComboDirty(object sender, SelectionChangedEventArgs args)
        {
            CreatePortConfig(false, true);
        }

        private void CheckboxDirty(object sender, RoutedEventArgs args)
        {
            CreatePortConfig(false, true);  
        }

        /// <summary>
        /// Sends only the debounce settings, and does nothing when no connection exists.
        /// </summary>
        private void DebounceDirty(object sender, RoutedEventArgs args)
        {
            if (connection_ != null)
            {
                connection_.SendDebounce(model_);
            }
        }

        /// <summary>
        /// Input changes rebuild the connection from scratch, because newCom true disposes the old
        /// protocol and opens a new one.
        /// </summary>
        private void InputDirty(object sender, RoutedEventArgs args)
        {
            CreatePortConfig(true, true);  
        }

        // Handler signature for calls returning event data
        private void PinEventCB(object o, ProtocolEventArgs e)
        {
            // HIGH and LOW report analog pins and DHIGH and DLOW report digital pins; a pin number
            // beyond the lamp array for its kind is ignored, and green marks the high state.
            ArduinoProtocol.ArduinoProtocolPinEvent left_ev = e.event_ as ArduinoProtocol.ArduinoProtocolPinEvent;

            if (e.type_ == ProtocolEventArgs.HIGH)
            {
                if (left_ev.pin_ < analogImages_.Length)
                {
                    analogImages_[left_ev.pin_].Source = green_;
                }
            }
            else if (e.type_ == ProtocolEventArgs.LOW)
            {
                if (left_ev.pin_ < analogImages_.Length)
                {
                    analogImages_[left_ev.pin_].Source = red_;
                }
            }
            else if (e.type_ == ProtocolEventArgs.DHIGH)
            {
                if (left_ev.pin_ < digitalImages_.Length)
                {
                    digitalImages_[left_ev.pin_].Source = green_;
                }
            }
            else if (e.type_ ==  ProtocolEventArgs.DLOW)
            {
                if (left_ev.pin_ < digitalImages_.Length)
                {
                    digitalImages_[left_ev.pin_].Source = red_;
                }
            }
        }

        /// <summary>
        /// The connection lamp turns green on each heartbeat and goes red again on CONNECT_LOSS or
        /// when the connection is reopened.
        /// </summary>
        private void HeartBeatCB()
        {
            connection.Source = green_;
        }

        /// <summary>
        /// Routes track events from the protocol to the connection lamp or to a version warning;
        /// other event types are ignored.
        /// </summary>
        private void TrackEventCB(object o, ProtocolEventArgs e)
        {
            if(e.type_ == ProtocolEventArgs.HEARTBEAT)
            {
                HeartBeatCB();
            }
            else if(e.type_ == ProtocolEventArgs.BAD_VERSION)
            {
                System.Windows.Forms.MessageBox.Show("Incompatible sketch version.  Please use version " +
                                                        1 + "." + 
                                                        0 + "." +
                                                        0 + "." +
                                                        0 + ".", "Version Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            else if(e.type_ == ProtocolEventArgs.CONNECT_LOSS)
            {
                connection.Source = red_;
            }
        }

        /// <summary>
        /// A port must be selected first. AcceptChanges runs before Close, so the IsChanged check
        /// in HandleWindowClosing sees the model after acceptance.
        /// </summary>
        private void accept__Click(object sender, RoutedEventArgs e)
        {
            if (portListBox_.SelectedIndex >= 0)
            {
                model_.AcceptChanges();
                accepted_ = true;
                this.Close();
            }
            else
            {
				System.Windows.Forms.MessageBox.Show("Can't accept configuration with out selecting a comm port","Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
        }
        
        /// <summary>
        /// With newCom true it reopens the connection and ignores pinModes; with newCom false and
        /// pinModes true it only resends pin modes. Either way it does nothing until the
        /// constructor has finished.
        /// </summary>
        private void CreatePortConfig(bool newCom, bool pinModes)
        {
            if (!initialized_)
            {
                return;
            }

            lock (this)
            {
                if (newCom)
                {
                    if (connection_ != null)
                    {
                        connection_.Dispose();
                        connection_ = null;
                    }

                    // Red until the new connection reports its first heartbeat.
                    connection.Source = red_;

                    connection_ = new ArduinoProtocol(uiDispatcher_, model_);
                    // The handlers are attached before Open so that events raised while the port
                    // opens still reach the lamps.
                    connection_.EventCB_ += new ProtocolEventHandler(TrackEventCB);
                    connection_.PinCB_ += new ProtocolEventHandler(PinEventCB);

                    // After opening, both the heartbeat-timeout timer and the connection-test
                    // timer are started.
                    connection_.Open();
                    connection_.StartTimer((int)ArduinoProtocol.HeartBeatConstants.HEARTBEAT_TIMEOUT);
                    connection_.StartTimer((int)ArduinoProtocol.HeartBeatConstants.CONNECTION_TEST);
                }
                else
                {
                    if (pinModes)
                    {
                        // Relies on a connection already existing, which the constructor's final
                        // call guarantees.
                        connection_.SendPinModes(model_);
                    }
                }   
            }
        }


        /// <summary>
        /// Returns null when the window closed without acceptance, so callers can tell a cancelled
        /// edit from an accepted one.
        /// </summary>
        public ArduinoModel Model
        {
            get
            {
                return accepted_ ? model_ : null;
            }
        }
    }
}
