/*
 * Turns packets from a serial car-data connection into race events: lap crossings, lapboard
 * positions with throttle, car names, and deslot alarms. HandlePacket dispatches each packet on
 * its leading bytes. Lap crossings go through HandleLapData, which debounces them and uses
 * GetSegmentTime and GetLapTime to turn per-car timers into segment and lap times. Per-car arrays
 * indexed by zero-based car id hold the state, and a 100 ms forms timer ages each car's deslot
 * total, which every car-data packet resets. StartTimer starts the timers and the connection,
 * while StopTimer and PauseTimer halt them and return the accumulated times.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Phidgets.Events;
using Microsoft.Win32;
using System.Windows.Forms;

namespace RaceCoordinator
{
	/// <summary>
	/// carId_ is zero-based, one less than the id in the packet, and name_ holds up to eight
	/// characters.
	/// </summary>
	public class ScorpiusNameData
	{
		public readonly byte carId_;
		public readonly string name_;

		public ScorpiusNameData(byte carId, string name)
		{
			this.carId_ = carId;
			this.name_ = name;
		}
	}

	public class ScorpiusCarDataConnection : ScorpiusConnectionBase
	{
		public const int SCORPIUS_CAR_DATA_ = 2000;
		private const double LAP_DEBOUNCE_TIME_ = 0.5;	// in seconds

		private byte DATA_LAP_BEGIN = 0x4C; //"L";
		private byte DATA_NAME_DATA = 0x4E; // "N";
		private byte DATA_RECEIVER_ID = 0x53;		// "S";
		private byte DATA_CAR_DATA = 0x54;			// "T"

		public event ProtocolEventHandler EventCB_;
		private int maxLanes_;
		private RaceTimer[] raceTimer_;
		private RaceTimer[] throttleTimer_;
		/// <summary>
		/// Time added by GetSegmentTime since the car's last lap; GetLapTime reads and clears it.
		/// </summary>
		private double[] segmentTimes_;
		private RaceTimer[] debounceTimer_;
		private double[] debounceTime_;
		/// <summary>
		/// Holds the last lapboard each car reported, or 255 until one arrives. A value of 0 means
		/// a crossing at lapboard 0 has already been counted.
		/// </summary>
		private byte[] lastLbs_;
		private System.Windows.Forms.Timer heartbeatTimer_;
		/// <summary>
		/// Set by each car-data packet and cleared when a deslot is raised, so HeartbeatCB ages
		/// only cars heard from since.
		/// </summary>
		private bool[] carDataReceived_;
		private RaceTimer deslotTimer_;
		private double[] deslotTimes_;
		private double deslotTimeDelay_;

		IScorpiusThrottleHandler owner_;

		public ScorpiusCarDataConnection(int maxLanes, byte channel, IScorpiusConnectionFactory connectionFactory, IScorpiusThrottleHandler owner,
										List<string> portsToIgnore, double deslotTimeDelay)
			: base("SRMS_CD", connectionFactory, channel, 10 /*HB_TIMEOUT doesn't apply to this one*/, portsToIgnore)
		{
			maxLanes_ = maxLanes;
			owner_ = owner;
			deslotTimeDelay_ = deslotTimeDelay;

			raceTimer_ = new RaceTimer[maxLanes_];
			throttleTimer_ = new RaceTimer[maxLanes_];		// When THIS starts/pauses is when we need to change the actual throttle save its result
			debounceTimer_ = new RaceTimer[maxLanes_];
			debounceTime_ = new double[maxLanes_];
			lastLbs_ = new byte[maxLanes_];
			deslotTimer_ = new RaceTimer();
			deslotTimes_ = new double[maxLanes_];
			segmentTimes_ = new double[maxLanes];
			carDataReceived_ = new bool[maxLanes_];

			// Debounce timers start here, and each debounce total begins at LAP_DEBOUNCE_TIME_.
			// The first crossing is therefore accepted as soon as its timer reports any time above
			// zero.
			for (int idx = 0; idx < maxLanes_; idx++) {
				this.raceTimer_[idx] = new RaceTimer();
				this.throttleTimer_[idx] = new RaceTimer();
				this.debounceTimer_[idx] = new RaceTimer();
				this.debounceTimer_[idx].Start();
				this.debounceTime_[idx] = LAP_DEBOUNCE_TIME_;
				this.lastLbs_[idx] = 255;
				this.deslotTimes_[idx] = 0.0;
				this.segmentTimes_[idx] = 0;
				this.carDataReceived_[idx] = false;
			}

			heartbeatTimer_ = new System.Windows.Forms.Timer();
			heartbeatTimer_.Tick += new EventHandler(HeartbeatCB);
			heartbeatTimer_.Interval = 100; // Deslot granulariy in milliseconds
		}

		~ScorpiusCarDataConnection()
		{
			Dispose(false);
		}

		/// <summary>
		/// The body runs only while heartbeatTimer_ is set and then clears it, so repeated calls
		/// from Dispose and the finalizer reach base.Dispose once.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (heartbeatTimer_ != null) {
				heartbeatTimer_.Stop();
				heartbeatTimer_ = null;
				base.Dispose(disposing);
			}
		}

		/// <summary>
		/// The heartbeat and deslot timers restart even when connection_ is null. The race timers,
		/// the per-car state and the connection itself start only when connection_ exists.
		/// </summary>
		public void StartTimer()
		{
			deslotTimer_.Stop();
			deslotTimer_.Start();
			heartbeatTimer_.Stop();
			heartbeatTimer_.Start();
			if (connection_ != null) {
				LogMsg(5, "***Starting race timers for " + raceTimer_.Length.ToString() + " cars");
				// Go ahead and start each timer, if it hasn't been yet, or resume
				for (int idx = 0; idx < raceTimer_.Length; idx++) {
					raceTimer_[idx].Start();
					// A throttle timer that was never started stays idle until HandlePacket sees a
					// nonzero throttle.
					if (throttleTimer_[idx].IsPaused) {
						throttleTimer_[idx].Start();
					}
					this.deslotTimes_[idx] = 0.0;
					this.segmentTimes_[idx] = 0;
					this.debounceTime_[idx] = LAP_DEBOUNCE_TIME_;
					this.lastLbs_[idx] = 255;
					this.carDataReceived_[idx] = false;
				}
				connection_.Start();
			}
		}

		/// <summary>
		/// Returns two lists in car order: [0] holds each race timer's time plus its segment total,
		/// and [1] holds the race timer's time alone. For example, a timer at 4.0 with a segment
		/// total of 10.0 gives 14.0 and 4.0. The race timers are only read, not stopped.
		/// </summary>
		public List<double>[] StopTimer()
		{
			LogMsg(5, "***Stopping race timers for " + raceTimer_.Length.ToString() + " cars");
			List<double>[] rslt = new List<double>[2];
			rslt[0] = new List<double>();
			rslt[1] = new List<double>();
			deslotTimer_.Stop();
			heartbeatTimer_.Stop();
			for (int idx = 0; idx < raceTimer_.Length; idx++) {
				double t = raceTimer_[idx].Time;
				rslt[0].Add(t + segmentTimes_[idx]);
				rslt[1].Add(t);
				this.segmentTimes_[idx] = 0;
				throttleTimer_[idx].Stop();
				this.deslotTimes_[idx] = 0.0;
				this.carDataReceived_[idx] = false;
			}
			if (connection_ != null) {
				connection_.Stop();
			}
			return rslt;
		}

		/// <summary>
		/// Gives the same results and resets as StopTimer, except that throttle timers are paused,
		/// so the next StartTimer resumes them.
		/// </summary>
		public List<double>[] PauseTimer()
		{
			LogMsg(5, "***Pausing race timers for " + raceTimer_.Length.ToString() + " cars");
			List<double>[] rslt = new List<double>[2];
			rslt[0] = new List<double>();
			rslt[1] = new List<double>();
			deslotTimer_.Stop();
			heartbeatTimer_.Stop();
			for (int idx = 0; idx < raceTimer_.Length; idx++)
			{
				double t = raceTimer_[idx].Time;
				rslt[0].Add(t + segmentTimes_[idx]);
				rslt[1].Add(t);
				this.segmentTimes_[idx] = 0;
				throttleTimer_[idx].Pause();
				this.deslotTimes_[idx] = 0.0;
				this.carDataReceived_[idx] = false;
			}
			if (connection_ != null) {
				connection_.Stop();
			}
			return rslt;
		}

		/// <summary>
		/// Adds the race timer reading to the segment total and returns only that reading.
		/// </summary>
		public double GetSegmentTime(int carId)
		{
			double rtn = raceTimer_[carId].Time;
			this.segmentTimes_[carId] += rtn;
			return rtn;
		}

		/// <summary>
		/// For example, a segment total of 3.0 plus a race timer reading of 2.5 in HandleLapData
		/// gives a segment event of 2.5, then a lap of 5.5.
		/// </summary>
		public double GetLapTime(int carId)
		{
			double rtn = this.segmentTimes_[carId];
			this.segmentTimes_[carId] = 0;
			return rtn;
		}

		private void HandleLapData(byte carId, bool leftLane, bool forcedLB0)
		{
			if (lastLbs_.Length <= carId) {
				LogMsg(7, "Lap not handled, carId out of range [" + this.lastLbs_.Length.ToString() + " <= " + carId.ToString() + "]");
				return;
			}

			// A crossing inferred from lapboard 0 is skipped when lastLbs_ already shows 0,
			// because an earlier packet or a lap packet has counted it.
			if (forcedLB0 && (lastLbs_[carId] == 0)){
				return;
			}

			lastLbs_[carId] = 0;

			// A crossing is passed on only if the time since the previous crossing exceeds 0.5 s.
			// The total is cleared afterwards even when the crossing is dropped, so a burst of
			// crossings keeps pushing the next accepted one later.
			debounceTime_[carId] += debounceTimer_[carId].Time;
			if (debounceTime_[carId] > LAP_DEBOUNCE_TIME_) 
			{
				LogMsg(5, carId.ToString() + ") HandleLapData");
				if (carId < this.raceTimer_.Length) {
					// Event 16 carries only the latest reading, and GetLapTime then yields the
					// whole lap including it, so these two calls must stay in this order.
					double t = GetSegmentTime(carId);
					LapData lapData = new LapData(carId + 1, CarLocation.Main, 0, new ScorpiusLocationContext(0, leftLane));
					this.EventCB_(this, new ProtocolEventArgs(16, t, lapData));

					t = GetLapTime(carId);

					LogMsg(5, "Generating lap for carId " + carId.ToString() + " with a time of " + t.ToString() + " seconds.");

					// Signal lap...
					this.EventCB_(this, new ProtocolEventArgs(1, t, lapData));

					LogMsg(5, "END Generating lap for carId " + carId.ToString() + " with a time of " + t.ToString() + " seconds.");
				}
				else {
					LogMsg(7, "CarId out of range (" + carId.ToString() + " >= " + this.raceTimer_.Length.ToString() + ")");
				}
			}
			else {
				LogMsg(5, "Dropping lap data that came in too fast for carID " + carId.ToString() + " (" + debounceTime_[carId].ToString() + ")");
			}
			debounceTime_[carId] = 0.0;
		}

		protected override void HandlePacket(byte[] data, int dataLength)
		{
			if (!IsConnected) {
				LogMsg(6, "Got cardata when not connected");
				return;
			}

			// The branches below raise EventCB_ without checking for null.
			if (EventCB_ == null) {
				LogMsg(6, "Dropping data...  Nobody home");
				return;
			}


			// In a car-data packet, byte 2 is the one-based car id, 3 the lapboard code, 4 the
			// throttle, 5 the pit lane and 6 the pit lapboard flag.
			if ((dataLength > 6) && (data[0] == DATA_RECEIVER_ID) && (data[1] == DATA_CAR_DATA))
			{
				// In the default unchecked context, an id byte of 0 becomes 255 here and fails the
				// range check.
				byte carId = (byte)(data[2] - 1);
				if (carId < this.throttleTimer_.Length)
				{
					double time = throttleTimer_[carId].Time;

					// Lapboard code 111 means unknown. Otherwise the high bit is removed, and
					// values above 31 lose 32 and clear leftLane. For example, 165 becomes 37 and
					// then lapboard 5 with leftLane false, while 128 decodes to 0 and counts as a
					// crossing.
					int lb = data[3];
					bool leftLane = true;
					if (lb == 111) {
						lb = PaceCarLocation.UNKNOWN_ID;
					} else {
						if (lb >= 128) {
							lb -= 128;
						}

						if (lb > 31) {
							lb -= 32;
							leftLane = false;
						}
					}

					if (lb == 0) {
						LogMsg(5, "Cardata simulating lap for " + carId.ToString());
						this.HandleLapData(carId, leftLane, true);
					}

					// An unknown lapboard leaves lastLbs_ unchanged, so a car last seen at 0 is
					// not counted again.
					if (lb != PaceCarLocation.UNKNOWN_ID) {
						this.lastLbs_[carId] = (byte)lb;
					}

					byte oldThrottle = data[4];
					byte throttle = oldThrottle;
					byte pitLane = data[5];

					bool isAPitLapboard = false;
					if (data[6] != 0) {
						isAPitLapboard = true;
					}

					// This lock is shared with HeartbeatCB. A total above the delay means event 17
					// was raised, so this packet raises 18 to resolve it, and every packet then
					// restarts the car's deslot total.
					lock (this.deslotTimes_) {
						if (this.deslotTimes_[carId] > deslotTimeDelay_) {
							LogMsg(5, "Deslot resolved for: " + carId.ToString());
							EventCB_(this, new ProtocolEventArgs(18, 0, carId));
						}
						LogMsg(1, "Resetting deslot time for " + carId.ToString());
						this.deslotTimes_[carId] = 0.0;
					}
					carDataReceived_[carId] = true;

					// When dynamic throttle is on, the dynamic connection's values replace the
					// packet's throttle and pit lane. If it has none for this car, the packet is
					// dropped after the lap and deslot handling above has already run.
					if (owner_.IsDynamicThrottle()) {
						ScorpiusDynamicThrottle conn = owner_.GetDynamicThrottleConnection();
						if (conn != null) {
							if (!conn.GetThrottleData(carId, out throttle, out pitLane)) {
								LogMsg(7, carId.ToString() + " received car data w/o getting throttle data first");
								return;
							}
						}
					}

					LogMsg(2, "carID: " + carId.ToString() + " is at LB: " + data[3].ToString() + " and translated to: " + lb.ToString()
								+ ", origThrottle: " + oldThrottle.ToString() + ", throttle: " + throttle.ToString() + ", and leftlane: " + leftLane.ToString());

					// The first nonzero throttle on a never-started timer starts that timer and is
					// reported as 0 for this packet only.
					if (!throttleTimer_[carId].IsStarted && !throttleTimer_[carId].IsPaused) {
						if (throttle != 0) {
							throttleTimer_[carId].Start();
							throttle = 0;
						}
					}


					PaceCarLaneData d = new PaceCarLaneData(carId, lb, leftLane, throttle, oldThrottle, isAPitLapboard, time, pitLane > 0);
					EventCB_(this, new ProtocolEventArgs(ScorpiusCarDataConnection.SCORPIUS_CAR_DATA_, time, d));
				}
				else
				{
					LogMsg(7, "Throttle data for CarId is out of range (" + carId.ToString() + " > " + throttleTimer_.Length.ToString() + ")");
				}
			}
			else if (dataLength > 2 && data[0] == DATA_LAP_BEGIN)
			{
				byte carId = (byte)(data[2] - 1);
				LogMsg(5, "Lap Data Received (" + carId.ToString() + ")");
				HandleLapData(carId, false, false);
			}
			else if ((dataLength >= 10) && data[0] == DATA_NAME_DATA)
			{
				byte[] c = new byte[8];
				for (int idx = 0; idx < 8; idx++){
					c[idx] = data[idx + 2];
				}

				byte carId = (byte)(data[1] - 1);
				string name = "";
				for (int idx = 0; idx < c.Length && c[idx] != 0; idx++){
					name += ((char)c[idx]).ToString();
				}

				ScorpiusNameData d = new ScorpiusNameData(carId, name);
				EventCB_(this, new ProtocolEventArgs(12, 0, d));
			}
			else
			{
				LogMsg(7, "Unknown packet <unhandled>");
			}

		}

		protected override void HandleOpen(bool success)
		{
			if (EventCB_ != null) {
				if (success) {
					EventCB_(this, new ProtocolEventArgs(SCORPIUS_OPEN_DATA_, 0, this));
				} else {
					this.EventCB_(this, new ProtocolEventArgs(5, 0, this));
				}
			}
		}

		/// <summary>
		/// Each tick adds the deslot timer's reading to every car heard from. When a car's total
		/// passes deslotTimeDelay_, event 17 is raised once and that car stops aging until its next
		/// packet.
		/// </summary>
		private void HeartbeatCB(object source, EventArgs e)
		{
			heartbeatTimer_.Stop();
			heartbeatTimer_.Start();
			double elapsedTime = deslotTimer_.Time;
			lock (this.deslotTimes_) {
				for (byte idx = 0; idx < this.deslotTimes_.Length; idx++) {
					if (carDataReceived_[idx]) {
						deslotTimes_[idx] += elapsedTime;

						if (this.deslotTimes_[idx] > deslotTimeDelay_) {
							LogMsg(5, "Deslot for: " + idx.ToString() + "[" + this.deslotTimes_[idx].ToString() + " > " + deslotTimeDelay_.ToString() + "]");
							EventCB_(this, new ProtocolEventArgs(17, 0, idx));
							carDataReceived_[idx] = false;
						}
					}
				}
			}
		}
	}
}
