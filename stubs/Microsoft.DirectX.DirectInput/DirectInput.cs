// Stand-in for the unserved Microsoft.DirectX.DirectInput library. DirectInput does not exist here,
// so Manager.GetDevices lists no game controllers and the game port reports no device.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.DirectX.DirectInput
{
    public enum DeviceClass
    {
        All = 0,
        GameControl = 4
    }

    [Flags]
    public enum EnumDevicesFlags
    {
        AllDevices = 0,
        AttachedOnly = 1
    }

    [Flags]
    public enum CooperativeLevelFlags
    {
        Exclusive = 1,
        NonExclusive = 2,
        Foreground = 4,
        Background = 8
    }

    public enum DeviceDataFormat
    {
        Keyboard,
        Mouse,
        Joystick
    }

    public class InputException : Exception
    {
        public InputException(string message) : base(message)
        {
        }
    }

    public class NotAcquiredException : InputException
    {
        public NotAcquiredException() : base("The device is not acquired")
        {
        }
    }

    public class InputLostException : InputException
    {
        public InputLostException() : base("The device was lost")
        {
        }
    }

    public struct DeviceInstance
    {
        public Guid InstanceGuid { get; set; }
        public string InstanceName { get; set; }
    }

    public class DeviceList : IEnumerable
    {
        private readonly List<DeviceInstance> devices_ = new List<DeviceInstance>();

        public int Count { get { return devices_.Count; } }

        public IEnumerator GetEnumerator()
        {
            return devices_.GetEnumerator();
        }
    }

    public static class Manager
    {
        public static DeviceList GetDevices(DeviceClass deviceClass, EnumDevicesFlags flags)
        {
            return new DeviceList();
        }
    }

    public struct DeviceCaps
    {
        public int NumberAxes { get; set; }
        public int NumberButtons { get; set; }
    }

    public struct JoystickState
    {
        private byte[] buttons_;

        public byte[] GetButtons()
        {
            return buttons_ ?? new byte[0];
        }
    }

    public class Device : IDisposable
    {
        private readonly DeviceInstance instance_;

        public Device(Guid instanceGuid)
        {
            instance_ = new DeviceInstance { InstanceGuid = instanceGuid, InstanceName = "" };
        }

        public DeviceInstance DeviceInformation { get { return instance_; } }
        /// <summary>
        /// Caps and the joystick state are always empty here, with zero axes and no buttons, where
        /// the real device reports the controller's own.
        /// </summary>
        public DeviceCaps Caps { get { return new DeviceCaps(); } }
        public JoystickState CurrentJoystickState { get { return new JoystickState(); } }

        public void SetCooperativeLevel(IntPtr hWnd, CooperativeLevelFlags flags)
        {
        }

        public void SetDataFormat(DeviceDataFormat format)
        {
        }

        /// <summary>
        /// No controller is ever listed, so no Device is acquired.
        /// </summary>
        public void Acquire()
        {
            throw new InputLostException();
        }

        public void Unacquire()
        {
        }

        public void Poll()
        {
            // Poll always throws here, while a real acquired device reads the controller.
            throw new NotAcquiredException();
        }

        public void Dispose()
        {
        }
    }
}
