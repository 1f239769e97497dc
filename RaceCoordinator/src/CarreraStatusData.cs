using System.Linq;

namespace RaceCoordinator
{
  //
  //  The status data that is coming back from the carudino thread.  Constants are the
  //  actual contstants that the PC side uses
  //
  public class  CarreraStatusData
  {
    public const    byte  UNKNOWN            = 255;      // in case the Carudino side is down
    public const    byte  STATUS_RACING      = 0;
    public const    byte  STATUS_PENDING     = 1;
    public const    byte  STATUS_STARTING_1  = 2;
    public const    byte  STATUS_STARTING_2  = 3;
    public const    byte  STATUS_STARTING_3  = 4;
    public const    byte  STATUS_STARTING_4  = 5;
    public const    byte  STATUS_STARTING_5  = 6;
    public const    byte  STATUS_STARTING_6  = 7;
    public const    byte  STATUS_FALSE_START_1  = 8;
    public const    byte  STATUS_FALSE_START_2  = 9;

    public const    byte  TANK_MODE_OFF = 0;
    public const    byte  TANK_MODE_NORMAL  = 1;
    public const    byte  TANK_MODE_REAL    = 2;
    public const    byte  TANK_MODE_PIT_LANE_MASK = 0x4;
    public const    byte  TANK_MODE_LAP_COUNTER_MASK = 0x8;

    //
    //  Nominally data that comes from the car
    //
    public byte           canRefuelMask_;

    //
    //  Common data from the track interface
    //
    public byte           status_         = UNKNOWN;
    public byte           tankMode_       = UNKNOWN;
    public byte           towerDisplay_   = UNKNOWN;
  }

  //
  // Track interface specific connection status data
  //
  public class CarreraConnectionStatus
  {
    public   bool   cuConnection_        = false;
    public   bool   carduinoConnection_  = false;
  }
}
