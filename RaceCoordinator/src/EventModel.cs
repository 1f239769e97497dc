using System.Data;

namespace RaceCoordinator
{
    /// <summary>
    /// The event the event wizard sets up: its name, auto advance time and the races it runs.
    /// </summary>
    public class EventModel : RaceEventModel, IWIZModel
    {
        private Database db_;
        private DataSet races_;

        public EventModel(Database db)
        {
            db_ = db;
        }

        /// <summary>
        /// The races in running order, rows of the Races table with a NumDrivers column.
        /// </summary>
        public DataSet Races
        {
            get { return races_; }
            set { races_ = value; }
        }

        public bool Create()
        {
            long id;
            return db_.AddEvent(Name, AutoAdvance, races_, out id);
        }
    }
}
