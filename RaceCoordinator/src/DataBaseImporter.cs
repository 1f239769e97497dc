/*
 * Reads and writes race-management records in SQLite tables: drivers, cars, tracks, lanes, events,
 * races and seasons. Every command is created from the shared sqlite_ object. Writers build one
 * statement per call, either by appending column pieces through AddUpdateParameter or
 * AddAddParameter and then the key clause, or by formatting a numeric id straight into the SQL.
 * Readers either resolve a name to its id with a bound single-column query, or hand a SELECT to
 * GetDataSet. The name-based GetTrack and GetEvent chain those two steps. Methods with their own
 * try block swallow any exception and return false, while the GetDataSet callers return that
 * helper's result unchanged.
 */
namespace RaceCoordinator
{
    using SQLite = System.Data.SQLite;

    public partial class Database
    {
        /// <summary>
        /// Writes all of the listed columns of one Drivers row in a single UPDATE, passing every
        /// argument to AddUpdateParameter, whether it is a string, an int or a double. Returns true
        /// once ExecuteNonQuery completes. The affected-row count is not checked, so an id that
        /// matches no row still yields true.
        /// </summary>
        public bool UpdateDriver(long id, string name, string nickname, string imageURI, string personalBestLapAudioPath,
            string personalBestHeatLapAudioPath, string personalLapAudioPath, string recordLapAudioPath,
            string recordLaneLapAudioPath, string newRaceLeaderAudioPath, string newHeatLeaderAudioPath,
            string bestLapAudioPath, string bestLaneLapAudioPath, string bestHeatLapAudioPath, string falseStartAudioPath,
            string fuelPitInAudioPath, string fuelWarningPrefix, string stopGoPenaltyAudioPath, string minLaptimeAudioPath, string breakoutTimeAudioPath,
            int throttlePCT, string racingStateImageURI, string pauseStateImageURI, string lastLapStateImageURI, 
            string finishedStateImageURI, string dqStateImageURI, string pitStateImageURI, string deslotStateImageURI, string outOfOrderStateImageURI,
            int controller, int ghostCarType, double ghostCarThrottlePCT, double ghostCarLCAttemptTime, double ghostCarLCPercent, int ghostCarResetLc, string ghostCarFile, 
            double ghostCarSafeThrottlePCT, int ghostCarIsReal, int ghostCarIsSafetyCar, double ghostCarPitStopDelay, double ghostCarPitBayStopDelay,
            double ghostCarPitStopFuelLevelPCT, double ghostCarStartDelayMin, double ghostCarStartDelayMax, double ghostCarPitApproachSpeed)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                // CommandText starts with only the SET head, and each call below adds to it. The
                // statement is not complete until the WHERE clause is appended after the last
                // call.
                cmd.CommandText = "UPDATE Drivers SET ";

