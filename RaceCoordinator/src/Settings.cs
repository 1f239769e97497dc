/*
 * The program's settings: one table of named values kept as a JSON object in the database's
 * Global row. GetInstance(db) loads it once; Set changes the table in memory and Save writes it
 * back. A missing name reads as "", false or 0.
 */
using System;
using System.Collections;
using System.Globalization;
using Newtonsoft.Json;

namespace RaceCoordinator
{
    public class Settings
    {
        private static Settings instance_;

        private Database db_;
        private Hashtable config_;

        private Settings(Database db)
        {
            db_ = db;
            config_ = HCJSON.parseJSONString(db.GetSettings()) as Hashtable;
            if (config_ == null)
            {
                config_ = new Hashtable();
            }
        }

        public static Settings GetInstance(Database db)
        {
            if (instance_ == null || instance_.db_ != db)
            {
                instance_ = new Settings(db);
            }
            return instance_;
        }

        /// <summary>
        /// The instance the start loaded; null before that.
        /// </summary>
        public static Settings GetInstance()
        {
            return instance_;
        }

        public string GetString(string key)
        {
            object value = config_[key];
            return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public bool GetBool(string key)
        {
            object value = config_[key];
            return value != null && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        public int GetInt(string key)
        {
            return (int)GetDouble(key);
        }

        public double GetDouble(string key)
        {
            object value = config_[key];
            return value == null || value as string == "" ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public void Set(string key, object value)
        {
            lock (config_)
            {
                config_[key] = value;
            }
        }

        /// <summary>
        /// The settings as the single row of their table.
        /// </summary>
        public ArrayList GetRows()
        {
            ArrayList rows = new ArrayList();
            rows.Add(config_);
            return rows;
        }

        /// <summary>
        /// Takes every value of the model into the settings and saves them.
        /// </summary>
        public void Update(ModelBase model)
        {
            foreach (DictionaryEntry entry in model.ToHashtable())
            {
                Set((string)entry.Key, entry.Value);
            }
            Save();
        }

        public bool Save()
        {
            string json;
            lock (config_)
            {
                json = JsonConvert.SerializeObject(config_);
            }
            return db_.UpdateSettings(json);
        }
    }
}
