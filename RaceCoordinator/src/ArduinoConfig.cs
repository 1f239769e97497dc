/*
 * Holds the settings for one Arduino race interface: the serial port and baud rate, the debounce
 * time, the hardware type, the inversion and lap/pit/segment flags, the pin role tables and the
 * LED strings. A config is built with defaults, restored by FromJSON from a parsed JSON Hashtable,
 * or written out by ToJSON as a hand-built JSON string. FromJSON reads back every key that ToJSON
 * writes except Interface. The many Get...Indices methods only pass the pin or LED tables, plus
 * any relevant flag, to ManageArduino, which does the grouping. AutoConfigure hands this object to
 * ArduinoProtocol along with the calling thread's Dispatcher.
 */
using System.Collections.Generic;
using System.Windows.Threading;
using System.Data.SQLite;
using System.Collections;

namespace RaceCoordinator
{
    public class ArduinoConfig
    {
        /// <summary>
        /// One LED string, whose leds_ array holds a role value per LED position, with
        /// ManageArduino.LED_UNUSED marking empty positions.
        /// </summary>
        public class LedString
        {
            /// <summary>
            /// stringNum_ is the string's position in the owning config's list; FromJSON and the
            /// default constructor both number strings 0, 1, 2 and so on.
            /// </summary>
            public byte stringNum_;
            public int[] leds_;
            public int numUsedLeds_;
            public int addressableLeds_;
            public int brightness_;
            public double yellowFlagFlashRate_;

            /// <summary>
            /// Counts used positions and records one past the highest used index. For example, leds
            /// {A, UNUSED, B, UNUSED} gives numUsedLeds_ 2 and addressableLeds_ 3. An empty array
            /// gives 0 for both.
            /// </summary>
            public LedString(byte stringNum, int[] leds, int brightness, double yellowFlagFlashRate)
            {
                stringNum_ = stringNum;
                leds_ = leds;
                brightness_ = brightness;
                yellowFlagFlashRate_ = yellowFlagFlashRate;

                numUsedLeds_ = 0;
                addressableLeds_ = 0;
                for(int i = 0; i < leds_.Length; i++)
                {
                    if (leds_[i] != ManageArduino.LED_UNUSED)
                    {
                        numUsedLeds_++;
                        // Gaps below the last used LED still count toward addressableLeds_, but
                        // trailing unused positions do not.
                        addressableLeds_ = i + 1;
                    }
                }
            }
        }

        public string name_;
        public string commPort_;
        public int baudRate_;
        public int debounceUs_;

        /// <summary>
        /// These int flags act as booleans: the getters below treat any nonzero value as on.
        /// </summary>
        public int globalInvertLanes_;
        public int globalInvertRelays_;
        public int globalInvertLights_;
        public int useLapsForPits_;
        public int useLapsForPitEnd_;
        public int usePitsAsLaps_;
        public int useLapsForSegments_;

        public int hardwareType_;

        /// <summary>
        /// Entry values are role constants from ManageArduino, such as MASTER_CALLBUTTON; the
        /// getters group positions by role.
        /// </summary>
        public int[] digitalIds_;
        public int[] analogIds_;

        public List<LedString> ledStrings_;

        public List<string> ledLaneColorOverrides_;

