/*
 * Scalextric Sport Digital powerbase over the LineProtocol framing (see LineProtocol.cs):
 *   board -> host: "H" heartbeat, "L<car>" a car crossed the finish line, "B" a handset call
 *                  (the button SSDConfig.CB* maps) was pressed, "N<level>" the powerbase's
 *                  interference reading (shown by ManageSSD)
 *   host -> board: "P<on>" track power, "T<car>,<throttle %>,<brake %>" throttle limits
 * Cars are numbered 1 to 6 like lanes.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows.Threading;

namespace RaceCoordinator
{
    public class SSDProtocol : LineProtocol
    {
        public const int MAX_CARS = 6;
        private const double HEARTBEAT_TIMEOUT_S = 5.0;

        private readonly SSDConfig config_;
        private DateTime lastHeartbeat_ = DateTime.MinValue;

        public SSDProtocol(Dispatcher uiDispatcher, SSDConfig config)
            : this(uiDispatcher, config, new SerialConnection(config.COMPort, 19200, Parity.None, 8, StopBits.One, null))
        {
        }

        public SSDProtocol(Dispatcher uiDispatcher, SSDConfig config, IConnection connection)
            : base("SSD", uiDispatcher, connection, MAX_CARS, false, false)
        {
            config_ = config;
        }

        public override bool Heartbeat()
        {
            return (DateTime.UtcNow - lastHeartbeat_).TotalSeconds < HEARTBEAT_TIMEOUT_S;
        }

        public override bool HasDynamicThrottle()
        {
            return true;
        }

        public override void PowerOn(int lane, bool force)
        {
            // The powerbase has one relay: only the master (lane -1) switches it
            if (lane < 0)
            {
                Send('P', 1);
            }
        }

        public override void PowerOff(int lane, bool force)
        {
            if (lane < 0)
            {
                Send('P', 0);
            }
        }

        public override void SetThrottlePCT(int lane, double pct)
        {
            Send('T', lane, (int)(pct * 100.0), 0);
        }

        public override void SetThrottlePCT(double[] pcts)
        {
            for (int i = 0; i < pcts.Length; i++)
            {
                SetThrottlePCT(i + 1, pcts[i]);
            }
        }

        public override void SetBrakePCT(int lane, double pct)
        {
            Send('T', lane, 100, (int)(pct * 100.0));
        }

        protected override void HandleLine(char command, int[] values)
        {
            switch (command)
            {
                case 'H':
                    lastHeartbeat_ = DateTime.UtcNow;
                    Post(new ProtocolEventArgs((int)DataType.HEARTBEAT, 0.0, null));
                    break;
                case 'L':
                    if (values.Length == 1)
                    {
                        PostLap(values[0]);
                    }
                    break;
                case 'B':
                    Post(new ProtocolEventArgs((int)DataType.CALL, 0.0, null));
                    break;
                case 'N':
                    if (values.Length == 1)
                    {
                        Post(new ProtocolEventArgs((int)DataType.INTERFERENCE, 0.0, values[0]));
                    }
                    break;
                default:
                    LogMsg(7, "Unknown command " + command);
                    break;
            }
        }
    }
}
