/*
 * Holds one fixed set of parallel-port pin settings read from a parsed JSON hashtable and converts
 * it into a ParallelPortConfig_v2. FromJSON reads the name, port, lanes, callbutton, relay and
 * invert values from the table. It fills the address, value, lamp and delay fields from the class
 * constants, then passes everything to the constructor. CreateV2 allocates the v2 id arrays and
 * passes each lane, callbutton and relay pin position to four private helpers, which write signal
 * ids into those arrays before they go to the v2 constructor. Instances cannot change once built.
 */
using System.Collections.Generic;

namespace RaceCoordinator
{
    public class ParallelPortConfig_v1
    {

        /// <summary>
        /// Filler value that FromJSON writes into every address, value and lamp field; none of
        /// these are read from the table.
        /// </summary>
        public static readonly int WRITE_UNUSED = 27;

        /// <summary>
        /// Address delay that FromJSON stores in addrDelayMS_, since it is the entry at index 16 of
        /// the list built there.
        /// </summary>
        public static readonly int DEFAULT_ADDR_SLEEP = 10;

        public readonly string name_;
        public readonly int callbuttonIndex_;
        public readonly int globalInvertLanes_;
        public readonly int globalInvertRelays_;
        public readonly int globalInvertValue_;
        /// <summary>
        /// Lane pin positions. CreateV2 maps positions 0, 1, 2, 3 and 5 to status slots and
        /// positions 4, 6, 7 and 8 to control slots; any other value adds nothing to the v2 arrays.
        /// </summary>
        public readonly int lane1Index_;
        public readonly int lane2Index_;
        public readonly int lane3Index_;
        public readonly int lane4Index_;
        public readonly int lane5Index_;
        public readonly int lane6Index_;
        public readonly int lane7Index_;
        public readonly int lane8Index_;
        /// <summary>
        /// Relay pin position. CreateV2 maps positions 0 to 7 onto the data array and positions 8
        /// to 11 onto the control array.
        /// </summary>
        public readonly int relayIndex_;
        public readonly int portAddress_;

        /// <summary>
        /// Address, value and lamp fields. FromJSON fills each of them with WRITE_UNUSED, and
        /// CreateV2 does not pass them on to the v2 config.
        /// </summary>
        public readonly int addr4_;
        public readonly int addr3_;
        public readonly int addr2_;
        public readonly int addr1_;
        public readonly int value_;
        public readonly int lamp1_;
        public readonly int lamp2_;
        public readonly int lamp3_;
        public readonly int lamp4_;
        public readonly int lamp5_;
        public readonly int goLamp1_;
        public readonly int goLamp2_;
        public readonly int goLamp3_;
        public readonly int goLamp4_;
        public readonly int goLamp5_;
        public readonly int addrDelayMS_;

        /// <summary>
        /// Copies each argument into its matching readonly field without checking ranges, so a bad
        /// pin position shows up only later, when CreateV2 skips it.
        /// </summary>
        public ParallelPortConfig_v1(string name,
                                    int callbuttonIndex,
                                    int globalInvertLanes,
                                    int globalInvertRelays,
                                    int globalInvertValue,
                                    int lane1Index,
                                    int lane2Index,
                                    int lane3Index,
                                    int lane4Index,
                                    int lane5Index,
                                    int lane6Index,
                                    int lane7Index,
                                    int lane8Index,
                                    int relayIndex,
                                    int portAddress,
                                    int addr1,
                                    int addr2,
                                    int addr3,
                                    int addr4,
                                    int value,
                                    int lamp1,
                                    int lamp2,
                                    int lamp3,
                                    int lamp4,
                                    int lamp5,
                                    int goLamp1,
                                    int goLamp2,
                                    int goLamp3,
                                    int goLamp4,
                                    int goLamp5,
                                    int addrDelayMs)
        {
            name_ = name;
            globalInvertLanes_ = globalInvertLanes;
            globalInvertRelays_ = globalInvertRelays;
            globalInvertValue_ = globalInvertValue;
            callbuttonIndex_ = callbuttonIndex;
            lane1Index_ = lane1Index;
            lane2Index_ = lane2Index;
            lane3Index_ = lane3Index;
            lane4Index_ = lane4Index;
            lane5Index_ = lane5Index;
            lane6Index_ = lane6Index;
            lane7Index_ = lane7Index;
            lane8Index_ = lane8Index;
            relayIndex_ = relayIndex;
            portAddress_ = portAddress;

            addr4_ = addr4;
            addr3_ = addr3;
            addr2_ = addr2;
            addr1_ = addr1;
            value_ = value;
            lamp1_ = lamp1;
            lamp2_ = lamp2;
            lamp3_ = lamp3;
            lamp4_ = lamp4;
            lamp5_ = lamp5;
            goLamp1_ = goLamp1;
            goLamp2_ = goLamp2;
            goLamp3_ = goLamp3;
            goLamp4_ = goLamp4;
            goLamp5_ = goLamp5;
            addrDelayMS_ = addrDelayMs;
        }
        
