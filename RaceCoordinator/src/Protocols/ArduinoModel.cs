/*
 * Holds one Arduino interface's settings as a Hashtable row and exposes them as change-notifying
 * properties for binding. Init wraps a stored row and brings it up to the current version once,
 * and ToHashtable hands a copy back for saving. Each position in the DIGITAL_IDS and ANALOG_IDS
 * lists holds a role id. The index getters turn those lists into per-pin offsets within one role's
 * id range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RaceCoordinator;
using Newtonsoft.Json;

namespace RaceCoordinator.Protocols
{
  public class ArduinoModel : ModelBase
  {
    /// <summary>
    /// Backing row that every property reads and writes directly, so the setters change this one
    /// table.
    /// </summary>
    private Hashtable config_;

    /// <summary>
    /// Private so that rows enter only through Init, which also runs the version check.
    /// </summary>
    private ArduinoModel(Hashtable config )
    {
      config_ = config;
    }

    /// <summary>
    /// Returns null for a null row. Otherwise the row is used as is, not copied, so the caller's
    /// table is the one later edited. When the stored version differs from VERSION_NUMBER, the row
    /// and the defaults go to TrackDatabase.UpdateRow and the version key is set to VERSION_NUMBER.
    /// A later Init of the same table then skips that step, while a row still carrying the default
    /// version 0.0 always takes it.
    /// </summary>
    public static ArduinoModel Init( Hashtable row )
    {
      if ( row != null )
      {
        ArduinoModel model = new ArduinoModel( row );
        if ( model.Version != VERSION_NUMBER )
        {
          TrackDatabase.INSTANCE.UpdateRow( model.config_, defaults_ );
          model.config_[ VERSION ] = VERSION_NUMBER;
        }

        return model;
      }

      return null;
    }

    /// <summary>
    /// Returns the shared static defaults table itself, not a copy. Anything written into it
    /// changes the defaults for every caller, including the default track row in TrackDatabase.
    /// </summary>
    public static Hashtable Default
    {
      get { return defaults_; }
    }

    public double Version
    {
      get { return Database.RowKeyToDouble( config_, VERSION ); }
    }

    public override Hashtable ToHashtable()
    {
      // Hashtable.Clone is shallow: the copy has its own keys, but its AnalogIds and DigitalIds
      // ArrayLists are the same objects as in config_, so editing them through the copy changes
      // this model too.
      return config_.Clone() as Hashtable;
    }

    public ArrayList AnalogIds
    {
      // Returns the stored list itself, so changes made through it raise no change notice; the
      // indexer setter also pads this list in place.
      get { return config_[ ANALOG_IDS ] as ArrayList; }
      set { config_[ ANALOG_IDS ] = value; NotifyPropertyChanged( "AnalogIds" ); }
    }

    public int BaudRate
    {
      get { return Database.RowKeyToInt( config_, BAUD_RATE ); }
      set { config_[ BAUD_RATE ] = value; NotifyPropertyChanged( "BaudRate" ); }
    }

    public string ComPort
    {
      get { return Database.RowKeyToString( config_, COM_PORT ); }
      set { config_[ COM_PORT ] = value; NotifyPropertyChanged( "ComPort" ); }
    }

    public int DebounceUs
    {
      get { return Database.RowKeyToInt( config_, DEBOUNCE_US ); }
      set { config_[ DEBOUNCE_US ] = value; NotifyPropertyChanged( "DebounceUs" ); }
    }

    public ArrayList DigitalIds
    {
      // Has no setter; pin roles change through the indexer, which edits this list in place.
      get { return config_[ DIGITAL_IDS ] as ArrayList; }
    }

    /// <summary>
    /// Addresses both pin lists with one signed key. Negative keys select ANALOG_IDS, with -1 at
    /// position 0 and -3 at position 2; positive keys select DIGITAL_IDS one-based, with 1 at
    /// position 0 and 5 at position 4. The setter first pads the chosen list with UNUSED up to the
    /// position, so setting key 5 on an empty digital list gives five entries with only the last
    /// one set. The getter returns UNUSED past the end.
    /// </summary>
    public int this[ int index ]
    {
      set
      {
        if (index < 0)
        {
          index = index * -1 - 1; // map -1 to index 0
          ArrayList analogs = config_[ ANALOG_IDS ] as ArrayList;
          while ( analogs.Count <= index )
          {
            analogs.Add( UNUSED );
          }
          analogs[ index ] = value;
        }
        else
        {
          --index; // zero base the index
          ArrayList digitals = config_[ DIGITAL_IDS ] as ArrayList;
          while ( digitals.Count <= index )
          {
            digitals.Add( UNUSED );
          }
          digitals[ index ] = value;
        }
        NotifyPropertyChanged( "this" );
      }
      get
      {
        ArrayList target;
        if (index < 0)
        {
          index = index * -1 - 1; // map -1 to index 0
          target = config_[ ANALOG_IDS ] as ArrayList;
        }
        else
        {
          --index; // zero base the index
          target = config_[ DIGITAL_IDS ] as ArrayList;
        }

        if ( index < target.Count )
        {
          // Entries are converted rather than cast, so any boxed numeric type stored in the list
          // is accepted.
          return Convert.ToInt32( target[ index ] );
        }

        return UNUSED;
      }
    }

    public int HardwareType
    {
      get { return Database.RowKeyToInt(config_, HW_TYPE); }
      // Also raises change notices for IsUno and IsMega, since both are computed from this value.
      set { config_[ HW_TYPE ] = value; NotifyPropertyChanged("HardwareType"); NotifyPropertyChanged("IsUno"); NotifyPropertyChanged("IsMega"); }
    }

    public bool IsUno
    {
      get { return HardwareType == Uno; }
      // Setting false does nothing, so clearing one flag leaves HardwareType unchanged until the
      // other flag is set true.
      set { if (value) HardwareType = Uno; }
    }
    public bool IsMega
    {
      get { return HardwareType == Mega; }
      set { if (value) HardwareType = Mega; }
    }

    public bool InvertLeds
    {
      get { return Database.RowKeyToBool(config_, INVERT_LEDS); }
      set { config_[ INVERT_LEDS ] = value; NotifyPropertyChanged( "InvertLeds" ); }
    }

    public bool InvertSensors
    {
      get { return Database.RowKeyToBool( config_, INVERT_SENSORS ); }
      set { config_[ INVERT_SENSORS ] = value; NotifyPropertyChanged( "InvertSensors" ); }
    }

    public string Name
    {
      get { return Database.RowKeyToString( config_, NAME ); }
      set { config_[ NAME ] = value; NotifyPropertyChanged( "Name" ); }
    }

    public bool NormallyClosedRelays
    {
      get { return Database.RowKeyToBool( config_, NORMALLY_CLOSED_RELAYS ); }
      set { config_[ NORMALLY_CLOSED_RELAYS ] = value; NotifyPropertyChanged( "NormallyClosedRelays" ); }
    }

    /// <summary>
    /// Builds two parallel lists, [0] for analog and [1] for digital, with one entry per pin
    /// position. Each entry is the pin's id minus minValue when the id lies in [minValue,
    /// maxValue], otherwise -1. With the default digital ids {0,0,0,0,1000,1001,0,…}, the start
    /// range 1000–1999 gives [-1,-1,-1,-1,0,1,-1,…]: position 4 carries offset 0 and position 5
    /// carries offset 1. For a one-value range such as MASTER_RELAY, a matching pin gets 0.
    /// </summary>
    private List< int >[] GetPinIndices( ArrayList DINIds, ArrayList AINIds, int minValue, int maxValue )
    {
      List< int >[] ptrSensors = new List<int>[2];
      ptrSensors[0] = new List<int>();
      ptrSensors[1] = new List<int>();

      for ( int i = 0; i < DINIds.Count; ++i )
      {
        if ( Convert.ToInt32( DINIds[ i ] ) >= minValue && Convert.ToInt32( DINIds[ i ] ) <= maxValue )
        {
          ptrSensors[1].Add( Convert.ToInt32( DINIds[i] ) - minValue );
        }
        else
        {
          ptrSensors[1].Add( -1 );
        }
      }

      for ( int i = 0; i < AINIds.Count; ++i )
      {
        if ( Convert.ToInt32( AINIds[i] ) >= minValue && Convert.ToInt32( AINIds[i] ) <= maxValue )
        {
          ptrSensors[0].Add( Convert.ToInt32( AINIds[i] ) - minValue);
        }
        else
        {
          ptrSensors[0].Add( -1 );
        }
      }
      return ptrSensors;
    }

    public List<int>[] GetCallbuttonIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, MASTER_CALLBUTTON, MASTER_CALLBUTTON );
    }

    public List<int>[] GetLaneCallbuttonIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, CALLBUTTON_LANE_BASE, CALLBUTTON_LANE_MAX );
    }

    public List<int>[] GetSwapLaneIndices()
    {
      return GetPinIndices(DigitalIds, AnalogIds, SWAP_LANES, SWAP_LANES);
    }

    public List< int >[] GetPrestageIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, PRESTAGE_LANE_BASE, PRESTAGE_LANE_MAX);
    }
    
    public List< int >[] GetStageIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, STAGE_LANE_BASE, STAGE_LANE_MAX );
    }

    public List< int >[] GetStartIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, START_LANE_BASE, START_LANE_MAX );
    }

    public List< int >[] GetFinishIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, FINISH_LANE_BASE, FINISH_LANE_MAX );
    }


    public List<int>[] GetSegmentIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, SEGMENT_LANE_BASE, SEGMENT_LANE_MAX );
    }

    public List<int>[] GetMasterRelayIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, MASTER_RELAY, MASTER_RELAY);
    }


    /// <summary>
    /// Returns two index pairs, the first for the START_LED_LANE1 range and the second for the
    /// START_LED_LANE2 range, each built the same way as the single-range getters.
    /// </summary>
    public List< List<int>[] > GetStartLedIndices()
    {
      return new List< List<int>[]>() { GetPinIndices(DigitalIds, AnalogIds, START_LED_LANE1_BASE, START_LED_LANE1_MAX), GetPinIndices(DigitalIds, AnalogIds, START_LED_LANE2_BASE, START_LED_LANE2_MAX) };
    }

    public List<int>[] GetPrestageLedIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, PRESTAGED_LANE_LED_BASE, PRESTAGED_LANE_LED_MAX );
    }

    public List<int>[] GetStageLedIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, STAGED_LANE_LED_BASE, STAGED_LANE_LED_MAX );
    }
    public List<int>[] GetDQLedIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, DQ_LANE_LED_BASE, DQ_LANE_LED_MAX );
    }
    public List<int>[] GetFalseStartLedIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, FALSE_START_LANE_LED_BASE, FALSE_START_LANE_LED_MAX );
    }
    public List<int>[] GetWinnerLedIndices()
    {
      return GetPinIndices( DigitalIds, AnalogIds, WINNER_LANE_LED_BASE, WINNER_LANE_LED_MAX );
    }

    public static readonly string ANALOG_IDS = "analog_ids";
    public static readonly string BAUD_RATE = "baud_rate";
    public static readonly string COM_PORT = "com_port";
    public static readonly string DEBOUNCE_US = "debounce_us";
    public static readonly string DIGITAL_IDS = "digital_ids";
    public static readonly string HW_TYPE = "hw_type";
    public static readonly string INVERT_LEDS = "invert_leds";
    public static readonly string INVERT_SENSORS = "invert_sensors";
    public static readonly string NAME = "name";
    public static readonly string NORMALLY_CLOSED_RELAYS = "nc_relays";
    private static readonly string VERSION = "version";
    /// <summary>
    /// Init compares each row's stored version with this value; a mismatch triggers the one-time
    /// update.
    /// </summary>
    private static readonly double VERSION_NUMBER = 0.6;

    /// <summary>
    /// The two values HardwareType takes, tested by IsUno and IsMega.
    /// </summary>
    public static readonly int Uno = 0;
    public static readonly int Mega = 1;

    /// <summary>
    /// Role ids stored per pin. 0 marks an unused pin, and the single ids mark one-off roles. Each
    /// block of 1000 from START_LANE_BASE through 13999 marks one role, and GetPinIndices reports
    /// the offset from that block's base, so 1001 in the start block gives offset 1.
    /// </summary>
    public static readonly int UNUSED = 0;
    public static readonly int MASTER_CALLBUTTON = 1;
    public static readonly int SWAP_LANES = 100;
    public static readonly int MASTER_RELAY = 200;
    public static readonly int START_LANE_BASE = 1000;
    public static readonly int START_LANE_MAX = 1999;
    public static readonly int FINISH_LANE_BASE = 2000;
    public static readonly int FINISH_LANE_MAX = 2999;
    public static readonly int SEGMENT_LANE_BASE = 3000;
    public static readonly int SEGMENT_LANE_MAX = 3999;

    public static readonly int PRESTAGED_LANE_LED_BASE = 4000;
    public static readonly int PRESTAGED_LANE_LED_MAX = 4999;
    public static readonly int STAGED_LANE_LED_BASE = 5000;
    public static readonly int STAGED_LANE_LED_MAX = 5999;
    public static readonly int START_LED_LANE1_BASE = 6000;
    public static readonly int START_LED_LANE1_MAX = 6999;

    public static readonly int FALSE_START_LANE_LED_BASE = 7000;
    public static readonly int FALSE_START_LANE_LED_MAX = 7999;
    public static readonly int WINNER_LANE_LED_BASE = 8000;
    public static readonly int WINNER_LANE_LED_MAX = 8999;

    public static readonly int CALLBUTTON_LANE_BASE = 9000;
    public static readonly int CALLBUTTON_LANE_MAX = 9999;

    public static readonly int PRESTAGE_LANE_BASE = 10000;
    public static readonly int PRESTAGE_LANE_MAX = 10999;

    public static readonly int STAGE_LANE_BASE = 11000;
    public static readonly int STAGE_LANE_MAX = 11999;


    public static readonly int DQ_LANE_LED_BASE = 12000;
    public static readonly int DQ_LANE_LED_MAX = 12999;

    public static readonly int START_LED_LANE2_BASE = 13000;
    public static readonly int START_LED_LANE2_MAX = 13999;


    /// <summary>
    /// A row built from these defaults has version 0.0, so Init treats it as out of date. The
    /// default digital list puts start ids 1000 and 1001 at positions 4 and 5 and MASTER_CALLBUTTON
    /// (1) at position 13. The interface type entry uses Uno, whose value 0 equals
    /// TrackDatabase.ARDUINO_INTERFACE.
    /// </summary>
    private static Hashtable defaults_ = new Hashtable()
                                        {
                                          { ANALOG_IDS, new ArrayList() { 0, 0, 0, 0, 0, 0, 0, 0 } },
                                          { BAUD_RATE, 115200 },
                                          { COM_PORT, "COM1" },
                                          { DEBOUNCE_US, 100 },
                                          { DIGITAL_IDS, new ArrayList() { 0, 0, 0, 0, 1000, 1001, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0 } },
                                          { HW_TYPE, Uno },
                                          { INVERT_LEDS, false },
                                          { INVERT_SENSORS, false },
                                          { NAME, "arduino 1" },
                                          { NORMALLY_CLOSED_RELAYS, true },
                                          { TrackDatabase.INTERFACE_TYPE, Uno },
                                          { VERSION, 0.0 }
                                        };
  }
}
