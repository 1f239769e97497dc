/*
 * Turns game-port button states into race events for eight lanes and a call button. Each polling
 * tick of the connection calls DataReceived. DataReceived finds lane edges in the configured
 * polarity and posts lap times from per-lane race timers. A 125 ms heartbeat posts HEARTBEAT and
 * steps the per-lane pit countdowns that start the pit timers and report pit times. Every event
 * goes to MainThreadGamePortProtocolDataReceived through the UI dispatcher, DataReceived and the
 * heartbeat share the pit state under a lock on this object, and Open must succeed before the
 * heartbeat runs.
 */
using System;
using System.Windows.Threading;
using System.Collections.Generic;

namespace RaceCoordinator
{
    public class GamePortProtocol : DefaultCommunicationProtocol
    {
        const string OWNER = "GamePortProtocol";
        #region Class Members

        private Logger log_;
        private bool isDisposed_;

        private Dispatcher uiDispatcher_;

        private GamePortPortConfig config_;
        private GamePortConnection connection_;

        /// <summary>
        /// Button index for each of lanes 1 to 8; the lane number sent in events is the array index
        /// plus 1.
        /// </summary>
        private int[] laneButtons_;
        private int callbuttonButton_;
        /// <summary>
        /// Level that counts as a car crossing. When true, a lap is counted as the button goes from
        /// released to pressed; when false (globalInvertLanes_ nonzero), as it goes from pressed to
        /// released.
        /// </summary>
        private bool lapWantHigh_;

        private RaceTimer[] raceTimer_;
        private RaceTimer[] pitTimer_;
        /// <summary>
        /// Per-lane countdown in heartbeat ticks. A value of 1 means not pitting; the heartbeat
        /// takes it to 0 and starts that lane's pit timer, and while it stays at 0 each heartbeat
        /// reports the pit time.
        /// </summary>
        private int[] pitting_;

        private bool  open_;
        /// <summary>
        /// The protocol's own view of acquisition, compared with the connection's IsAcquired so
        /// that acquired and lost events are posted only on a change.
        /// </summary>
        private bool acquired_;

        private System.Windows.Forms.Timer heartbeatTimer_;

        #endregion

        #region Protocol Set/Get Methods

        /// <summary>
        /// This gets fired whenever there are updates from the protocol back to the app.
        /// They should all be inside a invoke, but this class will do that for you.
        /// </summary>
        public override event ProtocolEventHandler EventCB_;

        #endregion

        #region Constructor/Destructor

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="config">Port configuration</param>
        public GamePortProtocol(Dispatcher uiDispatcher, GamePortPortConfig config, System.Windows.Window window, String startDir)
            : base(8, false, false, new System.Collections.Generic.Dictionary<int, int>())
        {
            log_ = Logger.GetInstance();

            // Grab the dispatcher for the UI thread
            uiDispatcher_ = uiDispatcher;

            // Save our configuration from the cfg file
            config_ = config;
            LogMsg(5, "Configuration: " + config_.ToJSON(-1));

            // Create the race/pit timers
            raceTimer_ = new RaceTimer[8];
            pitTimer_  = new RaceTimer[8];
            pitting_   = new int[8];
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                raceTimer_[i] = new RaceTimer();
                pitTimer_[i]  = new RaceTimer();
                // Every lane starts at 1, so StartTimer leaves all pit timers stopped until a
                // heartbeat counts a lane down.
                pitting_[i]   = 1;		// True
            }

            laneButtons_            = new int[8];
            laneButtons_[0]         = config.lane1Button_;
            laneButtons_[1]         = config.lane2Button_;
            laneButtons_[2]         = config.lane3Button_;
            laneButtons_[3]         = config.lane4Button_;
            laneButtons_[4]         = config.lane5Button_;
            laneButtons_[5]         = config.lane6Button_;
            laneButtons_[6]         = config.lane7Button_;
            laneButtons_[7]         = config.lane8Button_;

