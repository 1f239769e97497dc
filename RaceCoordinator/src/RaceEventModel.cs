/*
 * Describes an event: a run of races with their ids, driver counts, auto advance setting and the
 * current race. One factory wraps a single race as a one-race event; the other reads the event row
 * and its race rows from the database. The database factory returns null for id 0, for a failed
 * read and for any exception. In both cases the date is the moment of creation in the sortable "s"
 * format.
 */
using System;
using System.Data;

namespace RaceCoordinator
{
    [Serializable]
    public class RaceEventModel
    {
        long id_;
        String date_;
        String name_;
        /// <summary>
        /// Race closes its window once a finished race's idle time reaches this value; 0 turns auto
        /// advance off.
        /// </summary>
        int autoAdvance_;
        int numRaces_;
        /// <summary>
        /// Parallel arrays, one slot per race of the event, both sized to NumRaces.
        /// </summary>
        long[] raceIds_;
        int[] numDrivers_;
        int curRace_;

        /// <summary>
        /// Instances are only made by the two factories.
        /// </summary>
        protected RaceEventModel()
        {
            curRace_ = 0;
        }
        public long Id { get { return id_; } }
        public String Date { get { return date_; } }
        public String Name { get { return name_; } set { name_ = value; } }
        public int AutoAdvance { get { return autoAdvance_; } set { autoAdvance_ = value; } }
        public int NumRaces { get { return numRaces_; } }
        public long[] IDs { get { return raceIds_; } }
        public int[] NumDrivers { get { return numDrivers_; } }
        public int CurRace { get { return curRace_; } set { curRace_ = value; } }

        public static RaceEventModel CreateRaceEventModel(long raceId)
        {
            RaceEventModel model = new RaceEventModel();
            model.id_ = 0;
            model.autoAdvance_ = 0;
            model.numRaces_ = 1;
            // The single race sits at index 0, and its driver count is 0.
            model.raceIds_ = new long[model.NumRaces];
            model.numDrivers_ = new int[model.NumRaces];
            model.raceIds_[0] = raceId;
            model.numDrivers_[0] = 0;
            
            DateTime dt = DateTime.Now;
            model.date_ = dt.ToString("s");
            return model;
        }
        public static RaceEventModel CreateRaceEventModel(Database db, long eventId)
        {
            if (eventId == 0)
                return null;
            try
            {
                DataSet ds;
                if (db.GetEvent(eventId, out ds))
                {
                    // Only the first row of the event query is read.
                    DataRow dr = ds.Tables[0].Rows[0];
                    RaceEventModel model = new RaceEventModel();
                    DateTime dt = DateTime.Now;
                    model.date_ = dt.ToString("s");
                    model.id_ = eventId;
                    model.name_ = Database.RowKeyToString(dr, "Name");
                    model.numRaces_ = (int)Database.RowKeyToLong(dr, "NumRaces");
                    model.autoAdvance_ = (int)Database.RowKeyToLong(dr, "AutoAdvance");
                    model.raceIds_ = new long[model.NumRaces];
                    model.numDrivers_ = new int[model.NumRaces];

                    DataSet dsE;
                    // The model is returned only if the race rows can also be read.
                    if (db.GetEventRaceData(eventId, out dsE))
                    {
                        // Rows fill the arrays in query order. Fewer rows than NumRaces leave
                        // zeros behind, and more rows throw, which ends as null.
                        for (int i = 0; i < dsE.Tables[0].Rows.Count; i++)
                        {
                            model.raceIds_[i] = Database.RowKeyToLong(dsE.Tables[0].Rows[i], "RaceId");
                            model.numDrivers_[i] = (int)Database.RowKeyToLong(dsE.Tables[0].Rows[i], "NumDrivers");
                        }

                        return model;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
