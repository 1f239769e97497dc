/*
 * Holds a parallel-port layout as id arrays for the status, data, control and demux address lines,
 * along with the port address and the invert and pit flags. It serves pin groups for laps, pits,
 * the callbutton, relays and lamps by passing those arrays to ManageParellelPort_v2. The full
 * constructor and Copy both derive the five demux pins from the data and control arrays. After
 * either of those arrays changes, the demux fields reflect the change only once Copy runs again or
 * a new instance is built. ToJSON writes the same keys that FromJSON reads, plus Interface. All
 * fields are public and can be changed.
 */
using System;
using System.Collections.Generic;

namespace RaceCoordinator
{
    public class ParallelPortConfig_v2
    {
        public string name_;
        public int globalInvertLanes_;
        public int globalInvertRelays_;
        public int globalInvertLights_;
        /// <summary>
        /// Treated as a flag: GetPitPins passes it on as useLapsForPits_ != 0.
        /// </summary>
        public int useLapsForPits_;
        public int usePitsAsLaps_;
        public int portAddress_;
        public int[] statusPinIds_;   // Hardware Interface Status Data
        public int[] dataPinIds_;     // Hardware Interface Data Data
        public int[] controlPinIds_;  // Hardware Interface Control Data
        public int[] addressIds_;     // Hardware Interface Address Data
        /// <summary>
        /// Derived from dataPinIds_ and controlPinIds_ by GetDemuxPin. They are not written by
        /// ToJSON, and the one-argument constructor does not set them.
        /// </summary>
        public HardwareIOPort.Pin demuxAddrBit0LSB_;
        public HardwareIOPort.Pin demuxAddrBit1_;
        public HardwareIOPort.Pin demuxAddrBit2_;
        public HardwareIOPort.Pin demuxAddrBit3_;
        public HardwareIOPort.Pin demuxValue_;

        /// <summary>
        /// Builds the hard-coded sample layout, with four lap lanes on status slots 1 to 4, every
        /// other id at 0 and an all-zero demux address array. GetDemuxPin is not called here, so
        /// the demux pin fields stay null unless Copy later fills them.
        /// </summary>
        public ParallelPortConfig_v2(string name)
        {
            name_ = name;
            portAddress_ = 888;
            globalInvertLanes_ = 0;
            globalInvertLights_ = 0;
            globalInvertRelays_ = 0;

            // ignoring demux settings we are hard coding the delivered hardware sample
            statusPinIds_ = new int[5];
            dataPinIds_ = new int[8];
            controlPinIds_ = new int[4];
            addressIds_ = new int[15];

            statusPinIds_[1] = ManageParellelPort_v2.LAP_LANE_BASE + 3;
            statusPinIds_[2] = ManageParellelPort_v2.LAP_LANE_BASE + 2;
            statusPinIds_[3] = ManageParellelPort_v2.LAP_LANE_BASE + 0;
            statusPinIds_[4] = ManageParellelPort_v2.LAP_LANE_BASE + 1;
            useLapsForPits_ = 1;
            usePitsAsLaps_ = 0;
        }

        /// <summary>
        /// Keeps the given arrays by reference, so the caller and this object share them. The demux
        /// pins are worked out once, at the end, from the stored data and control arrays.
        /// </summary>
        public ParallelPortConfig_v2(string name, int portAddress, int globalInvertLanes, int globalInvertRelays,
                                        int globalInvertLights, int useLapsForPits, int usePitsAsLaps,
                                        int[]statusPinIds, int[]dataPinIds, int[]controlPinIds, int[]addressIds)
        {
            name_ = name;
            portAddress_ = portAddress;
            globalInvertLanes_  = globalInvertLanes;
            globalInvertRelays_ = globalInvertRelays;
            globalInvertLights_ = globalInvertLights;
            useLapsForPits_ = useLapsForPits;
            usePitsAsLaps_ = usePitsAsLaps;
            statusPinIds_   = statusPinIds;
            dataPinIds_     = dataPinIds;
            controlPinIds_  = controlPinIds;
            addressIds_     = addressIds;

            ManageParellelPort_v2.GetDemuxPin(dataPinIds_, controlPinIds_, out demuxAddrBit0LSB_, out demuxAddrBit1_, out demuxAddrBit2_, out demuxAddrBit3_, out demuxValue_);
        }

