/*
 * Holds the settings for one pit lane (a name, a serial port, a baud rate and two integer flags)
 * and converts them to and from JSON. ToJSON builds the text by hand. FromJSON reads a parsed
 * Hashtable whose numbers must be boxed doubles for the casts to succeed. Only BaudRate is
 * optional when reading, and it falls back to 38400.
 */
using System.Collections;
using System.Windows;
using System.Windows.Threading;


namespace RaceCoordinator
{
    public class SSDPitLaneConfig
    {
        private string COMPort_;
        private string name_;
        private int hasExit_;
        private int lapOnExit_;
        private int baudRate_;
        
        public SSDPitLaneConfig(string name, string comPort,int hasExit,int lapOnExit,int baudRate)
        {
            name_ = name;
            COMPort_ = comPort;
            hasExit_ = hasExit;
            lapOnExit_ = lapOnExit;
            baudRate_ = baudRate;
        }

        public string Name { get { return name_; } set { name_ = value; } }

        public string COMPort { get { return COMPort_; } set { COMPort_ = value; } }

        public int BaudRate { get { return baudRate_; } set { baudRate_ = value; } }

        public int HasExit { get { return hasExit_; } set { hasExit_ = value; } }

        public int LapOnExit { get { return lapOnExit_; } set { lapOnExit_ = value; } }

        public string ToJSON()
        {
            string strVal = "{" +
               "\"Name\":\"" + (name_ ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            strVal = strVal + ", \"COMPort\":\"" + (COMPort_ ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            // Numeric fields are written unquoted, as JSON numbers.
            strVal = strVal + ", \"BaudRate\":" + baudRate_;
            strVal = strVal + ", \"HasExit\":" + hasExit_;
            strVal = strVal + ", \"LapOnExit\":" + lapOnExit_;
            strVal += "}";
            return strVal;
        }

        public static SSDPitLaneConfig FromJSON(Hashtable table)
        {
            string name = (string)table["Name"];
            string comPort = (string)table["COMPort"];
            // These unguarded casts throw if a key is missing or is not a double.
            int hasExit = (int)(double)table["HasExit"];
            int lapOnExit = (int)(double)table["LapOnExit"];
            int bauRate = 38400;
            try
            {
                // Any failure here, whether the key is missing (unboxing null) or the value is not
                // a double, leaves the 38400 default.
                bauRate = (int)(double)table["BaudRate"];
            }
            catch { }
            return new SSDPitLaneConfig(name, comPort, hasExit, lapOnExit, bauRate);
        }

    }
}
