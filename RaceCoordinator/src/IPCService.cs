/*
 * The web-cam track interface: an outside lap detector (a web-cam program) reports laps, pit
 * entries and exits and the call button to the WebcamService endpoint IPCConnection hosts, e.g.
 * http://localhost:8080/WebcamService/Lap?lane=0. Each request reaches the one IPCConnection,
 * which turns it into Trakmate frames for the TrakmateProtocol that TrackModel puts on it.
 */
using System.ServiceModel;

namespace RaceCoordinator
{
    /// <summary>
    /// A track's web-cam interface; it has no settings of its own.
    /// </summary>
    public class WebCamConfig
    {
    }

    /// <summary>
    /// Lanes are zero-based.
    /// </summary>
    [ServiceContract]
    public class IPCService
    {
        [OperationContract]
        public void Lap(int lane)
        {
            IPCConnection.Instance.Lap(lane);
        }

        [OperationContract]
        public void PitEnter(int lane)
        {
            IPCConnection.Instance.PitEnter(lane);
        }

        [OperationContract]
        public void PitExit(int lane)
        {
            IPCConnection.Instance.PitExit(lane);
        }

        [OperationContract]
        public void Callbutton()
        {
            IPCConnection.Instance.Callbutton();
        }
    }
}
