/*
 * The row helpers every window uses to read a column of a DataRow (from the SQLite tables) or a
 * key of a Hashtable row (from the JSON backed stores). A missing column/key or a DBNull value
 * reads as the type's default (0, false, null).
 */
using System;
using System.Collections;
using System.Data;

namespace RaceCoordinator
{
    public partial class Database : IDisposable
    {
        public const string ID_KEY = "Id";

        private static object RowValue(DataRow row, string key)
        {
            if (row == null || !row.Table.Columns.Contains(key) || row[key] == DBNull.Value)
            {
                return null;
            }
            return row[key];
        }

        private static object RowValue(Hashtable row, string key)
        {
            if (row == null || key == null || !row.ContainsKey(key) || row[key] == DBNull.Value)
            {
                return null;
            }
            return row[key];
        }

        public static int ObjectToInt(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }
            return Convert.ToInt32(value);
        }

        private static long ObjectToLong(object value)
        {
            return value == null ? 0 : Convert.ToInt64(value);
        }

        private static double ObjectToDouble(object value)
        {
            return value == null ? 0.0 : Convert.ToDouble(value);
        }

        private static bool ObjectToBool(object value)
        {
            if (value is string)
            {
                return (string)value == "1" || string.Compare((string)value, "true", true) == 0;
            }
            return value != null && Convert.ToBoolean(value);
        }

        public static long RowKeyToLong(DataRow row, string key) { return ObjectToLong(RowValue(row, key)); }
        public static long RowKeyToLong(Hashtable row, string key) { return ObjectToLong(RowValue(row, key)); }
        public static int RowKeyToInt(DataRow row, string key) { return ObjectToInt(RowValue(row, key)); }
        public static int RowKeyToInt(Hashtable row, string key) { return ObjectToInt(RowValue(row, key)); }
        public static double RowKeyToDouble(DataRow row, string key) { return ObjectToDouble(RowValue(row, key)); }
        public static double RowKeyToDouble(Hashtable row, string key) { return ObjectToDouble(RowValue(row, key)); }
        public static bool RowKeyToBool(DataRow row, string key) { return ObjectToBool(RowValue(row, key)); }
        public static bool RowKeyToBool(Hashtable row, string key) { return ObjectToBool(RowValue(row, key)); }
        public static string RowKeyToString(DataRow row, string key) { return RowValue(row, key)?.ToString(); }
        public static string RowKeyToString(Hashtable row, string key) { return RowValue(row, key)?.ToString(); }

        public static ArrayList RowKeyToArrayList(Hashtable row, string key)
        {
            object value = RowValue(row, key);
            return value as ArrayList ?? (value is ICollection ? new ArrayList((ICollection)value) : new ArrayList());
        }

        /// <summary>
        /// Puts Hashtable rows into one table named tableName, a column for each key found in any
        /// row, so list boxes can bind to it like to the SQLite tables.
        /// </summary>
        public static DataTable ConvertRowsToDataTable(IList rows, string tableName)
        {
            DataTable table = new DataTable(tableName);
            foreach (Hashtable row in rows)
            {
                foreach (object key in row.Keys)
                {
                    if (!table.Columns.Contains(key.ToString()))
                    {
                        table.Columns.Add(key.ToString(), typeof(object));
                    }
                }
            }
            foreach (Hashtable row in rows)
            {
                DataRow dataRow = table.NewRow();
                foreach (DictionaryEntry entry in row)
                {
                    dataRow[entry.Key.ToString()] = entry.Value ?? DBNull.Value;
                }
                table.Rows.Add(dataRow);
            }
            return table;
        }
    }
}
