/*
 * Backs a WPF window that edits an ArduinoConfig and tests it live against a board over a serial
 * port. The constructor fills the per-pin and per-LED combo boxes, using index/id dictionaries
 * that all combos of a kind share, and selects entries from the incoming config. Once initialized_
 * is set, it opens an ArduinoProtocol connection. Each later edit sets dirty_ and calls
 * CreatePortConfig, which rebuilds config_ from every control and then either reconnects or
 * resends pin or LED modes, while test buttons drive pins and LEDs and protocol callbacks recolor
 * indicator images. Closing disposes the connection; Config returns the new config only after
 * Accept, and public static helpers decode role-id arrays into per-pin offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Data;
using System.IO;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Windows.Input;
using Microsoft.Windows.Controls;
using Program = RaceCoordinator.ArduinoProtocol;

namespace RaceCoordinator
{
    public partial class ManageArduino : Window
    {
        /// <summary>
        /// Hardware type ids stored in ArduinoConfig.hardwareType_. The constructor and
        /// CreatePortConfig map them to and from the HwUno, HwMega and HwViasue radio buttons, and
        /// the constructor shows any value other than Mega or ViasueHub as Uno.
        /// </summary>
        public static readonly int Uno = 0;
        public static readonly int Mega = 1;
        public static readonly int ViasueHub = 2;
        /// <summary>
        /// Sizes of the control arrays built in the constructor. There are 54 DOUT combos and 16
        /// AIN combos, and each of the four LED strings gets 25 combos, so LED indices passed to
        /// ToggleLed stay within 0 to 24 and fit the byte cast.
        /// </summary>
        public static readonly int MAX_ANALOG_PINS = 16;
        public static readonly int MAX_DIGITAL_PINS = 54;
        public static readonly int MAX_LED_STRINGS = 4;
        public static readonly byte MAX_LEDS_PER_STRING = 25;
        public static readonly int UNUSED = 0;
        public static readonly int MASTER_CALLBUTTON = 1;
        public static readonly int MASTER_RELAY = 2;
        public static readonly int MASTER_POWER_STATUS = 3;
        public static readonly int RESERVED = 4;
        public static readonly int LAP_LANE_BASE = 1000;
        public static readonly int LAP_LANE_MAX = 1999;
        public static readonly int RELAY_LANE_BASE = 2000;
        public static readonly int RELAY_LANE_MAX = 2999;
        public static readonly int RED_YELLOW_LIGHT_BASE = 3000;
        public static readonly int RED_YELLOW_LIGHT_MAX = 3999;
        public static readonly int GREEN_YELLOW_LIGHT_BASE = 4000;
        public static readonly int GREEN_YELLOW_LIGHT_MAX = 4999;
        public static readonly int START_FINISH_LIGHT_BASE = 6000;
        public static readonly int START_FINISH_LIGHT_MAX = 6999;
        public static readonly int PIT_LANE_BASE = 7000;
        public static readonly int PIT_LANE_MAX = 7999;
        public static readonly int HEAT_LEADER_LIGHT_LANE_BASE = 8000;
        public static readonly int HEAT_LEADER_LIGHT_LANE_MAX = 8999;
        public static readonly int CALLBUTTON_LANE_BASE = 9000;
        public static readonly int CALLBUTTON_LANE_MAX = 9999;
        public static readonly int SEGMENT_LANE_BASE = 10000;
        public static readonly int SEGMENT_LANE_MAX = 10999;
        public static readonly int POWER_STATUS_LANE_BASE = 11000;
        public static readonly int POWER_STATUS_LANE_MAX = 11999;
        public static readonly int PIT_END_LANE_BASE = 12000;
        public static readonly int PIT_END_LANE_MAX = 12999;

        /// <summary>
        /// LED role ids kept in each LedString.leds_, on the same scheme: 0 to 2 are single roles
        /// and each 1000-wide block is decoded by GetLedIndices into an offset. PopulateLedData
        /// uses that offset as the lane index, so 4002 is labelled 'Fuel Level: 3'.
        /// </summary>
        public static readonly int LED_UNUSED = 0;
        public static readonly int LED_HEAT_LEADER = 1;
        public static readonly int LED_HEAT_TIME = 2;
        public static readonly int LED_RACE_STATE_BASE = 1000;
        public static readonly int LED_RACE_STATE_MAX = 1999;
        public static readonly int LED_HEAT_LEADER_BASE = 2000;
        public static readonly int LED_HEAT_LEADER_MAX = 2999;
        public static readonly int LED_COUNTDOWN_BASE = 3000;
        public static readonly int LED_COUNTDOWN_MAX = 3999;
        public static readonly int LED_FUEL_LEVEL_BASE = 4000;
        public static readonly int LED_FUEL_LEVEL_MAX = 4999;
        public static readonly int LED_REFUELING_BASE = 5000;
        public static readonly int LED_REFUELING_MAX = 5999;
        public static readonly int LED_LAP_INDICATOR_BASE = 6000;
        public static readonly int LED_LAP_INDICATOR_MAX = 6999;
        public static readonly int LED_LAP_SENSOR_BASE = 7000;
        public static readonly int LED_LAP_SENSOR_MAX = 7999;

        /// <summary>
        /// Directory that LoadImage resolves its relative image paths against; it has to be
        /// assigned before the first LoadImage call.
        /// </summary>
        string startDir_;
        /// <summary>
        /// Set only by a successful Accept click; Config returns null until then.
        /// </summary>
        bool accepted_;
        /// <summary>
        /// origConfig_ keeps the object passed to the constructor so that closing with unsaved
        /// changes can put it back. config_ starts as that same object, and each CreatePortConfig
        /// call replaces it with a fresh ArduinoConfig built from the controls.
        /// </summary>
        ArduinoConfig origConfig_;
        ArduinoConfig config_;
        /// <summary>
        /// Protocol object for the selected port. CreatePortConfig creates it when a new connection
        /// is requested, and it is disposed there or when the window closes. The test buttons and
        /// the mode resends call it without a null check.
        /// </summary>
        ArduinoProtocol connection_;
        LaneModel[] lanes_;
        /// <summary>
        /// One row per lane holding the lane's own Color and the editable OverrideColor. It is
        /// bound to LaneListBox and read back by CreatePortConfig to build the override list.
        /// </summary>
        System.Data.DataSet laneData_;
        Dispatcher uiDispatcher_;
        /// <summary>
        /// False while the constructor populates controls. During that time CreatePortConfig
        /// returns at once, so change events raised during setup neither open connections nor build
        /// configs from half-filled controls.
        /// </summary>
        bool initialized_;
        bool dirty_;
        /// <summary>
        /// The two indicator frames. The toggle handlers decide an indicator's state by comparing
        /// Image.Source to red_ by reference, so indicators must only ever be given these two
        /// objects.
        /// </summary>
        BitmapFrame red_;
        BitmapFrame green_;
        GroupBox[] analogGroups_;
        Image[] analogImages_;
        ComboBox[] analogCombos_;
        /// <summary>
        /// analogToValue_ maps a combo item index to a role id, and valueToAnalog_ maps the
        /// reverse. One pair serves every analog combo, which works only because each combo
        /// receives the same item sequence; AddToDictionary keeps the first mapping and ignores the
        /// repeats from later combos.
        /// </summary>
        Dictionary<int, int> analogToValue_ = new Dictionary<int, int>();
        Dictionary<int, int> valueToAnalog_ = new Dictionary<int, int>();
        GroupBox[] digitalGroups_;
        Image[] digitalImages_;
        ComboBox[] digitalCombos_;
        /// <summary>
        /// Shared index/id maps for all 54 digital combos, kept consistent by the same rule: every
        /// digital combo gets the identical item list.
        /// </summary>
        Dictionary<int, int> digitalToValue_ = new Dictionary<int, int>();
        Dictionary<int, int> valueToDigital_ = new Dictionary<int, int>();
        Image[] ledImages0_;
        ComboBox[] ledCombos0_;
        Image[] ledImages1_;
        ComboBox[] ledCombos1_;
        Image[] ledImages2_;
        ComboBox[] ledCombos2_;
        Image[] ledImages3_;
        ComboBox[] ledCombos3_;
        /// <summary>
        /// Shared index/id maps for all 100 LED combos across the four strings. The item list
        /// depends only on lanes_.Length, which is fixed for the window, so one pair fits every
        /// string.
        /// </summary>
        Dictionary<int, int> ledToValue_ = new Dictionary<int, int>();
        Dictionary<int, int> valueToLed_ = new Dictionary<int, int>();
        /// <summary>
        /// Index of the first output role in the analog and digital combos, that is, the item count
        /// after PopulateReadPinData: 6 for analog (no Callbutton item) and 7 for digital.
        /// Selections at or above this index count as outputs for the toggle buttons.
        /// </summary>
        int analogComboWriteIndexStart_;
        int digitalComboWriteIndexStart_;

        /// <summary>
        /// Builds the lane table, fills the port list and all combos from config, mirrors the
        /// config flags into the controls, then sets initialized_ and opens a connection. lanes may
        /// be null and is then treated as zero lanes. config must not be null and must hold at
        /// least four ledStrings_, since strings 0 to 3 are read by index.
        /// </summary>
        public ManageArduino(string startDir, ArduinoConfig config, LaneModel[] lanes)
        {
            origConfig_ = config;
            initialized_ = false;
            // A null lanes argument becomes an empty array, so every per-lane loop below and in
            // PopulateLedData runs zero times.
            lanes_ = lanes ?? new LaneModel[0];

            DataTable table = new DataTable("lanes");
            table.Columns.Add("Color");
            table.Columns.Add("OverrideColor");
            if (lanes_ != null)
            {
                for (int lidx = 0; lidx < lanes_.Length; ++lidx)
                {
                    // Each row starts with the lane's own color as its override. A config entry at
                    // the same position replaces it only when it differs from that color, and
                    // lanes past the end of ledLaneColorOverrides_ keep their own color.
                    string overrideColor = lanes_[lidx].Color;
                    if (config.ledLaneColorOverrides_.Count > lidx &&
                        config.ledLaneColorOverrides_[lidx] != lanes_[lidx].Color)
                    {
                        overrideColor = config.ledLaneColorOverrides_[lidx];
                    }
                    table.Rows.Add(new object[]{lanes_[lidx].Color,overrideColor});
                }

                laneData_ = new System.Data.DataSet("overrides");
                laneData_.Tables.Add(table);
            }

            InitializeComponent();

            // some not currently supported options that are being phased out hide here
            InvertLanes.IsChecked = false;
            // The checked states forced here are replaced further down from config, and
            // CreatePortConfig still reads these boxes. So a loaded config keeps its values for
            // these flags, but the user can no longer change them.
            InvertLanes.IsEnabled = false;
            InvertLanes.Visibility = System.Windows.Visibility.Collapsed;
            InvertRelays.IsChecked = false;
            InvertRelays.IsEnabled = false;
            InvertRelays.Visibility = System.Windows.Visibility.Collapsed;
            LapPitGroup.Visibility = System.Windows.Visibility.Collapsed;
            LapsForSegments.IsChecked = false;
            PitAsLap.IsChecked = false;

            // Each value under this registry key holds a serial port name as its data (the value
            // name itself is not used). If the key cannot be opened, COM1 to COM10 are offered
            // instead.
            RegistryKey serialCommKey = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
            if (serialCommKey == null)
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
                string[] valueNames = serialCommKey.GetValueNames();
                foreach (string valueName in valueNames)
                {
                    System.Object value = serialCommKey.GetValue(valueName);
                    string portValue = value as string;
                    portListBox_.Items.Add(portValue);
                }
                serialCommKey.Close();
            }
            // Reselects the saved port if it appears in the list. Otherwise no port stays
            // selected, CreatePortConfig records "None", and Accept refuses to close.
            if (config.commPort_ != null)
            {
                for (int i = 0; i < portListBox_.Items.Count; ++i)
                {
                    string portValue = portListBox_.Items[i] as string;
                    if (config.commPort_.CompareTo(portValue) == 0)
                    {
                        portListBox_.SelectedIndex = i;
                        break;
                    }
                }
            }

            // The constructor runs on the window's thread, so this captures that thread's
            // dispatcher, which is later handed to each ArduinoProtocol.
            uiDispatcher_ = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            Closing += new System.ComponentModel.CancelEventHandler(this.HandleWindowClosing);
            startDir_ = startDir;
            config_ = config;
            accepted_ = false;

            // LoadImage depends on startDir_, which was assigned just above; moving these calls
            // before that assignment would resolve the paths against whatever the current
            // directory happens to be.
            red_ = LoadImage("data\\images\\ui\\led_red.png");
            green_ = LoadImage("data\\images\\ui\\led_green.png");

            red.Source = red_;
            green.Source = green_;
            connection.Source = red_;

            // Item order matters: index 0 means the lap pin also serves as the pit pin, 1 as the
            // pit-end pin, and 2 as neither. The constructor and CreatePortConfig both rely on
            // this mapping.
            LapPinPitUsage.Items.Add("Lap Pin as Pit");
            LapPinPitUsage.Items.Add("Lap Pin as Pit End");
            LapPinPitUsage.Items.Add("Lap Pin as Lap Only");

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

            // All indicators start red, the state the toggle handlers treat as off.
            for (int i = 0; i < analogImages_.Length; ++i)
            {
                analogImages_[i].Source = red_;
            }

            // by default populate for lap with pin entry for relay output also.
            for (int i = 0; i < analogCombos_.Length; ++i)
            {
                // Read roles are added first with defaultIndex -1, which leaves index 0 selected.
                // The item count is then recorded as the output start, and the output roles are
                // appended with the selection taken from config.analogIds_[i]. Because
                // valueToAnalog_ already holds the read roles, an input id in the config is found
                // there as well. Analog combos pass lapSensorOnly true, so they have no Callbutton
                // item.
                PopulateReadPinData(analogCombos_[i], analogToValue_, valueToAnalog_,
                    config.analogIds_, -1, true);
                // Unused, Reserved, Lap, Segment, Pit and Pit End make 6 items, so Master Relay
                // sits at index 6 and the Green Led entries end at index 21.
                analogComboWriteIndexStart_ = analogCombos_[i].Items.Count;
                PopulateWritePinData(analogCombos_[i], analogToValue_, valueToAnalog_,
                    config.analogIds_, i);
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

            for (int i = 0; i < digitalImages_.Length; ++i)
            {
                digitalImages_[i].Source = red_;
            }

            for (int i = 0; i < digitalCombos_.Length; ++i)
            {
                // Digital combos include Callbutton, so the read roles take 7 items. The write
                // roles follow at indices 7 to 22: Master Relay, then Start Led 1-5, Red Led 1-5
                // and Green Led 1-5.
                PopulateReadPinData(digitalCombos_[i], digitalToValue_, valueToDigital_,
                    config.digitalIds_, -1, false);
                digitalComboWriteIndexStart_ = digitalCombos_[i].Items.Count;
                PopulateWritePinData(digitalCombos_[i], digitalToValue_, valueToDigital_,
                    config.digitalIds_, i);
            }

            ledCombos0_ = new ComboBox[MAX_LEDS_PER_STRING];
            ledCombos0_[0] = led_0_0;
            ledCombos0_[1] = led_0_1;
            ledCombos0_[2] = led_0_2;
            ledCombos0_[3] = led_0_3;
            ledCombos0_[4] = led_0_4;
            ledCombos0_[5] = led_0_5;
            ledCombos0_[6] = led_0_6;
            ledCombos0_[7] = led_0_7;
            ledCombos0_[8] = led_0_8;
            ledCombos0_[9] = led_0_9;
            ledCombos0_[10] = led_0_10;
            ledCombos0_[11] = led_0_11;
            ledCombos0_[12] = led_0_12;
            ledCombos0_[13] = led_0_13;
            ledCombos0_[14] = led_0_14;
            ledCombos0_[15] = led_0_15;
            ledCombos0_[16] = led_0_16;
            ledCombos0_[17] = led_0_17;
            ledCombos0_[18] = led_0_18;
            ledCombos0_[19] = led_0_19;
            ledCombos0_[20] = led_0_20;
            ledCombos0_[21] = led_0_21;
            ledCombos0_[22] = led_0_22;
            ledCombos0_[23] = led_0_23;
            ledCombos0_[24] = led_0_24;
            ledImages0_ = new Image[MAX_LEDS_PER_STRING];
            ledImages0_[0] = ledb_0_0;
            ledImages0_[1] = ledb_0_1;
            ledImages0_[2] = ledb_0_2;
            ledImages0_[3] = ledb_0_3;
            ledImages0_[4] = ledb_0_4;
            ledImages0_[5] = ledb_0_5;
            ledImages0_[6] = ledb_0_6;
            ledImages0_[7] = ledb_0_7;
            ledImages0_[8] = ledb_0_8;
            ledImages0_[9] = ledb_0_9;
            ledImages0_[10] = ledb_0_10;
            ledImages0_[11] = ledb_0_11;
            ledImages0_[12] = ledb_0_12;
            ledImages0_[13] = ledb_0_13;
            ledImages0_[14] = ledb_0_14;
            ledImages0_[15] = ledb_0_15;
            ledImages0_[16] = ledb_0_16;
            ledImages0_[17] = ledb_0_17;
            ledImages0_[18] = ledb_0_18;
            ledImages0_[19] = ledb_0_19;
            ledImages0_[20] = ledb_0_20;
            ledImages0_[21] = ledb_0_21;
            ledImages0_[22] = ledb_0_22;
            ledImages0_[23] = ledb_0_23;
            ledImages0_[24] = ledb_0_24;

            for (int i = 0; i < ledImages0_.Length; ++i)
            {
                ledImages0_[i].Source = red_;
            }

            for (int i = 0; i < ledCombos0_.Length; ++i)
            {
                // String 0 takes its preselected roles from config.ledStrings_[0].leds_, position
                // by position.
                PopulateLedData(ledCombos0_[i], ledToValue_, valueToLed_,
                    config.ledStrings_[0], i);
            }

            // Brightness and flash rate are read from string 0 only, and CreatePortConfig writes
            // these same two values into all four strings.
            led_brightness.Value = config.ledStrings_[0].brightness_;
            LedYellowFlashRate.Value = config.ledStrings_[0].yellowFlagFlashRate_;

            ledCombos1_ = new ComboBox[MAX_LEDS_PER_STRING];
            ledCombos1_[0] = led_1_0;
            ledCombos1_[1] = led_1_1;
            ledCombos1_[2] = led_1_2;
            ledCombos1_[3] = led_1_3;
            ledCombos1_[4] = led_1_4;
            ledCombos1_[5] = led_1_5;
            ledCombos1_[6] = led_1_6;
            ledCombos1_[7] = led_1_7;
            ledCombos1_[8] = led_1_8;
            ledCombos1_[9] = led_1_9;
            ledCombos1_[10] = led_1_10;
            ledCombos1_[11] = led_1_11;
            ledCombos1_[12] = led_1_12;
            ledCombos1_[13] = led_1_13;
            ledCombos1_[14] = led_1_14;
            ledCombos1_[15] = led_1_15;
            ledCombos1_[16] = led_1_16;
            ledCombos1_[17] = led_1_17;
            ledCombos1_[18] = led_1_18;
            ledCombos1_[19] = led_1_19;
            ledCombos1_[20] = led_1_20;
            ledCombos1_[21] = led_1_21;
            ledCombos1_[22] = led_1_22;
            ledCombos1_[23] = led_1_23;
            ledCombos1_[24] = led_1_24;
            ledImages1_ = new Image[MAX_LEDS_PER_STRING];
            ledImages1_[0] = ledb_1_0;
            ledImages1_[1] = ledb_1_1;
            ledImages1_[2] = ledb_1_2;
            ledImages1_[3] = ledb_1_3;
            ledImages1_[4] = ledb_1_4;
            ledImages1_[5] = ledb_1_5;
            ledImages1_[6] = ledb_1_6;
            ledImages1_[7] = ledb_1_7;
            ledImages1_[8] = ledb_1_8;
            ledImages1_[9] = ledb_1_9;
            ledImages1_[10] = ledb_1_10;
            ledImages1_[11] = ledb_1_11;
            ledImages1_[12] = ledb_1_12;
            ledImages1_[13] = ledb_1_13;
            ledImages1_[14] = ledb_1_14;
            ledImages1_[15] = ledb_1_15;
            ledImages1_[16] = ledb_1_16;
            ledImages1_[17] = ledb_1_17;
            ledImages1_[18] = ledb_1_18;
            ledImages1_[19] = ledb_1_19;
            ledImages1_[20] = ledb_1_20;
            ledImages1_[21] = ledb_1_21;
            ledImages1_[22] = ledb_1_22;
            ledImages1_[23] = ledb_1_23;
            ledImages1_[24] = ledb_1_24;

            for (int i = 0; i < ledImages1_.Length; ++i)
            {
                ledImages1_[i].Source = red_;
            }

            for (int i = 0; i < ledCombos1_.Length; ++i)
            {
                PopulateLedData(ledCombos1_[i], ledToValue_, valueToLed_,
                    config.ledStrings_[1], i);
            }

            ledCombos2_ = new ComboBox[MAX_LEDS_PER_STRING];
            ledCombos2_[0] = led_2_0;
            ledCombos2_[1] = led_2_1;
            ledCombos2_[2] = led_2_2;
            ledCombos2_[3] = led_2_3;
            ledCombos2_[4] = led_2_4;
            ledCombos2_[5] = led_2_5;
            ledCombos2_[6] = led_2_6;
            ledCombos2_[7] = led_2_7;
            ledCombos2_[8] = led_2_8;
            ledCombos2_[9] = led_2_9;
            ledCombos2_[10] = led_2_10;
            ledCombos2_[11] = led_2_11;
            ledCombos2_[12] = led_2_12;
            ledCombos2_[13] = led_2_13;
            ledCombos2_[14] = led_2_14;
            ledCombos2_[15] = led_2_15;
            ledCombos2_[16] = led_2_16;
            ledCombos2_[17] = led_2_17;
            ledCombos2_[18] = led_2_18;
            ledCombos2_[19] = led_2_19;
            ledCombos2_[20] = led_2_20;
            ledCombos2_[21] = led_2_21;
            ledCombos2_[22] = led_2_22;
            ledCombos2_[23] = led_2_23;
            ledCombos2_[24] = led_2_24;
            ledImages2_ = new Image[MAX_LEDS_PER_STRING];
            ledImages2_[0] = ledb_2_0;
            ledImages2_[1] = ledb_2_1;
            ledImages2_[2] = ledb_2_2;
            ledImages2_[3] = ledb_2_3;
            ledImages2_[4] = ledb_2_4;
            ledImages2_[5] = ledb_2_5;
            ledImages2_[6] = ledb_2_6;
            ledImages2_[7] = ledb_2_7;
            ledImages2_[8] = ledb_2_8;
            ledImages2_[9] = ledb_2_9;
            ledImages2_[10] = ledb_2_10;
            ledImages2_[11] = ledb_2_11;
            ledImages2_[12] = ledb_2_12;
            ledImages2_[13] = ledb_2_13;
            ledImages2_[14] = ledb_2_14;
            ledImages2_[15] = ledb_2_15;
            ledImages2_[16] = ledb_2_16;
            ledImages2_[17] = ledb_2_17;
            ledImages2_[18] = ledb_2_18;
            ledImages2_[19] = ledb_2_19;
            ledImages2_[20] = ledb_2_20;
            ledImages2_[21] = ledb_2_21;
            ledImages2_[22] = ledb_2_22;
            ledImages2_[23] = ledb_2_23;
            ledImages2_[24] = ledb_2_24;
            for (int i = 0; i < ledImages2_.Length; ++i)
            {
                ledImages2_[i].Source = red_;
            }

            for (int i = 0; i < ledCombos2_.Length; ++i)
            {
                PopulateLedData(ledCombos2_[i], ledToValue_, valueToLed_,
                    config.ledStrings_[2], i);
            }

            ledCombos3_ = new ComboBox[MAX_LEDS_PER_STRING];
            ledCombos3_[0] = led_3_0;
            ledCombos3_[1] = led_3_1;
            ledCombos3_[2] = led_3_2;
            ledCombos3_[3] = led_3_3;
            ledCombos3_[4] = led_3_4;
            ledCombos3_[5] = led_3_5;
            ledCombos3_[6] = led_3_6;
            ledCombos3_[7] = led_3_7;
            ledCombos3_[8] = led_3_8;
            ledCombos3_[9] = led_3_9;
            ledCombos3_[10] = led_3_10;
            ledCombos3_[11] = led_3_11;
            ledCombos3_[12] = led_3_12;
            ledCombos3_[13] = led_3_13;
            ledCombos3_[14] = led_3_14;
            ledCombos3_[15] = led_3_15;
            ledCombos3_[16] = led_3_16;
            ledCombos3_[17] = led_3_17;
            ledCombos3_[18] = led_3_18;
            ledCombos3_[19] = led_3_19;
            ledCombos3_[20] = led_3_20;
            ledCombos3_[21] = led_3_21;
            ledCombos3_[22] = led_3_22;
            ledCombos3_[23] = led_3_23;
            ledCombos3_[24] = led_3_24;
            ledImages3_ = new Image[MAX_LEDS_PER_STRING];
            ledImages3_[0] = ledb_3_0;
            ledImages3_[1] = ledb_3_1;
            ledImages3_[2] = ledb_3_2;
            ledImages3_[3] = ledb_3_3;
            ledImages3_[4] = ledb_3_4;
            ledImages3_[5] = ledb_3_5;
            ledImages3_[6] = ledb_3_6;
            ledImages3_[7] = ledb_3_7;
            ledImages3_[8] = ledb_3_8;
            ledImages3_[9] = ledb_3_9;
            ledImages3_[10] = ledb_3_10;
            ledImages3_[11] = ledb_3_11;
            ledImages3_[12] = ledb_3_12;
            ledImages3_[13] = ledb_3_13;
            ledImages3_[14] = ledb_3_14;
            ledImages3_[15] = ledb_3_15;
            ledImages3_[16] = ledb_3_16;
            ledImages3_[17] = ledb_3_17;
            ledImages3_[18] = ledb_3_18;
            ledImages3_[19] = ledb_3_19;
            ledImages3_[20] = ledb_3_20;
            ledImages3_[21] = ledb_3_21;
            ledImages3_[22] = ledb_3_22;
            ledImages3_[23] = ledb_3_23;
            ledImages3_[24] = ledb_3_24;
            for (int i = 0; i < ledImages3_.Length; ++i)
            {
                ledImages3_[i].Source = red_;
            }

            for (int i = 0; i < ledCombos3_.Length; ++i)
            {
                PopulateLedData(ledCombos3_[i], ledToValue_, valueToLed_,
                    config.ledStrings_[3], i);
            }

            // Binding to the DataSet lets the list show each row's colors; LaneSelectionChangedCB
            // and UpdateLane_Click index the rows by LaneListBox.SelectedIndex, so list order must
            // match row order.
            LaneListBox.DataContext = laneData_;

            InterfaceName.Text = config.name_;

            // Config flags are ints: any non-zero value checks the box, and only 0 clears it.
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
            // useLapsForPits_ takes precedence if both pit flags are set. When neither is set,
            // 'Lap Pin as Lap Only' is selected.
            if (config.useLapsForPits_ != 0)
            {
                LapPinPitUsage.SelectedIndex = 0;
            }
            else if (config.useLapsForPitEnd_ != 0)
            {
                LapPinPitUsage.SelectedIndex = 1;
            }
            else
            {
                LapPinPitUsage.SelectedIndex = 2;
            }
            if (config.usePitsAsLaps_ == 0)
            {
                PitAsLap.IsChecked = false;
            }
            else
            {
                PitAsLap.IsChecked = true;
            }
            if (config.useLapsForSegments_ == 0)
            {
                LapsForSegments.IsChecked = false;
            }
            else
            {
                LapsForSegments.IsChecked = true;
            }

            // Radio-button selection for the board type; only one of the three is checked here.
            if (config.hardwareType_ == ManageArduino.Mega)
            {
                HwMega.IsChecked = true;
            }
            else if (config.hardwareType_ == ManageArduino.ViasueHub)
            {
                HwViasue.IsChecked = true;
            }
            else
            {
                HwUno.IsChecked = true;
            }

            Debounce.Value = config.debounceUs_;
            // Applies pin visibility for the chosen board and resets hidden pins to 'Unused'.
            // config_ and origConfig_ still reference the same object at this point, so the
            // hardwareType_ written by the handler goes into the caller's config.
            HardwareChangedCB(null, null);

            // initialized_ must be true before this call, because CreatePortConfig returns
            // immediately otherwise. This first call builds config_ from the controls and opens
            // the connection.
            initialized_ = true;
            CreatePortConfig(true, true, true);

            // Any dirty handler raised by the control changes above sets dirty_ regardless of
            // initialized_, so the flag is cleared only after setup is complete and the window
            // starts clean.
            dirty_ = false;
        }

        /// <summary>
        /// Runs on every close, including the one from Accept, which clears dirty_ first so no
        /// prompt appears. Answering No cancels the close and keeps the connection open. Answering
        /// Yes restores origConfig_ into config_, though Config still returns null unless accepted_
        /// is set. Whenever the close goes ahead, the connection is disposed.
        /// </summary>
        private void HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs cArgs)
        {
            if (dirty_)
            {
                string text = "Inputs have been changed. Close without updating arduino configuration?";
                MessageBoxResult result = MessageBox.Show(text, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.No)
                {
                    cArgs.Cancel = true;
                    return;
                }

                // revert back to original config
                config_ = origConfig_;
            }

            // close the connection to the arduino
            if (connection_ != null)
            {
                connection_.Dispose();
                connection_ = null;
            }
        }

        /// <summary>
        /// Converts each combo's selected item index into its role id through the shared
        /// index-to-id dictionary. TryGetValue writes 0 on a miss, so a -1 selection or unknown
        /// index yields 0, the same as UNUSED and LED_UNUSED. The output keeps combo order, so
        /// position i is pin or LED i.
        /// </summary>
        private int[] BuildIDArray(ComboBox[] registers, Dictionary<int, int> dictionary)
        {
            int[] registerIds = new int[registers.Length];
            for (int i = 0; i < registers.Length; ++i)
            {
                int index = UNUSED;
                dictionary.TryGetValue(registers[i].SelectedIndex, out index);
                registerIds[i] = index;
            }
            return registerIds;
        }

        /// <summary>
        /// First write wins. Later combos adding the same key with the same ordering leave the
        /// mapping as it is instead of throwing on a duplicate key.
        /// </summary>
        private void AddToDictionary(Dictionary<int, int> dictionary, int key, int value)
        {
            if (!dictionary.ContainsKey(key))
            {
                dictionary.Add(key, value);
            }
        }

        /// <summary>
        /// Appends the LED role items in a fixed order, records each index/id pair in both
        /// dictionaries, then selects the entry for stringData.leds_[defaultIndex]. With 4 lanes
        /// the list is: Unused 0, Countdown 1-5, Fuel Level 6-9, Heat Leader 10, per-lane Heat
        /// Leader 11-14, Heat Time 15, Lap Indicator 16-19, Lap Sensor 20-23, Race State 24-28,
        /// Refueling 29-32.
        /// </summary>
        private void PopulateLedData(ComboBox combo, Dictionary<int, int> idxToValue,
                    Dictionary<int, int> valueToIdx, ArduinoConfig.LedString stringData,
                    int defaultIndex)
        {
            AddToDictionary(idxToValue, 0, LED_UNUSED);
            AddToDictionary(valueToIdx, LED_UNUSED, 0);
            combo.Items.Add("Unused");

            for (int i = 0; i < 5; ++i)
            {
                AddToDictionary(idxToValue, combo.Items.Count, (LED_COUNTDOWN_BASE + i));
                AddToDictionary(valueToIdx, (LED_COUNTDOWN_BASE + i), combo.Items.Count);
                combo.Items.Add("Countdown: " + (i + 1).ToString());
            }


            // Per-lane entries use id base + lane index and label the lane index + 1, so lane
            // index 2 becomes id 4002 labelled 'Fuel Level: 3'.
            for (int i = 0; i < lanes_.Length; ++i)
            {
                AddToDictionary(idxToValue, combo.Items.Count, (LED_FUEL_LEVEL_BASE + i));
                AddToDictionary(valueToIdx, (LED_FUEL_LEVEL_BASE + i), combo.Items.Count);
                combo.Items.Add("Fuel Level: " + (i + 1).ToString());
            }

            AddToDictionary(idxToValue, combo.Items.Count, LED_HEAT_LEADER);
            AddToDictionary(valueToIdx, LED_HEAT_LEADER, combo.Items.Count);
            combo.Items.Add("Heat Leader");

            for (int i = 0; i < lanes_.Length; ++i)
            {
                AddToDictionary(idxToValue, combo.Items.Count, (LED_HEAT_LEADER_BASE + i));
                AddToDictionary(valueToIdx, (LED_HEAT_LEADER_BASE + i), combo.Items.Count);
                combo.Items.Add("Heat Leader: " + (i + 1).ToString());
            }

            AddToDictionary(idxToValue, combo.Items.Count, LED_HEAT_TIME);
            AddToDictionary(valueToIdx, LED_HEAT_TIME, combo.Items.Count);
            combo.Items.Add("Heat Time");

            for (int i = 0; i < lanes_.Length; ++i)
            {
                AddToDictionary(idxToValue, combo.Items.Count, (LED_LAP_INDICATOR_BASE + i));
                AddToDictionary(valueToIdx, (LED_LAP_INDICATOR_BASE + i), combo.Items.Count);
                combo.Items.Add("Lap Indicator: " + (i + 1).ToString());
            }

            for (int i = 0; i < lanes_.Length; ++i)
            {
                AddToDictionary(idxToValue, combo.Items.Count, (LED_LAP_SENSOR_BASE + i));
                AddToDictionary(valueToIdx, (LED_LAP_SENSOR_BASE + i), combo.Items.Count);
                combo.Items.Add("Lap Sensor: " + (i + 1).ToString());
            }

            for (int i = 0; i < 5; ++i)
            {
                AddToDictionary(idxToValue, combo.Items.Count, (LED_RACE_STATE_BASE + i));
                AddToDictionary(valueToIdx, (LED_RACE_STATE_BASE + i), combo.Items.Count);
                combo.Items.Add("Race State: " + (i + 1).ToString());
            }

            for (int i = 0; i < lanes_.Length; ++i)
            {
                AddToDictionary(idxToValue, combo.Items.Count, (LED_REFUELING_BASE + i));
                AddToDictionary(valueToIdx, (LED_REFUELING_BASE + i), combo.Items.Count);
                combo.Items.Add("Refueling: " + (i + 1).ToString());
            }

            // An id missing from valueToIdx, for example a lane index at or beyond lanes_.Length,
            // falls back to 0 ('Unused') because TryGetValue writes 0 on a miss. A defaultIndex
            // outside leds_ also leaves 0.
            int selectedIndex = 0;
            if (stringData.leds_.Length > defaultIndex && defaultIndex >= 0)
            {
                valueToIdx.TryGetValue(stringData.leds_[defaultIndex], out selectedIndex);
            }
            combo.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Appends the output roles: Master Relay, then ids base + 0 to base + 4 of the start, red
        /// and green light blocks. The block below only runs on an empty combo; the constructor
        /// always calls this after PopulateReadPinData. The selection is looked up in the whole
        /// value-to-index dictionary, so a read role can also be selected here.
        /// </summary>
        private void PopulateWritePinData(ComboBox combo, Dictionary<int, int> idxToValue,
                    Dictionary<int, int> valueToIdx, int[] pins, int defaultIndex)
        {
            // this function makes the assumption that it is called after PopulateReadPinData
            // if it hasn't been, then we need to add the unused and reserved entries
            if (combo.Items.Count == 0)
            {
                AddToDictionary(idxToValue, 0, UNUSED);
                AddToDictionary(valueToIdx, UNUSED, 0);
                combo.Items.Add("Unused");

                AddToDictionary(idxToValue, 1, RESERVED);
                AddToDictionary(valueToIdx, RESERVED, 1);
                combo.Items.Add("Reserved");
            }

            AddToDictionary(idxToValue, combo.Items.Count, MASTER_RELAY);
            AddToDictionary(valueToIdx, MASTER_RELAY, combo.Items.Count);
            combo.Items.Add("Master Relay");

            for (int i = 0; i < 5; ++i)
            {
                AddToDictionary(idxToValue, combo.Items.Count, (START_FINISH_LIGHT_BASE + i));
                AddToDictionary(valueToIdx, (START_FINISH_LIGHT_BASE + i), combo.Items.Count);
                combo.Items.Add("Start Led: " + (i + 1).ToString());
            }

            for (int i = 0; i < 5; ++i)
            {
                AddToDictionary(idxToValue, combo.Items.Count, (RED_YELLOW_LIGHT_BASE + i));
                AddToDictionary(valueToIdx, (RED_YELLOW_LIGHT_BASE + i), combo.Items.Count);
                combo.Items.Add("Red Led: " + (i + 1).ToString());
            }

            for (int i = 0; i < 5; ++i)
            {
                AddToDictionary(idxToValue, combo.Items.Count, (GREEN_YELLOW_LIGHT_BASE + i));
                AddToDictionary(valueToIdx, (GREEN_YELLOW_LIGHT_BASE + i), combo.Items.Count);
                combo.Items.Add("Green Led: " + (i + 1).ToString());
            }

            // Picks the configured id for pin defaultIndex, falling back to 0 ('Unused') when the
            // id is not offered or the index is outside pins.
            int selectedIndex = 0;
            if (pins.Length > defaultIndex && defaultIndex >= 0)
            {
                valueToIdx.TryGetValue(pins[defaultIndex], out selectedIndex);
            }
            combo.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Appends the input roles, with Callbutton only when lapSensorOnly is false. Only the base
        /// id of each lane block is offered (1000, 10000, 7000, 12000), so GetPinIndices reports
        /// offset 0 for any pin set here. The constructor passes -1 as defaultIndex, so this call
        /// always leaves index 0 selected until PopulateWritePinData sets the real selection.
        /// </summary>
        private void PopulateReadPinData(ComboBox combo, Dictionary<int, int> idxToValue,
                    Dictionary<int, int> valueToIdx, int[] pins, int defaultIndex,
                    bool lapSensorOnly)
        {
            // this function makes the assumption that it is called before PopulateWritePinData
            // if it hasn't been, then we need to add the unused and reserved entries
            if (combo.Items.Count == 0)
            {
                AddToDictionary(idxToValue, 0, UNUSED);
                AddToDictionary(valueToIdx, UNUSED, 0);
                combo.Items.Add("Unused");

                AddToDictionary(idxToValue, 1, RESERVED);
                AddToDictionary(valueToIdx, RESERVED, 1);
                combo.Items.Add("Reserved");
            }

            AddToDictionary(idxToValue, combo.Items.Count, LAP_LANE_BASE);
            AddToDictionary(valueToIdx, LAP_LANE_BASE, combo.Items.Count);
            combo.Items.Add("Lap");

            AddToDictionary(idxToValue, combo.Items.Count, SEGMENT_LANE_BASE);
            AddToDictionary(valueToIdx, SEGMENT_LANE_BASE, combo.Items.Count);
            combo.Items.Add("Segment");

            if (!lapSensorOnly)
            {
                AddToDictionary(idxToValue, combo.Items.Count, MASTER_CALLBUTTON);
                AddToDictionary(valueToIdx, MASTER_CALLBUTTON, combo.Items.Count);
                combo.Items.Add("Callbutton");
            }

            AddToDictionary(idxToValue, combo.Items.Count, PIT_LANE_BASE);
            AddToDictionary(valueToIdx, PIT_LANE_BASE, combo.Items.Count);
            combo.Items.Add("Pit");

            AddToDictionary(idxToValue, combo.Items.Count, PIT_END_LANE_BASE);
            AddToDictionary(valueToIdx, PIT_END_LANE_BASE, combo.Items.Count);
            combo.Items.Add("Pit End");

            int selectedIndex = 0;
            if (pins.Length > defaultIndex && defaultIndex >= 0)
            {
                valueToIdx.TryGetValue(pins[defaultIndex], out selectedIndex);
            }
            combo.SelectedIndex = selectedIndex;
        }

        /// <summary>
        /// Switches the process-wide current directory to startDir_ so that ImageConverter resolves
        /// relativePath against it. The previous directory is restored before the frame is
        /// returned.
        /// </summary>
        private BitmapFrame LoadImage(string relativePath)
        {
            string savedDir = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(startDir_);
            ImageConverter converter = new ImageConverter();
            BitmapFrame frame =
                (BitmapFrame)converter.Convert(relativePath, null, null, null);
            Directory.SetCurrentDirectory(savedDir);
            return frame;
        }

        /// <summary>
        /// Does nothing while the LED's combo shows 'Unused' (index 0). Otherwise the image flips
        /// between red_ and green_, and the matching color bytes are sent for that string and LED:
        /// 0x00,0xFF,0x00 when the image turns green and 0xFF,0x00,0x00 when it turns red.
        /// </summary>
        private void ToggleLed(ComboBox[] combos, Image[] images,
            byte stringIndex, int idx)
        {
            if (combos[idx].SelectedIndex > 0)
            {
                if (images[idx].Source == red_)
                {
                    images[idx].Source = green_;
                    connection_.SendLedValue(stringIndex, (byte)idx, 0x00, 0xFF, 0x00);
                }
                else
                {
                    images[idx].Source = red_;
                    connection_.SendLedValue(stringIndex, (byte)idx, 0xFF, 0x00, 0x00);
                }
            }
        }

        /// <summary>
        /// The button's DataContext carries the LED index as a string, which Convert.ToInt32
        /// parses. The fixed string number 0 picks ledCombos0_ and ledImages0_; ToggleLed_1 to
        /// ToggleLed_3 differ only in that number and in their arrays.
        /// </summary>
        private void ToggleLed_0(object sender, System.Windows.RoutedEventArgs e)
        {
            Button button = sender as Button;
            string idx_Text = (string)button.DataContext;
            int index = -1;
            index = System.Convert.ToInt32(idx_Text);
            ToggleLed(ledCombos0_, ledImages0_, 0, index);
        }

        private void ToggleLed_1(object sender, System.Windows.RoutedEventArgs e)
        {
            Button button = sender as Button;
            string idx_Text = (string)button.DataContext;
            int index = -1;
            index = System.Convert.ToInt32(idx_Text);
            ToggleLed(ledCombos1_, ledImages1_, 1, index);
        }

        private void ToggleLed_2(object sender, System.Windows.RoutedEventArgs e)
        {
            Button button = sender as Button;
            string idx_Text = (string)button.DataContext;
            int index = -1;
            index = System.Convert.ToInt32(idx_Text);
            ToggleLed(ledCombos2_, ledImages2_, 2, index);
        }

        private void ToggleLed_3(object sender, System.Windows.RoutedEventArgs e)
        {
            Button button = sender as Button;
            string idx_Text = (string)button.DataContext;
            int index = -1;
            index = System.Convert.ToInt32(idx_Text);
            ToggleLed(ledCombos3_, ledImages3_, 3, index);
        }

        /// <summary>
        /// Only pins whose selection is an output role respond, meaning index 7 or above (see
        /// digitalComboWriteIndexStart_). The image flips at once and WritePin is sent with 1 as
        /// the first argument, where ToggleAnalogOut passes 0. PinEventCB may later set the image
        /// again from the board's success or failure event.
        /// </summary>
        private void ToggleDigitalOut(object sender, System.Windows.RoutedEventArgs e)
        {
            Button button = sender as Button;
            string idx_Text = (string)button.DataContext;
            int index = -1;
            index = System.Convert.ToInt32(idx_Text);
            if (digitalCombos_[index].SelectedIndex >= digitalComboWriteIndexStart_)
            {
                if (digitalImages_[index].Source == red_)
                {
                    digitalImages_[index].Source = green_;
                    connection_.WritePin(1, (byte)index, 1);
                }
                else
                {
                    digitalImages_[index].Source = red_;
                    connection_.WritePin(1, (byte)index, 0);
                }
            }
        }

        /// <summary>
        /// Same flow for analog pins, where outputs start at index 6 because analog combos have no
        /// Callbutton item.
        /// </summary>
        private void ToggleAnalogOut(object sender, System.Windows.RoutedEventArgs e)
        {
            Button button = sender as Button;
            string idx_Text = (string)button.DataContext;
            int index = -1;
            index = System.Convert.ToInt32(idx_Text);
            if (analogCombos_[index].SelectedIndex >= analogComboWriteIndexStart_)
            {
                if (analogImages_[index].Source == red_)
                {
                    analogImages_[index].Source = green_;
                    connection_.WritePin(0, (byte)index, 1);
                }
                else
                {
                    analogImages_[index].Source = red_;
                    connection_.WritePin(0, (byte)index, 0);
                }
            }
        }

        /// <summary>
        /// LED edits keep the connection and resend only the LED modes built from the fresh
        /// config_.
        /// </summary>
        private void LedDirty(object sender, System.Windows.RoutedEventArgs args)
        {
            dirty_ = true;
            CreatePortConfig(false, false, true);
        }

        /// <summary>
        /// Pin selection changes keep the connection and resend only the pin modes; LED modes are
        /// not sent.
        /// </summary>
        private void ComboDirty(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
        {
            dirty_ = true;
            CreatePortConfig(false, true, false);
        }
        /// <summary>
        /// Option checkboxes feed the pin-mode part of the config, so they take the same path as
        /// ComboDirty.
        /// </summary>
        private void CheckboxDirty(object sender, System.Windows.RoutedEventArgs args)
        {
            dirty_ = true;
            CreatePortConfig(false, true, false);
        }

        /// <summary>
        /// Unlike the other handlers, this does not rebuild config_: it updates debounceUs_ on the
        /// current object and sends only the debounce value. The next CreatePortConfig reads
        /// Debounce again, so the value carries over. Nothing is sent while connection_ is null.
        /// </summary>
        private void DebounceDirty(object sender, System.Windows.RoutedEventArgs args)
        {
            dirty_ = true;
            if (connection_ != null)
            {
                config_.debounceUs_ = Debounce.Value.Value;
                connection_.SendDebounce(config_);
            }
        }

        /// <summary>
        /// Rebuilds config_ and replaces the connection; with newCom true, the pinModes and
        /// ledModes flags are not consulted.
        /// </summary>
        private void InputDirty(object sender, System.Windows.RoutedEventArgs args)
        {
            dirty_ = true;
            CreatePortConfig(true, true, true);
        }

        ///////////////////////////////////////////////////////////////////////////////
        //
        // event callbacks
        //
        ///////////////////////////////////////////////////////////////////////////////
        private double PinEventCB(object o, ProtocolEventArgs e)
        {
            // context_ carries the pin number, converted to a byte; values at or beyond the image
            // array length are ignored. Success events turn that pin's indicator green and failure
            // events turn it red, while other event types change nothing. The return value is
            // always 0.0.
            byte val = (byte)(e.context_);
            if (e.type_ == (int)(ArduinoProtocol.EventType.WriteAnalogSuccess))
            {
                if (val < analogImages_.Length)
                {
                    analogImages_[val].Source = green_;
                }
            }
            else if (e.type_ == (int)(ArduinoProtocol.EventType.WriteAnalogFailure))
            {
                if (val < analogImages_.Length)
                {
                    analogImages_[val].Source = red_;
                }
            }
            else if (e.type_ == (int)(ArduinoProtocol.EventType.WriteDigitalSuccess))
            {
                if (val < digitalImages_.Length)
                {
                    digitalImages_[val].Source = green_;
                }
            }
            else if (e.type_ == (int)(ArduinoProtocol.EventType.WriteDigitalFailure))
            {
                if (val < digitalImages_.Length)
                {
                    digitalImages_[val].Source = red_;
                }
            }
            

            return 0.0;
        }

        /// <summary>
        /// The connection indicator turns green on a heartbeat. CreatePortConfig sets it red
        /// whenever a new connection starts, and a runaway event in TrackEventCB sets it red again.
        /// </summary>
        private void HeartBeatCB()
        {
            connection.Source = green_;
        }

        /// <summary>
        /// Copies the selected lane's current override into the editable text box. LaneColor is
        /// checked for null because the handler can run before that field is assigned, and a
        /// selection of -1 is ignored.
        /// </summary>
        private void LaneSelectionChangedCB(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (LaneColor != null && LaneListBox.SelectedIndex >= 0)
            {
                LaneColor.Text = (string)laneData_.Tables[0].Rows[LaneListBox.SelectedIndex]["OverrideColor"];
            }
        }

        /// <summary>
        /// Validates LaneColor.Text by parsing it with the WPF ColorConverter; text it cannot parse
        /// throws, which shows a warning and changes nothing. On success, the override goes into
        /// the table, which later CreatePortConfig calls rebuild from, and into config_'s list at
        /// the same index. No message is sent to the board.
        /// </summary>
        private void UpdateLane_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (LaneListBox.SelectedIndex >= 0)
            {
                // error check color as valid
                try
                {
                    System.Windows.Media.Color backgroundColor = (Color)System.Windows.Media.ColorConverter.ConvertFromString(LaneColor.Text);
                    SolidColorBrush brush = new SolidColorBrush(backgroundColor);
                }
                catch (Exception)
                {
                    System.Windows.Forms.MessageBox.Show("Background color is not valid", "Parameter Error",
                                                    System.Windows.Forms.MessageBoxButtons.OK,
                                                    System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                laneData_.Tables[0].Rows[LaneListBox.SelectedIndex]["OverrideColor"] = LaneColor.Text;
                // The last CreatePortConfig passed a list with one entry per lane table row, and
                // this index addresses that same position.
                config_.ledLaneColorOverrides_[LaneListBox.SelectedIndex] = LaneColor.Text;
                dirty_ = true;
                return;
            }

            System.Windows.Forms.MessageBox.Show("Cannot update lane.  Select a lane first", "Parameter Error",
                                            System.Windows.Forms.MessageBoxButtons.OK,
                                            System.Windows.Forms.MessageBoxIcon.Warning);

        }

        /// <summary>
        /// Returns a string the WPF ColorConverter can read back: the name for a named color, such
        /// as "Red", and otherwise an HTML hex string, such as "#FF8000" for 255,128,0. Returns
        /// null when the dialog is cancelled.
        /// </summary>
        private string GetColorPickerColor()
        {
            System.Windows.Forms.ColorDialog colorPicker = new System.Windows.Forms.ColorDialog();
            colorPicker.ShowHelp = true;

            if (colorPicker.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.Drawing.Color color = colorPicker.Color;

                string stringColor;
                if (color.IsNamedColor)
                {
                    stringColor = color.Name;
                }
                else
                {
                    stringColor = System.Drawing.ColorTranslator.ToHtml(color);
                }
                return stringColor;
            }
            return null;
        }

        /// <summary>
        /// Only fills the text box. The lane changes when Update is clicked, and a cancelled dialog
        /// leaves the text as it was.
        /// </summary>
        private void BrowseColorCB(object sender, MouseButtonEventArgs e)
        {
            string color = GetColorPickerColor();
            if (color != null)
            {
                LaneColor.Text = color;
            }
        }

        /// <summary>
        /// Handles connection-level events: a heartbeat turns the indicator green, a version error
        /// shows a warning box, and a runaway turns the indicator red. Other types are ignored, and
        /// the return value is always 0.0.
        /// </summary>
        private double TrackEventCB(object o, ProtocolEventArgs e)
        {
            if (e.type_ == (int)(ArduinoProtocol.EventType.OnHeartBeatEvent))
            {
                HeartBeatCB();
            }
            else if (e.type_ == (int)(ArduinoProtocol.EventType.OnVersionError))
            {
                string error = "Unable to communicate with the arduino.  Please ensure the sketch is uploaded and the correct COM port is selected";
                System.Windows.Forms.MessageBox.Show(error, "Connection Error",
                                                System.Windows.Forms.MessageBoxButtons.OK,
                                                System.Windows.Forms.MessageBoxIcon.Warning);
            }
            else if (e.type_ == (int)(ArduinoProtocol.EventType.ConnectionRunaway))
            {
                connection.Source = red_;
            }
            return 0.0;
        }

        /// <summary>
        /// A port must be selected first. dirty_ is cleared before Close so that
        /// HandleWindowClosing neither prompts nor restores origConfig_, and accepted_ lets Config
        /// return the config_ built from the controls.
        /// </summary>
        private void accept__Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (portListBox_.SelectedIndex >= 0)
            {
                dirty_ = false;
                accepted_ = true;
                this.Close();
            }
            else
            {
                string error = "Can't accept configuration with out selecting a comm port";
                System.Windows.Forms.MessageBox.Show(error, "Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Takes a snapshot of every control into a new ArduinoConfig. It then either reconnects
        /// fully (newCom) or resends pin and/or LED modes on the existing connection. It is skipped
        /// until the constructor sets initialized_. The else branch uses connection_ without a
        /// check, relying on the constructor's first call having created it.
        /// </summary>
        private void CreatePortConfig(bool newCom, bool pinModes, bool ledModes)
        {
            if (!initialized_)
            {
                return;
            }

            // Holds the lock across the whole rebuild, so callers that take the same lock cannot
            // interleave the replacement of config_ and connection_.
            lock (this)
            {
                int invertLanes = 0;
                if (InvertLanes.IsChecked.Value)
                {
                    invertLanes = 1;
                }

                int invertRelays = 0;
                if (InvertRelays.IsChecked.Value)
                {
                    invertRelays = 1;
                }

                int invertLEDs = 0;
                if (InvertLEDs.IsChecked.Value)
                {
                    invertLEDs = 1;
                }

                int useLapsForPits = 0;
                int useLapsForPitEnd = 0;
                // Selection 2, 'Lap Pin as Lap Only', leaves both flags at 0.
                if (LapPinPitUsage.SelectedIndex == 0)
                {
                    useLapsForPits = 1;
                }
                else if (LapPinPitUsage.SelectedIndex == 1)
                {
                    useLapsForPitEnd = 1;
                }

                int usePitsAsLaps = 0;
                if (PitAsLap.IsChecked.Value)
                {
                    usePitsAsLaps = 1;
                }

                int useLapsForSegments = 0;
                if (LapsForSegments.IsChecked.Value)
                {
                    useLapsForSegments = 1;
                }

                // Uno is the default when neither of the other two radio buttons is checked.
                int hardwareType = ManageArduino.Uno;
                if (HwMega.IsChecked.Value)
                {
                    hardwareType = ManageArduino.Mega;
                }
                else if (HwViasue.IsChecked.Value)
                {
                    hardwareType = ManageArduino.ViasueHub;
                }

                // Position i of each array is pin or LED i, because BuildIDArray keeps combo
                // order. All four strings share brightness and flash rate from the single pair of
                // controls.
                int[] digitalIds = BuildIDArray(digitalCombos_, digitalToValue_);
                int[] analogIds = BuildIDArray(analogCombos_, analogToValue_);
                List<ArduinoConfig.LedString> strings = new List<ArduinoConfig.LedString>();
                strings.Add(new ArduinoConfig.LedString(0, BuildIDArray(ledCombos0_, ledToValue_),
                    led_brightness.Value.Value, LedYellowFlashRate.Value.Value));
                strings.Add(new ArduinoConfig.LedString(1, BuildIDArray(ledCombos1_, ledToValue_),
                    led_brightness.Value.Value, LedYellowFlashRate.Value.Value));
                strings.Add(new ArduinoConfig.LedString(2, BuildIDArray(ledCombos2_, ledToValue_),
                    led_brightness.Value.Value, LedYellowFlashRate.Value.Value));
                strings.Add(new ArduinoConfig.LedString(3, BuildIDArray(ledCombos3_, ledToValue_),
                    led_brightness.Value.Value, LedYellowFlashRate.Value.Value));
                // "None" is recorded when no port is selected; Accept will not close the window in
                // that state.
                string commPort = "None";
                if (portListBox_.SelectedIndex != -1)
                {
                    commPort = portListBox_.Items[portListBox_.SelectedIndex] as string;
                }

                int debounceUs = Debounce.Value.Value;

                // An override equal to the lane's own color is stored as an empty string, so only
                // changed colors are kept. Example: Color "Red" with OverrideColor "Red" gives "",
                // and with "#00FF00" gives "#00FF00".
                List<string>  ledLaneColorOverrides = new List<string>();
                for (int i = 0; i < laneData_.Tables[0].Rows.Count; ++i)
                {
                    string defaultColor = (string)laneData_.Tables[0].Rows[i]["Color"];
                    string overrideColor = (string)laneData_.Tables[0].Rows[i]["OverrideColor"];
                    if (defaultColor == overrideColor)
                    {
                        ledLaneColorOverrides.Add("");
                    }
                    else
                    {
                        ledLaneColorOverrides.Add((string)laneData_.Tables[0].Rows[i]["OverrideColor"]);
                    }
                }

                // config_ is replaced rather than edited. Earlier in-place changes to the previous
                // object, such as debounce or lane overrides, survive only because the controls
                // and the lane table read above hold the same values.
                config_ = new ArduinoConfig(InterfaceName.Text, commPort, 115200, debounceUs, hardwareType,
                    invertLanes, invertRelays, invertLEDs, useLapsForPits, useLapsForPitEnd, usePitsAsLaps, useLapsForSegments,
                    digitalIds, analogIds, strings, ledLaneColorOverrides);

                if (newCom)
                {
                    // get rid of anything that was there
                    if (connection_ != null)
                    {
                        // Any existing connection is disposed before its replacement is created.
                        connection_.Dispose();
                        connection_ = null;
                    }

                    // add the event handlers to listen for arduino events
                    connection.Source = red_;

                    // The indicator stays red until the new connection reports a heartbeat.
                    connection_ = new ArduinoProtocol(uiDispatcher_, config_, lanes_, false, false);
                    // Handlers are attached before Open, so events raised once the port is open
                    // reach TrackEventCB and PinEventCB.
                    connection_.EventCB_ += new ProtocolEventHandler(this.TrackEventCB);
                    connection_.PinCB_ += new ProtocolEventHandler(this.PinEventCB);
                    connection_.Open();
                    // After opening, PowerOn and then StartTimer are called in that order, with
                    // StartTimer given empty location and pace-car lists.
                    connection_.PowerOn(-1, false);
                    connection_.StartTimer(new List<LocationData>(), new List<PaceCarData>(), true);
                }
                else
                {
                    // Both sends use the config_ just built; pinModes and ledModes choose which
                    // parts are sent.
                    if (pinModes)
                    {
                        connection_.SendPinModes(config_);
                    }

                    if (ledModes)
                    {
                        connection_.SendLedModes(config_);
                    }
                }
            }
        }

        /// <summary>
        /// Shows and enables only the pins the selected board offers, resets hidden pins' combos to
        /// 'Unused', and stores the type in config_.hardwareType_. It returns early when it runs
        /// before the constructor has built the group arrays. Uno allows digital 2-13 and analog
        /// 0-5. Mega allows digital 2-53 and all 16 analog; its loops starting at MAX_* run zero
        /// times because the arrays are exactly that long.
        /// </summary>
        private void HardwareChangedCB(object sender, System.Windows.RoutedEventArgs e)
        {

            if (analogGroups_ == null || digitalGroups_ == null)
            {
                return;
            }

            if (HwUno.IsChecked.Value)
            {
                config_.hardwareType_ = Uno;
                for (int i = 2; i < 14; ++i)
                {
                    digitalGroups_[i].Visibility = System.Windows.Visibility.Visible;
                    digitalGroups_[i].IsEnabled = true;
                }
                for (int i = 14; i < digitalGroups_.Length; ++i)
                {
                    digitalGroups_[i].Visibility = System.Windows.Visibility.Hidden;
                    digitalGroups_[i].IsEnabled = false;
                    // Resetting to index 0 makes a hidden pin's id 0 (UNUSED) the next time
                    // BuildIDArray runs.
                    digitalCombos_[i].SelectedIndex = 0;
                }

                for (int i = 0; i < 6; ++i)
                {
                    analogGroups_[i].Visibility = System.Windows.Visibility.Visible;
                    analogGroups_[i].IsEnabled = true;
                }
                for (int i = 6; i < analogGroups_.Length; ++i)
                {
                    analogGroups_[i].Visibility = System.Windows.Visibility.Hidden;
                    analogGroups_[i].IsEnabled = false;
                    analogCombos_[i].SelectedIndex = 0;
                }
            }
            else if (HwMega.IsChecked.Value)
            {
                config_.hardwareType_ = Mega;

                for (int i = 2; i < MAX_DIGITAL_PINS; ++i)
                {
                    digitalGroups_[i].Visibility = System.Windows.Visibility.Visible;
                    digitalGroups_[i].IsEnabled = true;
                }
                for (int i = MAX_DIGITAL_PINS; i < digitalGroups_.Length; ++i)
                {
                    digitalGroups_[i].Visibility = System.Windows.Visibility.Hidden;
                    digitalGroups_[i].IsEnabled = false;
                    digitalCombos_[i].SelectedIndex = 0;
                }

                for (int i = 0; i < MAX_ANALOG_PINS; ++i)
                {
                    analogGroups_[i].Visibility = System.Windows.Visibility.Visible;
                    analogGroups_[i].IsEnabled = true;
                }
                for (int i = MAX_ANALOG_PINS; i < analogGroups_.Length; ++i)
                {
                    analogGroups_[i].Visibility = System.Windows.Visibility.Hidden;
                    analogGroups_[i].IsEnabled = false;
                    analogCombos_[i].SelectedIndex = 0;
                }
            }
            else if (HwViasue.IsChecked.Value)
            {
                config_.hardwareType_ = ViasueHub;

                // ViasueHub shows digital 2-13 and hides 14-21. From 22 up, only even pins are
                // shown (22, 24 ... 52), while 23, 25 ... 53 are hidden and reset. All analog pins
                // are shown.
                for (int i = 2; i < 14; ++i)
                {
                    digitalGroups_[i].Visibility = System.Windows.Visibility.Visible;
                    digitalGroups_[i].IsEnabled = true;
                }
                for (int i = 14; i < 22; ++i)
                {
                    digitalGroups_[i].Visibility = System.Windows.Visibility.Hidden;
                    digitalGroups_[i].IsEnabled = false;
                    digitalCombos_[i].SelectedIndex = 0;
                }

                // spots where pwm concept is broken
                for (int i = 22; i < MAX_DIGITAL_PINS; ++i)
                {
                    // Parity alone decides here, so adding pins above 53 would continue the
                    // even/odd pattern.
                    if (i % 2 == 0)
                    {
                        digitalGroups_[i].Visibility = System.Windows.Visibility.Visible;
                        digitalGroups_[i].IsEnabled = true;
                    }
                    else
                    {
                        digitalGroups_[i].Visibility = System.Windows.Visibility.Hidden;
                        digitalGroups_[i].IsEnabled = false;
                        digitalCombos_[i].SelectedIndex = 0;
                    }
                }

                for (int i = 0; i < MAX_ANALOG_PINS; ++i)
                {
                    analogGroups_[i].Visibility = System.Windows.Visibility.Visible;
                    analogGroups_[i].IsEnabled = true;
                }
                for (int i = MAX_ANALOG_PINS; i < analogGroups_.Length; ++i)
                {
                    analogGroups_[i].Visibility = System.Windows.Visibility.Hidden;
                    analogGroups_[i].IsEnabled = false;
                    analogCombos_[i].SelectedIndex = 0;
                }
            }

            // special cases
            digitalGroups_[0].IsEnabled = false;
            digitalGroups_[0].Visibility = System.Windows.Visibility.Collapsed;
            digitalGroups_[1].IsEnabled = false;
            digitalGroups_[1].Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// For each string, builds a list parallel to leds_ holding id minus minValue for ids in
        /// [minValue, maxValue], and -1 otherwise. Example for the fuel block: leds_ {0, 4002,
        /// 4000} gives {-1, 2, 0}, so LED 1 maps to lane index 2 and LED 2 to lane index 0.
        /// </summary>
        private static List<int>[] GetLedIndices(List<ArduinoConfig.LedString> strings,
            int minValue, int maxValue)
        {
            List<int>[] indices = new List<int>[strings.Count];
            for (int s = 0; s < strings.Count; ++s)
            {
                indices[s] = new List<int>();
                for (int l = 0; l < strings[s].leds_.Length; ++l)
                {
                    if (strings[s].leds_[l] >= minValue && strings[s].leds_[l] <= maxValue)
                    {
                        indices[s].Add(strings[s].leds_[l] - minValue);
                    }
                    else
                    {
                        indices[s].Add(-1);
                    }
                }
            }
            return indices;
        }

        /// <summary>
        /// Returns two lists, indexed by ArduinoProtocol.InputType ANALOG and DIGITAL, each
        /// parallel to its id array. Each entry holds id minus minValue when the id is in range and
        /// -1 otherwise. Example with the lap block: DINIds {0, 4, 1000, 1002} gives {-1, -1, 0,
        /// 2}. The first array always fills the DIGITAL slot, whether callers pass input or output
        /// ids.
        /// </summary>
        private static List<int>[] GetPinIndices(int[] DINIds, int[] AINIds,
            int minValue, int maxValue)
        {
            List<int>[] indices = new List<int>[2];
            indices[(int)Program.InputType.ANALOG] = new List<int>();
            indices[(int)Program.InputType.DIGITAL] = new List<int>();
            for (int i = 0; i < DINIds.Length; ++i)
            {
                if (DINIds[i] >= minValue && DINIds[i] <= maxValue)
                {
                    indices[(int)Program.InputType.DIGITAL].Add(DINIds[i] - minValue);
                }
                else
                {
                    indices[(int)Program.InputType.DIGITAL].Add(-1);
                }
            }
            for (int i = 0; i < AINIds.Length; ++i)
            {
                if (AINIds[i] >= minValue && AINIds[i] <= maxValue)
                {
                    indices[(int)Program.InputType.ANALOG].Add(AINIds[i] - minValue);
                }
                else
                {
                    indices[(int)Program.InputType.ANALOG].Add(-1);
                }
            }
            return indices;
        }

        /// <summary>
        /// Lap pins are ids 1000 to 1999; the UI offers only 1000, so a configured lap pin reads as
        /// 0 here.
        /// </summary>
        public static List<int>[] GetLapIndices(int[] DINIds, int[] AINIds)
        {
            return GetPinIndices(DINIds, AINIds, LAP_LANE_BASE, LAP_LANE_MAX);
        }

        /// <summary>
        /// True as soon as any list holds an entry of 0 or more, meaning at least one pin carries
        /// an id in the decoded range. Empty lists, or lists that are all -1, give false.
        /// </summary>
        public static bool CheckPinSetup(List<int>[] list)
        {
            for (int i = 0; i < list.Length; ++i)
            {
                for (int j = 0; j < list[i].Count; ++j)
                {
                    if (list[i][j] >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Decodes segment ids. When useLapsForSegments is set and at least one segment pin exists,
        /// each lap pin's offset is copied into the same position. Example: DINIds {1000, 10000}
        /// gives segments {-1, 0} and laps {0, -1}, merged to {0, 0}. With no segment pin, lap pins
        /// are not merged even when the flag is set.
        /// </summary>
        public static List<int>[] GetSegmentIndices(bool useLapsForSegments, int[] DINIds, int[] AINIds)
        {
            List<int>[] indices = GetPinIndices(DINIds, AINIds, SEGMENT_LANE_BASE, SEGMENT_LANE_MAX);
            if (useLapsForSegments && ManageArduino.CheckPinSetup(indices))
            {
                List<int>[] lapIndices = GetLapIndices(DINIds, AINIds);
                for (int i = 0; i < lapIndices.Length; ++i)
                {
                    for (int j = 0; j < lapIndices[i].Count; ++j)
                    {
                        if (lapIndices[i][j] >= 0)
                        {
                            indices[i][j] = lapIndices[i][j];
                        }
                    }
                }
            }
            return indices;
        }

        /// <summary>
        /// With useLapForPits set, the lap pins are reported as pit pins and pit-block ids are not
        /// looked at.
        /// </summary>
        public static List<int>[] GetPitIndices(bool useLapForPits, int[] DINIds, int[] AINIds)
        {
            if (useLapForPits)
            {
                return GetLapIndices(DINIds, AINIds);
            }
            return GetPinIndices(DINIds, AINIds, PIT_LANE_BASE, PIT_LANE_MAX);
        }

        /// <summary>
        /// Same substitution for pit-end pins, driven by its own flag.
        /// </summary>
        public static List<int>[] GetPitEndIndices(bool useLapForPitEnd, int[] DINIds, int[] AINIds)
        {
            if (useLapForPitEnd)
            {
                return GetLapIndices(DINIds, AINIds);
            }
            return GetPinIndices(DINIds, AINIds, PIT_END_LANE_BASE, PIT_END_LANE_MAX);
        }

        public static List<int>[] GetLaneCallbuttonIndices(int[] DINIds, int[] AINIds)
        {
            return GetPinIndices(DINIds, AINIds, CALLBUTTON_LANE_BASE, CALLBUTTON_LANE_MAX);
        }

        /// <summary>
        /// A single-id range gives 0 for each pin holding MASTER_CALLBUTTON and -1 elsewhere, so
        /// the result only marks where that role sits.
        /// </summary>
        public static List<int>[] GetCallbuttonIndices(int[] DINIds, int[] AINIds)
        {
            return GetPinIndices(DINIds, AINIds, MASTER_CALLBUTTON, MASTER_CALLBUTTON);
        }

        /// <summary>
        /// DOUTIds fills the DIGITAL slot of the result exactly as DINIds does in the input
        /// helpers; only the parameter name differs.
        /// </summary>
        public static List<int>[] GetRelayIndices(int[] DOUTIds, int[] AINIds)
        {
            return GetPinIndices(DOUTIds, AINIds, MASTER_RELAY, MASTER_RELAY);
        }

        public static List<int>[] GetLaneRelayIndices(int[] DOUTIds, int[] AINIds)
        {
            return GetPinIndices(DOUTIds, AINIds, RELAY_LANE_BASE, RELAY_LANE_MAX);
        }

        public static List<int>[] GetMasterPowerStatusIndices(int[] DOUTIds, int[] AINIds)
        {
            return GetPinIndices(DOUTIds, AINIds, MASTER_POWER_STATUS, MASTER_POWER_STATUS);
        }

        public static List<int>[] GetLanePowerStatusIndices(int[] DOUTIds, int[] AINIds)
        {
            return GetPinIndices(DOUTIds, AINIds, POWER_STATUS_LANE_BASE, POWER_STATUS_LANE_MAX);
        }

        public static List<int>[] GetRedYellowLampIndices(int[] DOUTIds, int[] AINIds)
        {
            return GetPinIndices(DOUTIds, AINIds, RED_YELLOW_LIGHT_BASE, RED_YELLOW_LIGHT_MAX);
        }

        public static List<int>[] GetGreenYellowLampIndices(int[] DOUTIds, int[] AINIds)
        {
            return GetPinIndices(DOUTIds, AINIds, GREEN_YELLOW_LIGHT_BASE, GREEN_YELLOW_LIGHT_MAX);
        }

        public static List<int>[] GetStartFinishLampIndices(int[] DOUTIds, int[] AINIds)
        {
            return GetPinIndices(DOUTIds, AINIds, START_FINISH_LIGHT_BASE, START_FINISH_LIGHT_MAX);
        }

        public static List<int>[] GetHeatLeaderLampIndices(int[] DOUTIds, int[] AINIds)
        {
            return GetPinIndices(DOUTIds, AINIds, HEAT_LEADER_LIGHT_LANE_BASE, HEAT_LEADER_LIGHT_LANE_MAX);
        }

        /// <summary>
        /// Countdown ids come from PopulateLedData as 3000 to 3004, so matching LEDs decode to 0 to
        /// 4.
        /// </summary>
        public static List<int>[] GetLedCountdownIndices(List<ArduinoConfig.LedString> strings)
        {
            return GetLedIndices(strings, LED_COUNTDOWN_BASE, LED_COUNTDOWN_MAX);
        }

        public static List<int>[] GetLedRaceStateIndices(List<ArduinoConfig.LedString> strings)
        {
            return GetLedIndices(strings, LED_RACE_STATE_BASE, LED_RACE_STATE_MAX);
        }
        /// <summary>
        /// Uses the single id LED_HEAT_LEADER, so matching LEDs get 0; the per-lane heat leader
        /// block is decoded separately below.
        /// </summary>
        public static List<int>[] GetLedHeatLeaderIndices(List<ArduinoConfig.LedString> strings)
        {
            return GetLedIndices(strings, LED_HEAT_LEADER, LED_HEAT_LEADER);
        }
        public static List<int>[] GetLedHeatLeaderLaneIndices(List<ArduinoConfig.LedString> strings)
        {
            return GetLedIndices(strings, LED_HEAT_LEADER_BASE, LED_HEAT_LEADER_MAX);
        }
        public static List<int>[] GetLedHeatTimeIndices(List<ArduinoConfig.LedString> strings)
        {
            return GetLedIndices(strings, LED_HEAT_TIME, LED_HEAT_TIME);
        }
        public static List<int>[] GetLedFuelLevelLaneIndices(List<ArduinoConfig.LedString> strings)
        {
            return GetLedIndices(strings, LED_FUEL_LEVEL_BASE, LED_FUEL_LEVEL_MAX);
        }
        public static List<int>[] GetLedRefuelingLaneIndices(List<ArduinoConfig.LedString> strings)
        {
            return GetLedIndices(strings, LED_REFUELING_BASE, LED_REFUELING_MAX);
        }
        public static List<int>[] GetLedLapIndicatorIndices(List<ArduinoConfig.LedString> strings)
        {
            return GetLedIndices(strings, LED_LAP_INDICATOR_BASE, LED_LAP_INDICATOR_MAX);
        }
        public static List<int>[] GetLedLapSensorIndices(List<ArduinoConfig.LedString> strings)
        {
            return GetLedIndices(strings, LED_LAP_SENSOR_BASE, LED_LAP_SENSOR_MAX);
        }

        /// <summary>
        /// Returns the config built from the controls only after Accept; a window closed without
        /// accepting yields null.
        /// </summary>
        public ArduinoConfig Config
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
    }
}
