/*
 * Holds one named device configuration: names, serial number, inversion and pit/lap flags, analog
 * sensitivity settings, and three id arrays with one entry per digital input, analog input and
 * digital output channel. A configuration is built with defaults, or from a parsed JSON Hashtable
 * by FromJSON, and written back by ToJSON using the same keys FromJSON reads, plus an Interface
 * field. The index getters pass the channel arrays to ManagePhidget helpers and return the lists
 * those helpers build.
 */
using System.Collections;
using System.Collections.Generic;

namespace RaceCoordinator
{
    public class PhidgetConfig
    {
        public string name_;
        public string deviceName_;
        public int serialNumber_;
        /// <summary>
        /// These int flags act as booleans; GetPitIndices treats any nonzero useLapsForPits_ as
        /// true.
        /// </summary>
        public int globalInvertLanes_;
        public int globalInvertRelays_;
        public int globalInvertLights_;
        public int useLapsForPits_;
        public int usePitsAsLaps_;
        /// <summary>
        /// Each array index is a channel number and each element that channel's id. The default
        /// constructor sizes them 16, 8 and 16, but FromJSON sizes them by the length of the JSON
        /// lists.
        /// </summary>
        public int[] DINIds_;
        public int[] AINIds_;
        public int[] DOUTIds_;
        public int AINSensitivity_;
        public int ratiometric_;

        /// <summary>
        /// Defaults: serial number -1, nothing inverted, zero-filled id arrays, pits read from the
        /// lap pins, and ratiometric input on with sensitivity 10.
        /// </summary>
        public PhidgetConfig(string name)
        {
            name_ = name;
            deviceName_ = "Unknown";
            serialNumber_ = -1;
            globalInvertLanes_ = 0;
            globalInvertLights_ = 0;
            globalInvertRelays_ = 0;
            DINIds_ = new int[16];
            DOUTIds_ = new int[16];
            AINIds_ = new int[8];
            useLapsForPits_ = 1;
            usePitsAsLaps_ = 0;
            ratiometric_ = 1;
            AINSensitivity_ = 10;
        }

        /// <summary>
        /// The arrays are stored by reference, so the caller's arrays and this object share their
        /// elements.
        /// </summary>
        public PhidgetConfig(string name, string deviceName, int serialNumber,
                int globalInvertLanes, int globalInvertRelays, int globalInvertLights,
                int useLapsForPits, int usePitsAsLaps, int[] DINIds, int[] AINIds,
                int[] DOUTIds, int AINSensitivity, int ratiometric)
        {
            name_ = name;
            deviceName_ = deviceName;
            serialNumber_ = serialNumber;
            globalInvertLanes_ = globalInvertLanes;
            globalInvertRelays_ = globalInvertRelays;
            globalInvertLights_ = globalInvertLights;
            useLapsForPits_ = useLapsForPits;
            usePitsAsLaps_ = usePitsAsLaps;
            DINIds_ = DINIds;
            AINIds_ = AINIds;
            DOUTIds_ = DOUTIds;
            AINSensitivity_ = AINSensitivity;
            ratiometric_ = ratiometric;
        }

        /// <summary>
        /// The arrays are assigned, not copied, so after Copy both objects point at the same arrays
        /// and an element change made through either shows in both.
        /// </summary>
        public void Copy(PhidgetConfig copy)
        {
            name_ = copy.name_;
            deviceName_ = copy.deviceName_;
            serialNumber_ = copy.serialNumber_;
            globalInvertLanes_ = copy.globalInvertLanes_;
            globalInvertRelays_ = copy.globalInvertRelays_;
            globalInvertLights_ = copy.globalInvertLights_;
            useLapsForPits_ = copy.useLapsForPits_;
            usePitsAsLaps_ = copy.usePitsAsLaps_;
            DINIds_ = copy.DINIds_;
            AINIds_ = copy.AINIds_;
            DOUTIds_ = copy.DOUTIds_;
            AINSensitivity_ = copy.AINSensitivity_;
            ratiometric_ = copy.ratiometric_;
        }

        public List<int>[] GetLapIndices()
        {
            return ManagePhidget.GetLapIndices(DINIds_, AINIds_);
        }

        public List<int>[] GetPitIndices()
        {
            return ManagePhidget.GetPitIndices(useLapsForPits_ != 0, DINIds_, AINIds_);
        }

        public List<int>[] GetCallbuttonIndices()
        {
            return ManagePhidget.GetCallbuttonIndices(DINIds_, AINIds_);
        }

        public List<int> GetRelayIndices()
        {
            return ManagePhidget.GetRelayIndices(DOUTIds_);
        }

        public List<int> GetLaneRelayIndices()
        {
            return ManagePhidget.GetLaneRelayIndices(DOUTIds_);
        }

        public List<int> GetOffLampIndices()
        {
            return ManagePhidget.GetOffLampIndices(DOUTIds_);
        }

