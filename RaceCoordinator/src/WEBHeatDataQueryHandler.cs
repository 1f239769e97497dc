/*
 * Answers the heat-data query by appending one JSON object. The object reports the race state as a
 * number and as a readable name, the heat number, the heat count and a time value. When race is
 * null nothing is appended, and true is returned either way.
 */
using System;
using System.Text;

using System.Net;


namespace RaceCoordinator
{
    public class WEBHeatDataQueryHandler : WEBBaseQueryHandler
    {
        public override bool Handle(Race race, StringBuilder sb, HttpListenerRequest request)
        {
            if (race != null)
            {
                Race.RaceState state = race.CurrentRaceState;

                // Create JSON object for return value.
                sb.Append("{");
                sb.Append(WEBBaseQueryHandler.GetJSONKeyValuePair("q", WEBServer.QUERY_HEAT_DATA));
                // All later pairs are written with a leading comma, so no first flag is needed.
                sb.Append(",");

                // The state is cast to int so that its number is written. Passing the enum itself
                // would make Convert.ToString write its name.
                sb.Append(String.Format("{0}", GetJSONKeyValuePair("s", (int)state)));

                String stateName = "Unknown";
                switch (state)
                {
                    // Unknown and NotStarted both read "Not Started". A state with no case here
                    // keeps "Unknown".
                    case Race.RaceState.Unknown:
                    case Race.RaceState.NotStarted:
                        stateName = "Not Started";
                        break;
                    case Race.RaceState.NotRestarted:
                        stateName = "Not Re-started";
                        break;
                    case Race.RaceState.Starting:
                        stateName = "Starting";
                        break;
                    case Race.RaceState.Restarting:
                        stateName = "Re-starting";
                        break;
                    case Race.RaceState.Racing:
                        stateName = "Racing";
                        break;
                    case Race.RaceState.RacingYellow:
                        stateName = "Racing Yellow";
                        break;
                    case Race.RaceState.Paused:
                        stateName = "Paused";
                        break;
                    case Race.RaceState.HeatOver:
                        stateName = "Heat Over";
                        break;
                    case Race.RaceState.RaceOver:
                        stateName = "Race Over";
                        break;
                    case Race.RaceState.Closing:
                        stateName = "Closing";
                        break;
                }

                sb.Append(String.Format(",{0}", GetJSONKeyValuePair("sname", stateName)));


                sb.Append(String.Format(",{0}", GetJSONKeyValuePair("hn", race.HeatNumber)));
                sb.Append(String.Format(",{0}", GetJSONKeyValuePair("cnt", race.Config.Heats.Count)));

                // While starting or restarting, "t" holds the countdown. In all other states it
                // holds the race time rounded to three decimals, so 12.34567 becomes 12.346.
                if (state == Race.RaceState.Starting || state == Race.RaceState.Restarting)
                {
                    sb.Append(String.Format(",{0}", GetJSONKeyValuePair("t", race.CountDown)));
                }
                else
                {
                    sb.Append(String.Format(",{0}", GetJSONKeyValuePair("t", Math.Round(race.RaceTime, 3))));
                }
                // Close out the returned JSON object.
                sb.Append("}");
            }
            return true;
        }
    }
}
