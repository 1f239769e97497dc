/*
 * The event records a track interface hands to the race, and the raw data a connection hands to
 * its protocol. Every protocol names its event codes in its own words (TYPE for Trakmate,
 * EventType for Titus, EVENT_ID for the demo, ProtocolEventType for Slotmaster, the plain
 * constants for DSxxx and the game port), but all of them stand for the codes in DataType, so the
 * race reads one set: LAP carries a LapData, CAR a CarData (refuel, fuel, pit and car changes),
 * DESLOT/REESLOT a DeslotData, CALL the call button, HEARTBEAT the board's pulse, COM_LOST and
 * COM_REGAINED/COM_FOUND the link state, START/END/PAUSE/ABORT_RACE the track's own race buttons.
 */
using System;

namespace RaceCoordinator
{
    /// <summary>
    /// The codes every protocol reports to the race, as found in type_.
    /// </summary>
    public enum DataType
    {
        LAP = 1,
        HEARTBEAT = 2,
        CALL = 3,
        CAR = 4,
        COM_LOST = 5,
        COM_REGAINED = 6,
        START_RACE = 7,
        END_RACE = 8,
        PAUSE_RACE = 9,
        ABORT_RACE = 10,
        PAGE_SWITCH = 11,
        NAME = 12,
        CALLSWITCH_POWER_ON = 13,
        CALLSWITCH_POWER_OFF = 14,
        SEGMENT_LAP = 16,
        DESLOT = 17,
        REESLOT = 18,
        DISCONNECTED = COM_LOST,
        CONNECTED = COM_REGAINED,
        COM_FOUND = 1002,
        INTERFERENCE = 1003
    }

    /// <summary>
    /// Index of the two time lists StopTimer and PauseTimer return.
    /// </summary>
    public enum EventClass
    {
        Lap = 0,
        Pit = 1
    }

    /// <summary>
    /// Codes of the game port window's own input display: the kind goes in type_, the message in
    /// time_.
    /// </summary>
    public enum DataReceivedEventArgType
    {
        LapEventArgs = 1
    }

    public enum DataReceivedMessage
    {
        Lap_NotPressed = 0,
        Lap_Pressed = 1,
        CallButton_NotPressed = 2,
        CallButton_Pressed = 3
    }

    /// <summary>
    /// Pin states the parallel port window shows.
    /// </summary>
    public static class ProtocolEventType
    {
        public const int SET_STATUS_PORT_HIGH = 100;
        public const int SET_STATUS_PORT_LOW = 101;
        public const int SET_CONTROL_PORT_READ_HIGH = 102;
        public const int SET_CONTROL_PORT_READ_LOW = 103;
    }

    /// <summary>
    /// The parallel port protocol's names for the race codes.
    /// </summary>
    public class RaceEvents
    {
        public enum EventType
        {
            LAP = (int)DataType.LAP,
            HEARTBEAT = (int)DataType.HEARTBEAT,
            CALL = (int)DataType.CALL,
            FUEL = (int)DataType.CAR
        }
    }

    /// <summary>
    /// The parallel port protocol's pit countdown in heartbeats: PIT_ENTER while a car comes in,
    /// NOT_PITTING once it stands and refuels.
    /// </summary>
    public class RaceManager
    {
        public enum PitState
        {
            NOT_PITTING = 0,
            PIT_ENTER = 1
        }
    }

    public class ProtocolEventArgs : EventArgs
    {
        // Generic names (DSxxx, game port, Phidget)
        public const int LAP_TRIGGERED = (int)DataType.LAP;
        public const int INCOMING_LANE_DATA = (int)DataType.LAP;
        public const int HEARTBEAT = (int)DataType.HEARTBEAT;
        public const int RACE_CALL = (int)DataType.CALL;
        public const int PIT_RECORD = (int)DataType.CAR;
        public const int FUEL_CARDATA = (int)DataType.CAR;
        public const int JOYSTICK_LOST = (int)DataType.COM_LOST;
        public const int START_RACE = (int)DataType.START_RACE;
        public const int END_RACE = (int)DataType.END_RACE;
        public const int PAUSE_RACE = (int)DataType.PAUSE_RACE;
        public const int ABORT_RACE = (int)DataType.ABORT_RACE;

        // Trakmate
        public enum TYPE
        {
            LAP = (int)DataType.LAP,
            TIMER = (int)DataType.HEARTBEAT,
            FLAG = (int)DataType.CALL,
            REFUEL = (int)DataType.CAR,
            HEART_BEAT_LOST = (int)DataType.COM_LOST,
            HEART_BEAT_RESUMED = (int)DataType.COM_REGAINED
        }

        // Titus
        public static class EventType
        {
            public const int LAP = (int)DataType.LAP;
            public const int HEARTBEAT = (int)DataType.HEARTBEAT;
            public const int REFUEL = (int)DataType.CAR;
            public const int CONNECTION_LOST = (int)DataType.COM_LOST;
            public const int PAGE_SWITCH = (int)DataType.PAGE_SWITCH;
            public const int CALLSWITCH_POWER_ON = (int)DataType.CALLSWITCH_POWER_ON;
            public const int CALLSWITCH_POWER_OFF = (int)DataType.CALLSWITCH_POWER_OFF;
        }

        // Demo
        public enum EVENT_ID
        {
            EVENT_NEW_LAP = (int)DataType.LAP,
            EVENT_FINISH = (int)DataType.CAR,
            EVENT_SEGMENT = (int)DataType.SEGMENT_LAP
        }

        // DSxxx set-up window
        public static class Type
        {
            public const int LapCount = (int)DataType.LAP;
            public const int HeartBeat = (int)DataType.HEARTBEAT;
        }

        // Slotmaster
        public static class ProtocolEventType
        {
            public const int PET_LAP_RECEIVED = (int)DataType.LAP;
            public const int PET_ADC_TIMER = (int)DataType.HEARTBEAT;
            public const int PET_REQ_TRACK_CALL = (int)DataType.CALL;
            public const int PET_CAR_CHANGED = (int)DataType.CAR;
            public const int PET_DETACHED = (int)DataType.COM_LOST;
            public const int PET_ATTACHED = (int)DataType.COM_REGAINED;
        }

        public readonly int type_;
        public readonly double time_;
        public readonly object context_;
        public readonly object event_;

        public ProtocolEventArgs(int type, double time, object context)
        {
            type_ = type;
            time_ = time;
            context_ = context;
            event_ = context;
        }

        public ProtocolEventArgs(int type, object pevent)
        {
            type_ = type;
            context_ = pevent;
            event_ = pevent;
        }
    }

    /// <summary>
    /// Bytes read by a connection: dataBuffer_ is the read buffer, of which the first length_
    /// bytes are valid; data_ holds just those bytes.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        public readonly int length_;
        public readonly byte[] dataBuffer_;
        public readonly object data_;

        public DataReceivedEventArgs(int length, byte[] data)
        {
            length_ = length;
            dataBuffer_ = data;
            if (data != null && length >= 0 && length <= data.Length)
            {
                byte[] copy = new byte[length];
                Array.Copy(data, copy, length);
                data_ = copy;
            }
        }

        public byte[] Data
        {
            get { return data_ as byte[]; }
        }
    }
}