        public List<int> GetGoLampIndices()
        {
            return ManagePhidget.GetGoLampIndices(DOUTIds_);
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again; for example a"b\ becomes a\"b\\. Null is returned unchanged, and
        /// concatenating it in ToJSON adds nothing.
        /// </summary>
        static private string EscapeJSON(string s)
        {
            if (s == null)
            {
                return s;
            }
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// JSON numbers arrive as boxed doubles, so each one is unboxed as double and then
        /// truncated toward zero, for example 3.7 becomes 3. An empty list gives an empty array.
        /// </summary>
        static private int[] ConvertListToArray(List<object> src)
        {
            int[] ret = new int[src.Count];
            for (int i = 0; i < src.Count; i++)
            {
                ret[i] = (int)((double)src[i]);
            }
            return ret;
        }

        /// <summary>
        /// Every numeric field is unboxed as double, so a missing key (a null value) or a
        /// non-number value throws instead of falling back to a default.
        /// </summary>
        public static PhidgetConfig FromJSON(Hashtable table)
        {
            string name = (string)table["Name"];
            int serialNo = (int)((double)table["SerialNumber"]);
            string deviceName = "Unknown";
            // A missing DeviceName key gives null without throwing. The catch only applies when
            // the value is not a string, and in that case deviceName keeps "Unknown".
            try
            {
                deviceName = (string)table["DeviceName"];
            }
            catch {}
            int invertLanes = (int)((double)table["InvertLanes"]);
            int invertRelays = (int)((double)table["InvertRelays"]);
            int invertLights = (int)((double)table["InvertLights"]);
            int useLapsForPits = (int)((double)table["LapPinsForPit"]);
            int usePitsAsLaps = (int)((double)table["PitsAsLaps"]);
            List<object> DINs = (List<object>)table["DINs"];
            int[] DINIds = ConvertListToArray(DINs);
            List<object> AINs = (List<object>)table["AINs"];
            int[] AINIds = ConvertListToArray(AINs);
            List<object> DOUTs = (List<object>)table["DOUTs"];
            int[] DOUTIds = ConvertListToArray(DOUTs);
            int AINSensitivity = (int)((double)(table["AINSensitivity"]));
            int ratiometric = (int)((double)(table["AINRatiometric"]));
            return new PhidgetConfig(name, deviceName, serialNo, invertLanes,
                    invertRelays, invertLights, useLapsForPits, usePitsAsLaps,
                    DINIds, AINIds, DOUTIds, AINSensitivity, ratiometric);
        }

        /// <summary>
        /// interfaceType is not stored on the object; the caller supplies it for each write.
        /// </summary>
        public string ToJSON(int interfaceType)
        {
            string phidgetStr = "{\"Name\":\"" + EscapeJSON(name_) + "\"" + ", \"Interface\":"
                    + interfaceType.ToString();

            // A null or empty device name is written as "Unknown LM", so reading the output back
            // with FromJSON gives that text instead of the empty value.
            if (deviceName_ == null || deviceName_.Length == 0)
            {
                phidgetStr += ", \"DeviceName\":\"Unknown LM\"";
            }
            else
            {
                phidgetStr += ", \"DeviceName\":\"" + EscapeJSON(deviceName_) + "\"";
            }
            phidgetStr += ", \"SerialNumber\":" + serialNumber_.ToString();
            phidgetStr += ", \"InvertLanes\":" + globalInvertLanes_.ToString();
            phidgetStr += ", \"InvertRelays\":" + globalInvertRelays_.ToString();
            phidgetStr += ", \"InvertLights\":" + globalInvertLights_.ToString();
            phidgetStr += ", \"LapPinsForPit\":" + useLapsForPits_.ToString();
            phidgetStr += ", \"PitsAsLaps\":" + usePitsAsLaps_.ToString();

            phidgetStr += ", \"DINs\":[";
            // Commas go before every element except the first, so the list has no trailing comma;
            // for example {1,0,2} gives "DINs":[1,0,2], and an empty array gives [].
            for (int d = 0; d < DINIds_.Length; d++)
            {
                if (d != 0)
                {
                    phidgetStr += ",";
                }
                phidgetStr += DINIds_[d].ToString();
            }
            phidgetStr += "]";

            phidgetStr += ", \"AINs\":[";
            for (int a = 0; a < AINIds_.Length; a++)
            {
                if (a != 0)
                {
                    phidgetStr += ",";
                }
                phidgetStr += AINIds_[a].ToString();
            }
            phidgetStr += "]";

            phidgetStr += ", \"DOUTs\":[";
            for (int d = 0; d < DOUTIds_.Length; d++)
            {
                if (d != 0)
                {
                    phidgetStr += ",";
                }
                phidgetStr += DOUTIds_[d].ToString();
            }
            phidgetStr += "]";

            phidgetStr += ", \"AINSensitivity\":" + AINSensitivity_.ToString();
            phidgetStr += ", \"AINRatiometric\":" + ratiometric_.ToString();
            phidgetStr += "}";
            return phidgetStr;
        }
    }
}
