using System.Collections.Generic;

namespace RaceCoordinator
{
    public class ParallelPortPinInterface 
    {
        private List<HardwareIOPort.Pin> pins_;     // pins that get written in parallel (individual control)
        private HardwareIOPort.Pin value_;          // if we are writing "address data", the value to write
        private uint address_;                      // the address of the pins to write, cannot be zero for write

        public ParallelPortPinInterface( ) 
        {
            pins_ = new List<HardwareIOPort.Pin>();
            address_ = 0;
        } 

        public void AddPin(HardwareIOPort.Pin pin)
        {
            pins_.Add(pin);
        }

        public void SetAddress(uint address, HardwareIOPort.Pin value )
        {
            address_ = address;
            value_ = value;
        }

        public bool IsLastHigh(HardwareIOPort port)
        {
            foreach (HardwareIOPort.Pin pin in pins_)
            {
                if (pin == null)
                {
                    continue;
                }
                if (pin.IsLastHigh(port) == false)
                {
                    return false;
                }
            }
            return true;
        }

        public bool IsCurHigh(HardwareIOPort port)
        {
            foreach (HardwareIOPort.Pin pin in pins_)
            {
                if (pin == null)
                {
                    continue;
                }
                if (pin.IsCurHigh(port) == false)
                {
                    return false;
                }
            }
            return true;
        }

        public void Write(HardwareIOPort port, uint value)
        {
            port.Write(value_.Offset, value);
        }

        public void SetHigh(HardwareIOPort port, bool high)
        {
            if (address_ != 0)
            {
                if (value_ != null)
                {
                    uint setbits;
                    // Read the existing value
                    port.Read(value_.Offset, out setbits);

                    // setup basic fields for this write access
                    if (high == true)
                    {
                        setbits |= 0xFFFFFFFF & value_.Mask;
                    }
                    else
                    {
                        setbits &= ~(0xFFFFFFFF & value_.Mask);
                    }
                    uint resetbits = setbits;

                    // based on all of the set/reset bits, tweak each pin according to its
                    // address.  Note that this MUST KEEP the bits that should be on high, even
                    // if they are not in the address!
                    int idx = 0; 
                    foreach (HardwareIOPort.Pin pin in pins_)
                    {
                        if (pin == null)
                        {
                            idx++;
                            continue;
                        }

                        bool addressDriven = false;
                        if ((address_ & (1 << idx)) != 0)
                        {
                            addressDriven = true;
                        }

                        // To handle inverted "units" negate write sense("hard coded")
                        if (pin.Inverted)
                        {
                            addressDriven = !addressDriven;
                            setbits |= 0xFFFFFFFF & pin.Mask;
                        }
                        else
                        {
                            setbits &= ~(0xFFFFFFFF & pin.Mask);
                        }

                        // now we can do some logic
                        if (addressDriven == true)
                        {
                            resetbits |= 0xFFFFFFFF & pin.Mask;
                        }
                        else
                        {
                            resetbits &= ~(0xFFFFFFFF & pin.Mask);
                        }
                        idx++;
                    }

                    port.Write(value_.Offset, resetbits);      // reset all of the bits/pins according to the address and clear all of the high bits
                    port.Write(value_.Offset, setbits);        // reset all of the bits/pins according to the address but set the high bits that need to persist.
                }
            }
            else
            {
                foreach (HardwareIOPort.Pin pin in pins_)
                {
                    if (pin == null)
                    {
                        continue;
                    }
                    pin.SetHigh(port, high);
                }
            }
        }
    }
}
