// Stand-in for the unserved HidLibrary library: the members the program calls, handed on to the
// served HidSharp. With no matching HID device attached Enumerate returns nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace HidLibrary
{
    public delegate void InsertedEventHandler();
    public delegate void RemovedEventHandler();
    public delegate void WriteCallback(bool success);

    public static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            try
            {
                return DeviceList.Local.GetHidDevices(vendorId)
                    .Where(d => productIds.Length == 0 || productIds.Contains(d.ProductID))
                    .Select(d => new HidDevice(d)).ToList();
            }
            catch (Exception)
            {
                return new List<HidDevice>();
            }
        }
    }

    public class HidDeviceCapabilities
    {
        public short InputReportByteLength { get; internal set; }
        public short OutputReportByteLength { get; internal set; }
    }

    public class HidDeviceData
    {
        public enum ReadStatus
        {
            Success = 0,
            WaitTimedOut = 1,
            WaitFail = 2,
            NoDataRead = 3,
            ReadError = 4,
            NotConnected = 5
        }

        public HidDeviceData(byte[] data, ReadStatus status)
        {
            Data = data;
            Status = status;
        }

        public byte[] Data { get; }
        public ReadStatus Status { get; }
        public string ExtendedStatus { get; internal set; } = "";

        public override string ToString()
        {
            return Status.ToString();
        }
    }

    public class HidDevice : IDisposable
    {
        public enum DeviceMode
        {
            NonOverlapped = 0,
            Overlapped = 1
        }

        private readonly HidSharp.HidDevice device_;
        private HidStream stream_;

        /// <summary>
        /// Inserted is never raised here, and Removed only when this object closes its own stream,
        /// whereas the library watches for the device being attached and removed while
        /// MonitorDeviceEvents is set.
        /// </summary>
        public event InsertedEventHandler Inserted;
        public event RemovedEventHandler Removed;

        internal HidDevice(HidSharp.HidDevice device)
        {
            device_ = device;
            Capabilities = new HidDeviceCapabilities();
            try
            {
                Capabilities.InputReportByteLength = (short)device.GetMaxInputReportLength();
                Capabilities.OutputReportByteLength = (short)device.GetMaxOutputReportLength();
            }
            catch (Exception)
            {
            }
        }

        public HidDeviceCapabilities Capabilities { get; }
        public bool MonitorDeviceEvents { get; set; }
        public bool IsOpen { get { return stream_ != null; } }

        public static void SetupOverlappedRead()
        {
        }

        /// <summary>
        /// Both modes are ignored here, and a failed open only leaves IsOpen false.
        /// </summary>
        public void OpenDevice(DeviceMode readMode, DeviceMode writeMode)
        {
            HidStream stream;
            if (device_.TryOpen(out stream))
            {
                stream_ = stream;
            }
        }

        public void CloseDevice()
        {
            if (stream_ != null)
            {
                stream_.Dispose();
                stream_ = null;
                if (MonitorDeviceEvents && Removed != null)
                {
                    Removed();
                }
            }
        }

        public HidDeviceData Read(int timeout)
        {
            HidStream stream = stream_;
            if (stream == null)
            {
                return new HidDeviceData(new byte[0], HidDeviceData.ReadStatus.NotConnected);
            }
            try
            {
                stream.ReadTimeout = timeout;
                byte[] buffer = new byte[Math.Max((int)Capabilities.InputReportByteLength, 1)];
                int count = stream.Read(buffer, 0, buffer.Length);
                return new HidDeviceData(buffer.Take(count).ToArray(), count > 0 ? HidDeviceData.ReadStatus.Success : HidDeviceData.ReadStatus.NoDataRead);
            }
            catch (TimeoutException)
            {
                return new HidDeviceData(new byte[0], HidDeviceData.ReadStatus.WaitTimedOut);
            }
            catch (Exception e)
            {
                HidDeviceData failed = new HidDeviceData(new byte[0], HidDeviceData.ReadStatus.ReadError);
                failed.ExtendedStatus = e.Message;
                return failed;
            }
        }

        /// <summary>
        /// The write and the callback both run on the calling thread before this returns, while the
        /// library writes asynchronously and calls back later.
        /// </summary>
        public void Write(byte[] data, WriteCallback callback)
        {
            bool ok = false;
            try
            {
                if (stream_ != null)
                {
                    stream_.Write(data);
                    ok = true;
                }
            }
            catch (Exception)
            {
            }
            if (callback != null)
            {
                callback(ok);
            }
        }

        public override string ToString()
        {
            return device_.ToString();
        }

        public void Dispose()
        {
            CloseDevice();
        }
    }
}
