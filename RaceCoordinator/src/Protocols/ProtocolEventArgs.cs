/*
 * Defines the argument objects that carry controller input into the race code. Each pairs an
 * integer type code with a payload object from ProtocolEvents.
 */
using System;

namespace RaceCoordinator.Protocols {

  /// <summary>
  /// Wraps a received object of any type without interpreting it.
  /// </summary>
  public class DataReceivedEventArgs : EventArgs {
    public readonly object data_;

    // --------------------------------------------------------------- //
    public DataReceivedEventArgs(object data) {
      data_ = data;
    }
  }

  // -----------------------------------------------------------------//
  // EventArgs for all data triggers -- sent as an input from the external
  // code to the race code.
  public class ProtocolEventArgs : EventArgs {
    // -------------------------------------------------------- //
    // static enums/globals
    //

    // A list of event type globals -- these are NOT the same as the
    //  TTT_TIMER event types.  Instead, these types are for simplifying
    //  things.  They will map to PRESTAGE, STAGE, SEGMENT_TIME, etc.
    public const int PRESTAGE_TYPE = 1;
    public const int STAGE_TYPE = 2;
    public const int SEGMENT_TIME_TYPE = 3;
    public const int REACTION_TIME_TYPE = 4;
    public const int FINISH_TIME_TYPE = 5;
    public const int HEARTBEAT_TYPE = 6;
    public const int COM_LOST_TYPE = 7;
    public const int COM_REGAINED_TYPE = 8;
    public const int COM_VERSION_TYPE = 9;
    public const int CALLBUTTON_TYPE = 10;
    public const int SWAP_LANES_TYPE = 11;
    public const int PROTOCALL_SPECIFIC_TYPE_BASE = 1000;
    // The link-state names the Arduino setup window reads, and the pin changes it shows: HIGH and
    // LOW for analog pins, DHIGH and DLOW for digital ones.
    public const int HEARTBEAT = HEARTBEAT_TYPE;
    public const int CONNECT_LOSS = COM_LOST_TYPE;
    public const int BAD_VERSION = COM_VERSION_TYPE;
    public const int HIGH = PROTOCALL_SPECIFIC_TYPE_BASE + 1;
    public const int LOW = PROTOCALL_SPECIFIC_TYPE_BASE + 2;
    public const int DHIGH = PROTOCALL_SPECIFIC_TYPE_BASE + 3;
    public const int DLOW = PROTOCALL_SPECIFIC_TYPE_BASE + 4;

    // -------------------------------------------------------- //
    // member variables
    //

    // The event type (see the above XXX_TYPE types)
    public readonly int type_;
    // The event payload -- set as needed.
    public readonly ProtocolEvent event_;

    // -------------------------------------------------------- //
    // public methods
    //

    // ----------------------------------------------------- //
    // Constructor taking the event type and its payload.
    //  type          One of the XXX_TYPE values above.
    //  pevent        The event payload.
    public ProtocolEventArgs(int type, ProtocolEvent pevent) {
      // Both fields are readonly, so an event cannot be altered after it is raised. The type code
      // is not checked against the constants above, and DemoProtocol pairs the reaction, segment
      // and finish types with a ProtocolTimeEvent payload.
      type_ = type;
      event_ = pevent;
    }
  }
}