        /// <summary>
        /// Builds a default config: COM1 at 115200 baud, 200 us debounce, Uno hardware, 16 digital
        /// and 8 analog entries, and four LED strings of one entry each at brightness 255 with
        /// flash rate 0.
        /// </summary>
        public ArduinoConfig(string name) {
            name_ = name;
            commPort_ = "COM1";
            baudRate_ = 115200;
            debounceUs_ = 200;
            globalInvertLanes_ = 0;
            globalInvertLights_ = 0;
            globalInvertRelays_ = 0;
            hardwareType_ = ManageArduino.Uno;
            digitalIds_ = new int[16];
            analogIds_ = new int[8];
            ledStrings_ = new List<LedString>();
            ledStrings_.Add(new LedString(0, new int[1], 255, 0));
            ledStrings_.Add(new LedString(1, new int[1], 255, 0));
            ledStrings_.Add(new LedString(2, new int[1], 255, 0));
            ledStrings_.Add(new LedString(3, new int[1], 255, 0));
            ledLaneColorOverrides_ = new List<string>();

            // Entry 12 is given the master call button role by default, matching the fallback pin
            // table in FromJSON.
            digitalIds_[12] = ManageArduino.MASTER_CALLBUTTON;

            useLapsForPits_ = 1;
            useLapsForPitEnd_ = 0;
            usePitsAsLaps_ = 0;
            useLapsForSegments_ = 0;
        }
        /// <summary>
        /// Stores the arrays and lists by reference, so the caller and this config share them
        /// afterwards.
        /// </summary>
        public ArduinoConfig(string name, string commPort, int baudRate, int debounceUs,
            int hardwareType, int globalInvertLanes, int globalInvertRelays, int globalInvertLights, int useLapsForPits, int useLapsForPitEnd, int usePitsAsLaps, int useLapsForSegments, 
            int[] digitalIds, int[] analogIds, 
            List<LedString> ledStrings, List<string> ledLaneColorOverrides)
        {
            name_ = name;
            commPort_ = commPort;
            baudRate_ = baudRate;
            debounceUs_ = debounceUs;
            hardwareType_ = hardwareType;
            globalInvertLanes_ = globalInvertLanes;
            globalInvertRelays_ = globalInvertRelays;
            globalInvertLights_ = globalInvertLights;
            useLapsForPits_ = useLapsForPits;
            useLapsForPitEnd_ = useLapsForPitEnd;
            usePitsAsLaps_ = usePitsAsLaps;
            useLapsForSegments_ = useLapsForSegments;
            digitalIds_ = digitalIds;
            analogIds_ = analogIds;
            ledStrings_ = ledStrings;
            ledLaneColorOverrides_ = ledLaneColorOverrides;
        }

        
        /// <summary>
        /// Assigns each field from the other config. The pin arrays and LED lists become shared
        /// references rather than copies, so later element edits through either config are seen by
        /// both.
        /// </summary>
        public void Copy(ArduinoConfig copy)
        {
            name_ = copy.name_;
            commPort_ = copy.commPort_;
            baudRate_ = copy.baudRate_;
            debounceUs_ = copy.debounceUs_;
            hardwareType_ = copy.hardwareType_;
            globalInvertLanes_ = copy.globalInvertLanes_;
            globalInvertRelays_ = copy.globalInvertRelays_;
            globalInvertLights_ = copy.globalInvertLights_;
            useLapsForPits_ = copy.useLapsForPits_;
            useLapsForPitEnd_ = copy.useLapsForPitEnd_;
            usePitsAsLaps_ = copy.usePitsAsLaps_;
            useLapsForSegments_ = copy.useLapsForSegments_;
            digitalIds_ = copy.digitalIds_;
            analogIds_ = copy.analogIds_;
            ledStrings_ = copy.ledStrings_;
            ledLaneColorOverrides_ = copy.ledLaneColorOverrides_;
        }


        /// <summary>
        /// Each getter converts its int flag with != 0 before delegating to ManageArduino, so for
        /// example useLapsForPits_ of 2 behaves like 1.
        /// </summary>
        public List<int>[] GetLapIndices() { return ManageArduino.GetLapIndices(digitalIds_, analogIds_); }
        public List<int>[] GetSegmentIndices() { return ManageArduino.GetSegmentIndices(useLapsForSegments_ != 0, digitalIds_, analogIds_); }
        public List<int>[] GetPitIndices() { return ManageArduino.GetPitIndices(useLapsForPits_ != 0, digitalIds_, analogIds_); }
        public List<int>[] GetPitEndIndices() { return ManageArduino.GetPitEndIndices(useLapsForPitEnd_ != 0, digitalIds_, analogIds_); }
        public List<int>[] GetLaneCallbuttonIndices() { return ManageArduino.GetLaneCallbuttonIndices(digitalIds_, analogIds_); }
        public List<int>[] GetCallbuttonIndices() { return ManageArduino.GetCallbuttonIndices(digitalIds_, analogIds_); }
        public List<int>[] GetRelayIndices() { return ManageArduino.GetRelayIndices(digitalIds_, analogIds_); }
        public List<int>[] GetLaneRelayIndices() { return ManageArduino.GetLaneRelayIndices(digitalIds_, analogIds_); }
        public List<int>[] GetRedYellowLampIndices() { return ManageArduino.GetRedYellowLampIndices(digitalIds_, analogIds_); }
        public List<int>[] GetGreenYellowLampIndices() { return ManageArduino.GetGreenYellowLampIndices(digitalIds_, analogIds_); }
        public List<int>[] GetStartFinishLampIndices() { return ManageArduino.GetStartFinishLampIndices(digitalIds_, analogIds_); }
        public List<int>[] GetHeatLeaderLampIndices() { return ManageArduino.GetHeatLeaderLampIndices(digitalIds_, analogIds_); }
        public List<int>[] GetMasterPowerStatusIndices() { return ManageArduino.GetMasterPowerStatusIndices(digitalIds_, analogIds_); }
        public List<int>[] GetLanePowerStatusIndices() { return ManageArduino.GetLanePowerStatusIndices(digitalIds_, analogIds_); }

