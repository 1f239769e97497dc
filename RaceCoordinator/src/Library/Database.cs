/*
 * The small table store under the drag-race stores (races, drivers, tracks): one JSON file per
 * store holding its version and its rows. A row is a Hashtable with a unique integer id under
 * ID_KEY; lists in a row read back as ArrayLists. No two rows share a value under the name key
 * given to the constructor. Every change is written to the file at once, and the message of a
 * failed write or a refused change is returned to the caller (null when it went through).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using RaceCoordinator;

namespace Library
{
    public class Database
    {
        public const string ID_KEY = RaceCoordinator.Database.ID_KEY;
        private static readonly string VERSION = "version";
        private static readonly string ROWS = "rows";

        private string path_;
        private string nameKey_;
        private double version_;
        private ArrayList rows_;

        public Database(string path, string nameKey)
        {
            path_ = path;
            nameKey_ = nameKey;
            rows_ = new ArrayList();
            Hashtable store = File.Exists(path_) ? JSON.JsonDecode(File.ReadAllText(path_)) as Hashtable : null;
            if (store != null)
            {
                version_ = RaceCoordinator.Database.RowKeyToDouble(store, VERSION);
                rows_ = store[ROWS] as ArrayList ?? rows_;
            }
        }

        public double Version
        {
            get { return version_; }
        }

        /// <summary>
        /// Brings every row to the given version through UpdateRow and saves the store.
        /// </summary>
        public string Update(double version, Hashtable defaults)
        {
            foreach (Hashtable row in rows_)
            {
                UpdateRow(row, defaults);
            }
            version_ = version;
            return Save();
        }

        /// <summary>
        /// Gives the row every key of defaults it lacks.
        /// </summary>
        public virtual void UpdateRow(Hashtable row, Hashtable defaults)
        {
            foreach (DictionaryEntry entry in defaults)
            {
                if (!row.ContainsKey(entry.Key))
                {
                    row[entry.Key] = entry.Value;
                }
            }
        }

        /// <summary>
        /// The stored rows themselves, in the order they were added.
        /// </summary>
        public ArrayList GetRows()
        {
            return rows_;
        }

        /// <summary>
        /// The row with the id, or a copy of it that shares nothing with the store; null if none.
        /// </summary>
        public Hashtable GetRow(int id, bool clone)
        {
            Hashtable row = FindRow(id);
            if (row != null && clone)
            {
                return JSON.JsonDecode(JsonConvert.SerializeObject(row)) as Hashtable;
            }
            return row;
        }

        public string AddRow(Hashtable row, out int id)
        {
            id = 1;
            foreach (Hashtable stored in rows_)
            {
                id = Math.Max(id, RaceCoordinator.Database.RowKeyToInt(stored, ID_KEY) + 1);
            }
            string error = CheckName(row, 0);
            if (error == null)
            {
                row[ID_KEY] = id;
                rows_.Add(row);
                error = Save();
            }
            return error;
        }

        public string UpdateRow(int id, Hashtable row)
        {
            Hashtable stored = FindRow(id);
            if (stored == null)
            {
                return "No entry with id " + id;
            }
            string error = CheckName(row, id);
            if (error == null)
            {
                rows_[rows_.IndexOf(stored)] = row;
                error = Save();
            }
            return error;
        }

        public string RemoveRow(int id)
        {
            rows_.Remove(FindRow(id));
            return Save();
        }

        /// <summary>
        /// The rows of a list read from the file as the list of tables the models take.
        /// </summary>
        public static List<Hashtable> ArrayListToList(ArrayList list)
        {
            return list == null ? null : new List<Hashtable>(list.Cast<Hashtable>());
        }

        private Hashtable FindRow(int id)
        {
            foreach (Hashtable row in rows_)
            {
                if (RaceCoordinator.Database.RowKeyToInt(row, ID_KEY) == id)
                {
                    return row;
                }
            }
            return null;
        }

        private string CheckName(Hashtable row, int id)
        {
            string name = RaceCoordinator.Database.RowKeyToString(row, nameKey_);
            foreach (Hashtable stored in rows_)
            {
                if (RaceCoordinator.Database.RowKeyToInt(stored, ID_KEY) != id &&
                    name == RaceCoordinator.Database.RowKeyToString(stored, nameKey_))
                {
                    return "The name " + name + " is already used";
                }
            }
            return null;
        }

        private string Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path_)));
                Hashtable store = new Hashtable();
                store[VERSION] = version_;
                store[ROWS] = rows_;
                File.WriteAllText(path_, JsonConvert.SerializeObject(store));
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }
    }
}
