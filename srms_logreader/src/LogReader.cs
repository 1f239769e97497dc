/*
 * Scans a debug log line by line, picks out five kinds of message by fixed substrings and turns
 * each into a timestamped entry in per-car lists. Every list of lists is indexed by car id minus
 * one and grows on demand, so the first message for a high id also adds empty lists for every
 * lower id. Parse must run before the getters, which hand back the lists the reader itself holds.
 * Parse never clears them, so a second call on the same reader appends a second log to the first.
 * The latency lists store, for each entry, the milliseconds since that car's previous entry of the
 * same kind.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace srms_logreader
{
    /// <summary>
    /// Class for reading the data from the log file
    /// </summary>
    public class LogReader
    {
        /// <summary>
        /// Takes the first two space-separated tokens as date and time and parses them exactly as
        /// month/day/year and 24-hour time with milliseconds. The invariant culture applies, so the
        /// separators are read literally. A line with another layout throws, and Parse catches that and skips
        /// the line.
        /// </summary>
        private DateTime GetTime(String line)
        {
            string[] splitStr = line.Split(' ');
            string date = splitStr[0];
            string time = splitStr[1];
            return DateTime.ParseExact(date + " " + time, "MM/dd/yyyy HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }
        
        /// <summary>
        /// Markers matched with Contains in Parse. A line is handled by the first marker it matches
        /// in the order of the if chain there, so one line yields at most one entry.
        /// </summary>
        private static readonly string CAR_DATA_RECEIVED = "25] -- DEBUG1:    ***Packet data: 53 54";
        private static readonly string CONTROLLER_DATA_RECEIVED = "Received throttle data";
        private static readonly string DYNAMIC_DATA_SENT = "Sending dynamic throttle data: [";
        private static readonly string PROTOCOL_MISSED_LAP = "SRMS Proto -- WARN: MISSED LAP detected by lb ids";
        private static readonly string RACE_LAP = "LapTime Accepted: It's a lap!!!";

        private static StreamReader GetStreamReader(string logFile)
        {
            return new StreamReader(logFile);
        }

        /// <summary>
        /// Method to parse the data in the log file
        /// </summary>
        /// <param name="logFile">The file to parse</param>
        public void Parse(string logFile)
        {
            // An exception from opening or reading the file stops parsing; entries collected before
            // it stay in the lists, and nothing is reported to the caller.
            StreamReader reader = null;
            try
            {
                reader = GetStreamReader(logFile);
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    try
                    {
                        if (line.Contains(CAR_DATA_RECEIVED))
                        {
                            HandleCarData(line);
                        }
                        else if (line.Contains(CONTROLLER_DATA_RECEIVED))
                        {
                            HandleControllerData(line);
                        }
                        else if (line.Contains(DYNAMIC_DATA_SENT))
                        {
                            HandleDynamicDataSent(line);
                        }
                        else if (line.Contains(RACE_LAP))
                        {
                            HandleLap(line);
                        }
                        else if (line.Contains(PROTOCOL_MISSED_LAP))
                        {
                            HandleMissedLap(line);
                        }
                    }
                    catch (Exception)
                    {
                        // A line that does not parse is skipped; the rest of the log is still read.
                    }
                }
                reader.Close();

            }
            catch (Exception)
            {

            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        private void HandleControllerData(String line)
        {
            DateTime dateTime = GetTime(line);

            // Splitting on brackets, parentheses and commas as well as spaces gives fixed token
            // positions: token 9 holds the car index and tokens 15 and 17 hold the throttle and
            // brake bytes. Empty tokens from adjacent separators still count toward these
            // positions.
            String[] arr = line.Split(' ', ')', '[', ']', ',');
            // The log counts cars from zero, so adding one gives the one-based id the lists use;
            // car index 0 lands in controllerData_[0].
            byte carId = (byte)(Byte.Parse(arr[9]) + 1);
            byte throttle = Byte.Parse(arr[15]);
            byte brake = Byte.Parse(arr[17]);

            // Adds empty lists until index carId - 1 exists. For example, with two lists and carId
            // 4, two lists are added and the entry goes into the fourth.
            while (controllerData_.Count < carId)
            {
                controllerData_.Add(new List<KeyValuePair<DateTime, ControllerData>>());
            }
            ControllerData value = new ControllerData(throttle, brake);
            controllerData_[carId - 1].Add(new KeyValuePair<DateTime, ControllerData>(dateTime, value));
        }

        private void HandleLap(String line)
        {
            DateTime dateTime = GetTime(line);

            string[] splitStr = line.Split(' ');
            // The car index is the part of token 5 before any '(' and is zero-based in the log,
            // hence the +1.
            byte carId = (byte)(Byte.Parse(splitStr[5].Split('(')[0]) + 1);

            while (laps_.Count < carId)
            {
                laps_.Add(new List<DateTime>());
            }
            laps_[carId - 1].Add(dateTime);
        }

        private void HandleMissedLap(String line)
        {
            DateTime dateTime = GetTime(line);

            string[] splitStr = line.Split(' ');
            // Token 12 holds the zero-based car index for a missed lap.
            byte carId = (byte)(Byte.Parse(splitStr[12]) + 1);

            while (missedLaps_.Count < carId)
            {
                missedLaps_.Add(new List<DateTime>());
            }
            missedLaps_[carId - 1].Add(dateTime);
        }

        private void HandleDynamicDataSent(String line)
        {
            DateTime dateTime = GetTime(line);

            String[] arr = line.Split(' ', ']');
            // Unlike the controller, lap and missed-lap handlers, this id is used as read, without
            // +1, so the value in the log is treated as one-based.
            byte carId = Byte.Parse(arr[3]);

            // Both lists grow in the same loop, so dynamicDataSent_ and dynamicDataLatency_ always
            // hold the same number of car lists.
            while (dynamicDataSent_.Count < carId)
            {
                dynamicDataSent_.Add(new List<DateTime>());
                dynamicDataLatency_.Add(new List<KeyValuePair<DateTime, int>>());
            }
            dynamicDataSent_[carId - 1].Add(dateTime);
            if (dynamicDataLatency_[carId - 1].Count == 0)
            {
                // Add the first with a 0 latency
                dynamicDataLatency_[carId - 1].Add(new KeyValuePair<DateTime, int>(dateTime, 0));
            }
            else
            {
                // The gap is measured from this car's last latency entry and truncated to whole
                // milliseconds; sends at 12.100 s and 12.115 s give 15.
                DateTime lastDateTime = dynamicDataLatency_[carId - 1][dynamicDataLatency_[carId - 1].Count - 1].Key;
                // Get the latency since the previous and add that
                Int32 diff = (int)(dateTime - lastDateTime).TotalMilliseconds;
                dynamicDataLatency_[carId - 1].Add(new KeyValuePair<DateTime, int>(dateTime, diff));
            }
        }

        private void HandleCarData(String line)
        {
            DateTime dateTime = GetTime(line);

            string[] splitStr = line.Split(' ');
            // Tokens 13 and 14 are parsed as hex bytes. As in HandleDynamicDataSent, the car id is
            // used as read and treated as one-based.
            byte carId = byte.Parse(splitStr[13], System.Globalization.NumberStyles.HexNumber);
            byte lb = byte.Parse(splitStr[14], System.Globalization.NumberStyles.HexNumber);
                        
            //Strip the upper bits unless the value is 0x6F
            if (lb != 0x6F)
            {
                //subtract 128 if 128 or greater
                if(lb >= 128)
                {
                    // For example, 0xA5 (165) drops to 37 here and to 5 at the next step. A value
                    // of 0x6F skips both steps and reaches AddLbData unchanged.
                    lb -= 128;
                }
                //subtract 32 if 32 or greater
                if(lb > 31)
                {
                    lb -= 32;
                }
            }
           

            // Each car packet feeds three series: lane values (changes only), receive times, and
            // the gap since the car's previous packet.
            AddLbData(carId, dateTime, lb);

            AddCarData(carId, dateTime);

            AddTransmissionLatencyData(carId, dateTime);
            
        }

        private void AddLbData(byte carId, DateTime dateTime, byte lb)
        {
            while(lbs_.Count < carId)
            {
                // New cars start at 0x6F, so a car's first reading that is not 0x6F always differs
                // from it and is recorded.
                lastLbs_.Add(0x6F);
                lbs_.Add(new List<KeyValuePair<DateTime, Byte>>());
            }
            // Only a change from the last value seen is stored. A 0x6F reading updates lastLbs_
            // without being stored, so readings 5, 5, 0x6F, 5 store 5 twice: once at the first
            // reading and once after the 0x6F.
            if (lastLbs_[carId-1] != lb)
            {
                lastLbs_[carId - 1] = lb;
                if(lb != 0x6F)
                {
                    lbs_[carId - 1].Add(new KeyValuePair<DateTime, Byte>(dateTime, lb));
                }
            }
        }

        private void AddTransmissionLatencyData(byte carId, DateTime dateTime)
        {
            while (transmissionLatency_.Count < carId)
            {
                transmissionLatency_.Add(new List<KeyValuePair<DateTime, Int32>>());
            }
            // A car's first packet gets latency 0, and every later one gets the milliseconds since
            // the previous packet of that car; packets at 1.000 s and 4.250 s give 3250.
            if (transmissionLatency_[carId-1].Count == 0)
            {
                // Add the first with a 0 latency
                transmissionLatency_[carId - 1].Add(new KeyValuePair<DateTime, Int32>(dateTime, 0));
            }
            else
            {
                DateTime lastDateTime = transmissionLatency_[carId - 1][transmissionLatency_[carId - 1].Count - 1].Key;
                // Get the latency since the previous and add that
                Int32 diff = (int)(dateTime - lastDateTime).TotalMilliseconds;
                transmissionLatency_[carId - 1].Add(new KeyValuePair<DateTime, Int32>(dateTime, diff));
            }
        }

        private void AddCarData(byte carId, DateTime dateTime)
        {
            while (carDataReceived_.Count < carId)
            {
                // Same growth rule as the other series; the entry for car id n goes into list n -
                // 1.
                carDataReceived_.Add(new List<DateTime>());
            }
            carDataReceived_[carId - 1].Add(dateTime);
        }

        /// <summary>
        /// Method to get the car received data
        /// </summary>
        /// <returns>
        /// The list of list of datetimes where the data was received
        /// Each list in the list is for a car since the beginning of the log
        /// The elements in each list are date time entries when that car's data was received
        /// </returns>
        public List<List<DateTime>> GetCarData()
        {
            // Returns the reader's own list rather than a copy, so callers see later appends and
            // any change a caller makes alters the reader's data.
            return carDataReceived_;
        }

        /// <summary>
        /// Method to get the latency between when the cars' data values arrived
        /// </summary>
        /// <returns>
        /// The list of list of key value pairs
        /// Each list in the list is for an individual car since the beginning of the log
        /// The key is the current date time that the data was received at
        /// The value is how latent the value is from the last date time value 
        /// </returns>
        public List<List<KeyValuePair<DateTime, Int32>>> GetTransmissionLatencyData()
        {
            return transmissionLatency_;
        }

        /// <summary>
        /// Method to get the car's lane brain data
        /// </summary>
        /// <returns>
        /// The list of a list of key value pairs
        /// Each list in the list is for a car since the beginning of the log
        /// The key is the date when the log has shifted from the previous lane brain value
        /// The value is the current lane brain value at the specific date time
        /// </returns>
        public List<List<KeyValuePair<DateTime, Byte>>> GetLbData()
        {
            return lbs_;
        }

        /// <summary>
        /// Method to get when a lap was missed for a car
        /// </summary>
        /// <returns>
        /// The list of a list of datetimes
        /// Each list in the list is for a car since the beginning of the log
        /// The elements represent the date time that a lap was missed
        /// </returns>
        public List<List<DateTime>> GetMissedLapData()
        {
            return missedLaps_;
        }

        /// <summary>
        /// Method to get when a lap was complete for a car
        /// </summary>
        /// <returns>
        /// The list of a list of datetimes
        /// Each list in the list is for a car since the beginning of the log
        /// The elements represent the date time that a lap was complete
        /// </returns>
        public List<List<DateTime>> GetLapData()
        {
            return laps_;
        }

        /// <summary>
        /// Method to get the throttle and brake control data for the cars
        /// </summary>
        /// <returns>
        /// The list of a list of key value pairs
        /// Each list in the list is for a car since the beginning of the log
        /// The key is the date time that a specific control message was received
        /// The value is a ControllerData object which has a brake and throttle value
        /// </returns>
        public List<List<KeyValuePair<DateTime, ControllerData>>> GetControllerData()
        {
            return controllerData_;
        }

        /// <summary>
        /// Method to get the dynamic data that was sent to the cars
        /// </summary>
        /// <returns>
        /// The list of a list of datetimes
        /// Each list in the list is for a car since the beginning of the log
        /// The elements are datetimes for when the dynamic data was sent
        /// </returns>
        public List<List<DateTime>> GetDynamicData()
        {
            return dynamicDataSent_;
        }

        /// <summary>
        /// Method to get the latency between when the dynamic data was sent
        /// </summary>
        /// <returns>
        /// The list of a list of key value pairs
        /// Each list of the list is for a car since the beginning of the log
        /// The key is the current date time that the dynamic data was sent
        /// The value is the latency since the previous value
        /// </returns>
        public List<List<KeyValuePair<DateTime, Int32>>> GetDynamicSentLatencyData()
        {
            return dynamicDataLatency_;
        }

        /// <summary>
        /// Outer lists are indexed by car id minus one, and inner lists keep log order. One series
        /// can hold fewer car lists than another, since each grows only when its own message kind
        /// names a car, so callers must bounds-check each series separately.
        /// </summary>
        private List<List<DateTime>> carDataReceived_ = new List<List<DateTime>>();
        private List<List<KeyValuePair<DateTime, Int32>>> transmissionLatency_ = new List<List<KeyValuePair<DateTime, Int32>>>();
        /// <summary>
        /// The last lane value seen for each car, including 0x6F. AddLbData grows it in step with
        /// lbs_.
        /// </summary>
        private List<Byte> lastLbs_ = new List<Byte>();
        private List<List<KeyValuePair<DateTime, Byte>>> lbs_ = new List<List<KeyValuePair<DateTime, Byte>>>();
        private List<List<DateTime>> laps_ = new List<List<DateTime>>();
        private List<List<DateTime>> missedLaps_ = new List<List<DateTime>>();
        private List<List<KeyValuePair<DateTime, ControllerData>>> controllerData_ = new List<List<KeyValuePair<DateTime, ControllerData>>>();
        /// <summary>
        /// Send times and send-to-send gaps, kept at equal outer length by HandleDynamicDataSent.
        /// </summary>
        private List<List<DateTime>> dynamicDataSent_ = new List<List<DateTime>>();
        private List<List<KeyValuePair<DateTime, Int32>>> dynamicDataLatency_ = new List<List<KeyValuePair<DateTime, Int32>>>();
    }
}
