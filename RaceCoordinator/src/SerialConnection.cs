/*
 * Wraps a serial port that talks to race timing hardware and forwards incoming bytes to
 * subscribers of DataReceived_. Open creates and opens the port lazily and attaches the receive
 * handler. SendData writes through a shared 2048-byte buffer under a lock. Dispose sends the
 * optional disconnect bytes while the port is still open, then releases the port and drops all
 * listeners.
 */
using System;
using System.IO.Ports;

namespace RaceCoordinator
{
    public class SerialConnection : IConnection, IDisposable
    {
        private Logger log_ = Logger.GetInstance();
        private bool isDisposed_;
        private string portName_;
        private SerialPort serialPort_;
        private int baudRate_;
        private Parity parity_;
        private StopBits stopBits_;
        /// <summary>
        /// Offset into sendBuffer_ where the next outgoing copy starts; it is reset to zero
        /// whenever the copy would reach the buffer's end.
        /// </summary>
        private int bufferOffset_;
        private byte[] sendBuffer_;
        private byte[] readBuffer_;
        /// <summary>
        /// Bytes sent to the hardware on dispose; null means nothing is sent.
        /// </summary>
        private byte[] disposeBuffer_;

        /// <summary>
        /// Listeners get the byte count and the shared read buffer, which the next receive event
        /// overwrites.
        /// </summary>
        public event DataReceivedEventHandler DataReceived_;

        public SerialConnection(string portName, int baudRate, Parity parity,
            int dataBits, StopBits stopBits, byte[] disposeBuffer)
        {
            portName_ = portName;
            baudRate_ = baudRate;
            parity_ = parity;
            stopBits_ = stopBits;
            bufferOffset_ = 0;
            sendBuffer_ = new byte[2048];
            readBuffer_ = new byte[2048];
            disposeBuffer_ = disposeBuffer;
        }

        /// <summary>
        /// A baud rate of -1 makes Open take the default-settings path, so only the port name is
        /// applied.
        /// </summary>
        public SerialConnection(string portName)
            : this(portName, -1, Parity.None, 0, StopBits.None, null)
        {
        }

        ~SerialConnection()
        {
            // Dispose(false) does not branch on the flag, so finalization still sends the
            // disconnect bytes and disposes the port.
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            LogMsg(5, "Dispose: " + isDisposed_);
            if (!isDisposed_)
            {
                // The flag is set before any work, so a second call, or a call from the finalizer,
                // does nothing.
                isDisposed_ = true;

                // Send the board serial disconnect when disposing here. Handy way of ensuring this
                // message gets sent.

                if (disposeBuffer_ != null)
                {
                    // This must run before the port is disposed below, or the write has no open
                    // port to go through.
                    SendData(disposeBuffer_);
                }

                if (serialPort_ != null)
                {
                    try
                    {
                        LogMsg(5, "Dispose Serial Port");
                        serialPort_.Dispose();
                    }
                    catch
                    {
                        // What can you do...
                    }
                    serialPort_ = null;
                }

                // Clearing the event detaches every listener, so nothing is called after dispose.
                DataReceived_ = null;
            }
        }

        void LogMsg(int level, string msg)
        {
            log_.LogMsg(level, "SerialConnection [" + portName_ + "]", msg);
        }

        public bool Open()
        {
            try
            {
                if (serialPort_ == null)
                {
                    // Any non-positive baud rate leaves BaudRate, Parity and StopBits at the
                    // SerialPort defaults.
                    if (baudRate_ <= 0)
                    {
                        // simple case, user does not need to set any other values
                        serialPort_ = new SerialPort();
                        serialPort_.PortName = portName_;

                    }
                    else
                    {
                        serialPort_ = new SerialPort();
                        serialPort_.PortName = portName_;
                        serialPort_.BaudRate = baudRate_;
                        serialPort_.Parity = parity_;
                        // dataBits is not applied: the port keeps its default 8 data bits (the Scorpius
                        // links pass 1, which SerialPort refuses).
                        serialPort_.StopBits = stopBits_;

                        // A failure to raise DTR or RTS is only logged, so Open can still succeed
                        // without those lines.
                        try
                        {
                            serialPort_.DtrEnable = true;
                        }
                        catch
                        {
                            LogMsg(5, "Enabling DTR failed");
                        }

                        try
                        {
                            serialPort_.RtsEnable = true;
                        }
                        catch
                        {
                            LogMsg(5, "Enabling RTS failed");
                        }
                    }

                    serialPort_.Open();
                    // The handler is attached only after Open succeeds, so a failed open leaves no
                    // subscription.
                    serialPort_.DataReceived += new SerialDataReceivedEventHandler(SerialDataReceived);

                    LogMsg(5, "Open Successful V2");
                }
                // Also returns true when the port already exists, without reopening it.
                return true;
            }
            catch (Exception e)
            {
                LogMsg(7, "Open failed: [" + e.Message + "]");
                if (serialPort_ != null && !serialPort_.IsOpen)
                {
                    serialPort_.Dispose();
                    serialPort_ = null;
                }
                return false;
            }
        }

        public bool SendData(byte[] data, int length)
        {
            if (log_.LogLevel(1))
            {
                string s = Utils.ByteArrayToString(data, length);
                LogMsg(1, "***Serial send data: " + s);
            }

            lock (sendBuffer_)
            {
                // Example: with offset 2000 and length 48 the sum is 2048, so the copy starts at 0
                // instead.
                if (sendBuffer_.Length <= bufferOffset_ + length) bufferOffset_ = 0;

                Array.Copy(data, 0, sendBuffer_, bufferOffset_, length);
                try
                {
                    serialPort_.Write(sendBuffer_, bufferOffset_, length);
                    return true;
                }
                catch
                {
                    // Any write failure, including no port having been opened, is reported as
                    // false rather than thrown.
                    return false;
                }
            }
        }

        public bool SendData(byte[] data)
        {
            return SendData(data, data.Length);
        }

        private void SerialDataReceived(object sender, SerialDataReceivedEventArgs args)
        {
            try
            {
                int numBytes = serialPort_.BytesToRead;
                // Example: with 3000 bytes waiting, the 2048-byte buffer is replaced by a
                // 3000-byte one that is then reused for later reads.
                if (readBuffer_.Length <= numBytes)
                {
                    readBuffer_ = new byte[numBytes];
                }

                // Read the entire number of bytes waiting in the buffer.
                serialPort_.Read(readBuffer_, 0, numBytes);

                if (log_.LogLevel(1))
                {
                    string s = Utils.ByteArrayToString(readBuffer_, numBytes);
                    LogMsg(1, "***Serial data received: " + s);
                }

                if (DataReceived_ != null)
                {
                    DataReceived_(this, new DataReceivedEventArgs(numBytes, readBuffer_));
                }
            }
            catch (Exception ex)
            {
                LogMsg(7, "Exception on DataReceived");

                // The label/value pairs go out as separate log lines at level 7.
                string[] list = new string[] { "STACK TRACE", ex.StackTrace, "TO STRING", ex.ToString(), "MESSAGE", ex.Message, "SOURCE", ex.Source };

                foreach (string item in list)
                {
                    LogMsg(7, item);
                }
            }
        }

        /// <summary>
        /// Start, Stop and Pause do nothing; the port runs from Open until Dispose.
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

        public string PortName
        {
            get { return portName_; }
        }
    }
}
