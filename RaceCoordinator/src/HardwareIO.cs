/*
 * Reads and writes the three registers of a parallel port through native port I/O, keeping for
 * each register the latest value and the one before it. Pin maps a connector pin number to a
 * register offset, bit mask and polarity, and its level checks read those cached arrays instead of
 * the port. Writes go through SetBits and ClearBits, which read, modify and then write the whole
 * register. A timer start exception is also defined.
 */
using System.Runtime.InteropServices;

public class HardwareIOPort
{
    /// <summary>
    /// These offsets are added to the base address for port access and also index the three-element
    /// cache arrays.
    /// </summary>
    public static uint DATA_OFFSET = 0;
    public static uint STATUS_OFFSET = 1;
    public static uint CTRL_OFFSET = 2;


    private uint baseAddress_;
    /// <summary>
    /// Indexed by register offset: curData_ holds the latest value read or written, and lastData_
    /// holds the value before it.
    /// </summary>
    private uint[] curData_;
    private uint[] lastData_;
    

    /// <summary>
    /// These connector pin numbers match the cases in GetPin.
    /// </summary>
    public static uint S3 = 15;
    public static uint S4 = 13;
    public static uint S5 = 12;
    public static uint S6 = 10;
    public static uint S7 = 11;

    public static uint D0 = 2;
    public static uint D1 = 3;
    public static uint D2 = 4;
    public static uint D3 = 5;
    public static uint D4 = 6;
    public static uint D5 = 7;
    public static uint D6 = 8;
    public static uint D7 = 9;

    public static uint C0 = 1;
    public static uint C1 = 14;
    public static uint C2 = 16;
    public static uint C3 = 17;


    public class Pin
    {
        private string name_;
        private uint number_;
        private uint offset_;
        private uint mask_;
        private bool inverted_;

        public Pin( string name, uint number, uint offset, uint mask, bool inverted )
        {
            name_ = name;
            number_ = number;
            offset_ = offset;
            mask_ = mask;
            inverted_ = inverted;
        }

        public string Name
        {
            get { return name_; }
        }

        public uint Number
        {
            get { return number_; }
        }

        public uint Offset
        {
            get { return offset_; }
        }

        public bool Inverted
        {
            get { return inverted_; }
        }

        public uint Mask
        {
            get { return mask_; }
        }

        public void SetHigh( HardwareIOPort port, bool high )
        {
            // On an inverted pin a logical high clears the register bit. For example, C0 with
            // SetHigh(true) clears 0x01.
            if( inverted_ ) high = !high;

            if( high )
                port.SetBits( offset_, mask_ );
            else
                port.ClearBits( offset_, mask_ );
        }

        /// <summary>
        /// For an inverted pin the result is the complement of the mask, so S7's mask 0x80 gives
        /// 0xFFFFFF7F.
        /// </summary>
        public uint GetHighMask()
        {
            if( inverted_ )
                return ~( 0xFFFFFFFF & mask_ );
            else
                return 0xFFFFFFFF & mask_;
        }

        /// <summary>
        /// Checks only the cached value and never touches the port, so a Read must come first for
        /// the result to be current.
        /// </summary>
        public bool IsLastHigh( HardwareIOPort port )
        {
            if( inverted_ )
                return ( port.LastData[offset_] & mask_ ) == 0;
            else
                return ( port.LastData[offset_] & mask_ ) != 0;
        }

        public bool IsCurHigh( HardwareIOPort port )
        {
            if( inverted_ )
                return ( port.CurData[offset_] & mask_ ) == 0;
            else
                return ( port.CurData[offset_] & mask_ ) != 0;
        }
    }