                // Only this first call passes an empty separator, and every later call passes a
                // comma. Keep that pattern when adding or reordering columns so the pieces still
                // join into one comma-separated list.
                AddUpdateParameter(cmd, "", "Name", "@name", name);
                AddUpdateParameter(cmd, ",", "Nickname", "@nickname", nickname);
                AddUpdateParameter(cmd, ",", "ImageURI", "@imageURI", imageURI);
                AddUpdateParameter(cmd, ",", "BestLapSoundURI", "@personalBestLapAudioPath", personalBestLapAudioPath);
                AddUpdateParameter(cmd, ",", "BestHeatLapSoundURI", "@personalBestHeatLapAudioPath", personalBestHeatLapAudioPath);
                AddUpdateParameter(cmd, ",", "LapSoundURI", "@personalLapAudioPath", personalLapAudioPath);
                AddUpdateParameter(cmd, ",", "NewRecordLapSoundURI", "@recordLapAudioPath", recordLapAudioPath);
                AddUpdateParameter(cmd, ",", "NewRecordLaneLapSoundURI", "@recordLaneLapAudioPath", recordLaneLapAudioPath);
                AddUpdateParameter(cmd, ",", "NewRaceLeaderSoundURI", "@newRaceLeaderAudioPath", newRaceLeaderAudioPath);
                AddUpdateParameter(cmd, ",", "NewHeatLeaderSoundURI", "@newHeatLeaderAudioPath", newHeatLeaderAudioPath);
                AddUpdateParameter(cmd, ",", "NewBestLapSoundURI", "@bestLapAudioPath", bestLapAudioPath);
                AddUpdateParameter(cmd, ",", "NewBestLaneLapSoundURI", "@bestLaneLapAudioPath", bestLaneLapAudioPath);
                AddUpdateParameter(cmd, ",", "NewBestHeatLapSoundURI", "@bestHeatLapAudioPath", bestHeatLapAudioPath);
                AddUpdateParameter(cmd, ",", "FalseStartSoundURI", "@falseStartAudioPath", falseStartAudioPath);
                AddUpdateParameter(cmd, ",", "FuelPitInURI", "@fuelPitInURI", fuelPitInAudioPath);
                AddUpdateParameter(cmd, ",", "FuelWarningSoundPrefix", "@fuelWarningPrefix", fuelWarningPrefix);
                AddUpdateParameter(cmd, ",", "StopAndGoPenaltySoundURI", "@stopGoPenaltyAudioPath", stopGoPenaltyAudioPath);
                AddUpdateParameter(cmd, ",", "MinLapTimeSoundURI", "@minLaptimeAudioPath", minLaptimeAudioPath);
                AddUpdateParameter(cmd, ",", "BreakoutTimeSoundURI", "@breakoutTimeAudioPath", breakoutTimeAudioPath);
                // Integer and double values go through the same helper as the string columns.
                AddUpdateParameter(cmd, ",", "ThrottlePCT", "@throttlePCT", throttlePCT);
                AddUpdateParameter(cmd, ",", "RacingStateImageURI", "@racingStateImageURI", racingStateImageURI);
                AddUpdateParameter(cmd, ",", "PauseStateImageURI", "@pauseStateImageURI", pauseStateImageURI);
                AddUpdateParameter(cmd, ",", "LastLapStateImageURI", "@lastLapStateImageURI", lastLapStateImageURI);
                AddUpdateParameter(cmd, ",", "FinishedStateImageURI", "@finishedStateImageURI", finishedStateImageURI);
                AddUpdateParameter(cmd, ",", "DQStateImageURI", "@dqStateImageURI", dqStateImageURI);
                AddUpdateParameter(cmd, ",", "PitStateImageURI", "@pitStateImageURI", pitStateImageURI);
                AddUpdateParameter(cmd, ",", "DeslotStateImageURI", "@deslotStateImageURI", deslotStateImageURI);
                AddUpdateParameter(cmd, ",", "OutOfOrderStateImageURI", "@outOfOrderStateImageURI", outOfOrderStateImageURI);
                AddUpdateParameter(cmd, ",", "Controller", "@controller", controller);
                AddUpdateParameter(cmd, ",", "GhostCarType", "@ghostCarType", ghostCarType);
                AddUpdateParameter(cmd, ",", "GhostCarThrottlePCT", "@ghostCarThrottlePCT", ghostCarThrottlePCT);
                AddUpdateParameter(cmd, ",", "GhostCarLCPercent", "@ghostCarLCPercent", ghostCarLCPercent);
                AddUpdateParameter(cmd, ",", "GhostCarLCAttemptTime", "@ghostCarLCAttemptTime", ghostCarLCAttemptTime);
                AddUpdateParameter(cmd, ",", "GhostCarResetLC", "@ghostCarResetLC", ghostCarResetLc);
                AddUpdateParameter(cmd, ",", "GhostCarFile", "@ghostCarFile", ghostCarFile);
                AddUpdateParameter(cmd, ",", "GhostCarSafeThrottlePCT", "@ghostCarSafeThrottlePCT", ghostCarSafeThrottlePCT);
                AddUpdateParameter(cmd, ",", "GhostCarIsReal", "@ghostCarIsReal", ghostCarIsReal);
                AddUpdateParameter(cmd, ",", "GhostCarIsSafetyCar", "@ghostCarIsSafetyCar", ghostCarIsSafetyCar);
                AddUpdateParameter(cmd, ",", "GhostCarPitStopDelay", "@ghostCarPitStopDeley", ghostCarPitStopDelay);
                AddUpdateParameter(cmd, ",", "GhostCarPitBayStopDelay", "@ghostCarPitBayStopDeley", ghostCarPitBayStopDelay);
                AddUpdateParameter(cmd, ",", "GhostCarPitStopFuelLevelPCT", "@ghostCarPitStopFuelLevelPCT", ghostCarPitStopFuelLevelPCT);
                AddUpdateParameter(cmd, ",", "GhostCarStartDelayMin", "@ghostCarStartDelayMin", ghostCarStartDelayMin);
                AddUpdateParameter(cmd, ",", "GhostCarStartDelayMax", "@ghostCarStartDelayMax", ghostCarStartDelayMax);
                AddUpdateParameter(cmd, ",", "GhostCarPitApproachSpeed", "@ghostCarPitApproachSpeed", ghostCarPitApproachSpeed);

