namespace RaceCoordinator
{
public interface IScorpiusThrottleHandler
   {
   ScorpiusDynamicThrottle GetDynamicThrottleConnection();
   void GetModifiedThrottleData(ScorpiusThrottleData originalData, out byte throttle, out byte brake, out byte callbutton);
   bool HandleRecordingThrottleData(int lane, PaceCarRecordedData recordedData); //called when status data comes back from netscorpius
   bool IsRecording(); //called as a short cut for throttle data
   bool IsDynamicThrottle(); //called by run heat for notification purpose only
   };
} //namespace
