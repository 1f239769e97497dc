/*
 * Holds one serial device's settings: a name, a COM port string and a device type, and derives the
 * baud rate from the type. ToJSON writes the settings as a JSON object string, and FromJSON
 * rebuilds a config from a Hashtable of already parsed values. Copy overwrites all three fields
 * from another instance.
 */
using System;
using System.Collections;
using System.CodeDom;

namespace RaceCoordinator
{
    public class DSxxxConfig
    {
        // Constructor
        public DSxxxConfig(string name)
        {
            // Defaults to COM1 and DS300, which gives 57600 baud.
            name_ = name;
            COMPort_ = "COM1";
            type_ = DSType.DS300;
        }
        public DSxxxConfig(string name, string COMPort, DSType type)
        {
            name_ = name;
            COMPort_ = COMPort;
            type_ = type;
        }
        public void Copy( DSxxxConfig copy )
        {
            name_ = copy.Name;
            COMPort_ = copy.COMPort;
            type_ = copy.Type;
        }

        public string Name
        {
            get
            {
                return name_;
            }
            set
            {
                name_ = value;
            }
        }
        public string COMPort
        {
            get
            {
                return COMPort_;
            }
            set
            {
                COMPort_ = value;
            }
        }
        public DSType Type
        {
            get
            {
                return type_;
            }
            set
            {
                type_ = value;
            }
        }

        public int BaudRate
        {
            get
            {
                // DS030 and DS200 run at 4800 baud; every other type, including DS200_B and any
                // unlisted value, runs at 57600.
                switch ( type_ )
                {
                    case DSType.DS030:
                    case DSType.DS200:
                        return 4800;

                    case DSType.DS300:
                    case DSType.DS300RC:
                    case DSType.DS200_B:
                    default:
                        return 57600;
                }
            }
        }
        public string ToJSON( int interfaceType )
        {
            // The interface value is not stored in this class, so the caller supplies it. Type is
            // written as its enum ordinal, so DS300RC becomes 3.
            string output = "{\"Name\":\"" + EscapeJSON( name_ ) + "\", \"Interface\":" + interfaceType;
            output += ", \"COMPort\":\"" + EscapeJSON( COMPort_ ) + "\"";
            output += ", \"Type\":" + (int)type_;

            output += "}";
            return output;
        }
        private static string EscapeJSON( string value )
        {
            // A null value is returned as is, and the string concatenation in ToJSON then writes
            // it as an empty string.
            if ( value == null )
                return value;
            // Only backslashes and quotes are escaped. Backslashes are replaced first so that the
            // backslashes added before quotes are not doubled again.
            return value.Replace( "\\", "\\\\" ).Replace( "\"", "\\\"" );
        }
        static public DSxxxConfig FromJSON( Hashtable table )
        {
            string name = (string)table["Name"];
            string COMPort = (string)table["COMPort"];
            // Type must be a boxed double, which is unboxed and then truncated to an int, so 2.0
            // gives DS300. A missing Name or COMPort key yields null, but a missing Type key
            // throws on unboxing.
            DSType type = (DSType)(int)(double)table["Type"];

            DSxxxConfig config = new DSxxxConfig( name, COMPort, type );

            return config;
        }
        public bool IsDS200
        {
            get
            {
                return type_ == DSType.DS200 || type_ == DSType.DS200_B;
            }
        }
        /// <summary>
        /// ToJSON and FromJSON store these values by ordinal, so reordering or inserting entries
        /// changes what saved values mean.
        /// </summary>
        public enum DSType
        {
            DS030,
            DS200,
            DS300,
            DS300RC,
            DS200_B,
        }
        private string COMPort_;
        private string name_;
        private DSType type_;
    }
}
