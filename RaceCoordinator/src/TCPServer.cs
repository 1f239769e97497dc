/*
 * Runs an optional TCP listener on a background thread and pushes race data to every connected
 * socket as ASCII text. The constructor calls Open, which reads the enable flag, address and port
 * from settings and starts ConnectionThread, and that thread polls for connections until Close
 * clears isRunning_. Each accepted socket goes into clients_ and is sent the current race's
 * drivers, track, heat and state. The public Send methods build text with NETDataBuilder and route
 * it through Send, which holds the clients_ lock; a socket whose send throws is dropped from the
 * list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RaceCoordinator
{
    public class TCPServer : IDisposable
    {
        Logger                      log_;
        System.Windows.Threading.Dispatcher
                                    uiDispatcher_;
        Settings                    settings_;
        bool                        isDisposed_;
        bool                        isRunning_;
        TcpListener                 listener_;
        Thread                      listenerThread_;
        Race                        race_;

        /// <summary>
        /// Returns the first IPv4 address listed for this host's name, or null when the host has
        /// none.
        /// </summary>
        public static IPAddress GetIpAddress()
        {
            IPHostEntry host;
            host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip;
                }
            }
            return null;
        }

        /// <summary>
        /// Connected sockets in accept order, guarded by locking the list itself; Send and SendTo
        /// address clients by index, so a removal shifts every later index down by one.
        /// </summary>
        private List<Socket> clients_ = new List<Socket>();

        /// <summary>
        /// The server the program built last; models push their changes through it.
        /// </summary>
        public static TCPServer INSTANCE { get; private set; }

        public TCPServer(System.Windows.Threading.Dispatcher dispatcher,
                         Settings settings)
        {
            log_       = Logger.GetInstance();
            uiDispatcher_ = dispatcher;
            settings_  = settings;
            INSTANCE   = this;
            // The listener starts inside the constructor, so settings must already hold the
            // TCPServer keys when the object is built.
            Open();
        }

        ~TCPServer()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Close runs only on an explicit Dispose and never from the finalizer; once
            // isDisposed_ is set, later calls do nothing.
            if (!isDisposed_)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    // Dispose managed resources.
                    Close();
                }
            
                // Note disposing has been done.
            }
            isDisposed_ = true;
        }

        private void LogMsg(int level, String msg)
        {
            log_.LogMsg(level, "TCPServer", msg);
        }

        public Boolean Open()
        {
            // Calling Open on a running server first stops the old thread and drops its clients,
            // so Open can apply changed settings.
            if (listenerThread_ != null)
            {
                Close();
            }
            // When the setting is off, nothing is started and Open returns true, so false only
            // means that setup threw.
            Boolean tcpServerEnabled = settings_.GetBool("TCPServerEnabled");
            if (tcpServerEnabled)
            {
                try
                {
                    String   tcpServerAddress = settings_.GetString("TCPServerAddress");
                    Int32    tcpServerPort = settings_.GetInt("TCPServerPort");

                    // An address that does not parse, a port out of range or a port already in use
                    // throws here; the catch logs it and Open returns false without starting the thread.
                    listener_ = new TcpListener(
                            IPAddress.Parse(tcpServerAddress),
                            tcpServerPort);
                    listener_.Start();

                    LogMsg(5,
                           "The server is running at port on " + tcpServerAddress + ":" +
                           tcpServerPort);
                    LogMsg(5,
                           "The local End point is :" + listener_.LocalEndpoint);
            
                    // Set before the thread starts so the accept loop does not exit at once.
                    isRunning_ = true;

                    listenerThread_ = new Thread(ConnectionThread);
                    listenerThread_.Start(this);
                    return true;
                }
                catch (Exception e)
                {
                    LogMsg(7,
                            "Open Exception: " + e.StackTrace);
                }
                return false;
            }
            else
            {
                return true;
            }
        }

        public void Close()
        {
            if (listenerThread_ != null)
            {
                isRunning_ = false;
                // The accept loop checks isRunning_ about once a second, so the join returns once
                // it has left and stopped the listener (Thread.Abort is not supported on .NET).
                listenerThread_.Join();
                listenerThread_ = null;
                foreach (var client in clients_)
                {
                    client.Close();
                }
                clients_.Clear();
            }
        }

        /// <summary>
        /// Polls Pending instead of blocking in AcceptSocket so it can see isRunning_ turn false;
        /// when nothing is waiting it sleeps a second, which bounds both shutdown delay and connect
        /// delay.
        /// </summary>
        private void ConnectionThread(Object parameters)
        {
            LogMsg(5,"Connection Thread Started");
            while (isRunning_)
            {
                if (listener_.Pending())
                {
                    Socket socket = listener_.AcceptSocket();
                    if (socket != null)
                    {
                        LogMsg(5,
                              "Connection accepted from " + socket.RemoteEndPoint);

                        lock (clients_)
                        {
                            clients_.Add(socket);
                            // The new socket is last in the list, so Count - 1 is its index; Send
                            // locks clients_ again, which works because a thread may re-enter a
                            // monitor it already holds.
                            SendConnectionData(clients_.Count - 1);
                        }
                    }
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
            LogMsg(5,"Connection Thread Exiting");
            listener_.Stop();
            listener_ = null;
        }

        /// <summary>
        /// Called only from Send, under the clients_ lock; a failed send removes that socket from
        /// the list.
        /// </summary>
        private void SendTo(int clientIdx, String data)
        {
            Socket socket = null;
            try
            {
                socket = clients_[clientIdx];
                // ASCIIEncoding turns any character above 127 into '?'.
                ASCIIEncoding asen = new ASCIIEncoding();
                socket.Send(asen.GetBytes(data));
            }
            catch (System.Exception e)
            {
                LogMsg(6,
                       "Send client exception: " + e.StackTrace);
                // Removed by reference: after a removal, a later send to the same index finds no
                // socket and removes nothing.
                clients_.Remove(socket);
            }
        }

        private void Send(int clientIdx, String data)
        {
            lock (clients_)
            {
                // A negative clientIdx sends to every client; any other value sends to that one
                // index.
                if (clientIdx < 0)
                {
                    // Walking backward means removing index idx shifts only entries already sent
                    // to, so each remaining client gets the message once.
                    for (Int32 idx = clients_.Count - 1; idx >= 0; --idx)
                    {
                        SendTo(idx, data);
                    }
                }
                else
                {
                    SendTo(clientIdx, data);
                }
            }
        }

        public void SendHeatChanged(Int32 heatNumber, Int32 heatCount, HeatModel heat)
        {
            String    msg = NETDataBuilder.GetNewHeatMessage(heatNumber, heatCount, heat);
            Send(-1, msg);
        }

        public void SendHeatStateChanged(Race.RaceState state, Double raceTime, Int32 countdown)
        {
            String msg = NETDataBuilder.GetHeatStateChangedMessage(state, raceTime, countdown);
            Send(-1, msg);
        }

        public void SetRace(Race race)
        {
            // Only a different race object triggers a resend, and -1 pushes the full race data to
            // every connected client.
            if (race_ != race)
            {
                race_ = race;
                SendConnectionData(-1);
            }
        }

        private void SendConnectionData(Int32 clientIdx)
        {
            // With no race set, new clients receive nothing until SetRace supplies one.
            if (race_ != null)
            {
                String msg = NETDataBuilder.GetDrivers(race_.Config.Drivers);
                Send(clientIdx, msg);

                String trackMsg = NETDataBuilder.GetTrackMessage(race_.Config.Track);
                Send(clientIdx, trackMsg);

                // HeatNumber is passed plus one, so a race at HeatNumber 0 with three heats
                // reports heat 1 of 3.
                SendHeatChanged(race_.HeatNumber + 1,
                                race_.Config.Heats.Count,
                                race_.Heat);

                SendHeatStateChanged(race_.CurrentRaceState,
                                     race_.RaceTime,
                                     race_.CountDown);
            }
        }

        /// <summary>
        /// Tells every client that one property of a model changed, as a JSON line
        /// {"ObjectId":id,"Property":name,"Value":value}.
        /// </summary>
        public void Send(ModelBase model, String propertyName)
        {
            if (clients_.Count > 0)
            {
                System.Reflection.PropertyInfo info = model.GetType().GetProperty(propertyName);
                Dictionary<String, Object> msg = new Dictionary<String, Object>();
                msg["ObjectId"] = model.ObjectId;
                msg["Property"] = propertyName;
                msg["Value"] = (info == null) ? null : info.GetValue(model, null);
                Send(-1, Newtonsoft.Json.JsonConvert.SerializeObject(msg, new Newtonsoft.Json.JsonSerializerSettings { ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore }) + "\n");
            }
        }

        public void SendLap(Int32 lane, Double time)
        {
            String msg = NETDataBuilder.GetLapMessage(lane, time);
            Send(-1, msg);
        }
    }
}