        /// <summary>
        /// Expects numbers in the table as boxed doubles. Each number is unboxed as double and
        /// truncated to int, so 2.9 becomes 2. A missing numeric key returns null from the
        /// Hashtable and the unboxing throws; a number stored as any type other than double throws
        /// InvalidCastException.
        /// </summary>
        public static ParallelPortConfig_v1 FromJSON(System.Collections.Hashtable table)
        {
            string name = (string)table["Name"];
            // Lanes must hold at least eight numbers; with a shorter list, the lanes[7] read below
            // throws ArgumentOutOfRangeException.
            List<object> lanes = (List<object>)table["Lanes"];
            int port = (int)((double)table["Port"]);
            int callbutton = (int)((double)table["Callbutton"]);
            int relay = (int)((double)table["Relay"]);
            int invertLanes = (int)((double)table["InvertLanes"]);
            int invertRelays = (int)((double)table["InvertRelays"]);

            // Fixed list of seventeen boxed doubles, laid out by constructor field and read back
            // below by index. Index 5 carries the invert-value setting and index 16 carries the
            // address delay.
            List<object> tableData = new List<object>();
            tableData.Add((double)WRITE_UNUSED);   //addr4_
            tableData.Add((double)WRITE_UNUSED);   //addr3_
            tableData.Add((double)WRITE_UNUSED);   //addr2_
            tableData.Add((double)WRITE_UNUSED);   //addr1_
            tableData.Add((double)WRITE_UNUSED);   //value_
            tableData.Add((double)0);      //globalInvertValue_
            tableData.Add((double)WRITE_UNUSED);   //lamp1_
            tableData.Add((double)WRITE_UNUSED);   //lamp2_
            tableData.Add((double)WRITE_UNUSED);   //lamp3_
            tableData.Add((double)WRITE_UNUSED);   //lamp4_
            tableData.Add((double)WRITE_UNUSED);   //lamp5_
            tableData.Add((double)WRITE_UNUSED);   //goLamp1_
            tableData.Add((double)WRITE_UNUSED);   //goLamp2_
            tableData.Add((double)WRITE_UNUSED);   //goLamp3_
            tableData.Add((double)WRITE_UNUSED);   //goLamp4_
            tableData.Add((double)WRITE_UNUSED);   //goLamp5_
            tableData.Add((double)DEFAULT_ADDR_SLEEP);   //addrDelayMS_

            // The list above always has seventeen entries, so this branch reads index 16 and the
            // delay comes out as DEFAULT_ADDR_SLEEP, which is 10.
            int addrDelayMs = DEFAULT_ADDR_SLEEP;
            if (tableData.Count > 16)
            {
                addrDelayMs = (int)((double)tableData[16]);
            }
            // Lanes go in list order, from lanes[0] as lane1 to lanes[7] as lane8. tableData[5] is
            // the invert value, tableData[0] to [4] fill addr1 to addr4 and value, and [6] to [15]
            // fill the five lamps and then the five go lamps.
            ParallelPortConfig_v1 rc = new ParallelPortConfig_v1(name,
                                                                    callbutton,
                                                                    invertLanes,
                                                                    invertRelays,
                                                                    (int)((double)tableData[5]),
                                                                    (int)((double)lanes[0]),
                                                                    (int)((double)lanes[1]),
                                                                    (int)((double)lanes[2]),
                                                                    (int)((double)lanes[3]),
                                                                    (int)((double)lanes[4]),
                                                                    (int)((double)lanes[5]),
                                                                    (int)((double)lanes[6]),
                                                                    (int)((double)lanes[7]),
                                                                    relay,
                                                                    port,
                                                                    (int)((double)tableData[0]),
                                                                    (int)((double)tableData[1]),
                                                                    (int)((double)tableData[2]),
                                                                    (int)((double)tableData[3]),
                                                                    (int)((double)tableData[4]),
                                                                    (int)((double)tableData[6]),
                                                                    (int)((double)tableData[7]),
                                                                    (int)((double)tableData[8]),
                                                                    (int)((double)tableData[9]),
                                                                    (int)((double)tableData[10]),
                                                                    (int)((double)tableData[11]),
                                                                    (int)((double)tableData[12]),
                                                                    (int)((double)tableData[13]),
                                                                    (int)((double)tableData[14]),
                                                                    (int)((double)tableData[15]),
                                                                    addrDelayMs
                                                                 );
            return rc;
        }

