/*
 * Drives a WPF dialog that assigns a role to each digital input, analog input and digital output
 * pin of a Phidgets interface kit, and shows live pin states so the assignment can be tested. The
 * Phidgets Manager reports boards as they come and go, and each one is added to a one-table
 * DataSet bound to the interface list. The chosen board and every combo box, check box and the
 * sensitivity slider are turned into a PhidgetConfig by CreatePortConfig, which runs again on each
 * edit and reopens a PhidgetConnection with the new settings. Hardware callbacks wrap their event
 * in a ProtocolEventArgs tagged with a type code and post it through the UI dispatcher to
 * MainThreadManagePhidgetDataReceived, which updates the LED images, value labels and visible pin
 * groups. The Config property returns the built configuration only after Accept, and static
 * helpers turn stored role-id arrays into pin or lane index lists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Data;
using De.TorstenMandelkow.MetroChart;
using System.Windows.Threading;
using Phidgets;
using Phidgets.Events;

namespace RaceCoordinator
{
	public partial class ManagePhidget : Window
	{
        /// <summary>
        /// Type codes placed in ProtocolEventArgs so MainThreadManagePhidgetDataReceived can tell
        /// which callback posted an event; the MAN codes come from the Manager, the rest from the
        /// per-board connection.
        /// </summary>
        public static int IFKIT_MAN_ATTACHED_TYPE = 1000;
        public static int IFKIT_MAN_DETACHED_TYPE = 1001;
        public static int IFKIT_DOUT_CHANGED_TYPE = 1002;
        public static int IFKIT_DIN_CHANGED_TYPE = 1003;
        public static int IFKIT_AIN_CHANGED_TYPE = 1004;
        public static int IFKIT_ATTACHED_TYPE = 1005;
        public static int IFKIT_DETACHED_TYPE = 1006;
        
        /// <summary>
        /// Role ids stored per pin in PhidgetConfig. Single roles use small fixed ids; lane and
        /// light roles use a band of 1000 ids where the id is the base plus a zero-based number, so
        /// Lap L3 is 1002 and Go Light 1 is 4000. Each MAX is the top of its band and is what the
        /// static index helpers test against.
        /// </summary>
        public static readonly int UNUSED = 0;
        public static readonly int MASTER_CALLBUTTON = 1;
        public static readonly int MASTER_RELAY = 2;
		public static readonly int LAP_LANE_BASE = 1000;
        public static readonly int LAP_LANE_MAX = LAP_LANE_BASE + 999;
        public static readonly int RELAY_LANE_BASE = 2000;
        public static readonly int RELAY_LANE_MAX = RELAY_LANE_BASE + 999;
        public static readonly int OFF_LIGHT_BASE = 3000;
        public static readonly int OFF_LIGHT_MAX = OFF_LIGHT_BASE + 999;
        public static readonly int GO_LIGHT_BASE = 4000;
        public static readonly int GO_LIGHT_MAX = GO_LIGHT_BASE + 999;
        public static readonly int PIT_LANE_BASE = 5000;
        public static readonly int PIT_LANE_MAX = PIT_LANE_BASE + 999;

        // Dictionary from selected index in the DIN combo boxes to the integer value for
        // device selections.  The selected index simply refers to the position of the
        // selection in the combo box and does not deal with the value at all.  The second
        // map gives the selected index from a value.
        private Dictionary<int, int> DINToValue_ = new Dictionary<int, int>();
        /// <summary>
        /// All sixteen DIN combos share this one pair of maps; that works because every DIN combo
        /// is filled with the same items in the same order, so an index means the same role in
        /// each.
        /// </summary>
        private Dictionary<int, int> valueToDIN_ = new Dictionary<int, int>();

        // Mappings from indices to values and vice versa for the AIN devices.
        private Dictionary<int, int> AINToValue_ = new Dictionary<int, int>();
        /// <summary>
        /// AIN combos are filled with the same read roles as DIN combos but keep their own pair of
        /// maps.
        /// </summary>
        private Dictionary<int, int> valueToAIN_ = new Dictionary<int, int>();

        // Mappings from indices to values and vice versa the the DOUT devices.
        private Dictionary<int, int> DOUTToValue_ = new Dictionary<int, int>();
        /// <summary>
        /// Output combos get the write roles, so their index numbers differ from the input combos.
        /// </summary>
        private Dictionary<int, int> valueToDOUT_ = new Dictionary<int, int>();

        /// <summary>
        /// Signature used to post a ProtocolEventArgs onto the UI dispatcher; every hardware
        /// handler marshals through it to MainThreadManagePhidgetDataReceived.
        /// </summary>
        private delegate void ManagePhidgetThreadDelegate(ProtocolEventArgs args);
        
        /// <summary>
        /// Folder that LoadImage switches into so the relative image paths resolve.
        /// </summary>
        private string startDir_;
        /// <summary>
        /// Set only by the Accept button; Config returns null while this is false.
        /// </summary>
        private bool accepted_;
        /// <summary>
        /// The configuration passed in, kept so a discarded edit can put config_ back to it on
        /// close.
        /// </summary>
        private PhidgetConfig origConfig_;
        /// <summary>
        /// Rebuilt by CreatePortConfig on every edit; its sensitivity and invert flags drive the
        /// live LED display.
        /// </summary>
        private PhidgetConfig config_;
        /// <summary>
        /// Live connection opened from config_; disposed and replaced on every CreatePortConfig
        /// call and on close.
        /// </summary>
        private PhidgetConnection connection_;
        
        /// <summary>
        /// Captured on the thread that builds the window, so hardware callbacks can post their work
        /// back to it.
        /// </summary>
        private Dispatcher uiDispatcher_;
        /// <summary>
        /// Set by any edit after construction; a true value makes closing ask before discarding.
        /// </summary>
        private bool dirty_;
        /// <summary>
        /// The single red and green bitmaps shared by every LED image. ToggleDOUT compares an
        /// image's source with red_ by reference, so LEDs must be set to these exact instances.
        /// </summary>
        private BitmapFrame red_;
        private BitmapFrame green_;
        
        /// <summary>
        /// Per-pin controls indexed by pin number; the group boxes are shown or hidden to match how
        /// many pins the attached board has.
        /// </summary>
        private GroupBox[] DINGroups_;
        private Image[] DINImages_;
        private ComboBox[] DINCombos_;
        
        private GroupBox[] AINGroups_;
        private Image[] AINImages_;
        /// <summary>
        /// Labels that show the raw sensor reading for each analog pin.
        /// </summary>
        private Label[] AINLabels_;
        private ComboBox[] AINCombos_;
        
        private GroupBox[] DOUTGroups_;
        private Image[] DOUTImages_;
        private ComboBox[] DOUTCombos_;
        
        /// <summary>
        /// One row per attached board (name, serial, version, attached flag), bound to
        /// InterfaceKitListBox; a row's position is used as the list box index.
        /// </summary>
        private System.Data.DataSet phidgets_;
        /// <summary>
        /// Reports boards attaching and detaching; opened in the constructor and closed when the
        /// window closes.
        /// </summary>
        private Manager phidgetManager_;

        //
        // INITIALIZATION FUNCTIONS
        //

        public ManagePhidget(string startDir, PhidgetConfig config)
		{
			origConfig_ = config;
			this.InitializeComponent();

            // Tick marks at every integer from 5 up to six below the slider maximum; with a
            // maximum of 1000 that is 5 through 994.
            DoubleCollection ticks = new DoubleCollection();
            for (int i = 5; i < AINSensitivity.Maximum - 5; i++)
            {
                ticks.Add(i);
            }
			AINSensitivity.Ticks = ticks;

            // Put values in the InterfaceKitListBox.
            InitInterfaceKits();
            
            // Put the current value of the ain sensitivity slider into the label underneath.
            AINSensitivityValue.Content = AINSensitivity.Value.ToString();
            
			// Get the dispatcher for the UI thread so asynchronous events can update the UI.
            uiDispatcher_ = Dispatcher.CurrentDispatcher;
            
            // Get the Phidgets manager to set up event handlers for when devices are found and lost.
            phidgetManager_ = new Manager();
            phidgetManager_.Attach += new AttachEventHandler(PhidgetManagerAttach);
            phidgetManager_.Detach += new DetachEventHandler(PhidgetManagerDetach);
            phidgetManager_.Error += new Phidgets.Events.ErrorEventHandler(PhidgetManagerError);
			// The dispatcher and the DataSet must exist before open(), since attach callbacks can
			// arrive once the manager is open and both are used to record each board.
			phidgetManager_.open();
			
    		PhidgetVersion.Content = Phidget.LibraryVersion;

            // The closing handler runs the discard prompt and releases the manager and the
            // connection.
            Closing += new System.ComponentModel.CancelEventHandler(HandleWindowClosing);
			// startDir_ must be set before the LoadImage calls below, which change into this
			// folder to resolve the relative image paths.
			startDir_ = startDir;
			config_ = config;
			accepted_ = false;
			
			// Get red and green led's ready to go
            red_ = LoadImage(@"data\images\ui\led_red.png");
            green_ = LoadImage(@"data\images\ui\led_green.png");
            red.Source = red_;
            green.Source = green_;

			// Collect the generated DIN controls into arrays indexed by pin number so event
			// handlers can reach pin N by index.
			DINCombos_ = new ComboBox[16];
			DINCombos_[0] = DIN0;
			DINCombos_[1] = DIN1;
			DINCombos_[2] = DIN2;
			DINCombos_[3] = DIN3;
			DINCombos_[4] = DIN4;
			DINCombos_[5] = DIN5;
			DINCombos_[6] = DIN6;
			DINCombos_[7] = DIN7;
			DINCombos_[8] = DIN8;
			DINCombos_[9] = DIN9;
			DINCombos_[10] = DIN10;
			DINCombos_[11] = DIN11;
			DINCombos_[12] = DIN12;
			DINCombos_[13] = DIN13;
			DINCombos_[14] = DIN14;
			DINCombos_[15] = DIN15;
			
			DINGroups_ = new GroupBox[16];
			DINGroups_[0] = DINGroup0;
			DINGroups_[1] = DINGroup1;
			DINGroups_[2] = DINGroup2;
			DINGroups_[3] = DINGroup3;
			DINGroups_[4] = DINGroup4;
			DINGroups_[5] = DINGroup5;
			DINGroups_[6] = DINGroup6;
			DINGroups_[7] = DINGroup7;
			DINGroups_[8] = DINGroup8;
			DINGroups_[9] = DINGroup9;
			DINGroups_[10] = DINGroup10;
			DINGroups_[11] = DINGroup11;
			DINGroups_[12] = DINGroup12;
			DINGroups_[13] = DINGroup13;
			DINGroups_[14] = DINGroup14;
			DINGroups_[15] = DINGroup15;
			
			DINImages_ = new Image[16];
			DINImages_[0] = led_DIN0;
			DINImages_[1] = led_DIN1;
			DINImages_[2] = led_DIN2;
			DINImages_[3] = led_DIN3;
			DINImages_[4] = led_DIN4;
			DINImages_[5] = led_DIN5;
			DINImages_[6] = led_DIN6;
			DINImages_[7] = led_DIN7;
			DINImages_[8] = led_DIN8;
			DINImages_[9] = led_DIN9;
			DINImages_[10] = led_DIN10;
			DINImages_[11] = led_DIN11;
			DINImages_[12] = led_DIN12;
			DINImages_[13] = led_DIN13;
			DINImages_[14] = led_DIN14;
			DINImages_[15] = led_DIN15;

			// Fill each DIN combo and select the role stored for that pin; the first call builds
			// the shared maps and later calls leave them as they are. If a selection-changed
			// handler runs at this point, CreatePortConfig returns early because AINCombos_ is
			// still null.
			PopulateReadPinData(DIN0, DINToValue_, valueToDIN_, config.DINIds_[0]);
			PopulateReadPinData(DIN1, DINToValue_, valueToDIN_, config.DINIds_[1]);
			PopulateReadPinData(DIN2, DINToValue_, valueToDIN_, config.DINIds_[2]);
			PopulateReadPinData(DIN3, DINToValue_, valueToDIN_, config.DINIds_[3]);
			PopulateReadPinData(DIN4, DINToValue_, valueToDIN_, config.DINIds_[4]);
			PopulateReadPinData(DIN5, DINToValue_, valueToDIN_, config.DINIds_[5]);
			PopulateReadPinData(DIN6, DINToValue_, valueToDIN_, config.DINIds_[6]);
			PopulateReadPinData(DIN7, DINToValue_, valueToDIN_, config.DINIds_[7]);
			PopulateReadPinData(DIN8, DINToValue_, valueToDIN_, config.DINIds_[8]);
			PopulateReadPinData(DIN9, DINToValue_, valueToDIN_, config.DINIds_[9]);
			PopulateReadPinData(DIN10, DINToValue_, valueToDIN_, config.DINIds_[10]);
			PopulateReadPinData(DIN11, DINToValue_, valueToDIN_, config.DINIds_[11]);
			PopulateReadPinData(DIN12, DINToValue_, valueToDIN_, config.DINIds_[12]);
			PopulateReadPinData(DIN13, DINToValue_, valueToDIN_, config.DINIds_[13]);
			PopulateReadPinData(DIN14, DINToValue_, valueToDIN_, config.DINIds_[14]);
			PopulateReadPinData(DIN15, DINToValue_, valueToDIN_, config.DINIds_[15]);
			
			AINCombos_ = new ComboBox[8];
			AINCombos_[0] = AIN0;
			AINCombos_[1] = AIN1;
			AINCombos_[2] = AIN2;
			AINCombos_[3] = AIN3;
			AINCombos_[4] = AIN4;
			AINCombos_[5] = AIN5;
			AINCombos_[6] = AIN6;
			AINCombos_[7] = AIN7;

			AINGroups_ = new GroupBox[8];
			AINGroups_[0] = AINGroup0;
			AINGroups_[1] = AINGroup1;
			AINGroups_[2] = AINGroup2;
			AINGroups_[3] = AINGroup3;
			AINGroups_[4] = AINGroup4;
			AINGroups_[5] = AINGroup5;
			AINGroups_[6] = AINGroup6;
			AINGroups_[7] = AINGroup7;
			
			AINImages_ = new Image[8];
			AINImages_[0] = led_AIN0;
			AINImages_[1] = led_AIN1;
			AINImages_[2] = led_AIN2;
			AINImages_[3] = led_AIN3;
			AINImages_[4] = led_AIN4;
			AINImages_[5] = led_AIN5;
			AINImages_[6] = led_AIN6;
			AINImages_[7] = led_AIN7;
			
			AINLabels_ = new Label[8];
			AINLabels_[0] = AIN0Value;
			AINLabels_[1] = AIN1Value;
			AINLabels_[2] = AIN2Value;
			AINLabels_[3] = AIN3Value;
			AINLabels_[4] = AIN4Value;
			AINLabels_[5] = AIN5Value;
			AINLabels_[6] = AIN6Value;
			AINLabels_[7] = AIN7Value;
			
			PopulateReadPinData(AIN0, AINToValue_, valueToAIN_, config.AINIds_[0]);
			PopulateReadPinData(AIN1, AINToValue_, valueToAIN_, config.AINIds_[1]);
			PopulateReadPinData(AIN2, AINToValue_, valueToAIN_, config.AINIds_[2]);
			PopulateReadPinData(AIN3, AINToValue_, valueToAIN_, config.AINIds_[3]);
			PopulateReadPinData(AIN4, AINToValue_, valueToAIN_, config.AINIds_[4]);
			PopulateReadPinData(AIN5, AINToValue_, valueToAIN_, config.AINIds_[5]);
			PopulateReadPinData(AIN6, AINToValue_, valueToAIN_, config.AINIds_[6]);
			PopulateReadPinData(AIN7, AINToValue_, valueToAIN_, config.AINIds_[7]);
			
			DOUTCombos_ = new ComboBox[16];
			DOUTCombos_[0] = DOUT0;
			DOUTCombos_[1] = DOUT1;
			DOUTCombos_[2] = DOUT2;
			DOUTCombos_[3] = DOUT3;
			DOUTCombos_[4] = DOUT4;
			DOUTCombos_[5] = DOUT5;
			DOUTCombos_[6] = DOUT6;
			DOUTCombos_[7] = DOUT7;
			DOUTCombos_[8] = DOUT8;
			DOUTCombos_[9] = DOUT9;
			DOUTCombos_[10] = DOUT10;
			DOUTCombos_[11] = DOUT11;
			DOUTCombos_[12] = DOUT12;
			DOUTCombos_[13] = DOUT13;
			DOUTCombos_[14] = DOUT14;
			DOUTCombos_[15] = DOUT15;
			
			DOUTGroups_ = new GroupBox[16];
			DOUTGroups_[0] = DOUTGroup0;
			DOUTGroups_[1] = DOUTGroup1;
			DOUTGroups_[2] = DOUTGroup2;
			DOUTGroups_[3] = DOUTGroup3;
			DOUTGroups_[4] = DOUTGroup4;
			DOUTGroups_[5] = DOUTGroup5;
			DOUTGroups_[6] = DOUTGroup6;
			DOUTGroups_[7] = DOUTGroup7;
			DOUTGroups_[8] = DOUTGroup8;
			DOUTGroups_[9] = DOUTGroup9;
			DOUTGroups_[10] = DOUTGroup10;
			DOUTGroups_[11] = DOUTGroup11;
			DOUTGroups_[12] = DOUTGroup12;
			DOUTGroups_[13] = DOUTGroup13;
			DOUTGroups_[14] = DOUTGroup14;
			DOUTGroups_[15] = DOUTGroup15;
			
			DOUTImages_ = new Image[16];
			DOUTImages_[0] = led_DOUT0;
			DOUTImages_[1] = led_DOUT1;
			DOUTImages_[2] = led_DOUT2;
			DOUTImages_[3] = led_DOUT3;
			DOUTImages_[4] = led_DOUT4;
			DOUTImages_[5] = led_DOUT5;
			DOUTImages_[6] = led_DOUT6;
			DOUTImages_[7] = led_DOUT7;
			DOUTImages_[8] = led_DOUT8;
			DOUTImages_[9] = led_DOUT9;
			DOUTImages_[10] = led_DOUT10;
			DOUTImages_[11] = led_DOUT11;
			DOUTImages_[12] = led_DOUT12;
			DOUTImages_[13] = led_DOUT13;
			DOUTImages_[14] = led_DOUT14;
			DOUTImages_[15] = led_DOUT15;
			
			// Each output combo gets the master relay, lane relays and off and go lights, with the
			// stored role preselected.
			PopulateWritePinData(DOUT0, DOUTToValue_, valueToDOUT_, config.DOUTIds_[0]);
			PopulateWritePinData(DOUT1, DOUTToValue_, valueToDOUT_, config.DOUTIds_[1]);
			PopulateWritePinData(DOUT2, DOUTToValue_, valueToDOUT_, config.DOUTIds_[2]);
			PopulateWritePinData(DOUT3, DOUTToValue_, valueToDOUT_, config.DOUTIds_[3]);
			PopulateWritePinData(DOUT4, DOUTToValue_, valueToDOUT_, config.DOUTIds_[4]);
			PopulateWritePinData(DOUT5, DOUTToValue_, valueToDOUT_, config.DOUTIds_[5]);
			PopulateWritePinData(DOUT6, DOUTToValue_, valueToDOUT_, config.DOUTIds_[6]);
			PopulateWritePinData(DOUT7, DOUTToValue_, valueToDOUT_, config.DOUTIds_[7]);
			PopulateWritePinData(DOUT8, DOUTToValue_, valueToDOUT_, config.DOUTIds_[8]);
			PopulateWritePinData(DOUT9, DOUTToValue_, valueToDOUT_, config.DOUTIds_[9]);
			PopulateWritePinData(DOUT10, DOUTToValue_, valueToDOUT_, config.DOUTIds_[10]);
			PopulateWritePinData(DOUT11, DOUTToValue_, valueToDOUT_, config.DOUTIds_[11]);
			PopulateWritePinData(DOUT12, DOUTToValue_, valueToDOUT_, config.DOUTIds_[12]);
			PopulateWritePinData(DOUT13, DOUTToValue_, valueToDOUT_, config.DOUTIds_[13]);
			PopulateWritePinData(DOUT14, DOUTToValue_, valueToDOUT_, config.DOUTIds_[14]);
			PopulateWritePinData(DOUT15, DOUTToValue_, valueToDOUT_, config.DOUTIds_[15]);

			// Set things up based on the values in the configuration.	
        	InterfaceName.Text = config.name_;
        	// The config stores each flag as an integer: 0 means off and any other value means on.
        	if (config.globalInvertLanes_ == 0)
        		InvertLanes.IsChecked = false;
        	else
        		InvertLanes.IsChecked = true;
        	
        	if (config.globalInvertRelays_ == 0)
        		InvertRelays.IsChecked = false;
        	else
        		InvertRelays.IsChecked = true;
        		
        	if (config.globalInvertLights_ == 0)
        		InvertLEDs.IsChecked = false;
        	else
        		InvertLEDs.IsChecked = true;

        	if (config.useLapsForPits_ == 0)
        		LapsForPits.IsChecked = false;
        	else
        		LapsForPits.IsChecked = true;
        		
        	if (config.usePitsAsLaps_ == 0)
        		PitAsLap.IsChecked = false;
        	else
        		PitAsLap.IsChecked = true;
        		
        	// Stored as an int; the slider holds a double and CreatePortConfig truncates it back
        	// to an int.
        	AINSensitivity.Value = config.AINSensitivity_;
        	
        	if (config.ratiometric_ == 0)
        		AINRatiometric.IsChecked = false;
        	else
        		AINRatiometric.IsChecked = true;
        		
        	// Hide all the controls and generate a port configuration object based on the
        	// settings extant when the configuration dialog was spawned.
        	HideAll();
        	// Pin groups stay hidden until a board attaches and reports its pin counts.
        	// CreatePortConfig then builds config_ from the controls just filled in and opens the
        	// first connection.
        	CreatePortConfig();
        	// Cleared last so the dialog starts clean even if change handlers ran while the
        	// controls were being set.
        	dirty_ = false;
		}

        //
        // Phidget manager eventing callbacks
        //
        private void PhidgetManagerAttach(object sender, AttachEventArgs e)
        {
            // Manager callbacks may come from a library thread, so the work is posted to the UI
            // thread; the whole event args goes along so the handler can read the device name,
            // serial, version and attached state.
            uiDispatcher_.BeginInvoke(new ManagePhidgetThreadDelegate(MainThreadManagePhidgetDataReceived),
                                         new ProtocolEventArgs(IFKIT_MAN_ATTACHED_TYPE, 0, e));
        }
        
        private void PhidgetManagerDetach(object sender, DetachEventArgs e)
        {
            // Only the serial number is passed; the handler uses it to find the row to remove.
            uiDispatcher_.BeginInvoke(new ManagePhidgetThreadDelegate(MainThreadManagePhidgetDataReceived),
                                         new ProtocolEventArgs(IFKIT_MAN_DETACHED_TYPE, 0, e.Device.SerialNumber));
        }
        
        private void PhidgetManagerError(object sender, Phidgets.Events.ErrorEventArgs e)
        {
            // The error text is shown straight from the callback, without going through the
            // dispatcher.
            MessageBox.Show(e.Description);
        }

        //
        // Phidget input and output port eventing
        //
        private void AttachedChanged(Object sender, Phidgets.Events.AttachEventArgs e)
        {
            // The sender is the board itself; the UI-thread handler reads its input, output and
            // sensor counts to decide which pin groups to show.
            uiDispatcher_.BeginInvoke(new ManagePhidgetThreadDelegate(MainThreadManagePhidgetDataReceived),
                                         new ProtocolEventArgs(IFKIT_ATTACHED_TYPE, 0, sender));
        }
        
        private void DetachedChanged(Object sender, Phidgets.Events.DetachEventArgs e)
        {
            // No context is needed, because a detach hides every pin group.
            uiDispatcher_.BeginInvoke(new ManagePhidgetThreadDelegate(MainThreadManagePhidgetDataReceived),
                                         new ProtocolEventArgs(IFKIT_DETACHED_TYPE, 0, null));
        }
        
        private void AINChanged(Object sender, SensorChangeEventArgs e)
        {
        	// The sensor index and value travel in the event args to the UI thread, where that
        	// pin's label and LED are updated.
        	uiDispatcher_.BeginInvoke(new ManagePhidgetThreadDelegate(MainThreadManagePhidgetDataReceived),
                                         new ProtocolEventArgs(IFKIT_AIN_CHANGED_TYPE, 0, e));
        }
        
        private void DINChanged(Object sender, InputChangeEventArgs e)
        {
        	// The input index and state are posted so the UI thread can recolour that DIN LED.
        	uiDispatcher_.BeginInvoke(new ManagePhidgetThreadDelegate(MainThreadManagePhidgetDataReceived),
                                         new ProtocolEventArgs(IFKIT_DIN_CHANGED_TYPE, 0, e));
        }
        
        private void DOUTChanged(Object sender, OutputChangeEventArgs e)
        {
			// The output index and state are posted so the UI thread can recolour that DOUT LED,
			// which is how manual toggles become visible.
			uiDispatcher_.BeginInvoke(new ManagePhidgetThreadDelegate(MainThreadManagePhidgetDataReceived),
                                         new ProtocolEventArgs(IFKIT_DOUT_CHANGED_TYPE, 0, e));
        }
        
		private void InitInterfaceKits()
		{
			// Create the data table.
            phidgets_ = new System.Data.DataSet();
            // The columns are read back by name in CreatePortConfig and the detach handler;
            // SerialNumber is an int and is unboxed with a cast there.
            System.Data.DataTable userTable = new System.Data.DataTable("Table");
            userTable.Columns.Add("DeviceName", typeof(string));
            userTable.Columns.Add("SerialNumber", typeof(int));
            userTable.Columns.Add("Version", typeof(string));
            userTable.Columns.Add("Attached", typeof(string));
            phidgets_.Tables.Add(userTable);
            // The list box binds to this DataSet, so rows added or removed here show up in the
            // list.
            InterfaceKitListBox.DataContext = phidgets_;
		}
		
		void HandleWindowClosing(object sender, System.ComponentModel.CancelEventArgs cArgs)
		{
			// A dirty window asks before discarding; answering No cancels the close and leaves the
			// manager and connection open.
			if (dirty_)
			{
				string msg = "Inputs have been changed. Close without updating phidget configuration?";
				MessageBoxResult ret = MessageBox.Show(msg, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
				if (ret == MessageBoxResult.No)
				{
					cArgs.Cancel = true;
					return;
				}
				// Discarding puts the original configuration back in config_.
				config_ = origConfig_;
			}
			
			// Removing with new delegate instances works because delegates for the same method and
			// target compare equal.
			phidgetManager_.Attach -= new AttachEventHandler(PhidgetManagerAttach);
			phidgetManager_.Detach -= new DetachEventHandler(PhidgetManagerDetach);
			phidgetManager_.Error -= new Phidgets.Events.ErrorEventHandler(PhidgetManagerError);
			
			// The manager and any open connection are released on every close that is not
			// cancelled, whether accepted or not.
			phidgetManager_.close();
			if (connection_ != null)
			{
				connection_.Dispose();
				connection_ = null;
			}
		}

		/// <summary>
		/// Turns each combo's selected index into its role id through the given map, giving one id
		/// per pin in pin order. A combo with nothing selected (index -1), or an index missing from
		/// the map, yields 0, which is UNUSED, since TryGetValue writes the default on a miss. For
		/// example, a DIN combo showing Lap: L2 is at index 2, which maps to 1001.
		/// </summary>
		private int[] BuildIDArray(ComboBox[] registers, Dictionary<int, int> dictionary)
		{
			int[] ids = new int[registers.Length];
			for (int idx = 0; idx < registers.Length; idx++)
			{
				int selIdx = UNUSED;
				dictionary.TryGetValue(registers[idx].SelectedIndex, out selIdx);
				ids[idx] = selIdx;
			}
			return ids;
		}

        //
        // COMBO BOX INITIALIZATION FUNCTIONS
        //
		
		private void AddToDictionary(Dictionary<int, int> dictionary, int key, int value)
		{
			// Keys already present are left alone, so filling later combos of the same kind
			// neither throws nor changes the first mapping.
			if (!dictionary.ContainsKey(key))
			{
				dictionary.Add(key, value);
			}
		}
		
		/// <summary>
		/// Appends the output roles and records each index and id in both maps. The order is Unused
		/// 0, Master Relay 1 (id 2), Relay L1 to L16 at 2 to 17 (ids 2000 to 2015), Off Light 1 to
		/// 5 at 18 to 22 (ids 3000 to 3004) and Go Light 1 to 5 at 23 to 27 (ids 4000 to 4004).
		/// Each index is read from Items.Count before the item is added, so map entry and item
		/// position agree.
		/// </summary>
		private void PopulateWritePinData(ComboBox combo, Dictionary<int, int> idxToValue,
										  Dictionary<int, int> valueToIdx, int defaultId)
		{
			// This method is responsible for populating the combo box for configuring
			// outputs on the phidget board
			if (combo.Items.Count == 0)
			{
				// Unused is added only to an empty combo, so in a fresh combo it takes index 0 and
				// maps to id 0.
				AddToDictionary(idxToValue, 0, UNUSED);
				AddToDictionary(valueToIdx, UNUSED, 0);
				combo.Items.Add("Unused");
			}
			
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
			
			// An id missing from the map leaves intval at 0 and selects Unused; for example a
			// stored 2003 selects index 5, Relay: L4.
			int intval = 0;
			valueToIdx.TryGetValue(defaultId, out intval);
			combo.SelectedIndex = intval;
		}

		/// <summary>
		/// Same scheme for inputs: Unused 0, Lap L1 to L16 at 1 to 16 (ids 1000 to 1015),
		/// Callbutton 17 (id 1) and Pit L1 to L8 at 18 to 25 (ids 5000 to 5007). Only the ids
		/// listed here can be selected, so a stored lap id above 1015 or pit id above 5007 shows as
		/// Unused.
		/// </summary>
		private void PopulateReadPinData(ComboBox combo, Dictionary<int, int> idxToValue,
										  Dictionary<int, int> valueToIdx, int defaultId)
		{
			// This method is responsible for populating the combo box for configuring
			// inputs on the phidget board
			if (combo.Items.Count == 0)
			{
				AddToDictionary(idxToValue, 0, UNUSED);
				AddToDictionary(valueToIdx, UNUSED, 0);
				combo.Items.Add("Unused");
			}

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
			
			AddToDictionary(idxToValue, combo.Items.Count, MASTER_CALLBUTTON);
			AddToDictionary(valueToIdx, MASTER_CALLBUTTON, combo.Items.Count);
			combo.Items.Add("Callbutton");
			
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
			
			// A stored id picks its index through valueToIdx, so 5002 selects index 20, Pit: L3;
			// an unknown id falls back to 0, Unused.
			int intval = 0;
			valueToIdx.TryGetValue(defaultId, out intval);
			combo.SelectedIndex = intval;
		}
		
		//
		// Support Functions
		//
		
		private BitmapFrame LoadImage(string relativePath)
		{
			// The current directory is switched to startDir_ only while the converter resolves the
			// relative path, then put back so the rest of the program sees the directory it had.
			string startDir = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(startDir_);
			ImageConverter converter = new ImageConverter();
			BitmapFrame image = (BitmapFrame)converter.Convert(relativePath, null, null, null);
			Directory.SetCurrentDirectory(startDir);
			return image;
		}
		
		/// <summary>
		/// Requests the opposite of what the LED shows: a red LED asks the board to turn the output
		/// on, any other source asks for off. The LED changes only when the board reports the
		/// output change back through DOUTChanged. Needs connection_ to be set, which
		/// CreatePortConfig does during construction.
		/// </summary>
		private void ToggleDOUT(Image[] images, int idx)
		{
			if (images[idx].Source == red_)
				connection_.SetDOUT(idx, true);
			else
				connection_.SetDOUT(idx, false);
		}
		
        //
        // EVENTING FUNCTIONS
        //

        // Context function for the manual DOUT buttons
		private void ToggleDigitalOut(object sender, RoutedEventArgs e)
		{
			// Determine which output to toggle.
            Button button = sender as Button;
            // Each manual button carries its output pin number as a string in DataContext, parsed
            // to the index into DOUTImages_ and the board's outputs.
            string name = (string)button.DataContext;
            int idx = -1;
            idx = System.Convert.ToInt32(name);
            ToggleDOUT(DOUTImages_, idx);
		}

		private void ComboDirty(Object sender, SelectionChangedEventArgs args)
		{
			// Any edit marks the dialog dirty and rebuilds config_, which also reopens the
			// connection so the live display follows the new settings.
			dirty_ = true;
			CreatePortConfig();
		}

		private void InputDirty(Object sender, RoutedEventArgs args)
		{
			// Check box changes follow the same path as combo changes.
			dirty_ = true;
			CreatePortConfig();
		}
		
		private void AINSensitivityChanged(Object sender, RoutedEventArgs args)
		{
			// The null check skips calls that arrive before the value label exists, such as while
			// the window's controls are still being created.
			if (AINSensitivityValue != null)
			{
				AINSensitivityValue.Content = AINSensitivity.Value.ToString();
				dirty_ = true;
				CreatePortConfig();
			}
		}
		
		private void accept__Click(object sender, RoutedEventArgs e)
		{
			// Accepting needs a board selected in the list; dirty_ is cleared first so the closing
			// handler does not prompt.
			if (InterfaceKitListBox.SelectedIndex >= 0)
			{
	            dirty_ = false;
	        	accepted_ = true;
				Close();
			}
			else
			{
				string msg = "Can't accept configuration with out selecting an interface";
				// This warning uses the Windows Forms message box rather than the WPF one used
				// elsewhere in this window.
				System.Windows.Forms.MessageBox.Show(msg, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
			}
		}
		
		private void CreatePortConfig()
		{
			// Returns early while the constructor is still filling in controls, before the AIN and
			// DOUT combo arrays exist.
			if (AINCombos_ == null || DOUTCombos_ == null)
				return;

			// Serialises rebuilds of config_ and connection_ that lock on this window.
			lock (this)
			{
				int invertLanes = 0;
				if (InvertLanes.IsChecked.Value)
					invertLanes = 1;
				int invertRelays = 0;
				if (InvertRelays.IsChecked.Value)
					invertRelays = 1;
				int invertLights = 0;
				if (InvertLEDs.IsChecked.Value)
					invertLights = 1;
				int useLapsForPits = 0;
				if (LapsForPits.IsChecked.Value)
					useLapsForPits = 1;
				int usePitsAsLaps = 0;
				if (PitAsLap.IsChecked.Value)
					usePitsAsLaps = 1;
				
				// One id per pin, in pin order, decoded from the combo selections through the
				// index-to-value maps.
				int[] DINIds = BuildIDArray(DINCombos_, DINToValue_);
				int[] AINIds = BuildIDArray(AINCombos_, AINToValue_);
				int[] DOUTIds = BuildIDArray(DOUTCombos_, DOUTToValue_);

				int AINSensitivity = (int) this.AINSensitivity.Value;
				int isRatiometric = 0;
				if (AINRatiometric.IsChecked.Value)
					isRatiometric = 1;
	
				// With no board selected the config gets serial -1 and the name None.
				int serialNum = -1;
				string deviceName = "None";
				if (InterfaceKitListBox.SelectedIndex != -1)
				{
    				// The list box index is used directly as the row index in the table.
    				serialNum = (int) phidgets_.Tables[0].Rows[InterfaceKitListBox.SelectedIndex]["SerialNumber"];
    				deviceName = (string) phidgets_.Tables[0].Rows[InterfaceKitListBox.SelectedIndex]["DeviceName"];
    			}
    			
				config_ = new PhidgetConfig(InterfaceName.Text, deviceName, serialNum,
					invertLanes, invertRelays, invertLights, useLapsForPits, usePitsAsLaps,
					DINIds, AINIds, DOUTIds, AINSensitivity, isRatiometric);
				
				// The previous connection is disposed before a new one is opened, so this window
				// keeps at most one connection.
				if (connection_ != null)
				{
					connection_.Dispose();
					connection_ = null;
				}
				
    			// Handlers are attached before Open so events raised as the board attaches are not
    			// missed.
    			connection_ = new PhidgetConnection(config_);
	    		connection_.AttachedChanged_ += new Phidgets.Events.AttachEventHandler(AttachedChanged);
	    		connection_.DetachedChanged_ += new Phidgets.Events.DetachEventHandler(DetachedChanged);
	 			connection_.InputChanged_ += new Phidgets.Events.InputChangeEventHandler(DINChanged);
	  			connection_.OutputChanged_ += new Phidgets.Events.OutputChangeEventHandler(DOUTChanged);
	  			connection_.SensorChanged_ += new Phidgets.Events.SensorChangeEventHandler(AINChanged);
	  			connection_.Open();
			}
		}
		
		/// <summary>
		/// Hides and disables every pin group; used at start, when the selected board is detached
		/// and when the connection reports a detach.
		/// </summary>
		private void HideAll()
		{
			for (int idx = 0; idx < DINGroups_.Length; idx++)
			{
				DINGroups_[idx].Visibility = Visibility.Hidden;
				DINGroups_[idx].IsEnabled = false;
			}
			for (int idx = 0; idx < DOUTGroups_.Length; idx++)
			{
				DOUTGroups_[idx].Visibility = Visibility.Hidden;
				DOUTGroups_[idx].IsEnabled = false;
			}
			for (int idx = 0; idx < AINGroups_.Length; idx++)
			{
				AINGroups_[idx].Visibility = Visibility.Hidden;
				AINGroups_[idx].IsEnabled = false;
			}
		}
		
		/// <summary>
		/// Runs on the UI thread and branches on args.type_ to update the board list, the visible
		/// pin groups, or one pin's LED and label.
		/// </summary>
		private void MainThreadManagePhidgetDataReceived(ProtocolEventArgs args)
        {
    		if (args.type_ == IFKIT_MAN_ATTACHED_TYPE) 
    		{
       			// A new board becomes a row; if nothing is selected yet, row 0 is selected.
       			Phidgets.Events.AttachEventArgs attargs = args.context_ as AttachEventArgs;
    			phidgets_.Tables[0].Rows.Add(new object[] {attargs.Device.Name, attargs.Device.SerialNumber,
                                                           attargs.Device.Version.ToString(), attargs.Device.Attached.ToString()});
                                                               
                // Select the first one.
                if (InterfaceKitListBox.SelectedIndex == -1)
                	InterfaceKitListBox.SelectedIndex = 0;
	        } else
    		if (args.type_ == IFKIT_MAN_DETACHED_TYPE)
    		{
    			// The context is the boxed serial number from PhidgetManagerDetach.
    			int serialNum = (int) args.context_;
    			int idx = 0;
    			// idx tracks the row position, which matches the list box index.
    			foreach (DataRow row in phidgets_.Tables[0].Rows)
    			{
					if ((int) row["SerialNumber"] == serialNum)
    				{
    					if (idx == InterfaceKitListBox.SelectedIndex)
    					{
    						// If we are hiding the selector, then kill all the
    						// ui elements for selecting pins and reading values.
    						HideAll();
    					}
    					// When the selected board leaves and others remain, the selection moves to
    					// the first row; otherwise the row is just removed.
    					if (idx == InterfaceKitListBox.SelectedIndex &&
    						phidgets_.Tables[0].Rows.Count > 1)
    					{
    		    			phidgets_.Tables[0].Rows.Remove(row);
    		    			InterfaceKitListBox.SelectedIndex = 0;
    					} else {
   		    				phidgets_.Tables[0].Rows.Remove(row);
    					}
    					// Leaving the loop right after removing is required, since continuing a
    					// foreach over a collection that was just changed throws.
    					break;
    				}
    				idx++;
    			}
    		} else 
			if (args.type_ == IFKIT_ATTACHED_TYPE)
			{
				// Shows as many groups of each kind as the board has pins; a board with 8 inputs
				// shows DIN groups 0 to 7 and hides 8 to 15. Larger counts than the arrays simply
				// show every group.
				InterfaceKit ifkit = args.context_ as InterfaceKit;
				for (int idx = 0; idx < DINGroups_.Length; idx++)
				{
					if (ifkit.inputs.Count > idx) {
						DINGroups_[idx].Visibility = Visibility.Visible;
						DINGroups_[idx].IsEnabled = true;
					}
					else {
						DINGroups_[idx].Visibility = Visibility.Hidden;
						DINGroups_[idx].IsEnabled = false;
					}
				}
				for (int idx = 0; idx < DOUTGroups_.Length; idx++)
				{
					if (ifkit.outputs.Count > idx) {
						DOUTGroups_[idx].Visibility = Visibility.Visible;
						DOUTGroups_[idx].IsEnabled = true;
					}
					else {
						DOUTGroups_[idx].Visibility = Visibility.Hidden;
						DOUTGroups_[idx].IsEnabled = false;
					}
				}
				for (int idx = 0; idx < AINGroups_.Length; idx++)
				{
					if (ifkit.sensors.Count > idx) {
						AINGroups_[idx].Visibility = Visibility.Visible;
						AINGroups_[idx].IsEnabled = true;
					}
					else {
						AINGroups_[idx].Visibility = Visibility.Hidden;
						AINGroups_[idx].IsEnabled = false;
					}
				}
			} else
			if (args.type_ == IFKIT_DETACHED_TYPE)
			{
				HideAll();
			} else
			if (args.type_ == IFKIT_AIN_CHANGED_TYPE)
			{
				// The comparison parses as (Value <= threshold) == (lanes not inverted). With a
				// threshold of 500 and lanes not inverted, a reading of 320 gives true == true and
				// turns the LED red, while 640 turns it green; setting the lane invert flag swaps
				// the colours.
				SensorChangeEventArgs sargs = args.context_ as Phidgets.Events.SensorChangeEventArgs;
				AINLabels_[sargs.Index].Content = sargs.Value.ToString();
				if (sargs.Value <=  config_.AINSensitivity_ == (config_.globalInvertLanes_ == 0))
				{
					AINImages_[sargs.Index].Source = red_;
				} else {
					AINImages_[sargs.Index].Source = green_;
				}
			} else
			if (args.type_ == IFKIT_DIN_CHANGED_TYPE)
			{
				// A true input shows green when lanes are not inverted and red when they are.
				Phidgets.Events.InputChangeEventArgs iargs = args.context_ as InputChangeEventArgs;
				if (iargs.Value == (config_.globalInvertLanes_ == 0))
				{
					DINImages_[iargs.Index].Source = green_;
				} else {
					DINImages_[iargs.Index].Source = red_;
				}
			} else
			if (args.type_ == IFKIT_DOUT_CHANGED_TYPE)
			{
				// Output LEDs follow the reported state with no inversion: on is green, off is
				// red.
				Phidgets.Events.OutputChangeEventArgs oargs = args.context_ as OutputChangeEventArgs;
				if (oargs.Value)
				{
					DOUTImages_[oargs.Index].Source = green_;
				} else {
					DOUTImages_[oargs.Index].Source = red_;
				}
			}
        }
		
        //
        // PUBLIC INTERFACE FUNCTIONS
        //
        
        public PhidgetConfig Config
        {
        	// Returns null unless the dialog was closed through Accept.
        	get {
	        	if (accepted_)
	        		return config_;
				return null;
			}
        }
		
		//
		// Static support functions.
		//
		
		private static List<int>[] GetReadIndices(int[] DINIds, int[] AINIds, int minValue, int maxValue)
		{
			// Slot 0 holds AIN pins and slot 1 DIN pins, the reverse of the parameter order. Each
			// list has one entry per pin: the zero-based offset of its id within [minValue,
			// maxValue], or -1. For DINIds {1002, 0, 1000} with the lap band, slot 1 is {2, -1,
			// 0}.
			List<int>[] indices = new List<int>[2];
			indices[0] = new List<int>();
			indices[1] = new List<int>();
			
			for (int idx = 0; idx < DINIds.Length; idx++)
			{
				if (DINIds[idx] >= minValue && DINIds[idx] <= maxValue)
				{
					indices[1].Add(DINIds[idx] - minValue);
				} else {
					indices[1].Add(-1);
				}
			}
			
			for (int idx = 0; idx < AINIds.Length; idx++)
			{
				if (AINIds[idx] >= minValue && AINIds[idx] <= maxValue)
				{
					indices[0].Add(AINIds[idx] - minValue);
				} else {
					indices[0].Add(-1);
				}
			}
			
			return indices;
		}
		
		/// <summary>
		/// Unlike the read helper, the list is indexed by offset (lane or light number) and holds
		/// the output pin assigned to it. It grows with -1 padding up to the largest offset found,
		/// and if two pins share an offset the later pin wins. For DOUTIds {0, 2001, 2000} with the
		/// relay band the result is {2, 1}; with no match it is empty.
		/// </summary>
		private static List<int> GetWriteIndices(int[] DOUTIds, int minValue, int maxValue)
		{
			List<int> indices = new List<int>();
			
			for (int idx = 0; idx < DOUTIds.Length; idx++)
			{
				if (DOUTIds[idx] >= minValue && DOUTIds[idx] <= maxValue)
				{
					int offset = DOUTIds[idx] - minValue;
					while (indices.Count <= offset)
						indices.Add(-1);
					indices[offset] = idx;
				}
			}
			
			return indices;
		}
		
		//
		// Static accessors for the configured pin assignments
		//
		
		public static List<int>[] GetLapIndices(int[] DINIds, int[] AINIds)
		{
			// Each DIN or AIN pin's zero-based lap lane, or -1.
			return GetReadIndices(DINIds, AINIds, LAP_LANE_BASE, LAP_LANE_MAX);
		}
		
		public static List<int>[] GetPitIndices(bool useLapForPits, int[] DINIds, int[] AINIds)
		{
			// When laps double as pits, the lap assignments are returned instead of the pit band.
			if (useLapForPits)
				return GetLapIndices(DINIds, AINIds);
		
			return GetReadIndices(DINIds, AINIds, PIT_LANE_BASE, PIT_LANE_MAX);
		}
		
		public static List<int>[] GetCallbuttonIndices(int[] DINIds, int[] AINIds)
		{
			// A band of one id, so each pin's entry is 0 for a callbutton and -1 otherwise.
			return GetReadIndices(DINIds, AINIds, MASTER_CALLBUTTON, MASTER_CALLBUTTON);
		}
		
		public static List<int> GetRelayIndices(int[] DOUTIds)
		{
			// A band of one id: the list holds the last pin set to Master Relay, or is empty when
			// no pin is.
			return GetWriteIndices(DOUTIds, MASTER_RELAY, MASTER_RELAY);
		}
		
		public static List<int> GetLaneRelayIndices(int[] DOUTIds)
		{
			// Entry n is the output pin driving the relay for lane n+1, or -1 where a lower lane
			// has none.
			return GetWriteIndices(DOUTIds, RELAY_LANE_BASE, RELAY_LANE_MAX);
		}
		
		public static List<int> GetOffLampIndices(int[] DOUTIds)
		{
			// Entry n is the output pin for Off Light n+1, or -1 for a gap below the highest light
			// assigned.
			return GetWriteIndices(DOUTIds, OFF_LIGHT_BASE, OFF_LIGHT_MAX);
		}
		
		public static List<int> GetGoLampIndices(int[] DOUTIds)
		{
			// Entry n is the output pin for Go Light n+1, or -1 for a gap below the highest light
			// assigned.
			return GetWriteIndices(DOUTIds, GO_LIGHT_BASE, GO_LIGHT_MAX);
		}
	}
}