        /// <summary>
        /// Returns the live list; changes made by the caller alter this config.
        /// </summary>
        public List<LedString> GetLedStrings() { return ledStrings_; }
        public List<int>[] GetLedCountdownIndices() { return ManageArduino.GetLedCountdownIndices(ledStrings_); }
        public List<int>[] GetLedRaceStateIndices() { return ManageArduino.GetLedRaceStateIndices(ledStrings_); }
        public List<int>[] GetLedHeatLeaderIndices() { return ManageArduino.GetLedHeatLeaderIndices(ledStrings_); }
        public List<int>[] GetLedHeatLeaderLaneIndices() { return ManageArduino.GetLedHeatLeaderLaneIndices(ledStrings_); }
        public List<int>[] GetLedHeatTimeIndices() { return ManageArduino.GetLedHeatTimeIndices(ledStrings_); }
        public List<int>[] GetLedFuelLevelLaneIndices() { return ManageArduino.GetLedFuelLevelLaneIndices(ledStrings_); }
        public List<int>[] GetLedRefuelingLaneIndices() { return ManageArduino.GetLedRefuelingLaneIndices(ledStrings_); }
        public List<int>[] GetLedLapIndicatorIndices() { return ManageArduino.GetLedLapIndicatorIndices(ledStrings_); }
        /// <summary>
        /// Unlike the pin-based getters above, this one reads the LED strings, through
        /// GetLedLapSensorIndices.
        /// </summary>
        public List<int>[] GetLapSensorIndices() { return ManageArduino.GetLedLapSensorIndices(ledStrings_); }

        /// <summary>
        /// JSON numbers arrive boxed as double, so each element is unboxed as double and then
        /// truncated to int, for example 3.0 to 3 or 2.9 to 2. Any element that is not a boxed
        /// double throws InvalidCastException, which the callers in FromJSON catch.
        /// </summary>
        private static int[] ConvertListToArray(List<object> src)
        {
            int[] result = new int[src.Count];
            for (int i = 0; i < src.Count; i++)
                result[i] = (int)(double)src[i];
            return result;
        }
        /// <summary>
        /// Same as ConvertListToArray but keeps the double value; used for flash rates, which may
        /// be fractional.
        /// </summary>
        private static double[] ConvertListToDoubleArray(List<object> src)
        {
            double[] result = new double[src.Count];
            for (int i = 0; i < src.Count; i++)
                result[i] = (double) src[i];
            return result;
        }

