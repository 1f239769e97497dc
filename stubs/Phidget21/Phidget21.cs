// Stand-in for the unserved Phidget21 library (Phidgets InterfaceKit). No Phidget driver is present
// here, so open() finds no board: Attach never fires and the program sees no device.
using System;
using System.Collections.Generic;
using Phidgets.Events;

namespace Phidgets
{
    public class PhidgetException : Exception
    {
        public PhidgetException(string message) : base(message)
        {
        }
    }

    public class Phidget
    {
        public static string LibraryVersion
        {
            get { return "Phidget21 stand-in (no driver)"; }
        }

        public event AttachEventHandler Attach;
        public event DetachEventHandler Detach;
        public event ErrorEventHandler Error;

        public string Name { get; protected set; } = "";
        public int SerialNumber { get; protected set; } = -1;
        public int Version { get; protected set; }
        public bool Attached { get; protected set; }

        public void open()
        {
            open(-1);
        }

        /// <summary>
        /// Waits for the board with this serial number (-1 any); without a driver none arrives.
        /// </summary>
        public void open(int serialNumber)
        {
        }

        public void close()
        {
            if (Attached)
            {
                Attached = false;
                if (Detach != null)
                {
                    Detach(this, new DetachEventArgs(this));
                }
            }
        }
    }

    public class Manager : Phidget
    {
        public List<Phidget> Devices { get; } = new List<Phidget>();
    }

    public class InterfaceKitInputCollection
    {
        private readonly bool[] values_;

        public InterfaceKitInputCollection(int count)
        {
            values_ = new bool[count];
        }

        public int Count { get { return values_.Length; } }

        public bool this[int index]
        {
            get { return values_[index]; }
            set { values_[index] = value; }
        }
    }

    public class InterfaceKitAnalogSensor
    {
        public int Value { get; set; }
        public int Sensitivity { get; set; }
    }

    public class InterfaceKitAnalogSensorCollection : List<InterfaceKitAnalogSensor>
    {
    }

    public class InterfaceKit : Phidget
    {
        public event InputChangeEventHandler InputChange;
        public event OutputChangeEventHandler OutputChange;
        public event SensorChangeEventHandler SensorChange;

        public InterfaceKitInputCollection inputs { get; } = new InterfaceKitInputCollection(0);
        public InterfaceKitInputCollection outputs { get; } = new InterfaceKitInputCollection(0);
        public InterfaceKitAnalogSensorCollection sensors { get; } = new InterfaceKitAnalogSensorCollection();
        public bool ratiometric { get; set; }
    }
}

namespace Phidgets.Events
{
    public delegate void AttachEventHandler(object sender, AttachEventArgs e);
    public delegate void DetachEventHandler(object sender, DetachEventArgs e);
    public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
    public delegate void InputChangeEventHandler(object sender, InputChangeEventArgs e);
    public delegate void OutputChangeEventHandler(object sender, OutputChangeEventArgs e);
    public delegate void SensorChangeEventHandler(object sender, SensorChangeEventArgs e);

    public class AttachEventArgs : EventArgs
    {
        public AttachEventArgs(Phidget device) { Device = device; }
        public Phidget Device { get; }
    }

    public class DetachEventArgs : EventArgs
    {
        public DetachEventArgs(Phidget device) { Device = device; }
        public Phidget Device { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string description) { Description = description; }
        public string Description { get; }
    }

    public class InputChangeEventArgs : EventArgs
    {
        public InputChangeEventArgs(int index, bool value) { Index = index; Value = value; }
        public int Index { get; }
        public bool Value { get; }
    }

    public class OutputChangeEventArgs : EventArgs
    {
        public OutputChangeEventArgs(int index, bool value) { Index = index; Value = value; }
        public int Index { get; }
        public bool Value { get; }
    }

    public class SensorChangeEventArgs : EventArgs
    {
        public SensorChangeEventArgs(int index, int value) { Index = index; Value = value; }
        public int Index { get; }
        public int Value { get; }
    }
}
