/*
 * Holds settings for two timing interfaces, each with a constructor for defaults, a constructor
 * taking every value, a field-by-field Copy, and conversion from a parsed JSON Hashtable and to a
 * JSON object string. TrakmateConfig stores its COM port as text but also accepts a number on
 * input, turning 3 into "COM3". Numeric JSON values arrive as doubles and are cut to int.
 * SlotmasterConfig writes its relay flag and voltage as quoted strings and parses them back.
 * Optional keys that are missing or of the wrong type fall back to defaults.
 */
using System.Collections;

namespace RaceCoordinator
{
    public class TrakmateConfig
    {
        string COMPort_;
        int invertRelay_;
        int irSensors_;
        string name_;
        int numLanes_;
        /// <summary>
        /// Read from and written to JSON under the key Debounce, with 1 as the default.
        /// </summary>
        int debounce_;

        public TrakmateConfig(string name)
        {
            name_ = name;
            COMPort_ = "COM1";
            invertRelay_ = 1; // 0- relay set true to activate the gate up, 1 - relay set false to activate the gate up
            irSensors_ = 1;
            numLanes_ = 0;  // this reader determines the number of lanes
            debounce_ = 1;
        }

        public TrakmateConfig(string name,
                              string COMPort,
                              int invertRelay,
                              int irSensors,
                              int numLanes,
                              int debounce)
        {
            name_ = name;
            COMPort_ = COMPort;
            invertRelay_ = invertRelay;
            irSensors_ = irSensors;
            numLanes_ = numLanes;
            debounce_ = debounce;
        }

        /// <summary>
        /// Overwrites every field, including the name, so this object ends up holding exactly the
        /// values of copy.
        /// </summary>
        public void Copy(TrakmateConfig copy)
        {
            name_ = copy.Name;
            COMPort_ = copy.COMPort;
            invertRelay_ = copy.InvertRelay;
            irSensors_ = copy.IRSensors;
            numLanes_ = copy.NumLanes;
            debounce_ = copy.debounce_;
        }

        public int Debounce
        {
            get { return debounce_; }
            set { debounce_ = value; }
        }

        public string Name
        {
            get { return name_; }
            set { name_ = value; }
        }

        public string COMPort
        {
            get { return COMPort_; }
            set { COMPort_ = value;  }
        }

        public int InvertRelay
        {
            get { return invertRelay_; }
            set { invertRelay_ = value; }
        }

        public int IRSensors
        {
            get { return irSensors_; }
            set { irSensors_ = value; }
        }

        public int NumLanes
        {
            get { return numLanes_; }
            set { numLanes_ = value; }
        }

        /// <summary>
        /// Name and RelayNO are required: a missing RelayNO makes the double cast throw out of this
        /// method. NumLanes is not read and is always set to 0.
        /// </summary>
        public static TrakmateConfig FromJSON(Hashtable table)
        {
            string name = (string)table["Name"];
            string COMPort;
            try
            {
                // A numeric port fails this cast and is handled below; a missing key casts to null
                // without throwing.
                COMPort = (string)table["COMPort"];
            }
            catch
            {
                // JSON numbers come in as double, so 3.0 becomes "COM3".
                int port = (int)(double)table["COMPort"];
                COMPort = "COM" + port.ToString();
            }
            int invert = (int)(double)table["RelayNO"];
            int irSensors = 1;
            // A missing key makes the unboxing cast throw, which leaves the default of 1.
            try 
	        { 
                irSensors = (int)(double)table["IRSensors"];
	        }
            catch
	        { }
            int debounce = 1;
            try
            {
                debounce = (int)(double)table["Debounce"];
            }
            catch
            { }

            return new TrakmateConfig(name, COMPort, invert, irSensors, 0, debounce);
        }

        public string ToJSON(int interfaceType)
        {
            // Backslashes are escaped before quotes so that the added escapes are not doubled; a
            // name a"b is written as "a\"b". The Interface value comes from the caller and is not
            // read back by FromJSON.
            string text = "{" + "\"Name\":" + "\"" + (name_ ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\", \"Interface\":" + interfaceType.ToString();
            text += ", \"COMPort\":" + "\"" + (COMPort_ ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
            // InvertRelay is written under RelayNO, the key FromJSON reads it from.
            text += ", \"RelayNO\":" + invertRelay_.ToString();
            text += ", \"IRSensors\":" + irSensors_.ToString();
            text += ", \"Debounce\":" + debounce_.ToString();
            text += "}";
            return text;
        }
    }

    public class SlotmasterConfig
    {
        public string name_;
        public int invertRelay_;
        /// <summary>
        /// Volts, defaulting to 25.0; written and read as a quoted string.
        /// </summary>
        public double voltage_;

        public SlotmasterConfig(string name)
        {
            name_ = name;
            invertRelay_ = 0; // 0- relay set true to activate the gate up, 1 - relay set false to activate the gate up
            voltage_ = 25.0;
        }

        public SlotmasterConfig(string name,
                                int invertRelay,
                                double voltage)
        {
            name_ = name;
            invertRelay_ = invertRelay;
            voltage_ = voltage;
        }

        public static SlotmasterConfig FromJSON(Hashtable table)
        {
            string name = (string)table["Name"];
            int invert = 0;
            double voltage = 25.0;
            // Both parses share one try block: if InvertRelay fails, Voltage keeps its default
            // even when present; if only Voltage fails, the parsed invert value is kept.
            try
            {
                invert = int.Parse((string)table["InvertRelay"]);
                voltage = double.Parse((string)table["Voltage"]);
            }
            catch
            { }

            return new SlotmasterConfig(name, invert, voltage);
        }

        public string ToJSON(int interfaceType)
        {
            string text = "{" + "\"Name\":" + "\"" + (name_ ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\", \"Interface\":" + interfaceType.ToString();
            text += ", \"InvertRelay\":" + "\"" + invertRelay_.ToString() + "\"";
            // Both ToString here and double.Parse in FromJSON use the current culture.
            text += ", \"Voltage\":" + "\"" + voltage_.ToString() + "\"";
            text += "}";
            return text;
        }

        public void Copy(SlotmasterConfig copy)
        {
            name_ = copy.name_;
            invertRelay_ = copy.invertRelay_;
            voltage_ = copy.voltage_;
        }
    }
}