        /// <summary>
        /// Takes every value from copy and shares its arrays rather than duplicating them, so later
        /// element changes through either object show up in both. The demux pins are recomputed
        /// afterwards because they depend on the new arrays.
        /// </summary>
        public void Copy(ParallelPortConfig_v2 copy)
        {
            name_ = copy.name_;
            portAddress_ = copy.portAddress_;
            globalInvertLanes_ = copy.globalInvertLanes_;
            globalInvertRelays_ = copy.globalInvertRelays_;
            globalInvertLights_ = copy.globalInvertLights_;
            useLapsForPits_ = copy.useLapsForPits_;
            usePitsAsLaps_ = copy.usePitsAsLaps_;
            statusPinIds_ = copy.statusPinIds_;
            dataPinIds_ = copy.dataPinIds_;
            controlPinIds_ = copy.controlPinIds_;
            addressIds_ = copy.addressIds_;
            ManageParellelPort_v2.GetDemuxPin(dataPinIds_, controlPinIds_, out demuxAddrBit0LSB_, out demuxAddrBit1_, out demuxAddrBit2_, out demuxAddrBit3_, out demuxValue_);
        }


        /// <summary>
        /// Like the other getters below, hands the current arrays to ManageParellelPort_v2 and
        /// returns what it builds.
        /// </summary>
        public List<ParallelPortPinInterface> GetPitPins()
        {
            return ManageParellelPort_v2.GetPitPins(useLapsForPits_!=0, statusPinIds_, controlPinIds_);
        }

        public List<ParallelPortPinInterface> GetLapPins()
        {
            return ManageParellelPort_v2.GetLapPins(statusPinIds_, controlPinIds_);
        }

        public ParallelPortPinInterface GetCallbuttonPin()
        {
            return ManageParellelPort_v2.GetMasterCallbuttonPin(statusPinIds_, controlPinIds_);
        }

        /// <summary>
        /// Output pin groups also need the demux address array and the five demux pins, so these
        /// getters pass them along.
        /// </summary>
        public ParallelPortPinInterface GetRelayPin()
        {
            return ManageParellelPort_v2.GetMasterRelayPin(dataPinIds_, controlPinIds_, addressIds_, demuxAddrBit0LSB_, demuxAddrBit1_, demuxAddrBit2_, demuxAddrBit3_, demuxValue_);
        }

        public List<ParallelPortPinInterface> GetLaneRelayPins()
        {
            return ManageParellelPort_v2.GetLaneRelayPins(dataPinIds_, controlPinIds_, addressIds_, demuxAddrBit0LSB_, demuxAddrBit1_, demuxAddrBit2_, demuxAddrBit3_, demuxValue_);
        }

        public List<ParallelPortPinInterface> GetOffLampPins()
        {
            return ManageParellelPort_v2.GetOffLampPins(dataPinIds_, controlPinIds_, addressIds_, demuxAddrBit0LSB_, demuxAddrBit1_, demuxAddrBit2_, demuxAddrBit3_, demuxValue_);
        }

        public List<ParallelPortPinInterface> GetGoLampPins()
        {
            return ManageParellelPort_v2.GetGoLampPins(dataPinIds_, controlPinIds_, addressIds_, demuxAddrBit0LSB_, demuxAddrBit1_, demuxAddrBit2_, demuxAddrBit3_, demuxValue_);
        }

        /// <summary>
        /// Each element must be a boxed double and is truncated toward zero, so 4.0 gives 4. Any
        /// other element type throws InvalidCastException, and a null list throws
        /// NullReferenceException at src.Count.
        /// </summary>
        private static int[] ConvertListToArray(List<object>src)
        {
            int[] rc = new int[src.Count];
            for(int i=0; i<src.Count; i++)
            {
                rc[i] = (int)(double)src[i];
            }
            return rc;
        }