            callbuttonButton_       = config.callbuttonButton_;

            lapWantHigh_ = true;    // default
            // Any nonzero value inverts all lanes at once; the call button is not affected.
            if(config_.globalInvertLanes_ != 0)
            {
                lapWantHigh_ = false;
            }

            open_     = false;
            LogMsg(5, "Constructor: open [" + open_.ToString() + "]");
            acquired_ = false;

            // Setup our hardware interfaces, note only 1 now, although I'm keeping
            // the class structure for backward compatibility and potential future use.
            connection_ = new GamePortConnection(window, startDir);
            // Subscribing before AcquireJoystick lets the seeding poll reach DataReceived, but
            // both acquisition flags are false at that moment, so it posts nothing. A failed
            // acquisition is not checked here; Open later returns false.
            connection_.DataReceived_ += new DataReceivedEventHandler(DataReceived);
            connection_.AcquireJoystick(null);


            heartbeatTimer_ = new System.Windows.Forms.Timer();
            heartbeatTimer_.Tick += new System.EventHandler(HeartbeatCB);
            // 125 ms between heartbeats, which is also the step of the pit countdown; only Open
            // starts this timer.
            heartbeatTimer_.Interval = 125;
        }

        /// <summary>
        /// The object finalizer.
        /// </summary>
        ~GamePortProtocol()
        {
            // Finalizer calls Dispose(false)        
            Dispose(false);
        }

        #endregion

		#region Logging Methods

		/// <summary>
		/// Use this to send a log message.
		/// </summary>
		/// <param name="level">The log level, generally 5.</param>
		/// <param name="msg">The message to log.</param>
        private void LogMsg(int level, String msg)
        {
            log_.LogMsg(level, OWNER, msg);
        }

        #endregion

        #region IConnection Interface Methods

        /// <summary>
        /// Dispose the object
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // The bulk of the clean-up code is implemented in Dispose(bool)
        protected virtual void Dispose(bool disposing)
        {
            // These steps run on every call, including the finalizer's, before the isDisposed_
            // check; with open_ false, a heartbeat that still fires skips the pit processing.
            open_     = false;
            LogMsg(5, "Dispose: open [" + open_.ToString() + "]");
            acquired_ = false;

            heartbeatTimer_.Stop();

            // Check to see if Dispose has already been called.
            if(!isDisposed_)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if(disposing)
                {
                    // Dispose managed resources.
                    connection_.Dispose();
                }
            }

