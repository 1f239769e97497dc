/*
 * Runs a WPF dialog that maps game port buttons to eight lap lanes and a call button, and shows
 * each input's live state as a red or green LED. The constructor fills the controls from the
 * passed config, then CreatePortConfig builds a new config from those controls and opens a fresh
 * GamePortConnection; InputDirty repeats this after each edit. DataReceived compares current and
 * last button states and posts changes to the UI thread through the captured dispatcher, where
 * MainThreadManageGamePortPortDataReceived swaps the LED images. Config returns the built config
 * only after Accept, and closing disposes the connection.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.ComponentModel;

namespace RaceCoordinator
{
	/// <summary>
	/// Interaction logic for ManageGamePort.xaml
	/// </summary>
	public partial class ManageGamePort : Window
	{
		private string startDir_;
		private bool accepted_;
		/// <summary>
		/// Kept apart from config_ so a close that discards edits can put the starting config back.
		/// </summary>
		private GamePortPortConfig origConfig_;
		private GamePortPortConfig config_;
		private GamePortConnection connection_;
		private Dispatcher uiDispatcher_;
		/// <summary>
		/// Set by InputDirty; while true, closing asks before discarding the edits.
		/// </summary>
		private bool dirty_;
		/// <summary>
		/// Indexed by lane 0 to 7; each value is a button index taken from the config, where -1
		/// means the "Unused" entry.
		/// </summary>
		private int[] laneButtons_;
		private int callbuttonButton_;
		/// <summary>
		/// While true, DataReceived posts the state of every input, not just the ones that changed,
		/// so all LEDs match the new connection.
		/// </summary>
		private bool firstTime_;
		private Image[] lapImages_;
		private BitmapFrame red_;
		private BitmapFrame green_;

		public ManageGamePort(string startDir, GamePortPortConfig config)
		{
			InitializeComponent();

			BackgroundImage.Visibility = Visibility.Collapsed;
			// Captured on the thread that builds the window, so DataReceived can post LED updates
			// here from whatever thread raises it.
			this.uiDispatcher_ = Dispatcher.CurrentDispatcher;
			this.Closing += HandleWindowClosing;
			this.startDir_ = startDir;
			this.origConfig_ = config;
			this.config_ = config;
			this.accepted_ = false;
			this.red_ = LoadImage("data\\images\\ui\\led_red.png");
			this.green_ = LoadImage("data\\images\\ui\\led_green.png");
			this.red.Source = this.red_;
			this.green.Source = this.green_;
			this.lapImages_ = new Image[8];
			this.lapImages_[0] = led_lap1;
			this.lapImages_[1] = led_lap2;
			this.lapImages_[2] = led_lap3;
			this.lapImages_[3] = led_lap4;
			this.lapImages_[4] = led_lap5;
			this.lapImages_[5] = led_lap6;
			this.lapImages_[6] = led_lap7;
			this.lapImages_[7] = led_lap8;

			this.InterfaceName.Text = config.name_;
			// The combo index is the button value plus one: a value of -1 selects "Unused" and a
			// value of 0 selects "Button 1".
			ManageGamePort.InitLapComboBox(this.lane1Lap_, config.lane1Button_);
			ManageGamePort.InitLapComboBox(this.lane2Lap_, config.lane2Button_);
			ManageGamePort.InitLapComboBox(this.lane3Lap_, config.lane3Button_);
			ManageGamePort.InitLapComboBox(this.lane4Lap_, config.lane4Button_);
			ManageGamePort.InitLapComboBox(this.lane5Lap_, config.lane5Button_);
			ManageGamePort.InitLapComboBox(this.lane6Lap_, config.lane6Button_);
			ManageGamePort.InitLapComboBox(this.lane7Lap_, config.lane7Button_);
			ManageGamePort.InitLapComboBox(this.lane8Lap_, config.lane8Button_);
			ManageGamePort.InitLapComboBox(this.callbutton_, config.callbuttonButton_);
			ManageGamePort.InitCheckBox(this.InvertLanes, config.globalInvertLanes_ != 0);
			// Rebuilds config_ from the controls just filled and opens the first connection.
			this.CreatePortConfig();

			this.firstTime_ = true;
			this.DataReceived(null, null);

			// Cleared last so that only edits made after construction count as unsaved changes.
			this.dirty_ = false;
		}

		private void CreatePortConfig()
		{
			int invertLanes = 0;
			if (this.InvertLanes.IsChecked.Value)
			{
				invertLanes = 1;
			}

			// Subtracting one reverses InitLapComboBox's mapping: index 0 ("Unused") becomes -1
			// and "Button 3" at index 3 becomes 2.
			this.config_ = new GamePortPortConfig(InterfaceName.Text, callbutton_.SelectedIndex - 1, invertLanes, lane1Lap_.SelectedIndex - 1, lane2Lap_.SelectedIndex - 1, lane3Lap_.SelectedIndex - 1, lane4Lap_.SelectedIndex - 1, lane5Lap_.SelectedIndex - 1, lane6Lap_.SelectedIndex - 1, lane7Lap_.SelectedIndex - 1, lane8Lap_.SelectedIndex - 1);

			// The previous connection is released before a new one replaces it.
			if (this.connection_ != null)
			{
				this.connection_.Dispose();
				this.connection_ = null;
			}

			this.laneButtons_ = new int[8];
			this.laneButtons_[0] = this.config_.lane1Button_;
			this.laneButtons_[1] = this.config_.lane2Button_;
			this.laneButtons_[2] = this.config_.lane3Button_;
			this.laneButtons_[3] = this.config_.lane4Button_;
			this.laneButtons_[4] = this.config_.lane5Button_;
			this.laneButtons_[5] = this.config_.lane6Button_;
			this.laneButtons_[6] = this.config_.lane7Button_;
			this.laneButtons_[7] = this.config_.lane8Button_;
			this.callbuttonButton_ = this.config_.callbuttonButton_;

			// DataReceived is subscribed before Open and Start are called.
			this.connection_ = new GamePortConnection(this, startDir_);
			this.connection_.DataReceived_ += this.DataReceived;
			this.connection_.AcquireJoystick(null);
			this.connection_.Open();
			this.connection_.Start();
			this.firstTime_ = true;
			// The previous call cleared firstTime_, so it is set again here to refresh every LED
			// for the new button mapping.
			this.DataReceived(null, null);
		}
				
		/// <summary>
		/// Loads the graphic into the interface
		/// </summary>
		/// <param name="relativePath">path to the graphic</param>
		/// <returns>BitmapFrame for the graphic</returns>
		private BitmapFrame LoadImage(string relativePath)
		{
			// The relative path resolves against the current directory, so the directory is
			// switched to startDir_ for the conversion and restored afterwards.
			string curDir = Directory.GetCurrentDirectory();
			Directory.SetCurrentDirectory(startDir_);
			ImageConverter converter = new ImageConverter();
			BitmapFrame result = (BitmapFrame) converter.Convert(relativePath, null, null, null);
			Directory.SetCurrentDirectory(curDir);
			return result;
		}

		private void HandleWindowClosing(object sender, CancelEventArgs cArgs)
		{
			if (dirty_)
			{
				string msg = "Inputs have been changed. Close without updating game port configuration?";
				MessageBoxResult result = MessageBox.Show(msg, "Warning", MessageBoxButton.YesNo, MessageBoxImage.Warning);
				// No cancels the close and keeps the dialog open; Yes restores the original config
				// and lets the close go on.
				if (result == MessageBoxResult.No)
				{
					cArgs.Cancel = true;
					return;
				}
				else
				{
					this.config_ = this.origConfig_;
				}
			}

			// Reached on every close that is not cancelled, including one triggered by Accept.
			if (this.connection_ != null)
			{
				this.connection_.Dispose();
				this.connection_ = null;
			}
		}
				
		public static void InitCheckBox(CheckBox checkbox, bool isChecked)
		{
			if (isChecked)
			{
				checkbox.IsChecked = true;
			}
			else
			{
				checkbox.IsChecked = false;
			}
		}

		public static void InitLapComboBox(ComboBox combo, int defaultValue)
		{
			// Entry 0 is "Unused" and entries 1 to 16 are the buttons, which keeps the combo index
			// equal to the button value plus one.
			combo.Items.Add("Unused");
			combo.Items.Add("Button 1");
			combo.Items.Add("Button 2");
			combo.Items.Add("Button 3");
			combo.Items.Add("Button 4");
			combo.Items.Add("Button 5");
			combo.Items.Add("Button 6");
			combo.Items.Add("Button 7");
			combo.Items.Add("Button 8");
			combo.Items.Add("Button 9");
			combo.Items.Add("Button 10");
			combo.Items.Add("Button 11");
			combo.Items.Add("Button 12");
			combo.Items.Add("Button 13");
			combo.Items.Add("Button 14");
			combo.Items.Add("Button 15");
			combo.Items.Add("Button 16");

			combo.SelectedIndex = defaultValue+1;
		}
		
		private void accept__Click(object sender, RoutedEventArgs e)
		{
			// Clearing dirty_ first skips the unsaved-changes prompt in HandleWindowClosing.
			this.dirty_ = false;
			this.accepted_ = true;
			this.Close();
		}
		
		private void InputDirty(object sender, RoutedEventArgs args)
		{
			this.dirty_ = true;
			this.CreatePortConfig();
		}

		/// <summary>
		/// Null unless the dialog was closed with Accept, so callers can tell a cancel from a saved
		/// change.
		/// </summary>
		public GamePortPortConfig Config
		{
			get
			{
				if (accepted_)
				{
					return this.config_;
				}
				return null;
			}
		} 

		private delegate void ManageGamePortPortThreadDelegate(ProtocolEventArgs args);
		
		/// <summary>
		/// args.time_ carries the message kind, not a time. For lap messages args.context_ is the
		/// lane index used to pick the LED; call button messages pass -1, which is never used as an
		/// index.
		/// </summary>
		private void MainThreadManageGamePortPortDataReceived(ProtocolEventArgs args)
		{		
			// Lap
			if (args.time_ == (int) DataReceivedMessage.Lap_NotPressed) 
			{			
				lapImages_[(int) args.context_].Source = (ImageSource) red_;
			} 
			else if (args.time_ == (int) DataReceivedMessage.Lap_Pressed) 
			{	
				lapImages_[(int) args.context_].Source = (ImageSource) green_;
			} 
			else if (args.time_ == (int) DataReceivedMessage.CallButton_NotPressed) 
			{	
				this.led_callbutton.Source = (ImageSource) red_;
			} 
			else if (args.time_ == (int) DataReceivedMessage.CallButton_Pressed) 
			{	
				this.led_callbutton.Source = (ImageSource) green_;
			} 
		}
		
		private void DataReceived(object sender, DataReceivedEventArgs e)
		{
			// Also covers calls made before the first connection exists.
			if (connection_ == null)
			{
				return;
			}

			for (int lane = 0; lane < 8; lane++)
			{
				// Posts an update only when a lane's button state differs between the last and
				// current reading, or on a forced refresh.
				if (this.firstTime_ || (this.connection_.IsCurButtonHigh(this.laneButtons_[lane]) != this.connection_.IsLastButtonHigh(this.laneButtons_[lane])))
				{
					if (this.connection_.IsCurButtonHigh(this.laneButtons_[lane]))
					{
						//Lap Pressed
						this.uiDispatcher_.BeginInvoke(new ManageGamePort.ManageGamePortPortThreadDelegate(this.MainThreadManageGamePortPortDataReceived), new object[]
						{
							new ProtocolEventArgs((int)DataReceivedEventArgType.LapEventArgs, (int)DataReceivedMessage.Lap_Pressed, lane)                 
						});
					}
					else
					{
						//Lap Button Released
						this.uiDispatcher_.BeginInvoke(new ManageGamePort.ManageGamePortPortThreadDelegate(this.MainThreadManageGamePortPortDataReceived), new object[]
                        {
                            new ProtocolEventArgs((int)DataReceivedEventArgType.LapEventArgs, (int)DataReceivedMessage.Lap_NotPressed, lane)
                        });
					}
				}
			}
			// The call button uses the same change test as the lanes, with its own LED.
			if (this.firstTime_ || this.connection_.IsCurButtonHigh(this.callbuttonButton_) != this.connection_.IsLastButtonHigh(this.callbuttonButton_))
			{
				if (this.connection_.IsCurButtonHigh(this.callbuttonButton_))
				{
					//Call Button Pressed
					this.uiDispatcher_.BeginInvoke(new ManageGamePort.ManageGamePortPortThreadDelegate(this.MainThreadManageGamePortPortDataReceived), new object[] 
                    {
                        new ProtocolEventArgs((int) DataReceivedEventArgType.LapEventArgs, (int)DataReceivedMessage.CallButton_Pressed, -1)
                    });
				}
				else
				{
					//Call Button Released
					this.uiDispatcher_.BeginInvoke(new ManageGamePort.ManageGamePortPortThreadDelegate(this.MainThreadManageGamePortPortDataReceived), new object[] 
                    {
                        new ProtocolEventArgs((int) DataReceivedEventArgType.LapEventArgs, (int)DataReceivedMessage.CallButton_NotPressed, -1)
                    });
				}

			}
			// After a refresh, later calls post only the inputs whose state has changed.
			this.firstTime_ = false;
		}
	}
}
