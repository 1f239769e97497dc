/*
 * Stores driver profiles in drivers.db in the application data folder through one shared instance
 * of the base Database class. When that instance is first created, a stored version that differs
 * from VERSION triggers Update with the default profile values. Reads turn stored rows into
 * DriverModel objects via DriverModel.InitDriver. Create and Update reject an empty name before
 * touching the store and return the error text.
 */
using System.Collections;
using System.Windows;

namespace RaceCoordinator
{
    public class DriverDatabase : Library.Database
    {
        public static readonly string BREAKOUT_SOUND_URI    = "breakout_sound_uri";
        public static readonly string BREAKOUT_ADJUST_TIME  = "breakout_adjust_time";
        public static readonly string DEFAULT_BREAKOUT_TIME = "default_breakout_time";
        public static readonly string FALSE_START_SOUND_URI = "falsestart_sound_uri";
        public static readonly string FINISH_SOUND_URI      = "finish_sound_uri";
        public static readonly string IMAGE_URI             = "image_uri";
        public static readonly string NAME                  = "name";

        static readonly double VERSION = 0.4;
        static Hashtable defaults_ = new Hashtable
        {
            { BREAKOUT_ADJUST_TIME, false},
            { DEFAULT_BREAKOUT_TIME, 0.0},
            { IMAGE_URI, @"data\images\avatars\f_1.png"},
            { NAME, ""}
        };

        static DriverDatabase instance_ = null;

        DriverDatabase() : base(
            App.GetDataFolder() + "\\" + "drivers.db",
            NAME
        )
        {
        }
        
        /// <summary>
        /// The instance is created on the first read, and the version check runs only then.
        /// </summary>
        public static DriverDatabase INSTANCE
        {
            get 
            {
                if (null == instance_)
                {
                    instance_ = new DriverDatabase();
                    if (instance_.Version != VERSION)
                    {
                        instance_.Update(VERSION, defaults_);
                    }
                }
                return instance_;
            }
        }

        public static DriverModel GetDefaultModel(string startDir)
        {
            // The defaults are copied so that InitDriver gets its own table and the shared table
            // stays unchanged; the copy is shallow, and the default values are strings, doubles
            // and booleans.
            Hashtable h = (Hashtable)defaults_.Clone();
            return DriverModel.InitDriver(startDir, h);
        }
        
        public ArrayList GetDrivers()
        {
            return GetRows();
        }
        public DriverModel GetDriver(string startDir)
        {
            var drivers = GetDrivers();
            // Uses the first row; with no rows, the ArrayList index throws
            // ArgumentOutOfRangeException.
            return DriverModel.InitDriver(startDir, drivers[0] as Hashtable);
        }
        public DriverModel GetDriver(string startDir, int driverId)
        {
            var driver = GetRow(driverId, true);
            return DriverModel.InitDriver(startDir, driver);
        }

        string Validate(DriverModel model)
        {
            // A zero-length name is the only rejection; a name made of spaces passes.
            if (model.Name.Length < 1)
            {
                return "Driver name must not be empty";
            }
            return null;
        }

        public string Update(DriverModel model)
        {
            string error = Validate(model);
            if (null == error)
            {
                var h = model.ToHashtable();
                // The model's id is written into the row data before the row with that id is
                // updated.
                h[ID_KEY] = model.DriverId;
                error = UpdateRow((int)model.DriverId, h);
            }
            return error;
        }
        public string Create(DriverModel model, out int id)
        {
            // id gets 0 first so it is assigned even when validation fails and AddRow never runs.
            id = 0;
            
            string error = Validate(model);
            if (null == error)
            {
                var h = model.ToHashtable();
                return AddRow(h, out id);
            }
            return error;
        }
        public string Remove(int id)
        {
            return RemoveRow(id);
        }
    }
}
