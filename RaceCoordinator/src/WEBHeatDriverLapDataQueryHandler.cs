/*
 * Answers a web query for per-lap timing of chosen drivers in a heat, as a JSON list written into
 * the shared StringBuilder. For each requested driver id it reads four parallel query arrays by
 * index: the driver ids, a starting lap index, a lap count and a heat number. It then finds that
 * driver in the heat and emits one object per lap with the absolute time, lap time, segment times
 * and position. Any exception during parsing or lookup makes the handler return false.
 */
using System;
using System.Text;
using System.Net;
using System.Collections.Generic;

namespace RaceCoordinator
{
    public class WEBHeatDriverLapDataQueryHandler : WEBBaseQueryHandler
    {
        public override bool Handle(Race race, StringBuilder sb, HttpListenerRequest request)
        {
            // Without a race there is no heat to read, so nothing is written and the query counts
            // as unhandled.
            if (race == null) return false;

            try
            {
                // The four arrays are matched by position, so entry i of each belongs to
                // driverIds[i]; shorter or absent arrays fall back to defaults for that driver.
                String[] previousHeatNumbers = GetParamter(request, "ln[]", WEBServer.QUERY_HEAT_DRIVER_LAP_DATA, -1);
                String[] numLaps = GetParamter(request, "l[]", WEBServer.QUERY_HEAT_DRIVER_LAP_DATA, -1);
                String[] driverIds = GetParamter(request, "did[]", WEBServer.QUERY_HEAT_DRIVER_LAP_DATA, -1);
                String[] heatNumbers = GetParamter(request, "hn[]", WEBServer.QUERY_HEAT_DRIVER_LAP_DATA, -1);
                for (int i = 0; i < driverIds.Length; i++)
                {
                    int driverId = Convert.ToInt32(driverIds[i]);

                    int previousLaps = 0;
                    if ((previousHeatNumbers != null) && (previousHeatNumbers.Length > i))
                    {
                        // This value is the lap index where output starts, so the client can ask
                        // only for laps it has not yet received; the default 0 sends from the
                        // first lap.
                        previousLaps = Convert.ToInt32(previousHeatNumbers[i]);
                    }

                    // With no count given, at most five laps are sent. A count of 0 or less never
                    // reaches zero in the decrement below, so every remaining lap is sent.
                    int numLapsDesired = 5;
                    if ((numLaps != null) && (numLaps.Length > i))
                    {
                        numLapsDesired = Convert.ToInt32(numLaps[i]);
                    }

                    int heatNumber = -1;
                    if ((heatNumbers != null) && (heatNumbers.Length > i))
                    {
                        heatNumber = Convert.ToInt32(heatNumbers[i]);
                    }

                    HeatModel heat;
                    // -1 selects the heat currently held by the race. Any other value indexes the
                    // configured heat list, and an out-of-range index throws and ends in the false
                    // return.
                    if (heatNumber == -1)
                    {
                        heat = race.Heat;
                    }
                    else
                    {
                        heat = race.Config.Heats[heatNumber];
                    }

                    if (i > 0)
                        sb.Append(",");

                    sb.Append("{");
                    sb.Append(WEBHeatDriverLapDataQueryHandler.GetJSONKeyValuePair("q", WEBServer.QUERY_HEAT_DRIVER_LAP_DATA));
                    sb.Append(",");
                    sb.Append(WEBHeatDriverLapDataQueryHandler.GetJSONKeyValuePair("did", driverId));
                    // If no participant in the heat has this id, the object carries only q and
                    // did, with no l array.
                    foreach (DriverHeatData hd in heat.Drivers)
                    {
                        if (hd.Driver.Driver.DriverId == driverId)
                        {
                            sb.Append(String.Format(",{0}", GetJSONArrayKeyStart("l")));

                            List<double> absLapTimes = hd.AbsLapTimes;
                            List<double> lapTimes = hd.LapTimes;
                            MultidimensionalList<double> segmentTimes = hd.GetSegmentTimes();
                            List<int> heatPositions = hd.HeatPositions;

                            bool first = true;
                            // Example: start 3, count 5, ten recorded laps emits laps 3 to 7 and
                            // stops at the break. A start at or beyond the lap count emits an
                            // empty array.
                            for (int j = previousLaps; j < lapTimes.Count; j++)
                            {
                                if (first == true)
                                {
                                    first = false;
                                }
                                else
                                {
                                    sb.Append(String.Format(","));
                                }

                                String segments = GetJSONArrayKeyStart("sts");
                                for (int k = 0; k < segmentTimes.Count(j); k++)
                                {
                                    if (k != 0)
                                        segments += ",";
                                    // Only the first entry of the third index is read for each
                                    // segment of lap j.
                                    segments += Math.Round(segmentTimes[j, k, 0], 3);
                                }
                                segments += GetJSONArrayKeyEnd();

                                String lapDataStr = "{" +
                                GetJSONKeyValuePair("abs", Math.Round(absLapTimes[j], 3)) + "," +
                                GetJSONKeyValuePair("lt", Math.Round(lapTimes[j], 3)) + "," +
                                segments + "," +
                                GetJSONKeyValuePair("p", heatPositions[j]) +
                                "}";
                                sb.Append(String.Format("{0}", lapDataStr));

                                numLapsDesired--;
                                if (numLapsDesired == 0)
                                    break;
                            }
                            sb.Append(GetJSONArrayKeyEnd());

                            break;
                        }
                    }
                    sb.Append("}");
                }
                // Success needs at least one driver id, so an empty id list returns false even
                // though no error occurred.
                if (driverIds.Length > 0)
                    return true;
            }
            catch (Exception ex)
            {
                return false;
            }

            return false;
        }
    }
}