        /// <summary>
        /// Every key except PitsAsLaps is required. A missing numeric key makes its unboxing throw,
        /// and a missing list key makes ConvertListToArray throw. Array lengths follow the JSON
        /// lists rather than the fixed sizes used elsewhere.
        /// </summary>
        public static ParallelPortConfig_v2 FromJSON(System.Collections.Hashtable table)
        {
            string name = (string)table["Name"];
            int port = (int)((double)table["Port"]);
            int invertLanes = (int)((double)table["InvertLanes"]);
            int invertRelays = (int)((double)table["InvertRelays"]);
            int invertLights = (int)((double)table["InvertLights"]);
            int useLapsForPit = (int)((double)table["LapPinsForPit"]);
            int usePitsAsLaps = 0;
            // The catch turns a missing or non-double PitsAsLaps into 0, so tables without that
            // key still load.
            try
            {
                usePitsAsLaps = (int)((double)table["PitsAsLaps"]);
            }catch(Exception /*ex*/)
            {
                // do nothing defaulting to zero
            }

            List<object> status = (List<object>)table["Status"];
            List<object> data = (List<object>)table["Data"];
            List<object> control = (List<object>)table["Control"];
            // The Demux list becomes addressIds_, which ToJSON writes back under the same key.
            List<object> demux = (List<object>)table["Demux"];
            
            int[] statusPinIds = ConvertListToArray(status);
            int[] dataPinIds = ConvertListToArray(data);
            int[] controlPinIds = ConvertListToArray(control);
            int[] demuxPinIds = ConvertListToArray(demux);

            ParallelPortConfig_v2 rc = new ParallelPortConfig_v2(name, port, invertLanes, invertRelays, invertLights,
                                                useLapsForPit, usePitsAsLaps,
                                                statusPinIds, dataPinIds, controlPinIds, demuxPinIds);
            return rc;
        }

        /// <summary>
        /// Builds a one-line JSON object by string concatenation, in FromJSON's key order plus
        /// Interface, which comes from the argument. A null name is written as an empty string, and
        /// backslashes and quotes are escaped, so the name a"b comes out as "a\"b".
        /// </summary>
        public string ToJSON(int interfaceType)
        {
            string rc = "{" + "\"Name\":\"" + (name_ ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            rc = rc + ", \"Interface\":" + interfaceType.ToString();
            rc = rc + ", \"Port\":" + portAddress_.ToString();
            rc = rc + ", \"InvertLanes\":" + globalInvertLanes_.ToString();
            rc = rc + ", \"InvertRelays\":" + globalInvertRelays_.ToString();
            rc = rc + ", \"InvertLights\":" + globalInvertLights_.ToString();
            rc = rc + ", \"LapPinsForPit\":" + useLapsForPits_.ToString();
            rc = rc + ", \"PitsAsLaps\":" + usePitsAsLaps_.ToString();

            // Each array is written comma-separated with no spaces, such as [0,3,2,1,1]; an empty
            // array gives [].
            rc = rc + ", \"Status\":[";
            for (int i = 0; i < statusPinIds_.Length; i++)
            {
                if (i != 0)
                {
                    rc = rc + ",";
                }
                rc = rc + statusPinIds_[i].ToString();
            }
            rc = rc + "]";

            rc = rc + ", \"Data\":[";
            for (int i = 0; i < dataPinIds_.Length; i++)
            {
                if (i != 0)
                {
                    rc = rc + ",";
                }
                rc = rc + dataPinIds_[i].ToString();
            }
            rc = rc + "]";


            rc = rc + ", \"Control\":[";
            for (int i = 0; i < controlPinIds_.Length; i++)
            {
                if (i != 0)
                {
                    rc = rc + ",";
                }
                rc = rc + controlPinIds_[i].ToString();
            }
            rc = rc + "]";


            rc = rc + ", \"Demux\":[";
            for (int i = 0; i < addressIds_.Length; i++)
            {
                if (i != 0)
                {
                    rc = rc + ",";
                }
                rc = rc + addressIds_[i].ToString();
            }
            rc = rc + "]";
            rc = rc + "}";
            return rc;
        }
    }
}
