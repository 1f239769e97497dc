/*
 * Defines the payload classes for controller events. All derive from the empty ProtocolEvent, so
 * the single event_ field in ProtocolEventArgs can carry any of them. Every field is readonly and
 * set once in a constructor, so a payload cannot change while it is passed between the dispatcher
 * and the race states. The payload's class depends on the event type, and lane numbering varies
 * between payloads.
 */
namespace RaceCoordinator.Protocols {
  // Using right now to allow for most flexibility to send a header and a
  // payload without having to send more args in the args.
  public class ProtocolEvent {
    // The event types a ProtocolEventArgs carries, by the names the race uses.
    public const int PRESTAGED_EVENT = ProtocolEventArgs.PRESTAGE_TYPE;
    public const int STAGED_EVENT = ProtocolEventArgs.STAGE_TYPE;
    public const int SEGMENT_EVENT = ProtocolEventArgs.SEGMENT_TIME_TYPE;
    public const int REACTION_EVENT = ProtocolEventArgs.REACTION_TIME_TYPE;
    public const int FINISH_EVENT = ProtocolEventArgs.FINISH_TIME_TYPE;
    public const int COMM_LOST = ProtocolEventArgs.COM_LOST_TYPE;
    public const int COMM_REGAINED = ProtocolEventArgs.COM_REGAINED_TYPE;
    public const int COMM_VERSION = ProtocolEventArgs.COM_VERSION_TYPE;
    public const int CALLBUTTON_EVENT = ProtocolEventArgs.CALLBUTTON_TYPE;
    public const int SHIFT_LANES_EVENT = ProtocolEventArgs.SWAP_LANES_TYPE;
  }

  // -----------------------------------------------------------------//
  // PrestageEvent from the event.
  public class ProtocolPrestageEvent : ProtocolEvent {
    // The index of the lane being prestaged.
    public readonly int lane_;

    // Whether the sensor is prestaging or de-prestaging.
    public readonly bool prestaged_;
    // -------------------------------------------------------- //
    public ProtocolPrestageEvent(int lane, bool prestaged) {
      // The prestaged flag lets one event class report both the sensor closing and it opening
      // again.
      lane_ = lane;
      prestaged_ = prestaged;
    }
  }

  // -----------------------------------------------------------------//
  // StagedEvent() from the event.
  public class ProtocolStagedEvent : ProtocolEvent {
    // The index of the lane being staged.
    public readonly int lane_;

    // Whether the sensor is staging or de-staging.
    public readonly bool staged_;
    // -------------------------------------------------------- //
    public ProtocolStagedEvent(int lane, bool staged) {
      lane_ = lane;
      staged_ = staged;
    }
  }

  // -----------------------------------------------------------------//
  // A lane event contains info about which lane the event occurred on.
  public class ProtocolLaneEvent : ProtocolEvent {
    // The index of the lane being triggered.
    public readonly int lane_;
    // -------------------------------------------------------- //
    public ProtocolLaneEvent(int lane) {
      // Prestage.Callbutton reads a lane_ of zero or less as a press not tied to a lane, and a
      // positive lane_ as a press from a specific lane.
      lane_ = lane;
    }
  }

  // -----------------------------------------------------------------//
  // Used when a button on the track has changed to do a lane switch
  public class ProtocolShiftLanesEvent : ProtocolEvent {
    // The number of lanes to shift
    public readonly int shift_;
    // -------------------------------------------------------- //
    public ProtocolShiftLanesEvent(int shift) {
      shift_ = shift;
    }
  }

  // -----------------------------------------------------------------//
  // TimeEvent() from the event.
  public class ProtocolTimeEvent : ProtocolEvent {
    // The index of the lane triggering the event.
    public readonly int lane_;
    // The time of the trigger in milliseconds.
    public readonly double time_;
    // The sensor that triggered the event.
    public readonly int id_;
    // -------------------------------------------------------- //
    public ProtocolTimeEvent(int lane, double time, int id) {
      // lane_ is 1-based here: DemoProtocol passes i + 1, and Racing subtracts 1 before indexing
      // drivers. id_ is the 0-based sensor index.
      lane_ = lane;
      time_ = time;
      id_ = id;
    }
  }

  // -----------------------------------------------------------------//
  // A communication event results when communication to a sensor has
  // been interrupted for some reason.
  public class ProtocolComEvent : ProtocolEvent {
    // A message describing the problem
    public readonly string msg_;
    // -------------------------------------------------------- //
    public ProtocolComEvent(string msg) {
      // The message is stored as given; these classes never build or parse it.
      msg_ = msg;
    }
  }
}
