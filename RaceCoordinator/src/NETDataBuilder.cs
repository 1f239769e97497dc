/*
 * Builds the text TCPServer pushes to its clients: one JSON object per line, keyed like the web
 * server's answers, with "q" naming the part by its WEBServer query bit (track, race drivers,
 * heat, lap data).
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RaceCoordinator
{
    public static class NETDataBuilder
    {
        private static String ToLine(Dictionary<String, Object> msg)
        {
            return JsonConvert.SerializeObject(msg) + "\n";
        }

        public static String GetDrivers(List<RaceParticpant> drivers)
        {
            List<Object> list = new List<Object>();
            foreach (RaceParticpant rp in drivers)
            {
                list.Add(new Dictionary<String, Object> { { "n", rp.Driver.Name }, { "nn", rp.Driver.Nickname }, { "did", rp.Driver.DriverId }, { "s", rp.Seed } });
            }
            return ToLine(new Dictionary<String, Object> { { "q", WEBServer.QUERY_RACE_DRIVER_DATA }, { "d", list } });
        }

        public static String GetTrackMessage(TrackModel track)
        {
            List<Object> lanes = new List<Object>();
            foreach (LaneModel lane in track.Lanes)
            {
                lanes.Add(new Dictionary<String, Object> { { "c", lane.Color }, { "fc", lane.FontColor }, { "l", lane.Length } });
            }
            return ToLine(new Dictionary<String, Object> { { "q", WEBServer.QUERY_TRACK_DATA }, { "n", track.Name }, { "l", lanes } });
        }

        /// <summary>
        /// The heat's drivers in lane order.
        /// </summary>
        public static String GetNewHeatMessage(Int32 heatNumber, Int32 heatCount, HeatModel heat)
        {
            List<Object> drivers = new List<Object>();
            foreach (DriverHeatData driver in heat.Drivers)
            {
                DriverModel model = driver.Driver.Driver;
                drivers.Add(new Dictionary<String, Object> { { "n", model.Name }, { "nn", model.Nickname }, { "did", model.DriverId } });
            }
            return ToLine(new Dictionary<String, Object> { { "q", WEBServer.QUERY_HEAT_DATA }, { "hn", heatNumber }, { "cnt", heatCount }, { "d", drivers } });
        }

        /// <summary>
        /// Like the web heat data, "t" is the countdown while starting and the race time otherwise.
        /// </summary>
        public static String GetHeatStateChangedMessage(Race.RaceState state, Double raceTime, Int32 countdown)
        {
            Object time = Math.Round(raceTime, 3);
            if (state == Race.RaceState.Starting || state == Race.RaceState.Restarting)
            {
                time = countdown;
            }
            return ToLine(new Dictionary<String, Object> { { "q", WEBServer.QUERY_HEAT_DATA }, { "s", (int)state }, { "t", time } });
        }

        public static String GetLapMessage(Int32 lane, Double time)
        {
            return ToLine(new Dictionary<String, Object> { { "q", WEBServer.QUERY_HEAT_DRIVER_LAP_DATA }, { "ln", lane }, { "lt", Math.Round(time, 3) } });
        }
    }
}