    public static Pin GetPin( uint pinNumber )
    {
        // Any number below 37 without its own case falls to the data register at bit pinNumber-2.
        // For example, pin 5 becomes D3 with mask 0x08.
        if( pinNumber >= 37 )
            return null;

        switch( pinNumber )
        {
            case 10: return new Pin( "S6", pinNumber, STATUS_OFFSET, 0x040, false );
            case 11: return new Pin( "S7", pinNumber, STATUS_OFFSET, 0x080, true );
            case 12: return new Pin( "S5", pinNumber, STATUS_OFFSET, 0x020, false );
            case 13: return new Pin( "S4", pinNumber, STATUS_OFFSET, 0x010, false );
            case 15: return new Pin( "S3", pinNumber, STATUS_OFFSET, 0x008, false );
            case 1: return new Pin( "C0", pinNumber, CTRL_OFFSET, 0x01, true );
            case 14: return new Pin( "C1", pinNumber, CTRL_OFFSET, 0x02, true );
            case 16: return new Pin( "C2", pinNumber, CTRL_OFFSET, 0x04, false );
            case 17: return new Pin( "C3", pinNumber, CTRL_OFFSET, 0x08, true );
            default:
                {
                    int pinL = (int)( pinNumber - 2 );
                    return new Pin( "D" + pinL.ToString(), pinNumber, DATA_OFFSET, 1U << pinL, false );
                }
        }
    }

    public HardwareIOPort(uint ioAddres)
    {
        baseAddress_ = ioAddres;
        curData_ = new uint[3];
        lastData_ = new uint[3];

        // The data register is never read back, so writing 0 is what gives its cache a known
        // value.
        Read( STATUS_OFFSET );
        Write( DATA_OFFSET, 0 );
        Read( CTRL_OFFSET );
    }

    public uint IOAddres { get { return baseAddress_; } }
    public uint[] LastData { get { return lastData_; } }
    public uint[] CurData { get { return curData_; } }


    /// <summary>
    /// For the data register this returns the cached value with no port access and always reports
    /// true.
    /// </summary>
    public bool Read(uint offset, out uint data )
    {
        if( offset == DATA_OFFSET )
        {
            data = curData_[offset];
            return true;
        }
        else
        {
            bool chg = Read( offset );
            data = curData_[offset];
            return chg;
        }
    }


    // return true if the value at offset changed
    public bool Read(uint offset)
    {
        // don't read output ports
        if( offset == DATA_OFFSET )
            return false;

        uint ret;
        bool chg = false;

        ret = InpOut32.Input(baseAddress_ + offset);

        if( ret != curData_[offset] )
            chg = true;


        // The shift happens on every read, even when the value is unchanged, so two equal reads
        // leave last equal to cur.
        lastData_[offset] = curData_[offset];
        curData_[offset] = ret;

        return chg;
    }


    public void Write( uint offset, uint value)
    {
        // The cache is updated the same way as in Read, so lastData_ keeps the previous written
        // value.
        InpOut32.Output(baseAddress_ + offset, value);
        lastData_[offset] = curData_[offset];
        curData_[offset] = value;
    }

    public void SetBits(uint offset, uint bitMask)
    {
        // For the data register this Read does nothing, so the modify step works on the cached
        // output value.
        Read( offset );

        uint out_ = curData_[offset];
        // For example, a cached 0x05 with mask 0x02 writes 0x07.
        out_ |= (uint)0xFFFFFFFF & bitMask;

        Write( offset, out_ );
    }

    public void ClearBits(uint offset, uint bitMask)
    {
        Read( offset );

        uint out_ = curData_[offset];
        // For example, a cached 0x07 with mask 0x02 writes 0x05.
        out_ &= ~( (uint)0xFFFFFFFF & bitMask );

        Write( offset, out_ );
    }
}


/// <summary>
/// Calls the Out32 and Inp32 entry points of inpout.dll. Addresses are absolute I/O port addresses,
/// not offsets.
/// </summary>
public class InpOut32
{
    [ DllImport( @"inpout.dll", EntryPoint = "Out32" ) ]
    public static extern void Output( uint adress, uint value );

    [ DllImport( @"inpout.dll", EntryPoint = "Inp32" ) ]
    public static extern uint Input( uint adress );
}