        /// <summary>
        /// Each optional key is read inside its own try, so a missing key (Hashtable returns null,
        /// and unboxing null throws) or a wrong-typed value leaves that setting at its default.
        /// Name and COMPort are plain string casts, so if they are missing they become null rather
        /// than throwing.
        /// </summary>
        public static ArduinoConfig FromJSON(Hashtable table)
        {

            string name = (string)table["Name"];
            string commPort = (string)table["COMPort"];

            int hardwareType = ManageArduino.Uno;
            try {
                hardwareType = (int)(double)table["HardwareType"];
            } catch {
            }
            int invertRelays = 0;
            try { 
                invertRelays = (int)(double)table["InvertRelay"];
            } catch {
            }
            // A missing DebounceUs gives 0 here, not the 200 used by the default constructor.
            int debounceUs = 0;
            try { 
                debounceUs = (int)(double)table["DebounceUs"];
            } catch {
            }

            int invertLanes = 0;
            int invertLights = 0;
            int lapsForPits = 1;
            int[] digitalIds;
            int[] analogIds;

            int pitsAsLaps = 0;

            // These reads share one try. If any of them fails, values read before the failure are
            // kept, but both pin tables fall back to the defaults in the catch below. For example,
            // if CountPitAsLap is missing, InvertLanes, InvertLights and LapPinsForPit still
            // apply.
            try
            {
                invertLanes = (int)(double)table["InvertLanes"];
                invertLights = (int)(double)table["InvertLights"];
                lapsForPits = (int)(double)table["LapPinsForPit"];
                pitsAsLaps = (int)(double)table["CountPitAsLap"];

                List<object> digitalList = (List<object>)table["DigitalPins"];
                digitalIds = ConvertListToArray(digitalList);

                List<object> analogList = (List<object>)table["AnalogPins"];
                analogIds = ConvertListToArray(analogList);
            }
            catch
            {
                // assume using defaults
                analogIds = new int[6];
                // The fallback table has six analog entries: 0 to 4 get START_FINISH_LIGHT_BASE
                // plus 0 to 4, and entry 5 stays 0. There are 14 digital entries, with entry 12
                // set to the master call button.
                for (int i = 0; i < 5; i++)
                    analogIds[i] = ManageArduino.START_FINISH_LIGHT_BASE + i;
                digitalIds = new int[14];
                digitalIds[12] = ManageArduino.MASTER_CALLBUTTON;
            }

            int baudRate = 115200;
            try
            {
                baudRate = (int)(double)table["BaudRate"];
            }
            catch
            {
            }

            int segmentsAsLaps = 0;
            try
            {
                segmentsAsLaps = (int)(double)table["LapPinsForSegments"];
            }
            catch
            {
            }

            int endPitAsLaps = 0;
            try
            {
                endPitAsLaps = (int)(double)table["LapPinsForPitEnd"];
            }
            catch
            {
            }

            // A null array here means the key was absent; the per-string lookups below then use
            // brightness 255 and flash rate 0.
            int[] ledStringBrightness = null;
            try
            {
                List<object> blist = (List<object>)table["LedStringBrightness"];
                ledStringBrightness = ConvertListToArray(blist);
            }
            catch
            {
            }
            double[] ledStringYellowFlagRate = null;
            try
            {
                List<object> elist = (List<object>)table["LedStringYellowFlagFlashRate"];
                ledStringYellowFlagRate = ConvertListToDoubleArray(elist);
            }
            catch
            {
            }

            List<LedString> ledStrings = new List<LedString>();

            try
            {
                // Each item is the list of LED roles for one string, and its position becomes the
                // string number. If one item fails to convert, the strings already added are kept
                // and the padding loop below supplies the rest.
                List<object> ledList = (List<object>)table["LedStrings"];
                for (int i = 0; i < ledList.Count; i++)
                {
                    byte brightness = 255;
                    if (ledStringBrightness != null && ledStringBrightness.Length > i)
                    {
                        // An explicit int-to-byte cast is unchecked by default, so out-of-range
                        // values wrap, for example 300 becomes 44.
                        brightness = (byte)ledStringBrightness[i];
                    }
                    double yellowFlagFlashRate = 0;
                    if (ledStringYellowFlagRate != null && ledStringYellowFlagRate.Length > i)
                    {
                        yellowFlagFlashRate = ledStringYellowFlagRate[i];
                    }
                    ledStrings.Add(new LedString((byte)i, ConvertListToArray((List<object>)ledList[i]), brightness, yellowFlagFlashRate));
                }
            }
            catch
            {
            }

            // Pads the list up to MAX_LED_STRINGS with single-entry strings. For example, with 2
            // strings in the file and a maximum of 4, strings 2 and 3 are added and still take
            // brightness and flash rate from entries 2 and 3 if those exist. Extra strings beyond
            // the maximum are not removed.
            for (int i = ledStrings.Count; i < ManageArduino.MAX_LED_STRINGS; i++)
            {
                byte brightness = 255;
                if (ledStringBrightness != null && ledStringBrightness.Length > i)
                {
                    brightness = (byte)ledStringBrightness[i];
                }
                double yellowFlagFlashRate = 0;
                if (ledStringYellowFlagRate != null && ledStringYellowFlagRate.Length > i)
                {
                    yellowFlagFlashRate = ledStringYellowFlagRate[i];
                }
                ledStrings.Add(new LedString((byte) i, new int[1], brightness, yellowFlagFlashRate));
            }

            // If an entry is not a string, the overrides read before it are kept and the rest are
            // dropped.
            List<string> laneColorOverrides = new List<string>();
            try
            {
                List<object> colorList = (List<object>)table["LedLaneColorOverrides"];
                for (int i = 0; i < colorList.Count; i++)
                {
                    laneColorOverrides.Add((string)colorList[i]);
                }
            }
            catch
            {
            }

            return new ArduinoConfig(name, commPort, baudRate, debounceUs,
                hardwareType, invertLanes, invertRelays, invertLights, lapsForPits, endPitAsLaps, pitsAsLaps, segmentsAsLaps,
                digitalIds, analogIds, ledStrings, laneColorOverrides);
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added in front of quotes are not
        /// doubled again. For example, a"b becomes a\"b. Null passes through.
        /// </summary>
        private static string EscapeJson(string s)
        {
            if (s == null) return s;
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Builds the JSON by string concatenation. interfaceType is written as Interface but is
        /// not a field of this class. Flash rates use the invariant culture so the decimal
        /// separator is always a dot, which keeps the output parseable as JSON.
        /// </summary>
        public string ToJSON(int interfaceType)
        {
            // If name_ is null, EscapeJson returns null and concatenation turns it into an empty
            // string, giving "Name":"".
            string result = "{\"Name\":\"" + EscapeJson(name_) + "\", \"Interface\":" + interfaceType.ToString();

            result += ", \"COMPort\":\"" + EscapeJson(commPort_) + "\"";

            result += ", \"BaudRate\":" + baudRate_.ToString();

            result += ", \"HardwareType\":" + hardwareType_.ToString();
            result += ", \"InvertLanes\":" + globalInvertLanes_.ToString();
            result += ", \"InvertRelay\":" + globalInvertRelays_.ToString();
            result += ", \"InvertLights\":" + globalInvertLights_.ToString();
            result += ", \"LapPinsForPit\":" + useLapsForPits_.ToString();
            result += ", \"CountPitAsLap\":" + usePitsAsLaps_.ToString();
            result += ", \"LapPinsForSegments\":" + useLapsForSegments_.ToString();
            result += ", \"LapPinsForPitEnd\":" + useLapsForPitEnd_.ToString();

            result += ", \"LedStrings\":[";
            // Writes every position of leds_, unused ones included, so FromJSON rebuilds the same
            // array length and indices.
            for (int i = 0; i < ledStrings_.Count; i++)
            {
                if (i > 0) result += ","; 
                result += "[";
                for (int j = 0; j < ledStrings_[i].leds_.Length; j++)
                {
                    if (j > 0) result += ",";
                    result += ledStrings_[i].leds_[j].ToString();
                }
                result += "]";
            }
            result += "]";
            result += ", \"LedStringBrightness\":[";
            // The brightness and flash rate arrays are written in LED string order, because
            // FromJSON matches them to strings by index.
            for (int i = 0; i < ledStrings_.Count; i++)
            {
                if (i > 0) result += ",";
                result += ledStrings_[i].brightness_.ToString();
            }
            result += "]";
            result += ", \"LedStringYellowFlagFlashRate\":[";
            for(int i = 0; i < ledStrings_.Count; i++)
            {
                if (i > 0) result += ",";
                result += ledStrings_[i].yellowFlagFlashRate_.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            result += "]";
            result += ", \"LedLaneColorOverrides\":[";
            for(int i = 0; i < ledLaneColorOverrides_.Count; i++)
            {
                if (i > 0) result += ",";
                result += "\"" + EscapeJson(ledLaneColorOverrides_[i]) + "\"";
            }
            result += "]";

            // Pin tables are written in full so their lengths survive the round trip instead of
            // falling back to the 14/6 defaults.
            result += ", \"DigitalPins\":[";
            for(int i = 0; i < digitalIds_.Length; i++)
            {
                if (i > 0) result += ",";
                result += digitalIds_[i].ToString();
            }
            result += "]";
            result += ", \"AnalogPins\":[";
            for (int i = 0; i < analogIds_.Length; i++)
            {
                if (i > 0) result += ",";
                result += analogIds_[i].ToString();
            }
            result += "]";
            result += ", \"DebounceUs\":" + debounceUs_.ToString();
            result += "}";

            return result;
        }

        // Autoconfig
        public System.Threading.Thread AutoConfigure(string startDir, int timeout)
        {
            // Dispatcher.CurrentDispatcher returns the calling thread's dispatcher and creates one
            // if that thread has none, so the thread that calls this method decides which
            // dispatcher the protocol receives. The returned thread is whatever the protocol's
            // AutoConfigure returns.
            ArduinoProtocol protocol = new ArduinoProtocol();
            return protocol.AutoConfigure(Dispatcher.CurrentDispatcher, this, timeout);
        }
    }
}
