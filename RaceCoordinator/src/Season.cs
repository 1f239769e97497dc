using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;

namespace RaceCoordinator
{
    /// <summary>
    /// A season: the season points each driver scored in each race run in it, and the standings
    /// after dropping each driver's DropN worst races. The races are kept in the Seasons row.
    /// </summary>
    public class Season
    {
        /// <summary>
        /// One race of the season: its stat file, its date and index in its event, and the drivers
        /// in season points order with their points.
        /// </summary>
        public class SeasonRace
        {
            public string StatFile;
            public string Date;
            public int EventIndex;
            public List<long> DriverIds = new List<long>();
            public List<double> Points = new List<double>();
        }

        private class Standing
        {
            public DriverModel driver_;
            public double total_;
            public double dropped_;
            public int numRaces_;
        }

        private Database db_;
        private string startDir_;
        private long id_;
        private string name_;
        private int dropN_;
        private List<SeasonRace> races_;
        private List<Race> raceList_;
        private Dictionary<long, DriverModel> drivers_;
        private List<Standing> standings_;

        public Season(Database db)
        {
            db_ = db;
            name_ = "";
            races_ = new List<SeasonRace>();
            drivers_ = new Dictionary<long, DriverModel>();
            standings_ = new List<Standing>();
        }

        /// <summary>
        /// Reads the season from the database; null when there is no such season.
        /// </summary>
        public static Season GetSeason(Database db, string startDir, long seasonId, bool loading)
        {
            DataSet ds;
            if (!db.GetSeason(seasonId, out ds) || ds.Tables[0].Rows.Count == 0)
            {
                return null;
            }
            DataRow row = ds.Tables[0].Rows[0];
            Season season = new Season(db);
            season.startDir_ = startDir;
            season.id_ = seasonId;
            season.name_ = Database.RowKeyToString(row, "Name");
            season.dropN_ = (int)Database.RowKeyToLong(row, "DropN");
            string races = Database.RowKeyToString(row, "Races");
            if (!string.IsNullOrEmpty(races))
            {
                season.races_ = JsonConvert.DeserializeObject<List<SeasonRace>>(races);
            }
            season.UpdateStandings();
            return season;
        }

        public string Name { get { return name_; } }
        public int DropN { get { return dropN_; } }
        public int NumRaces { get { return races_.Count; } }
        public int NumDrivers { get { return standings_.Count; } }

        /// <summary>
        /// The races of the season, loaded from their stat files when first asked for.
        /// </summary>
        public List<Race> Races
        {
            get
            {
                if (raceList_ == null)
                {
                    raceList_ = new List<Race>();
                    foreach (SeasonRace r in races_)
                    {
                        Race race = Race.StartLoad(App.GetDataFolder() + "/stats/" + r.StatFile, db_, startDir_, null, null, null);
                        if (race != null)
                        {
                            raceList_.Add(race);
                        }
                    }
                }
                return raceList_;
            }
        }

        /// <summary>
        /// Takes the season points of the race's drivers from the race standings and stores them
        /// as this race of the season; a loaded race is already stored and is not written again.
        /// </summary>
        public void UpdateCurrentDrivers(Race race, List<RaceParticpant> drivers, int eventIndex, bool loading)
        {
            RaceConfig c = race.Config;
            List<DriverModel> models = new List<DriverModel>();
            List<double> points = new List<double>();
            for (int i = 0; i < drivers.Count; i++)
            {
                double value;
                RaceParticpant p = race.Standings.GetFinalRaceSeasonStandingsDriver(i, true, c.ScoringMethod, c.OverallAccumulate,
                    c.GroupMinAdvancing, c.StepUp, c.SeasonScoreList, c.SeasonLapCarryOverPCT, c.SeasonHeatScoreList,
                    c.SeasonScoreLapBonus, c.SeasonScoreLaneLapBonus, c.SeasonOneBonusPer, c.SeasonScoreHeatLapBonus, out value);
                if (p == null)
                {
                    break;
                }
                // The season's led bonuses, as the standings give the overall ones
                value += (p.LapsLed > 0 ? c.SeasonBonusLedOverallLaps : 0) + (p.LedLeader ? c.SeasonBonusMostOverallLed : 0)
                    + (p.Heats.Exists(h => h.LapsLed > 0) ? c.SeasonBonusLedHeatLaps : 0) + p.Heats.FindAll(h => h.LedLeader).Count * c.SeasonBonusMostHeatLed;
                models.Add(p.Driver);
                points.Add(value);
            }
            SetRaceScores(race.StatFile, race.RaceDate, eventIndex, models, points, !loading);
        }

