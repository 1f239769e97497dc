/*
 * What the user last picked (race, event, season, drivers, demo times, tips), kept between runs
 * in LastRaceSetup.json in the data folder. Default loads the file once; Save writes it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Newtonsoft.Json;

namespace RaceCoordinator
{
    public class LastRaceSetup
    {
        /// <summary>
        /// Built on the first read of Default and reused after that, so every caller edits and
        /// saves the same object.
        /// </summary>
        private static LastRaceSetup default_;
        private string file_;

        /// <summary>
        /// Json.NET sets only the keys the file holds, so a file written before a property existed
        /// leaves these initial values in place.
        /// </summary>
        public double DemoLapTimeMin { get; set; } = 3.5;
        public double DemoLapTimeMax { get; set; } = 6.0;
        public double DemoReactionTimeMin { get; set; } = 0.1;
        public double DemoReactionTimeMax { get; set; } = 0.5;
        public int DemoMode { get; set; }
        public long EventId { get; set; }
        public long RaceId { get; set; }
        public long SeasonId { get; set; }
        public int RaceType { get; set; }
        public string LastDrivers { get; set; } = "";
        public double LastLoadTime { get; set; } = 5;
        public int RDSNextTip { get; set; }
        public int RDSShowTip { get; set; } = 1;
        public string XLSTemplateFile { get; set; } = "data\\RaceStats.xlsx";

        public static LastRaceSetup Default
        {
            get
            {
                if (default_ == null)
                {
                    default_ = Load(Constants.DataFolder() + "\\LastRaceSetup.json");
                }
                return default_;
            }
        }

        /// <summary>
        /// A missing or unreadable file gives the defaults.
        /// </summary>
        public static LastRaceSetup Load(string file)
        {
            LastRaceSetup setup = null;
            try
            {
                // A missing file makes ReadAllText throw, and the catch swallows it; a file whose
                // whole content is null gives a null result instead.
                setup = JsonConvert.DeserializeObject<LastRaceSetup>(File.ReadAllText(file));
            }
            catch (Exception)
            {
            }
            // Both of those cases end here, so the caller always gets an object holding the
            // defaults.
            if (setup == null)
            {
                setup = new LastRaceSetup();
            }
            // file_ is private and so is never written into the JSON; it is set after reading so
            // that Save writes back to the path that was loaded.
            setup.file_ = file;
            return setup;
        }

        public void Save()
        {
            try
            {
                // Creates the data folder first, so the first save on a new machine does not fail.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file_)));
                File.WriteAllText(file_, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch (Exception e)
            {
                // A failed write is only logged; the values stay in memory and nothing is thrown
                // to the caller.
                Logger.GetInstance().LogMsg(Logger.ERROR, "LastRaceSetup", "Unable to save '" + file_ + "': " + e.Message);
            }
        }

        /// <summary>
        /// Records the current drivers and their cars, in order, as
        /// [{"DriverId":n,"CarId":n},...] for the next start.
        /// </summary>
        public static void SaveDriverList(DataSet drivers, List<DataRow> cars)
        {
            ArrayList list = new ArrayList();
            for (int i = 0; i < drivers.Tables[0].Rows.Count; i++)
            {
                Hashtable entry = new Hashtable();
                entry["DriverId"] = Database.RowKeyToLong(drivers.Tables[0].Rows[i], "DriverId");
                // Drivers and cars are matched by position; with 3 drivers and 2 cars, the third
                // entry gets a DriverId but no CarId.
                if (i < cars.Count && cars[i] != null)
                {
                    entry["CarId"] = Database.RowKeyToLong(cars[i], "CarId");
                }
                list.Add(entry);
            }
            // The list is stored as a JSON string inside the settings, so the file holds it as one
            // escaped value.
            Default.LastDrivers = JsonConvert.SerializeObject(list);
            Default.Save();
        }
    }
}
