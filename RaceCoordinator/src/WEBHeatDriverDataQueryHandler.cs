/*
 * Answers the heat-driver query with a JSON object whose "d" array holds one object per driver in
 * a heat. The "f[]" parameter picks which fields to write and "hn[]" picks the heat; both are read
 * through GetParamter with this query's bit. Each driver's fields then pass through WriteField,
 * which drops keys that are not on the whitelist.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Net;

namespace RaceCoordinator
{
    public class WEBHeatDriverDataQueryHandler : WEBBaseQueryHandler
    {
        public override bool Handle(Race race, StringBuilder sb, HttpListenerRequest request)
        {
            if (race != null)
            {
                HashSet<String> whiteList = new HashSet<String>();
                // All "f[]" values tagged with this query's bit are collected. A request such as
                // f[]=B:n:l, where B is the query's number, writes only the name and laps fields.
                String[] whiteListValues = WEBBaseQueryHandler.GetParamter(request, "f[]", WEBServer.QUERY_HEAT_DRIVER_DATA, -1);
                if (whiteListValues != null)
                {
                    for (int i = 0; i < whiteListValues.Length; i++)
                    {
                        whiteList.Add(whiteListValues[i]);
                    }
                }
                // No whitelist, pass all fields.
                if (whiteList.Count == 0)
                {
                    // The "*" entry later sets doAll, which makes WriteField skip the whitelist
                    // check.
                    whiteList.Add("*");
                }

                int heatNumber = -1;
                // Only the first value tagged with this bit is used, and a non-numeric value makes
                // Convert.ToInt32 throw.
                String[] heatNValues = WEBBaseQueryHandler.GetParamter(request, "hn[]", WEBServer.QUERY_HEAT_DRIVER_DATA, 0);
                if (heatNValues != null)
                {
                    heatNumber = Convert.ToInt32(heatNValues[0]);
                }


                // Create JSON object for return value.
                sb.Append("{");
                sb.Append(WEBBaseQueryHandler.GetJSONKeyValuePair("q", WEBServer.QUERY_HEAT_DRIVER_DATA));
                sb.Append(",");

                // Query result was a list of driver.  Translate it to JSON
                sb.Append(GetJSONArrayKeyStart("d"));


                HeatModel heat;
                // A missing heat number (-1), or one outside the configured heats, falls back to
                // the race's current heat. With 4 heats, hn 4 uses race.Heat while hn 2 uses
                // Heats[2].
                if (heatNumber < 0 || heatNumber >= race.Config.Heats.Count)
                {
                    heat = race.Heat;
                }
                else
                {
                    heat = race.Config.Heats[heatNumber];
                }

                bool doAll = whiteList.Contains("*");
                bool first = true;
                foreach (DriverHeatData driver in heat.Drivers)
                {
                    if (first)
                    {
                        sb.Append("{");
                        first = false;
                    }
                    else
                    {
                        sb.Append(",{");
                    }
                    // Outside speed tests and timed races, a driver with id 0 is written as an
                    // empty object. The array therefore still has one element per heat driver, and
                    // positions match heat.Drivers.
                    if (driver.Driver.Driver.DriverId == 0 && race.Config.RotationType != Race.RotationTypes.SPEED_TEST && race.Config.RotationType != Race.RotationTypes.TIMED_RACE)
                    {
                        sb.Append("}");
                        continue;
                    }

                    // first_field stays true only while every WriteField call has skipped its key.
                    // The first written field makes it false, so each later field gets a leading
                    // comma.
                    bool first_field = true;

                    first_field &= WriteField(sb, doAll, whiteList, "n", driver.Driver.Driver.Name, first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "nn", driver.Driver.Driver.Nickname, first_field);
                    // Single times are rounded to three decimals here, because GetJSONKeyValuePair
                    // rounds only lists.
                    first_field &= WriteField(sb, doAll, whiteList, "rt", Math.Round(driver.ReactionTime, 3), first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "led", driver.LapsLed, first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "l", Math.Round(driver.NumLaps, 3), first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "lt", Math.Round(driver.LastLapTime, 3), first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "sts", driver.GetLastSegmentTimes(), first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "blt", Math.Round(driver.BestHeatLapTime, 3), first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "a", Math.Round(driver.AvgLapTime, 3), first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "g", Math.Round(driver.GapLeader, 3), first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "gp", Math.Round(driver.GapPosition, 3), first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "p", driver.FinalPosition, first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "f", driver.Driver.Fuel, first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "fm", race.Config.FuelDigitalCapacity, first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "did", driver.Driver.Driver.DriverId, first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "bfp", driver.Driver.BlackFlagTolerance, first_field);
                    first_field &= WriteField(sb, doAll, whiteList, "bft", driver.Driver.BlackFlagTime, first_field);

                    sb.Append("}");
                }


                sb.Append(GetJSONArrayKeyEnd());
                // Close out the returned JSON object.



                sb.Append("}");
            }

            return true;
        }
    }

}