        /// <summary>
        /// Puts the race's scores in place of an earlier run of the same race, or adds the race,
        /// and works out the standings again.
        /// </summary>
        public void SetRaceScores(string statFile, string date, int eventIndex, List<DriverModel> drivers, List<double> points, bool save)
        {
            SeasonRace race = FindRace(date, eventIndex);
            if (race == null)
            {
                race = new SeasonRace();
                race.StatFile = statFile;
                race.Date = date;
                race.EventIndex = eventIndex;
                races_.Add(race);
                raceList_ = null;
            }
            race.DriverIds.Clear();
            race.Points.Clear();
            for (int i = 0; i < drivers.Count; i++)
            {
                if (drivers[i].DriverId > 0)
                {
                    drivers_[drivers[i].DriverId] = drivers[i];
                    race.DriverIds.Add(drivers[i].DriverId);
                    race.Points.Add(points[i]);
                }
            }
            if (save)
            {
                db_.UpdateSeasonRaces(id_, JsonConvert.SerializeObject(races_), races_.Count);
            }
            UpdateStandings();
        }

        public void GetInfoByPosition(int position, out DriverModel driver, out double totalPoints, out double droppedPoints, out int numRaces)
        {
            Standing s = standings_[position];
            driver = s.driver_;
            totalPoints = s.total_;
            droppedPoints = s.dropped_;
            numRaces = s.numRaces_;
        }

        /// <summary>
        /// The driver at a position of a race of the season and the points scored there.
        /// </summary>
        public bool GetRaceScore(int position, string date, int eventIndex, out DriverModel driver, out double points)
        {
            SeasonRace race = FindRace(date, eventIndex);
            if (race == null || position >= race.DriverIds.Count)
            {
                driver = null;
                points = 0.0;
                return false;
            }
            driver = GetDriver(race.DriverIds[position]);
            points = race.Points[position];
            return true;
        }

        /// <summary>
        /// The points a driver scored in the season's racePos-th race; false if not in it.
        /// </summary>
        public bool GetRaceScore(long driverId, int racePos, out double points)
        {
            int index = races_[racePos].DriverIds.IndexOf(driverId);
            points = index >= 0 ? races_[racePos].Points[index] : 0.0;
            return index >= 0;
        }

        private SeasonRace FindRace(string date, int eventIndex)
        {
            return races_.Find(r => r.Date == date && (eventIndex < 0 || r.EventIndex == eventIndex));
        }

        private DriverModel GetDriver(long driverId)
        {
            DriverModel driver;
            if (!drivers_.TryGetValue(driverId, out driver))
            {
                driver = new DriverModel(db_, startDir_, driverId, "Unknown");
                drivers_[driverId] = driver;
            }
            return driver;
        }

        /// <summary>
        /// A race a driver missed counts 0. The DropN lowest races are dropped, but never the
        /// last one left.
        /// </summary>
        private void UpdateStandings()
        {
            Dictionary<long, List<double>> results = new Dictionary<long, List<double>>();
            Dictionary<long, int> raced = new Dictionary<long, int>();
            for (int r = 0; r < races_.Count; r++)
            {
                for (int i = 0; i < races_[r].DriverIds.Count; i++)
                {
                    long id = races_[r].DriverIds[i];
                    if (!results.ContainsKey(id))
                    {
                        results[id] = new List<double>(new double[races_.Count]);
                        raced[id] = 0;
                    }
                    results[id][r] += races_[r].Points[i];
                    raced[id]++;
                }
            }

            standings_ = new List<Standing>();
            foreach (KeyValuePair<long, List<double>> result in results)
            {
                List<double> scores = result.Value;
                scores.Sort();
                Standing s = new Standing();
                s.driver_ = GetDriver(result.Key);
                s.numRaces_ = raced[result.Key];
                int drop = Math.Min(dropN_, scores.Count - 1);
                for (int i = 0; i < scores.Count; i++)
                {
                    if (i < drop)
                    {
                        s.dropped_ += scores[i];
                    }
                    else
                    {
                        s.total_ += scores[i];
                    }
                }
                standings_.Add(s);
            }
            standings_.Sort((a, b) => b.total_.CompareTo(a.total_));
        }
    }
}