        /// <summary>
        /// Converts v1 pin positions into v2 arrays of fixed size: 5 status, 8 data, 4 control and
        /// 15 address entries. Each slot holds the id of the signal wired to it, and unassigned
        /// slots stay 0. For example, lane1Index_ 3 puts LAP_LANE_BASE into statusPinIds[1]. Lanes
        /// 1 to 4 at positions 0 to 3 give the same status layout that the one-argument
        /// ParallelPortConfig_v2 constructor hard codes.
        /// </summary>
        public ParallelPortConfig_v2 CreateV2()
        {
            int[] statusPinIds = new int[5];
            int[] dataPinIds = new int[8];
            int[] controlPinIds = new int[4];
            int[] addressIds = new int[15];

            // Each lane and the callbutton goes to both the status helper and the read-control
            // helper. Their case sets do not overlap, so a position lands in at most one array.
            // When two inputs share a position, the later call wins, so lane8 overwrites lane1.
            SetupStatusPin(ManageParellelPort_v2.LAP_LANE_BASE, lane1Index_, statusPinIds);
            SetupStatusPin(ManageParellelPort_v2.LAP_LANE_BASE+1, lane2Index_, statusPinIds);
            SetupStatusPin(ManageParellelPort_v2.LAP_LANE_BASE+2, lane3Index_, statusPinIds);
            SetupStatusPin(ManageParellelPort_v2.LAP_LANE_BASE+3, lane4Index_, statusPinIds);
            SetupStatusPin(ManageParellelPort_v2.LAP_LANE_BASE+4, lane5Index_, statusPinIds);
            SetupStatusPin(ManageParellelPort_v2.LAP_LANE_BASE+5, lane6Index_, statusPinIds);
            SetupStatusPin(ManageParellelPort_v2.LAP_LANE_BASE+6, lane7Index_, statusPinIds); 
            SetupStatusPin(ManageParellelPort_v2.LAP_LANE_BASE+7, lane8Index_, statusPinIds);
            SetupStatusPin(ManageParellelPort_v2.MASTER_CALLBUTTON, callbuttonIndex_, statusPinIds);

            SetupReadControlPin(ManageParellelPort_v2.LAP_LANE_BASE, lane1Index_, controlPinIds);
            SetupReadControlPin(ManageParellelPort_v2.LAP_LANE_BASE+1, lane2Index_, controlPinIds);
            SetupReadControlPin(ManageParellelPort_v2.LAP_LANE_BASE+2, lane3Index_, controlPinIds);
            SetupReadControlPin(ManageParellelPort_v2.LAP_LANE_BASE+3, lane4Index_, controlPinIds);
            SetupReadControlPin(ManageParellelPort_v2.LAP_LANE_BASE+4, lane5Index_, controlPinIds);
            SetupReadControlPin(ManageParellelPort_v2.LAP_LANE_BASE+5, lane6Index_, controlPinIds);
            SetupReadControlPin(ManageParellelPort_v2.LAP_LANE_BASE+6, lane7Index_, controlPinIds);
            SetupReadControlPin(ManageParellelPort_v2.LAP_LANE_BASE+7, lane8Index_, controlPinIds);
            SetupReadControlPin(ManageParellelPort_v2.MASTER_CALLBUTTON, callbuttonIndex_, controlPinIds);

            // The relay is set up after the read pins, so a relay at position 8 replaces whatever
            // a lane or the callbutton at position 8 wrote into controlPinIds[0].
            SetupDataPin(ManageParellelPort_v2.MASTER_RELAY, relayIndex_, dataPinIds);
            SetupControlWritePin(ManageParellelPort_v2.MASTER_RELAY, relayIndex_, controlPinIds);

            // globalInvertValue_ becomes the v2 lights inversion. Laps-for-pits is fixed at 1 and
            // pits-as-laps at 0, and addressIds goes in with every entry 0.
            return new ParallelPortConfig_v2(name_, portAddress_, globalInvertLanes_, globalInvertRelays_, globalInvertValue_,
                                    1, 0,
                                    statusPinIds, dataPinIds, controlPinIds, addressIds);
        }

