/*
 * Writes the race's rule settings as one JSON object for the web client, mapping configuration
 * values onto short keys and numeric codes.
 */
using System;
using System.Text;
using System.Net;

namespace RaceCoordinator
{
    public class WEBRaceConfig : WEBBaseQueryHandler
    {
        public override bool Handle(Race race, StringBuilder sb, HttpListenerRequest request)
        {
            if (race != null)
            {
                RaceConfig c = race.Config;

                sb.Append("{");
                sb.Append(WEBBaseQueryHandler.GetJSONKeyValuePair("q", WEBServer.QUERY_RACE_CONFIG_DATA));
                sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("f", c.FuelDigitalUse)));
                sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("d", true)));
                sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("srms", true)));
                // The scoring method and both penalty types are sent one higher than the stored
                // value, so a stored 0 goes out as 1.
                sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("hs", c.ScoringMethod + 1)));
                sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("su", c.StepUp)));
                sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("dn", c.DropHeats)));
                // The heat end code depends on the limits. Code 1 means neither a lap nor a time
                // limit is set, and its value is 0. Code 2 means a time limit, which wins whenever
                // MaxTime is positive even if MaxLaps is also set. Code 3 means a lap limit. For
                // example, MaxTime 0 and MaxLaps 20 give he 3 and hev 20.
                if ((c.MaxLaps == 0) && (c.MaxTime == 0))
                {
                    sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("he", 1)));
                    sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("hev", 0)));
                }
                else if (c.MaxTime > 0)
                {
                    sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("he", 2)));
                    sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("hev", c.MaxTime)));
                }
                else
                {
                    sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("he", 3)));
                    sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("hev", c.MaxLaps)));
                }    
                sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("bf", c.BlackFlagPenaltyType + 1)));
                sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("bft", c.BlackFlagTime)));
                sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("bffs", c.BlackFlagFalseStartPenaltyType + 1)));
                sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("bffst", c.BlackFlagFalseStartTime)));
                sb.Append("}");

                return true;
            }

            // Without a race nothing is appended and the query is reported as not handled.
            return false;
        }
    }
}
