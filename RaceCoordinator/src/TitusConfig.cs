/*
 * Holds the settings of one Titus connection: name, COM port, baud rate, relay inversion flag,
 * pit-as-lap flag and an array of lap IDs. The name-only constructor and FromJSON share the
 * defaults COM1, 9600, zero flags and eight lap IDs counting up from ManageTitus.LAP_LANE_BASE.
 * ToJSON writes these fields as a hand-built JSON object, and FromJSON reads them back from a
 * Hashtable whose numbers are doubles, falling back to a default for any numeric field that is
 * missing or of another type.
 */
using System.Collections.Generic;
using System.Windows;

namespace RaceCoordinator
{
    public class TitusConfig
    {
        string name_;
        string COMPort_;
        int invertRelay_;
        int baudRate_;
        /// <summary>
        /// Eight entries by default, LAP_LANE_BASE plus 0 to 7; a loaded config may hold any count.
        /// </summary>
        int[] lapIds_;
        int countPitAsLap_;

        public TitusConfig(string name)
        {
            name_ = name;
            COMPort_ = "COM1";
            invertRelay_ = 0;
            baudRate_ = 9600;
            countPitAsLap_ = 0;
            lapIds_ = new int[8];
            for(int c = 0; c < 8; c++)
            {
                lapIds_[c] = ManageTitus.LAP_LANE_BASE + c;
            }
        }

        public TitusConfig(string name, string COMPort, int invertRelay, int baudRate, int[] lapIds, int countPitAsLap)
        {
            name_ = name;
            COMPort_ = COMPort;
            invertRelay_ = invertRelay;
            baudRate_ = baudRate;
            // The array is stored by reference, so later changes through the caller's reference
            // show up here.
            lapIds_ = lapIds;
            countPitAsLap_ = countPitAsLap;
        }

        public void Copy(TitusConfig copy)
        {
            name_ = copy.Name;
            COMPort_ = copy.COMPort;
            invertRelay_ = copy.invertRelay_;
            baudRate_ = copy.baudRate_;
            // Shares the source's lap ID array rather than copying it; the other fields are values
            // or immutable strings.
            lapIds_ = copy.lapIds_;
            countPitAsLap_ = copy.countPitAsLap_;
        }

        public int CountPitAsLap
        {
            get { return countPitAsLap_; }
            set { countPitAsLap_ = value; }
        }

        public int[] LapIds
        {
            get { return lapIds_; }
            set { lapIds_ = value; }
        }

        public string Name
        {
            get { return name_; }
            set { name_ = value; }
        }

        public string COMPort
        {
            get { return COMPort_; }
            set { COMPort_ = value; }
        }

        public int BaudRate
        {
            get { return baudRate_; }
            set { baudRate_ = value; }
        }

        public int InvertRelay
        {
            get { return invertRelay_; }
            set { invertRelay_ = value; }
        }

        /// <summary>
        /// Produces e.g. {"Name":"A", "Interface":2, "COMPort":"COM1", "BaudRate":9600,
        /// "InvertRelay":0, "CountPitAsLap":0, "LapIds":[...]}. interfaceType is written but not
        /// stored, and FromJSON does not read it back.
        /// </summary>
        public string ToJSON(int interfaceType)
        {
            string json = "{\"Name\":\"" + EscapeJSON(name_) + "\", \"Interface\":" + interfaceType.ToString();
            json = json + ", \"COMPort\":\"" + EscapeJSON(COMPort_) + "\"";
            json = json + ", \"BaudRate\":" + baudRate_.ToString();
            json = json + ", \"InvertRelay\":" + invertRelay_.ToString();
            json = json + ", \"CountPitAsLap\":" + countPitAsLap_.ToString();
            json = json + ", \"LapIds\":[";

            for (int x = 0; x < lapIds_.Length; x++)
            {
                if (x != 0)
                {
                    json = json + ",";
                }
                json = json + lapIds_[x].ToString();
            }
            json = json + "]";
            json = json + "}";
            return json;
        }

        private static string EscapeJSON(string s)
        {
            // A null name or port is concatenated as an empty string by ToJSON, giving "".
            if (s == null)
            {
                return s;
            }
            // Only backslashes and double quotes are escaped, backslashes first so the ones added
            // for quotes are not doubled.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Each element must be a boxed double; any other type makes the cast throw, which FromJSON
        /// catches to use the default IDs.
        /// </summary>
        private static int[] ConvertListToArray(List<object> src)
        {
            int[] dst = new int[src.Count];
            for (int x = 0; x < src.Count; x++)
            {
                dst[x] = (int)((double)src[x]);
            }
            return dst;
        }

        /// <summary>
        /// Name and COMPort are cast directly and become null when their keys are missing. A
        /// missing numeric key yields null, whose unboxing throws and is caught, leaving the
        /// default.
        /// </summary>
        public static TitusConfig FromJSON(System.Collections.Hashtable table)
        {
            string name = (string)table["Name"];
            string COMPort = (string)table["COMPort"];
            int invertRelay = 0;
            try
            {
                invertRelay = (int)((double)table["InvertRelay"]);
            }
            catch
            {

            }
            int baudRate = 9600;
            try
            {
                baudRate = (int)((double)table["BaudRate"]);
            }
            catch
            {

            }
            int countPitAsLap = 0;
            try
            {
                countPitAsLap = (int)((double)table["CountPitAsLap"]);
            }
            catch
            {

            }            
            int[] lapIds = new int[8];
            try
            {
                List<object> src = (List<object>)table["LapIds"];
                lapIds = ConvertListToArray(src);
            }
            catch
            {
                // The eight-slot array allocated above is still in place here, because
                // ConvertListToArray assigns lapIds only after a full conversion.
                for (int x = 0; x < 8; x++)
                {
                    lapIds[x] = ManageTitus.LAP_LANE_BASE + x;
                }
            }
            return new TitusConfig(name, COMPort, invertRelay, baudRate, lapIds, countPitAsLap);
        }
    }
}
