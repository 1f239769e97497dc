/*
 * Declares two contracts. ICommunicationProtocol covers timing, lane power, lamps, throttle and
 * brake, and reporting race state to track hardware. IConnection sends and receives raw bytes. A
 * protocol reports back through its EventCB_ event, whose handlers return a double. A connection
 * surfaces incoming bytes through its DataReceived_ event.
 */
using System;
using System.Collections.Generic;

namespace RaceCoordinator
{

#region ICommunication
public interface ICommunicationProtocol : IDisposable
   {
   bool Open();
   void StartTimer(List<LocationData> locationData, 
                   List<PaceCarData> ghostData, 
                   bool startBehind);
   /// <summary>
   /// StopTimer and PauseTimer both hand back an array of double lists rather than a single value.
   /// </summary>
   List<double>[] StopTimer();
   bool HasPerLaneRelays();
   void PowerOn(int lane, bool force);
   void PowerOff(int lane, bool force);
   List<double>[] PauseTimer();
   bool Heartbeat();
   bool CanManualStart();
   bool CanManualPause();
   bool CanManualRestart();
   
   void SetOffLamp(int index, bool on);
   void SetStagingLamp(int index, bool on);
   void SetGoLamp(int index, bool on);
   void SetControllers(bool[] scorpiusControllers);
   /// <summary>
   /// One overload takes an array of percentages for several lanes at once; the other sets a single
   /// lane.
   /// </summary>
   void SetThrottlePCT(double[] pcts);
   void SetThrottlePCT(int lane, double pct);
   void ForceThrottlePCT(int lane, double pct, int laneChange);
   void SetBrakePCT(int lane, double pct);
   void SetIndicator(int lane, double pct, int flashType);
   void SetLapSensor(int lane, LapSensorState state);
   bool HasPitBay();
   bool CanIDCar();
   void SetCarID(int id);
   bool HasDynamicThrottle();
   string SaveDynamicGhostData(string path);
   void SetPaceCarPitData(int lane, PaceCarPitData data);
   int GetPaceCarPrevPitSegmentId();
   int GetPaceCarPitRowSegmentId();
   event ProtocolEventHandler EventCB_;
   void SetRaceLeader(int lane);
   void SetRaceState(Race.RaceState state, int seconds, RaceStateData rsd);
   void SetHeatTime(int time, int endTime);
   void SetRefueling(int lane, bool isRefueling);
   void SetFuelLevel(int lane, double level, double capacity, bool refueling);
   void SetHeatStandings(List<Nullable<int>> standings, List<Nullable<int>> lapCounts);
   void SetDeslotCount(int lane, int deslots, int maxDeslots);
   void SetLapPerformance(int lane, int recordPerf, int heatPerf, int selfPerf, bool bestLap, bool bestHeatLap);
   }
   
/// <summary>
/// Values passed to SetLapSensor to tell a lane's sensor which kind of event occurred.
/// </summary>
public enum LapSensorState
   {
   Lap,
   DriftLap,
   ReactionTime,
   Breakout,
   MinLap,
   Penalty,
   HeatOver,
   OutOfFuel,
   DQ,
   FalseStart
   };
// the call back function to pass race data to the server raceCallbackHandler
public delegate double ProtocolEventHandler(object o, ProtocolEventArgs e);
#endregion

#region IConnection
/// <summary>
/// Signature that handlers of IConnection.DataReceived_ must match.
/// </summary>
public delegate void DataReceivedEventHandler(object o, DataReceivedEventArgs e);
/// <summary>
/// Open and SendData report success as a bool, while Start, Stop and Pause return nothing.
/// </summary>
public interface IConnection : IDisposable
   {
   bool Open();
   void Start();
   void Stop();
   void Pause();
   bool SendData(byte[] data);
   bool SendData(byte[] data, int length);
   event DataReceivedEventHandler DataReceived_;
   }
#endregion

} //namespace
