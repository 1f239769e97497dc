/*
 * Stands in for timing hardware by hosting an IPCService endpoint over HTTP and turning lap, pit
 * and call-button requests into FakeTrakmate output for DataReceived_ subscribers. A single
 * instance is built lazily through Nested. Open must be called to start the host, the RaceTimer
 * and the periodic heartbeat that reports elapsed seconds. While a lane is in the pits, its refuel
 * timer fires repeated laps for that lane until PitExit stops it.
 */
using Multimedia;
using System;
using System.Windows;
using System.Windows.Threading;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace RaceCoordinator {
    [ServiceContract]
    public class IPCConnection : IConnection, IDisposable{
        bool isDisposed_;
        ServiceHost host_;
        Timer heartbeatTimer_;
        Timer[] refuelTimers_;
        FakeTrakmate trakmate_;
        RaceTimer swTimer_;

        /// <summary>
        /// One periodic refuel timer is created per lane, with a Period of 100 and a Resolution of
        /// 2. The Tick handlers are wired by index for lanes 0 to 7. The heartbeat timer uses a
        /// Period of 200 and is not started until Open succeeds.
        /// </summary>
        private IPCConnection() {
            trakmate_ = new FakeTrakmate();
            swTimer_ = new RaceTimer();
            refuelTimers_ = new Timer[FakeTrakmate.MAX_LANES_];
            for (int i = 0; i < FakeTrakmate.MAX_LANES_; i++) {
                refuelTimers_[i] = new Timer();
                refuelTimers_[i].Period = 100;
                refuelTimers_[i].Resolution = 2;
                refuelTimers_[i].Mode = TimerMode.Periodic;
            }
            refuelTimers_[0].Tick += new EventHandler(RefuelCB0);
            refuelTimers_[1].Tick += new EventHandler(RefuelCB1);
            refuelTimers_[2].Tick += new EventHandler(RefuelCB2);
            refuelTimers_[3].Tick += new EventHandler(RefuelCB3);
            refuelTimers_[4].Tick += new EventHandler(RefuelCB4);
            refuelTimers_[5].Tick += new EventHandler(RefuelCB5);
            refuelTimers_[6].Tick += new EventHandler(RefuelCB6);
            refuelTimers_[7].Tick += new EventHandler(RefuelCB7);
            heartbeatTimer_ = new Timer();
            heartbeatTimer_.Period = 200;
            heartbeatTimer_.Resolution = 0;
            heartbeatTimer_.Mode = TimerMode.Periodic;
            heartbeatTimer_.Tick += new EventHandler(HeartbeatCB);
        }

        ~IPCConnection() {
            // Finalizer calls Dispose with false
            //
            Dispose(false);
        }

        /// <summary>
        /// The instance is created on the first read of Instance. The runtime runs type
        /// initialization once, so every caller shares that one object.
        /// </summary>
        class Nested {
            //Explicit static constructor to tell C# compiler not to mark type as beforefieldinit
            static Nested() { }
            internal static readonly IPCConnection instance = new IPCConnection();         
        }
        /// <summary>Singleton implementation</summary>
        /// <returns>Returns IPCConnection - singleton object</returns>
        public static IPCConnection Instance {
            get {
                return Nested.instance;
            }
        }

        /// <summary>
        /// The current subscribers are handed to FakeTrakmate on every lap, heartbeat and
        /// call-button event. Dispose clears them.
        /// </summary>
        public event DataReceivedEventHandler DataReceived_;

        /// <summary>
        /// A heartbeat is sent at once, then the timer is restarted, so the next periodic heartbeat
        /// comes a full period after this one instead of shortly after.
        /// </summary>
        private void SendTimeUpdate() {
            HeartbeatCB(null, null);
            heartbeatTimer_.Stop();
            heartbeatTimer_.Start();
        }

        public void Lap(int lane) {
            // The elapsed-time update goes out before the lap, so receivers get a current time
            // ahead of the lap event.
            SendTimeUpdate();
            trakmate_.Lap(lane, DataReceived_);
        }

        public void PitEnter(int lane) {
            // Lanes outside the timer array are ignored. Starting a lane that is already running
            // just keeps its laps coming.
            if ((lane >= 0) && (refuelTimers_.Length > lane)) {
                refuelTimers_[lane].Start();
            }
        }

        public void PitExit(int lane) {
            if ((lane >= 0) && (refuelTimers_.Length > lane)) {
                refuelTimers_[lane].Stop();
            }
        }

        public void Callbutton() {
            trakmate_.Callbutton(DataReceived_);
        }

        /// <summary>
        /// The host listens on localhost port 8080, serves metadata over HTTP GET and exposes a MEX
        /// endpoint. The timers are started only after the host opens. Any exception makes the
        /// method return false.
        /// </summary>
        public bool Open() {
            bool ok = true;
            try {
                Type serviceType = typeof(IPCService);
                host_ = new ServiceHost(serviceType, new Uri("http://localhost:8080/"));
                ServiceMetadataBehavior smd = new ServiceMetadataBehavior();
                smd.HttpGetEnabled = true;
                host_.Description.Behaviors.Add(smd);
                host_.AddServiceEndpoint(serviceType, new BasicHttpBinding(), "WebcamService");
                host_.AddServiceEndpoint(typeof(IMetadataExchange), new BasicHttpBinding(), "MEX");
                host_.Open();
                swTimer_.Start();
                heartbeatTimer_.Start();
            } catch {
                ok = false;
            }
            return ok;
        }

        public void Start() {
        }

        public void Stop() {
        }

        public void Pause() {
        }

        public bool SendData(byte[] data) {
            return true;
        }

        public bool SendData(byte[] data, int length) {
            return true;
        }

        #region IDisposable Members

        public void Dispose() {
            // Dispose of the managed and unmanaged resources
            Dispose(true);

            // Tell the garbage collector that the object doesn't require any
            // cleanup when collected
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The host is closed only on an explicit Dispose. Close errors are swallowed, including
        /// the case where Open never created a host. The flag is set on every path, so later calls
        /// do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            // Explicit cleanup is safe (disposing param true) only when no circular references
            //
            // If disposing equals true, dispose all managed 
            // and unmanaged resources.
            if (!this.isDisposed_) {
                if (disposing) {
                    // Explicitly set root references to null to expressly tell the GarbageCollector 
                    // that the resources have been disposed of and its ok to release the memory 
                    // allocated for them.
                    try {
                        host_.Close();
                        host_ = null;
                    } catch { }
                    heartbeatTimer_.Stop();
                    foreach (Timer t in refuelTimers_) {
                        t.Stop();
                    }
                    DataReceived_ = null;
                }
            }
            isDisposed_ = true;
        }

        #endregion // IDisposable Members
        
        /// <summary>
        /// Each callback reports a lap for its fixed lane, passing the subscribers present when the
        /// timer ticks.
        /// </summary>
        private void RefuelCB0(Object sender, EventArgs e) { trakmate_.Lap(0, DataReceived_); }
        private void RefuelCB1(Object sender, EventArgs e) { trakmate_.Lap(1, DataReceived_); }
        private void RefuelCB2(Object sender, EventArgs e) { trakmate_.Lap(2, DataReceived_); }
        private void RefuelCB3(Object sender, EventArgs e) { trakmate_.Lap(3, DataReceived_); }
        private void RefuelCB4(Object sender, EventArgs e) { trakmate_.Lap(4, DataReceived_); }
        private void RefuelCB5(Object sender, EventArgs e) { trakmate_.Lap(5, DataReceived_); }
        private void RefuelCB6(Object sender, EventArgs e) { trakmate_.Lap(6, DataReceived_); }
        private void RefuelCB7(Object sender, EventArgs e) { trakmate_.Lap(7, DataReceived_); }

        /// <summary>
        /// Reached from the periodic timer and directly from SendTimeUpdate with null arguments.
        /// The arguments are unused.
        /// </summary>
        private void HeartbeatCB(Object sender, EventArgs e) {
            double sec = swTimer_.Time;

            trakmate_.HeartBeat(DataReceived_, sec);
        }
    }
}
