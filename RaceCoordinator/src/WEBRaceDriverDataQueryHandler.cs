/*
 * Returns the overall race standings as a JSON array, one object per configured driver in
 * standings order. An optional f[] list limits which short field keys appear in each object; an
 * empty or missing list means all fields. It returns true even when there is no race, with nothing
 * appended.
 */
using System;
using System.Text;
using System.Net;
using System.Collections.Generic;

namespace RaceCoordinator
{
    public class WEBRaceDriverDataQueryHandler : WEBBaseQueryHandler
    {
        public override bool Handle(Race race, StringBuilder sb, HttpListenerRequest request)
        {
            if (race != null)
            {
                RaceConfig c = race.Config;
                Standings_v2 s = race.Standings;
                
                // optional filter fields...
                HashSet<String> filterFields = new HashSet<string>();
                String[] filterDriverFields = GetParamter(request, "f[]", WEBServer.QUERY_RACE_DRIVER_DATA, -1);
                bool desiredAllFields;
                if (filterDriverFields != null)
                {
                    for (int i = 0; i < filterDriverFields.Length; i++)
                    {
                        filterFields.Add(filterDriverFields[i]);
                    }
                }
                // With no filter given, "*" is added so that every field is written.
                if (filterFields.Count == 0)
                    filterFields.Add("*");

                sb.Append("{");
                sb.Append(WEBBaseQueryHandler.GetJSONKeyValuePair("q", WEBServer.QUERY_RACE_DRIVER_DATA));
                sb.Append(",");
                sb.Append(String.Format(WEBBaseQueryHandler.GetJSONArrayKeyStart("d")));
                
                desiredAllFields = filterFields.Contains("*");
                // Index i is a standings position rather than a slot in the driver list. The
                // participant for each position is fetched using the configured scoring,
                // accumulation, group advancing and step-up rules, which also supply the overall
                // score.
                for (int i = 0; i < c.Drivers.Count; i++)
                {
                    int numHeats;
                    double overallScore;
                    RaceParticpant rp = s.GetFinalStandingsDriver(i, c.ScoringMethod, c.OverallAccumulate, c.GroupMinAdvancing, c.StepUp, out numHeats, out overallScore);

                    if (i != 0)
                    {
                        sb.Append(",{");
                    }
                    else
                    {
                        sb.Append("{");
                    }

                    // first is cleared once a field is written, so the comma goes only between
                    // fields that actually pass the filter; a filter matching nothing leaves an
                    // empty object.
                    bool first = true;
                    first &= WriteField(sb, desiredAllFields, filterFields, "n", rp.Driver.Name, first);
                    first &= WriteField(sb, desiredAllFields, filterFields, "nn", rp.Driver.Nickname, first);
                    first &= WriteField(sb, desiredAllFields, filterFields, "did", rp.Driver.DriverId, first);
                    // The score and the time and gap values are rounded to three decimal places.
                    first &= WriteField(sb, desiredAllFields, filterFields, "v", Math.Round(overallScore, 3), first);
                    first &= WriteField(sb, desiredAllFields, filterFields, "led", rp.LapsLed, first);
                    first &= WriteField(sb, desiredAllFields, filterFields, "l", Math.Round(rp.NumLaps, 3), first);
                    first &= WriteField(sb, desiredAllFields, filterFields, "blt", Math.Round(rp.BestLapTime, 3), first);
                    first &= WriteField(sb, desiredAllFields, filterFields, "a", Math.Round(rp.AvgLapTime, 3), first);
                    first &= WriteField(sb, desiredAllFields, filterFields, "g", Math.Round(rp.GapLeader, 3), first);
                    first &= WriteField(sb, desiredAllFields, filterFields, "gp", Math.Round(rp.GapPosition, 3), first);

                    sb.Append("}");
                }
                sb.Append(WEBBaseQueryHandler.GetJSONArrayKeyEnd());

                sb.Append("}");
            }

            return true;
        }
    }
}
