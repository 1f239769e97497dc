/*
 * Sends the track name and one object per lane with its colour, a fixed "White" foreground colour
 * and its length, as JSON for the web client. It returns true even without a race, in which case
 * nothing is appended.
 */
using System;
using System.Text;
using System.Net;

namespace RaceCoordinator
{
    class WEBTrackDataQueryHandler : WEBBaseQueryHandler
    {
        public override bool Handle(Race race, StringBuilder sb, HttpListenerRequest request)
        {
            if (race != null)
            {
                sb.Append("{");
                sb.Append(WEBBaseQueryHandler.GetJSONKeyValuePair("q", WEBServer.QUERY_TRACK_DATA));
                sb.Append(",");

                TrackModel trackModel = race.Config.Track;
                
                sb.Append(String.Format("{0}", WEBBaseQueryHandler.GetJSONKeyValuePair("n", trackModel.Name)));
                sb.Append(String.Format(",{0}", WEBBaseQueryHandler.GetJSONArrayKeyStart("l")));
                for (int i = 0; i < trackModel.Lanes.Length; i++)
                {
                    // The comma goes before every lane except the first, so a track with no lanes
                    // yields an empty array.
                    if (i != 0)
                    {
                        sb.Append(String.Format(","));
                     }

                    String trackStr =
                    "{" +
                    WEBBaseQueryHandler.GetJSONKeyValuePair("c", trackModel.Lanes[i].Color) + "," +
                    WEBBaseQueryHandler.GetJSONKeyValuePair("fc", "White") + "," +
                    WEBBaseQueryHandler.GetJSONKeyValuePair("l", trackModel.Lanes[i].Length) +
                    "}";

                    sb.Append(String.Format("{0}", trackStr));
                }
                sb.Append(String.Format("{0}", WEBBaseQueryHandler.GetJSONArrayKeyEnd()));

                sb.Append("}");
            }

            return true;
        }
    }
}
