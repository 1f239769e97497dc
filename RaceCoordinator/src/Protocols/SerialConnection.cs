/*
 * Wraps a System.IO.Ports serial port for a timing device link. The constructors only record
 * settings. On its first call, Open creates and opens the port and hooks its receive event.
 * SendData writes raw bytes. Incoming bytes are drained in SerialDataReceived and republished
 * through the DataReceived_ event as a new byte array. Failures become false returns or log
 * entries rather than exceptions, and Dispose releases the port and drops all subscribers.
 */
using System;
using System.IO.Ports;
using RaceCoordinator;

namespace RaceCoordinator.Protocols
{
    public class SerialConnection
    {
        public SerialConnection(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            portName_ = portName;
            baudRate_ = baudRate;
            parity_   = parity;
            dataBits_ = dataBits;
            stopBits_ = stopBits;
        }

        /// <summary>
        /// Stores -1 as the baud rate so that Open sets only the port name and keeps SerialPort's
        /// default line settings.
        /// </summary>
        public SerialConnection(string portName)
        {
            baudRate_ = -1;
            portName_ = portName;
        }

        ~SerialConnection()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The port and subscribers are released only on the explicit Dispose path; the finalizer
        /// path only marks the object disposed, and isDisposed_ makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed_)
            {
                if (disposing)
                {
                    if (serialPort_ != null)
                    {
                        // Exceptions from disposing the port are swallowed so that the field is
                        // still cleared and the subscribers are still removed.
                        try 
                        { 
                            serialPort_.Dispose(); 
                        } 
                        catch {}
                        serialPort_ = null;
                    }
                    DataReceived_ = null;
                }
            }
            isDisposed_ = true;
        }

        private void LogMsg(int level, string msg) 
        {
            log_.LogMsg(level, "SerialConnection", msg);
        }

        public bool Open()
        {
            try 
            {
                // Once a port exists, later calls skip creation and return true without opening it
                // again.
                if (serialPort_ == null) 
                {
                    if (baudRate_ <= 0)
                    {
                        serialPort_ = new SerialPort();
                        serialPort_.PortName = portName_;
                    }
                    else
                    {
                        serialPort_ = new SerialPort();
                        serialPort_.PortName = portName_;
                        serialPort_.BaudRate = baudRate_;
                        serialPort_.Parity   = parity_;
                        serialPort_.DataBits = dataBits_;
                        serialPort_.StopBits = stopBits_;
                    }
                    
                    serialPort_.Open();
                    // The handler is attached only after Open succeeds, so a failed open leaves no
                    // subscription.
                    serialPort_.DataReceived += new SerialDataReceivedEventHandler(SerialDataReceived);
                    LogMsg(5, "Open Successful");
                }
                return true;
            }
            catch (Exception xcp) 
            {
                LogMsg(7, "Open failed: [" + xcp.Message + "]");
                if (serialPort_ != null)
                {
                    try
                    {
                        serialPort_.Dispose();
                    }
                    catch {}
                    serialPort_ = null;
                }
                return false;
            }
        }

        /// <summary>
        /// Writes the first length bytes of data; any exception, including a null port before Open,
        /// yields false.
        /// </summary>
        public bool SendData(byte[] data, int length)
        {
            try 
            {
                serialPort_.Write(data, 0, length);
                return true;
            }
            catch {}
            return false;
        }
        public bool SendData(byte[] data)
        {
            try 
            {
                serialPort_.Write(data, 0, data.Length);
                return true;
            }
            catch {}
            return false;
        }
        private void SerialDataReceived(object sender, SerialDataReceivedEventArgs args)
        {
            try 
            {
                byte[] buf;
                // Reads exactly the bytes buffered at this moment, so 12 buffered bytes give a
                // 12-byte array; a count of 0 gives an empty array that is still published.
                int i = serialPort_.BytesToRead;
                buf = new byte[i];
                serialPort_.Read(buf, 0, i);
                if (DataReceived_ != null) 
                {
                    DataReceived_(this, new DataReceivedEventArgs(buf));
                }
            }
            catch (Exception xcp)
            {
                LogMsg(7, "Exception on DataReceived");         
                // Each label is logged before its value, giving eight level-7 entries per failure.
                string[] msgs = {"STACK TRACE", xcp.StackTrace, "TO STRING", xcp.ToString(), "MESSAGE", xcp.Message, "SOURCE", xcp.Source};
                foreach (string msg in msgs)
                {
                    LogMsg(7, msg);
                }
            }
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void Pause()
        {
        }

        public event DataReceivedEventHandler DataReceived_;

        private bool isDisposed_;
        private string portName_;
        private SerialPort serialPort_;
        /// <summary>
        /// Values of zero or below select the default-settings branch in Open.
        /// </summary>
        private int baudRate_;
        private Parity parity_;
        private int dataBits_;
        private StopBits stopBits_;

        private Logger log_ = Logger.GetInstance();
    }
}