            isDisposed_ = true;
        }

        /// <summary>
        /// Called at startup, after configuration, use this hook to for your protocols Open method (usually)
        /// </summary>
        /// <returns></returns>
        public override bool Open()
        {
            // Succeeds only if the connection acquired a device during construction. acquired_ is
            // set here, so the first poll after opening posts no acquired event; that event
            // appears only after a loss followed by re-acquisition.
            if(connection_.Open())
            {
                open_ = true;
                LogMsg(5, "Open(): open [" + open_.ToString() + "]");
                acquired_ = true;
                heartbeatTimer_.Start();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Called when the RR gets a start command
        /// </summary>
        /// <param name="locationData">Current location for each lane</param>
        /// <param name="ghostData">Current index location for each lane</param>
        /// <param name="startBehind">Start behind the ghost or the pace car</param>
        public override void StartTimer(List<LocationData> locationData, List<PaceCarData> ghostData, bool startBehind)
        {
            connection_.Start();

            // Start our times
            for(int i = 0; i < raceTimer_.Length; i++)
            {
                raceTimer_[i].Start();
                if(pitting_[i] == 0)
                {
                    pitTimer_[i].Start();
                }
            }
        }

        /// <summary>
        /// Called when the timer needs to be stopped
        /// </summary>
        public override List<double>[] StopTimer()
        {
            connection_.Stop();

            // Index 0 receives each lane's race time in lane order, and index 1 is returned empty.
            // Pit timers stop and every lane goes back to not pitting.
            List<double>[] times = new List<double>[2];
            times[0] = new List<double>();
            times[1] = new List<double>();

            // Stop all the timers and accumulate the times
            for(int i = 0; i < raceTimer_.Length; i++)
            {
                times[0].Add(raceTimer_[i].Time);
                pitTimer_[i].Stop();
                pitting_[i] = 1;		// True
            }

            // Return the time
            return times;
        }


        public override List<double>[] PauseTimer()
        {
            connection_.Pause();

            List<double>[] times = new List<double>[2];
            times[0] = new List<double>();
            times[1] = new List<double>();

            // Stop all the timers and accumulate the times
            for(int i = 0; i < raceTimer_.Length; i++)
            {
                times[0].Add(raceTimer_[i].Time);
                // Pit timers that never started are left alone, and the pit countdowns keep their
                // values, so StartTimer resumes the pit timers of lanes that were at 0.
                if(pitTimer_[i].IsStarted)
                {
                    pitTimer_[i].Pause();
                }
            }

            // Return the time
            return times;
        }

        /// <summary>
        /// Always false, because the connection does not send data.
        /// </summary>
        private bool Send(byte[] data)
        {
            return connection_.SendData(data);
        }



        // This is fired in the context of the UI thread, and only when this
        // class calls into the main thread CB, so the UI can be manipulated
        // from this method.
        delegate void GamePortProtocolThreadDelegate(ProtocolEventArgs args);
        /// <summary>
        /// For lane data, the application's return value is a time, and a value above 0 triggers a
        /// second PIT_RECORD event for the same lane carrying that time. Other event types pass
        /// straight through and their return value is ignored. Nothing happens while no handler is
        /// attached.
        /// </summary>
        private void MainThreadGamePortProtocolDataReceived(ProtocolEventArgs args)
        {
            #region PTB

            if(EventCB_ != null)
            {
                double ptbTime;
                switch(args.type_)
                {
	                case ProtocolEventArgs.INCOMING_LANE_DATA:
                        LapData ldata = args.context_ as LapData;
                        // Call out to the app
                        ptbTime = EventCB_(this, args);
                        if(ptbTime > 0.0)
                        {
                            // Notify the app that the car isn't running anymore
                            CarData carData = new CarData(ldata.id_, CarLocation.Main, -1, CarLocation.Main, false, ptbTime, 1.0, 1.0, null);
                            EventCB_(this, new ProtocolEventArgs(ProtocolEventArgs.PIT_RECORD,0,carData));
		                    break;
                        }
		                break;
                    default:
                        EventCB_(this, args);
                        break;
                }
            }

            #endregion
        }

        private void DataReceived(object sender, DataReceivedEventArgs args)
        {
            #region PTB

            // The lock keeps this per-tick update of pitting_ and the pit timers from interleaving
            // with HeartbeatCB, which takes the same lock.
            lock(this)
            {
                // Figure out if the joystick is acquired. If it was acquired and we get a poll error, then it was
                // lost.  If it wasn't acquired previously, and isn't now, then we are just waiting for the user
                // to plug it back in.
                if(connection_.IsAcquired)
                {
                    // Event type 6 is posted only on a change from not acquired to acquired.
                    if(!acquired_)
                    {
                        // Notify the app that the joystick has been acquired
                        uiDispatcher_.BeginInvoke( new GamePortProtocolThreadDelegate(MainThreadGamePortProtocolDataReceived),
                            new ProtocolEventArgs(6,0,null));
                        acquired_ = true;
                    }

                    try
                    {
                        for(int i = 0; i < raceTimer_.Length; i++)
                        {
                            // If we have seen a leading edge on the lane button, then stop the timer and send the time,
                            // and update the state, else ignore the event
					        if(connection_.IsCurButtonHigh(laneButtons_[i]) == lapWantHigh_)
					        {
						        if(connection_.IsLastButtonHigh(laneButtons_[i]) != lapWantHigh_)
						        {
                                    double laneTime = raceTimer_[i].Time;
		                            LogMsg(5, (i+1) + ") Sending lap time of: " + laneTime);
                                    LapData ldata = new LapData(i+1, CarLocation.Main, 0, null);
                                    uiDispatcher_.BeginInvoke( new GamePortProtocolThreadDelegate(MainThreadGamePortProtocolDataReceived),
                                        new ProtocolEventArgs(ProtocolEventArgs.INCOMING_LANE_DATA,laneTime,ldata));

							        // A lap ends any pit stop on that lane: its pit timer stops
							        // and the countdown goes back to 1.
							        pitTimer_[i].Stop();
							        pitting_[i] = 1;		// True
						        }
					        }
					        else
					        {
						        // Reset on every poll where the lane is not at its active level,
						        // so only a lane held at that level keeps its countdown at 0
						        // across heartbeat ticks.
						        pitting_[i] = 1;		// True
					        }
                        }

                        // Handle the callbutton
				        if(connection_.IsCurButtonHigh(callbuttonButton_) && !connection_.IsLastButtonHigh(callbuttonButton_))
		                {
                            LogMsg(5, "**Callbutton**");
                            uiDispatcher_.BeginInvoke( new GamePortProtocolThreadDelegate(MainThreadGamePortProtocolDataReceived),
		                            new ProtocolEventArgs(ProtocolEventArgs.RACE_CALL,0,null));
		                }
                    }
			        catch(Exception e)
			        {
				        LogMsg(Logger.ERROR, "DataReceived threw an exception:");
				        LogMsg(Logger.ERROR, "       " + e.Message);
				        LogMsg(Logger.ERROR, "       " + e.StackTrace);
			        }
                    return;
                }
                // Notify the app that the joystick has been lost
                else if(acquired_)
                {
                    uiDispatcher_.BeginInvoke( new GamePortProtocolThreadDelegate(MainThreadGamePortProtocolDataReceived),
                        new ProtocolEventArgs(ProtocolEventArgs.JOYSTICK_LOST,0,null));
                    acquired_ = false;
                }
            }

            #endregion
        }

        // Send a heartbeat while the joystick is acquired and report pit times cyclically
        private void HeartbeatCB(Object source, EventArgs e)
        {
            #region PTB

            if(connection_.IsAcquired)
            {
                uiDispatcher_.BeginInvoke( new GamePortProtocolThreadDelegate(MainThreadGamePortProtocolDataReceived),
                    new ProtocolEventArgs(ProtocolEventArgs.HEARTBEAT,0,null));
            }

            if(open_)
            {
                lock(this)
                {
                    // pitting status
                    for (int i = 0; i < pitting_.Length; i++)
                    {
                        // Worked example: a lap sets the lane to 1. If the lane stays at its
                        // active level, the next tick takes the countdown to 0 and starts the pit
                        // timer, and from the tick after that each tick posts the pit time as a
                        // PIT_RECORD once it is above 0.
                        if (pitting_[i] > 0)
                        {
                            pitting_[i]--;
                            if (pitting_[i] == 0)
                            {
                                pitTimer_[i].Start();
                            }
                        }
                        else if (pitting_[i] == 0)
                        {
                            double pitTime = pitTimer_[i].Time;

                            if (pitTime > 0.0)
                            {
                                // Pit records carry the pit-bay location and pass true where the
                                // lane-data path passes false.
                                CarData carData = new CarData(i + 1, CarLocation.PitBayBase, -1, CarLocation.PitBayBase, true, pitTime, 0.0, 0.0, null);
                                uiDispatcher_.BeginInvoke(new GamePortProtocolThreadDelegate(MainThreadGamePortProtocolDataReceived),
                                    new ProtocolEventArgs(ProtocolEventArgs.PIT_RECORD, 0, carData));
                            }
                        }
                    }
                }
            }

            #endregion

        }

        #endregion

    }
} // End of namespace
