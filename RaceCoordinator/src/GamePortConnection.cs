/*
 * Wraps one DirectInput game controller. The constructor lists attached controllers,
 * AcquireJoystick opens one and seeds its button snapshot, and Open starts a periodic timer whose
 * ticks run Poll. Poll keeps the current and the previous button arrays, so a caller can compare
 * IsCurButtonHigh with IsLastButtonHigh to find edges. After every tick it raises DataReceived_
 * with empty arguments, and subscribers then read the state themselves. A lost device is
 * re-acquired on a later tick, IsAcquired reports whether the last attempt worked, and every send
 * returns false.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Windows.Interop;
using Multimedia;
using Microsoft.DirectX.DirectInput;

namespace RaceCoordinator
{
	/// <summary>
	/// Polls a DirectInput game port device and reports its button states.
	/// </summary>
	public class GamePortConnection : IConnection, IDisposable
	{
        #region Class Members

        private const String DEBUG_FILE = "GamePort";
        private Logger log_ = Logger.GetInstance();

        private bool isDisposed_;

        private String startDir_;
        /// <summary>
        /// Window handle that DirectInput takes as the owner of the cooperative level for every
        /// device created here.
        /// </summary>
        private IntPtr hWnd_;
        /// <summary>
        /// Instance names gathered once at construction; AcquireJoystick enumerates the devices
        /// again and does not read this list.
        /// </summary>
        private List<String> deviceNames_;
        private Device gamePort_;
        /// <summary>
        /// Set by a successful AcquireJoystick or by a re-acquire in Poll, and cleared by Poll when
        /// polling or re-acquiring fails; Open will not start the timer while it is false.
        /// </summary>
        private bool acquired_;

        private Timer timer_;

        private JoystickState curState_;
        private JoystickState lastState_;

        /// <summary>
        /// One byte per button from two consecutive polls; both stay null until the first poll
        /// succeeds, and the button queries treat null as not pressed.
        /// </summary>
        private byte[] curButtons_;
        private byte[] lastButtons_;

        #endregion


        #region Constructor/Destructor

        public GamePortConnection(Window window, String startDir)
        {
            startDir_ = startDir;
            hWnd_     = new WindowInteropHelper(window).Handle;
            acquired_ = false;

            LogMsg("INFO: CTOR, Begin InitDevices");

            //**********************************
            // FindJoysticks
            //**********************************
            deviceNames_ = FindJoysticks();
            LogMsg("INFO: CTOR, End InitDevices");
        }

        ~GamePortConnection()
        {
            Dispose(false);
        }

        // Implement IDisposable.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path stops the timer, unacquires the device and drops every
        /// DataReceived_ subscriber; a call from the finalizer just marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if(!isDisposed_)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if(disposing)
                {
                    // Turn off timers
                    if(timer_ != null)
                    {
                        timer_.Stop();
                    }

                    // Release the joysticks we are using
                    if(gamePort_ != null)
                    {
                        gamePort_.Unacquire();
                        gamePort_ = null;
                    }

                    DataReceived_ = null;
                }
            }

            isDisposed_ = true;
        }

        #endregion

        #region Logging Methods

        public void LogMsg(String msg)
        {
            log_.LogMsg(DEBUG_FILE, msg);
        }

        #endregion


        #region Private Methods

		//**********************************************
		// FindJoysticks
		//**********************************************
		private List<String> FindJoysticks()
		{
			// Each attached controller is opened only to read its instance name, and the Device
			// objects are not kept. Any exception ends the scan and returns the names found so
			// far, so an empty list means either nothing attached or a failed enumeration.
			List<String> devices = new List<String>();

			try
			{
				// Find all the GameControl devices that are attached.
				DeviceList gameControllerList =
					Manager.GetDevices(DeviceClass.GameControl,
						EnumDevicesFlags.AttachedOnly);

				if(gameControllerList.Count > 0)
				{
					foreach(DeviceInstance deviceInstance in gameControllerList)
					{
						// create a device from this controller so we can retrieve info
						Device joystick = new Device(deviceInstance.InstanceGuid);
						joystick.SetCooperativeLevel(hWnd_,
							(CooperativeLevelFlags.NonExclusive | CooperativeLevelFlags.Background));

                        LogMsg("INFO: Found usable device: " + joystick.DeviceInformation.InstanceName);
						devices.Add(joystick.DeviceInformation.InstanceName);
						joystick.Dispose();
					}
				}
			}
			catch(Exception e)
			{
				LogMsg("ERROR: FindJoysticks threw an exception:");
				LogMsg("       " + e.Message);
				LogMsg("       " + e.StackTrace);
			}

			return devices;
		}

        #endregion

        #region IConnection Methods

        /// <summary>
        /// Takes the first attached controller whose instance name equals name, or simply the first
        /// one when name is null. It returns false when nothing matches or any DirectInput step
        /// throws, and then no timer exists, so Open returns false.
        /// </summary>
        public bool AcquireJoystick(String name)
        {
			try
			{
				DeviceList gameControllerList =
					Manager.GetDevices(DeviceClass.GameControl,
                    EnumDevicesFlags.AttachedOnly);

				int index = 0;

                bool gotOne = false;
				foreach(DeviceInstance deviceInstance in gameControllerList)
				{
					if((name == null) || (deviceInstance.InstanceName == name))
					{
                        gotOne = true;
						// create a device from this controller so we can retrieve info
						gamePort_ = new Device(deviceInstance.InstanceGuid);
						gamePort_.SetCooperativeLevel(hWnd_,
							(CooperativeLevelFlags.NonExclusive | CooperativeLevelFlags.Background));
						break;
					}

					index++;
				}

                if(!gotOne)
                {
                    return false;
                }

                // Setup the joystick to work with
				gamePort_.SetDataFormat(DeviceDataFormat.Joystick);
				gamePort_.Acquire();

                DeviceCaps caps = gamePort_.Caps;

				LogMsg("INFO: Joystick Axis: " + caps.NumberAxes.ToString());
				LogMsg("INFO: Joystick Buttons: " + caps.NumberButtons.ToString());

                // Seed with one poll, then make last equal current, so the first timer tick
                // compares against this snapshot and a button already held during acquisition is
                // not reported as a new press. acquired_ is still false during this poll, so a
                // DataReceived_ subscriber sees the device as not acquired.
                Poll(null,null);
                lastState_ = curState_;
                lastButtons_ = curButtons_;
			}
			catch(Exception e)
			{
				LogMsg("ERROR: AcquireJoystick threw an exception:");
				LogMsg("       " + e.Message);
				LogMsg("       " + e.StackTrace);
                return false;
			}

            // Set up the timer.
            timer_ = new Timer();
            timer_.Resolution  = 0;
            timer_.Mode        = TimerMode.Periodic;
            timer_.Period      = 10;
            timer_.Tick       += new EventHandler(Poll);


            acquired_ = true;
            LogMsg("AcuireJoysticks: acquired [" + acquired_.ToString() + "]");

			return true;
		}

        public event DataReceivedEventHandler DataReceived_;

        /// <summary>
        /// Polling starts only after a successful AcquireJoystick; otherwise this returns false and
        /// nothing runs.
        /// </summary>
        public bool Open()
        {
            if(acquired_)
            {
                // Start polling
                if(timer_ != null)
                {
                    timer_.Start();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Output to the controller is not supported: both overloads always return false.
        /// </summary>
        public bool SendData(byte[] data)
        {
            return false;
        }
        public bool SendData(byte[] data, int length)
        {
            return false;
        }

        /// <summary>
        /// Each pass moves the current snapshot into the last one before reading new state, so
        /// after a tick the last snapshot holds the previous tick's buttons. On
        /// NotAcquiredException the method re-acquires and retries the read within the same call.
        /// If re-acquiring throws, or any other exception occurs, acquired_ becomes false, and the
        /// next tick tries polling and re-acquiring again.
        /// </summary>
        private void Poll(Object sender, EventArgs args)
        {
		    if( gamePort_ != null )
		    {
                bool keepTrying = true;
                while(keepTrying)
                {
                    keepTrying = false;
					try
					{
					    lastState_ = curState_;
                        lastButtons_ = curButtons_;

						// Poll the device for info.
						gamePort_.Poll();
				        curState_  = gamePort_.CurrentJoystickState;

                        curButtons_  = curState_.GetButtons();
					}
					catch(NotAcquiredException e)
					{
                        try
                        {
    						LogMsg("ERROR: Poll (joystick not aquired:");
    						LogMsg("       " + e.Message);
    						LogMsg("       " + e.StackTrace);

    						gamePort_.Acquire();
                            acquired_ = true;
        					LogMsg("Poll: forcing acquired [" + acquired_.ToString() + "]");
                            keepTrying = true;
                        }
                        catch(Exception exc)
                        {
						    LogMsg("ERROR: Couldn't reaquire...:");
						    LogMsg("       " + exc.Message);
						    LogMsg("       " + exc.StackTrace);

                            acquired_ = false;
					        LogMsg("AcuireJoysticks: Poll fatal exception [" + acquired_.ToString() + "]");
                        }
					}
					catch(Exception exc)
					{
						LogMsg("ERROR: Poll threw an unexpected exception:");
						LogMsg("       " + exc.Message);
						LogMsg("       " + exc.StackTrace);
                        acquired_ = false;
					    LogMsg("AcuireJoysticks: Poll Exception acquired [" + acquired_.ToString() + "]");
					}
                }
		    }

            // Tell the app we got some data
            if(DataReceived_ != null)
            {
                DataReceived_(this, new DataReceivedEventArgs(0,null));
            }

        }

        public bool IsAcquired
        {
            get { return acquired_; }
        }

        /// <summary>
        /// Any nonzero byte counts as pressed. A null array, a negative index or an index past the
        /// device's button count returns false, so an unassigned button number always reads as not
        /// pressed.
        /// </summary>
        public bool IsCurButtonHigh(int button)
        {
            if(curButtons_ == null || (button >= curButtons_.Length) || button < 0)
            {
                return false;
            }

            if(curButtons_[button] != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same rules as IsCurButtonHigh, applied to the previous tick's snapshot.
        /// </summary>
        public bool IsLastButtonHigh(int button)
        {
            if(lastButtons_ == null || (button >= lastButtons_.Length) || button < 0)
            {
                return false;
            }

            if(lastButtons_[button] != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// These do nothing; polling runs from Open until Dispose, whatever the race does.
        /// </summary>
        public void Start()
        {
        }
        public void Stop()
        {
        }
        public void Pause()
        {
        }

        #endregion

    } // End of class
} // End of namespace