                // Appended last, after every SET piece. The id is formatted into the text rather
                // than bound, and a long's text holds no LIKE wildcards, so id 5 matches DriverId
                // 5 but not 15.
                cmd.CommandText += " WHERE DriverId LIKE " + id.ToString();

                cmd.ExecuteNonQuery();

                return (true);
            }
            catch
            {
                // Any failure, whether building or running the command, ends here, so callers
                // learn only that it failed and not why.
                return (false);
            }
        }

        /// <summary>
        /// Deletes by name rather than by id, so every Drivers row with exactly that name is
        /// removed. A name that matches nothing still returns true, because the affected count is
        /// ignored.
        /// </summary>
        public bool RemoveDriver(string name)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                cmd.CommandText = "DELETE FROM Drivers WHERE Name = @name";

                // The name is bound as a parameter, so quotes or other SQL characters in it are
                // treated as data and not as statement text.
                SQLite.SQLiteParameter nameParameter = new SQLite.SQLiteParameter("@name");
                nameParameter.Value = name;
                cmd.Parameters.Add(nameParameter);

                cmd.ExecuteNonQuery();

                return (true);
            }
            catch
            {
                return (false);
            }
        }

        /// <summary>
        /// Follows the same build order as UpdateDriver, writing the four car columns to the row
        /// whose CarId text matches id.
        /// </summary>
        public bool UpdateCar(long id, string name, string number, string type, string imageURI)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                cmd.CommandText = "UPDATE Cars SET ";

                AddUpdateParameter(cmd, "", "Name", "@name", name);
                AddUpdateParameter(cmd, ",", "Number", "@number", number);
                AddUpdateParameter(cmd, ",", "Type", "@type", type);
                AddUpdateParameter(cmd, ",", "ImageURI", "@imageURI", imageURI);

                cmd.CommandText += " WHERE CarId LIKE " + id.ToString();

                cmd.ExecuteNonQuery();

                return (true);
            }
            catch
            {
                return (false);
            }
        }

        /// <summary>
        /// Builds the column list in CommandText and the matching value list in values side by
        /// side, then joins them into one INSERT. The new row's id is not returned, but a caller
        /// can find it afterwards with GetCarId by name.
        /// </summary>
        public bool AddCar(string name, string number, string type, string imageURI)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                // Collects whatever each AddAddParameter call returns. The current text is also
                // passed in on each call, and the finished list is spliced into the command only
                // after all four calls.
                string values = "";

                cmd.CommandText = "INSERT INTO Cars (";

                // The argument order differs from AddUpdateParameter: here the column name comes
                // before the separator. As with updates, only the first call passes an empty
                // separator.
                values += AddAddParameter(cmd, values, "Name", "", "@name", name);
                values += AddAddParameter(cmd, values, "Number", ",", "@number", number);
                values += AddAddParameter(cmd, values, "Type", ",", "@type", type);
                values += AddAddParameter(cmd, values, "ImageURI", ",", "@imageURI", imageURI);

                // Closes the column list and opens the values list, so the values must come out in
                // the same order as the columns added above.
                cmd.CommandText += ") values (" + values + ");";

                cmd.ExecuteNonQuery();

                return (true);
            }
            catch
            {
                return (false);
            }
        }

        /// <summary>
        /// Removes the car whose CarId text matches id, using the same LIKE form as the updates. It
        /// returns true even if no row was deleted.
        /// </summary>
        public bool RemoveCar(long id)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                string s = "DELETE FROM Cars WHERE CarId LIKE " + id.ToString();

                cmd.CommandText = s;

                cmd.ExecuteNonQuery();

                return (true);
            }
            catch {
                return (false);
            }
        }

        /// <summary>
        /// Each track has its own lane table named from its id, so trackId 3 reads LaneTable_3.
        /// There is no try block here, so the result depends entirely on GetDataSet.
        /// </summary>
        public bool GetLanes(long trackId, out System.Data.DataSet laneData)
        {
            string s = "SELECT * FROM LaneTable_" + trackId.ToString();
            return (GetDataSet(s, "Lanes", out laneData));
        }

        /// <summary>
        /// Reads the row for driverId through GetDataSet and names the result table Drivers.
        /// </summary>
        public bool GetDriver(long driverId, out System.Data.DataSet driverData)
        {
            string s = "SELECT * FROM Drivers WHERE DriverId=" + driverId.ToString();
            return (GetDataSet(s, "Drivers", out driverData));
        }

        /// <summary>
        /// Reads one Cars row by id, in the same way as GetDriver.
        /// </summary>
        public bool GetCar(long carId, out System.Data.DataSet carData)
        {
            string s = "SELECT * FROM Cars WHERE CarId=" + carId.ToString();
            return (GetDataSet(s, "Cars", out carData));
        }

        /// <summary>
        /// Called directly with an id, or from the name-based overload once GetTrackId has resolved
        /// the name.
        /// </summary>
        public bool GetTrack(long trackId, out System.Data.DataSet trackData)
        {
            string s = "SELECT * FROM Tracks WHERE TrackId=" + trackId.ToString();
            return (GetDataSet(s, "Tracks", out trackData)); 
        }

        /// <summary>
        /// Reads a whole per-event table, so eventId 12 reads EventTable_12. The result is labelled
        /// Events, the same name GetEvent uses for the single Events row.
        /// </summary>
        public bool GetEventRaceData(long eventId, out System.Data.DataSet eventRaceData)
        {
            string s = "SELECT * FROM EventTable_" + eventId.ToString();
            return (GetDataSet(s, "Events", out eventRaceData));
        }

        public bool GetEvent(long eventId, out System.Data.DataSet eventData)
        {
            // Unlike the other id lookups, this one writes the id into the SQL as a quoted
            // literal.
            string s = "SELECT * FROM Events WHERE EventId='" + eventId.ToString() + "'";
            return (GetDataSet(s, "Events", out eventData));
        }

        /// <summary>
        /// Resolves the name to an id first. If that fails, either because nothing matches or
        /// because of any error, eventData is set to null so the out parameter is still assigned,
        /// and false is returned without a second query.
        /// </summary>
        public bool GetEvent(string name, out System.Data.DataSet eventData)
        {
            long id;
            if (GetEventId(name, out id))
                return (GetEvent(id, out eventData));
            else
            {
                eventData = null;
                return (false);
            }
        }

        public bool GetSeason(long seasonId, out System.Data.DataSet seasonData)
        {
            string s = "SELECT * FROM Seasons WHERE SeasonId=" + seasonId.ToString();
            return (GetDataSet(s, "Seasons", out seasonData));
        }

        /// <summary>
        /// Returns the id of the first row the reader yields for that exact name, so other rows
        /// with the same name are not seen. The value is read as a 32-bit integer and widened to
        /// long.
        /// </summary>
        public bool GetDriverId(string name, out long id)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                cmd.CommandText  = "SELECT DriverId FROM Drivers WHERE Name = @name";
                cmd.Parameters.Add(new SQLite.SQLiteParameter("@name", name));

                using (SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    // The result of Read is not checked. When no row matches, reading column 0
                    // with no current row throws, which reaches the catch and gives id 0 and
                    // false.
                    reader.Read();
                    id = reader.GetInt32(0);
                    reader.Close();
                }

                return (true);
            }
            catch
            {
                // An out parameter must be assigned on every path, so 0 is set here to mark a name
                // that was not found or a lookup that failed.
                id = 0;
                return (false);
            }
        }

        /// <summary>
        /// Performs the same lookup as GetDriverId against Cars. An unknown name gives false and id
        /// 0.
        /// </summary>
        public bool GetCarId(string name, out long id)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                cmd.CommandText = "SELECT CarId FROM Cars WHERE Name = @name";
                cmd.Parameters.Add(new SQLite.SQLiteParameter("@name", name));

                using (SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    id = reader.GetInt32(0);
                    reader.Close();
                }

                return (true);
            }
            catch {
                id = 0;
                return (false);
            }
        }

        /// <summary>
        /// Performs the same single-row name lookup against Seasons.
        /// </summary>
        public bool GetSeasonId(string name, out long id) {
            try {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                cmd.CommandText = "SELECT SeasonId FROM Seasons WHERE Name = @name";
                cmd.Parameters.Add(new SQLite.SQLiteParameter("@name", name));

                using (SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    id = reader.GetInt32(0);
                    reader.Close();
                }

                return (true);
            }
            catch {
                id = 0;
                return (false);
            }
        }

        /// <summary>
        /// This method is private, so outside code reaches it only through GetEvent(string).
        /// </summary>
        private bool GetEventId(string name, out long id)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                cmd.CommandText = "SELECT EventId FROM Events WHERE Name = @name";
                cmd.Parameters.Add(new SQLite.SQLiteParameter("@name", name));

                using (SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    id = reader.GetInt32(0);
                    reader.Close();
                }

                return (true);
            }
            catch
            {
                id = 0;
                return (false);
            }
        }

        /// <summary>
        /// This method is private and is used by GetTrack(string) to turn a name into an id.
        /// </summary>
        private bool GetTrackId(string name, out long id)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                cmd.CommandText = "SELECT TrackId FROM Tracks WHERE Name = @name";
                cmd.Parameters.Add(new SQLite.SQLiteParameter("@name", name));

                using (SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    id = reader.GetInt32(0);
                    reader.Close();
                }

                return (true);
            }
            catch
            {
                id = 0;
                return (false);
            }
        }

        /// <summary>
        /// A two-step lookup that mirrors GetEvent(string): GetTrackId turns the name into an id,
        /// then GetTrack(long) reads the row. A failed name lookup sets trackData to null.
        /// </summary>
        public bool GetTrack(string name, out System.Data.DataSet trackData)
        {
            long id;
            if (GetTrackId(name, out id))
                return (GetTrack(id, out trackData));
            else
            {
                trackData = null;
                return (false);
            }
        }

        /// <summary>
        /// A public name-to-id lookup for Races, with the same first-row and no-match behaviour as
        /// the other id lookups.
        /// </summary>
        public bool GetRaceId(string name, out long id)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                cmd.CommandText = "SELECT RaceId FROM Races WHERE Name = @name";
                cmd.Parameters.Add(new SQLite.SQLiteParameter("@name", name));

                using (SQLite.SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    id = reader.GetInt32(0);
                    reader.Close();
                }

                return (true);
            }
            catch
            {
                id = 0;
                return (false);
            }
        }

        public bool GetRace(long id, out System.Data.DataSet raceData)
        {
            // Reads the Races row for id through GetDataSet and names the result table Races.
            string s = "SELECT * FROM Races WHERE RaceId=" + id.ToString();
            return (GetDataSet(s, "Races", out raceData));
        }

        /// <summary>
        /// Writes only BestPerformance, as a quoted string literal.
        /// </summary>
        public bool UpdateRaceBest(long id, double best)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                // The invariant culture always uses a period as the decimal separator. For
                // example, 12.5 is written as '12.5' even where the current culture would write
                // 12,5, so the stored text does not depend on the machine's settings.
                string s = "UPDATE Races SET BestPerformance='" + best.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                           "' WHERE RaceId LIKE " + id.ToString();

                cmd.CommandText = s;

                cmd.ExecuteNonQuery();

                return (true);
            }
            catch
            {
                return (false);
            }
        }

        /// <summary>
        /// Changes only Name and DropN. Races and NumRaces are left for UpdateSeasonRaces.
        /// </summary>
        public bool UpdateSeason(long id, string name, int dropN)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                cmd.CommandText = "UPDATE Seasons SET ";

                AddUpdateParameter(cmd, "", "Name", "@name", name);
                AddUpdateParameter(cmd, ",", "DropN", "@dropN", dropN);

                cmd.CommandText += " WHERE SeasonId LIKE " + id.ToString();

                cmd.ExecuteNonQuery();

                return (true);
            }
            catch
            {
                return (false);
            }
        }

        /// <summary>
        /// Stores races exactly as given in one column, alongside its count. Nothing here checks
        /// that numRaces agrees with what races contains.
        /// </summary>
        public bool UpdateSeasonRaces(long seasonId, string races, int numRaces)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                cmd.CommandText = "UPDATE Seasons SET ";

                AddUpdateParameter(cmd, "", "Races", "@races", races);
                AddUpdateParameter(cmd, ",", "NumRaces", "@numRaces", numRaces);

                cmd.CommandText += " WHERE SeasonId LIKE " + seasonId.ToString();

                cmd.ExecuteNonQuery();

                return (true);
            }
            catch
            {
                return (false);
            }
        }

        /// <summary>
        /// Creates a season with NumRaces 0, passed as the string "0" while DropN is passed as an
        /// int. Races is not set here, and UpdateSeasonRaces fills it in later.
        /// </summary>
        public bool AddSeason(string name, int dropN)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                string values = "";

                cmd.CommandText = "INSERT INTO Seasons (";

                values += AddAddParameter(cmd, values, "Name", "", "@name", name);
                values += AddAddParameter(cmd, values, "DropN", ",", "@dropN", dropN);
                values += AddAddParameter(cmd, values, "NumRaces", ",", "@numRaces", "0");

                cmd.CommandText += ") values (" + values + ");";

                cmd.ExecuteNonQuery();

                return (true);
            }
            catch
            {
                return (false);
            }
        }

        /// <summary>
        /// Deletes only the Seasons row whose SeasonId text matches id, and this call touches no
        /// other table. It returns true even when no row matched.
        /// </summary>
        public bool RemoveSeason(long id)
        {
            try
            {
                SQLite.SQLiteCommand cmd = sqlite_.CreateCommand();

                string s = "DELETE FROM Seasons WHERE SeasonId LIKE " + id.ToString();

                cmd.CommandText = s;

                cmd.ExecuteNonQuery();

                return (true);
            }
            catch
            {
                return (false);
            }
        }
    }
}
