/*
 * The framing the line-based serial boards (Arduino, SSD, Carrera) share: every message either
 * way is one ASCII line, a command letter followed by comma separated numbers and ended by a line
 * feed, e.g. "L2" (lane 2 crossed its lap sensor) or "P1" (power on). Bytes gather across reads
 * until the line feed, for each connection on its own (a protocol may listen to a second board);
 * HandleLine gets the letter and the numbers of a complete line and a line that is empty or whose
 * numbers do not parse is logged and dropped. Events reach EventCB_ on the UI dispatcher, like
 * every other protocol's; lap times are the time since the lane's previous lap (or since
 * StartTimer), segment times the time since the lane's previous lap or segment crossing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Threading;

namespace RaceCoordinator
{
    public abstract class LineProtocol : DefaultCommunicationProtocol
    {
        private delegate void LineProtocolThreadDelegate(ProtocolEventArgs args);

        protected readonly Logger log_ = Logger.GetInstance();
        protected readonly string owner_;
        protected readonly Dispatcher uiDispatcher_;
        protected readonly IConnection connection_;
        protected readonly RaceTimer[] raceTimer_;
        private readonly RaceTimer[] segmentTimer_;
        private readonly Dictionary<object, StringBuilder> lines_ = new Dictionary<object, StringBuilder>();
        private bool isDisposed_;

        public override event ProtocolEventHandler EventCB_;

        protected LineProtocol(string owner, Dispatcher uiDispatcher, IConnection connection, int maxLanes, bool allowGhosts, bool recording)
            : base(Math.Max(maxLanes, 1), allowGhosts, recording, new Dictionary<int, int>())
        {
            owner_ = owner;
            uiDispatcher_ = uiDispatcher;
            connection_ = connection;
            raceTimer_ = new RaceTimer[Math.Max(maxLanes, 1)];
            segmentTimer_ = new RaceTimer[raceTimer_.Length];
            for (int i = 0; i < raceTimer_.Length; i++)
            {
                raceTimer_[i] = new RaceTimer();
                segmentTimer_[i] = new RaceTimer();
            }
            if (connection_ != null)
            {
                connection_.DataReceived_ += DataReceived;
            }
        }

        protected void LogMsg(int level, string msg)
        {
            log_.LogMsg(level, owner_, msg);
        }

        public override void Dispose()
        {
            if (!isDisposed_)
            {
                isDisposed_ = true;
                base.Dispose();
                if (connection_ != null)
                {
                    connection_.DataReceived_ -= DataReceived;
                    connection_.Dispose();
                }
            }
        }

        public override bool Open()
        {
            return connection_ != null && connection_.Open();
        }

        public override void StartTimer(List<LocationData> locationData, List<PaceCarData> ghostData, bool startBehind)
        {
            lock (raceTimer_)
            {
                for (int i = 0; i < raceTimer_.Length; i++)
                {
                    raceTimer_[i].Start();
                    segmentTimer_[i].Start();
                }
            }
            base.StartTimer(locationData, ghostData, startBehind);
        }

        public override List<double>[] StopTimer()
        {
            return ReadTimers(false);
        }

        public override List<double>[] PauseTimer()
        {
            return ReadTimers(true);
        }

        /// <summary>
        /// Each lane's time since its last lap in the Lap list, as the other protocols return it.
        /// </summary>
        private List<double>[] ReadTimers(bool pause)
        {
            List<double>[] times = pause ? base.PauseTimer() : base.StopTimer();
            times[(int)EventClass.Lap].Clear();
            lock (raceTimer_)
            {
                for (int i = 0; i < raceTimer_.Length; i++)
                {
                    times[(int)EventClass.Lap].Add(raceTimer_[i].Time);
                    if (pause)
                    {
                        raceTimer_[i].Pause();
                        segmentTimer_[i].Pause();
                    }
                    else
                    {
                        raceTimer_[i].Stop();
                        segmentTimer_[i].Stop();
                    }
                }
            }
            return times;
        }

        /// <summary>
        /// Sends one line: the letter, then the values separated by commas.
        /// </summary>
        protected bool Send(char command, params int[] values)
        {
            return Send(connection_, command, values);
        }

        protected bool Send(IConnection connection, char command, params int[] values)
        {
            string line = command + String.Join(",", values) + "\n";
            return connection != null && connection.SendData(Encoding.ASCII.GetBytes(line));
        }

        protected void DataReceived(object sender, DataReceivedEventArgs e)
        {
            StringBuilder buffer;
            lock (lines_)
            {
                if (!lines_.TryGetValue(sender, out buffer))
                {
                    lines_[sender] = buffer = new StringBuilder();
                }
            }
            for (int i = 0; i < e.length_; i++)
            {
                char c = (char)e.dataBuffer_[i];
                if (c == '\n')
                {
                    string line = buffer.ToString().Trim();
                    buffer.Clear();
                    ParseLine(line);
                }
                else
                {
                    buffer.Append(c);
                }
            }
        }

        private void ParseLine(string line)
        {
            if (line.Length == 0 || !Char.IsLetter(line[0]))
            {
                LogMsg(7, "Dropping malformed line: " + line);
                return;
            }
            string[] fields = line.Substring(1).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            int[] values = new int[fields.Length];
            for (int i = 0; i < fields.Length; i++)
            {
                if (!Int32.TryParse(fields[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i]))
                {
                    LogMsg(7, "Dropping malformed line: " + line);
                    return;
                }
            }
            HandleLine(line[0], values);
        }

        protected abstract void HandleLine(char command, int[] values);

        /// <summary>
        /// A lap on a one-based lane; lanes the track does not have are dropped.
        /// </summary>
        protected void PostLap(int lane)
        {
            if (lane < 1 || lane > raceTimer_.Length)
            {
                LogMsg(7, "Lap for unknown lane " + lane);
                return;
            }
            double time;
            lock (raceTimer_)
            {
                time = raceTimer_[lane - 1].Time;
                _ = segmentTimer_[lane - 1].Time; // reading restarts it: a lap starts the lane's next segment
            }
            Post(new ProtocolEventArgs((int)DataType.LAP, time, new LapData(lane, CarLocation.Main, 0, null)));
        }

        /// <summary>
        /// A segment crossing on a one-based lane; segment is the sensor's id, as the LapData's segment.
        /// </summary>
        protected void PostSegment(int lane, int segment)
        {
            if (lane < 1 || lane > segmentTimer_.Length)
            {
                LogMsg(7, "Segment for unknown lane " + lane);
                return;
            }
            double time;
            lock (raceTimer_)
            {
                time = segmentTimer_[lane - 1].Time;
            }
            Post(new ProtocolEventArgs((int)DataType.SEGMENT_LAP, time, new LapData(lane, CarLocation.Main, segment, null)));
        }

        protected void Post(ProtocolEventArgs args)
        {
            if (uiDispatcher_ != null)
            {
                uiDispatcher_.BeginInvoke(new LineProtocolThreadDelegate(MainThreadDataReceived), args);
            }
            else
            {
                MainThreadDataReceived(args);
            }
        }

        /// <summary>
        /// For a lap the race answers with a fuel time; a positive one is sent back as a CAR event
        /// for the same lane, as the other lap counters do.
        /// </summary>
        private void MainThreadDataReceived(ProtocolEventArgs args)
        {
            if (EventCB_ == null)
            {
                return;
            }
            double fuelTime = EventCB_(this, args);
            if (args.type_ == (int)DataType.LAP && fuelTime > 0.0)
            {
                LapData ld = args.context_ as LapData;
                CarData cd = new CarData(ld.id_, CarLocation.Main, -1, CarLocation.Main, false, fuelTime, 1.0, 1.0, null);
                EventCB_(this, new ProtocolEventArgs((int)DataType.CAR, 0.0, cd));
            }
        }
    }
}
