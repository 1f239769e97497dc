/*
 * Builds the race summary JSON: the race name, the record lap, record score and best lap, and an
 * array of every configured driver with name, nickname, seed, id and the list of heat numbers that
 * driver runs in. Unlike some handlers it returns true even when there is no race, in which case
 * nothing is appended.
 */
using System;
using System.Text;
using System.Net;

namespace RaceCoordinator
{
    public class WEBRaceDataQueryHandler : WEBBaseQueryHandler
    {
        public override bool Handle(Race race, StringBuilder sb, HttpListenerRequest request)
        {
            if (race != null)
            {
                sb.Append("{");
                sb.Append(WEBBaseQueryHandler.GetJSONKeyValuePair("q", WEBServer.QUERY_RACE_DATA));
                sb.Append(",");
                sb.Append(String.Format("{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("n", race.Config.RaceName)));

                // record lap
                if (race.RecordLap != null && race.RecordLap.Value > 0)
                {
                    // The final false tells WriteField this is not the first field. The same flag
                    // is threaded through later calls as first2, and here q and n have already
                    // been written.
                    WEBBaseQueryHandler.WriteField(sb, true, null, "rlt", race.RecordLap.ToWebServerJSON(), false);
                }
                else
                {
                    WEBBaseQueryHandler.WriteField(sb, true, null, "rlt", "{}", false);
                }

                // record heat
                if (race.RecordScore != null && race.RecordScore.Value > 0)
                {
                    WEBBaseQueryHandler.WriteField(sb, true, null, "rs", race.RecordScore.ToWebServerJSON(), false);
                }
                else
                {
                    WEBBaseQueryHandler.WriteField(sb, true, null, "rs", "{}", false);
                }

                // best lap
                if (race.BestLap != null && race.BestLap.Value > 0)
                {
                    WEBBaseQueryHandler.WriteField(sb, true, null, "blt", race.BestLap.ToWebServerJSON(), false);
                }
                else
                {
                    WEBBaseQueryHandler.WriteField(sb, true, null, "blt", "{}", false);
                }
                
                // drivers
                sb.Append(String.Format("," + WEBBaseQueryHandler.GetJSONArrayKeyStart("d")));
                bool first = true;
                // The first flag controls commas between driver objects, and first2 does the same
                // for fields inside one object. WriteField's result is combined with first2 so the
                // flag stays true only while no field has been emitted.
                foreach (RaceParticpant rp in race.Config.Drivers)
                {
                    bool first2 = true;

                    if (first != true)
                    {
                        sb.Append(",{");
                    }
                    else
                    {
                        sb.Append("{");
                        first = false;
                    }

                    first2 &= WriteField(sb, true, null, "n", rp.Driver.Name, first2); 
                    first2 &= WriteField(sb, true, null, "nn", rp.Driver.Nickname, first2); 
                    first2 &= WriteField(sb, true, null, "s", rp.Seed, first2);
                    first2 &= WriteField(sb, true, null, "did", rp.Driver.DriverId, first2);

                    // driver heat numbers
                    sb.Append(String.Format("," + WEBBaseQueryHandler.GetJSONArrayKeyStart("h")));
                    for (int j = 0; j < rp.HeatNumbers.Count; j++)
                    {
                        if (j != 0)
                            sb.Append(",");
                        sb.Append(rp.HeatNumbers[j]);
                    }
                    sb.Append(WEBBaseQueryHandler.GetJSONArrayKeyEnd());

                    sb.Append("}");
                }
                sb.Append(WEBBaseQueryHandler.GetJSONArrayKeyEnd());

                sb.Append("}");
            }

            return true;
        }
    }
}