        /// <summary>
        /// Positions 0 to 7 index dataPinIds directly; any other position, including a negative
        /// one, is dropped.
        /// </summary>
        private void SetupDataPin(int value, int pinIdx, int[] dataPinIds)
        {
            if ((pinIdx>=0) && (pinIdx<=7))
            {
                dataPinIds[pinIdx] = value;
            }
        }

        /// <summary>
        /// Positions 8 to 11 map to controlPinIds slots 0 to 3 by subtracting 8, so position 10
        /// writes slot 2.
        /// </summary>
        private void SetupControlWritePin(int value, int pinIdx, int[] controlPinIds)
        {
            if ((pinIdx >= 8) && (pinIdx <= 11))
            {
                controlPinIds[pinIdx - 8] = value;
            }
        }

        /// <summary>
        /// Maps positions to slots in the five-entry status array: 0 to slot 3, 1 to slot 4, 2 to
        /// slot 2, 3 to slot 1 and 5 to slot 0. Position 4 and all other positions write nothing.
        /// </summary>
        private void SetupStatusPin(int value, int pinIdx, int[] statusPinIds)
        {
            switch(pinIdx)
            {
                case 0:
                    statusPinIds[3] = value; break;
                case 1:
                    statusPinIds[4] = value; break;
                case 2:
                    statusPinIds[2] = value; break;
                case 3:
                    statusPinIds[1] = value; break;
                case 5:
                    statusPinIds[0] = value; break;

            }
        }

        /// <summary>
        /// Maps read-side control positions: 4 to slot 1, 6 to slot 2, 7 to slot 3 and 8 to slot 0.
        /// Any other position writes nothing.
        /// </summary>
        private void SetupReadControlPin(int value, int pinIdx, int[] controlPinIds)
        {
            switch(pinIdx)
            {
                case 4:
                    controlPinIds[1] = value; break;
                case 6:
                    controlPinIds[2] = value; break;
                case 7:
                    controlPinIds[3] = value; break;
                case 8:
                    controlPinIds[0] = value; break;
            }
        }
    }
}
