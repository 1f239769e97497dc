/*
 * Holds race records: RaceRecordHolder keeps a name, nickname and numeric score, and
 * RaceOveralRecordHolder wraps one of those and adds a date string, passing its Name, Nickname and
 * Value properties through to the wrapped instance. Both build JSON text by string concatenation
 * and format the score through HCJSON.ConvertForeignDecimal. Both rebuild themselves from a
 * Hashtable of parsed JSON keyed Name, Score, Nickname and, for the overall record, Date. A
 * missing or non-string Nickname falls back to the name.
 */
using System;
using System.Collections;

namespace RaceCoordinator
{
    [Serializable()]
    public class RaceOveralRecordHolder
    {
        private RaceRecordHolder holder_;
        private string date_;

        /// <summary>
        /// Builds a new inner RaceRecordHolder from the source's values, so later property sets on
        /// the copy do not change the source.
        /// </summary>
        public RaceOveralRecordHolder(RaceOveralRecordHolder source)
        {
            holder_ = new RaceRecordHolder(source.Name, source.Nickname, source.Value);
            date_ = source.Date;
        }

        public RaceOveralRecordHolder(string name, string nickname, double score, string date)
        {
            holder_ = new RaceRecordHolder(name, nickname, score);
            date_ = date;
        }

        public string Name
        {
            get { return holder_.Name; }
            set { holder_.Name = value; }
        }

        public string Nickname
        {
            get { return holder_.Nickname; }
            set { holder_.Nickname = value; }
        }

        public double Value
        {
            get { return holder_.Value; }
            set { holder_.Value = value; }
        }

        public string Date
        {
            get { return date_; }
            set { date_ = value; }
        }

        /// <summary>
        /// Compact form with the short keys n, nn, v and d; the string fields go through
        /// EscapeJSON, while the score is written unquoted as a number.
        /// </summary>
        public string ToWebServerJSON()
        {
            return "{\"n\":\"" + EscapeJSON(holder_.Name) + "\",\"nn\":\"" + EscapeJSON(holder_.Nickname) + "\",\"v\":" + HCJSON.ConvertForeignDecimal(holder_.Value) + ",\"d\":\"" + EscapeJSON(Date) + "\"}";
        }

        /// <summary>
        /// Backslashes are escaped before double quotes, so the backslashes added for quotes are
        /// not doubled again: the text a"b becomes a\"b. A null input is returned as is and
        /// concatenates as empty text.
        /// </summary>
        private static string EscapeJSON(string s)
        {
            if (s == null)
            {
                return s;
            }
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// The date argument is used only when this record has no stored date; otherwise the stored
        /// date wins.
        /// </summary>
        public string ToJSON(string date)
        {
            if (date_ == null)
            {
                return "{\"Name\":\"" + EscapeJSON(holder_.Name) + "\",\"Nickname\":\"" + EscapeJSON(holder_.Nickname) + "\",\"Score\":" + HCJSON.ConvertForeignDecimal(holder_.Value) + ",\"Date\":\"" + EscapeJSON(date) + "\"}";
            }
            else
            {
                return "{\"Name\":\"" + EscapeJSON(holder_.Name) + "\",\"Nickname\":\"" + EscapeJSON(holder_.Nickname) + "\",\"Score\":" + HCJSON.ConvertForeignDecimal(holder_.Value) + ",\"Date\":\"" + EscapeJSON(date_) + "\"}";
            }
        }

        /// <summary>
        /// Placeholder record with N/A fields and a zero score; the date argument is not used.
        /// </summary>
        public static string NullToJSON(string date)
        {
            return "{\"Name\":" + "'N/A'" + ",\"Nickname\":" + "'N/A'" + ",\"Score\":" + (0).ToString() + ",\"Date\":" + "'N/A'" + "}";
        }

        /// <summary>
        /// Returns null when the table is null or any cast fails, for example when Score is missing
        /// or boxed as anything other than double.
        /// </summary>
        public static RaceOveralRecordHolder FromJSONObject(Hashtable table)
        {
            if (table == null)
            {
                return null;
            }

            try
            {
                string name = (string)table["Name"];
                double score = (double)table["Score"];
                string date = (string)table["Date"];
                string nickname = name;

                // Nickname is optional: a missing key gives null and falls back to name, and a
                // non-string value throws inside this inner try, which leaves nickname equal to
                // name.
                try
                {
                    nickname = (string)table["Nickname"] ?? name;
                }
                catch
                {

                }

                return new RaceOveralRecordHolder(name, nickname, score, date);
            }
            catch
            {
                return null;
            }
        }
    }

    [Serializable()]
    public class RaceRecordHolder
    {
        private string name_;
        private string nickname_;
        private double value_;

        public string Name
        {
            get { return name_; }
            set { name_ = value; }
        }

        public string Nickname
        {
            get { return nickname_; }
            set { nickname_ = value; }
        }

        public double Value
        {
            get { return value_; }
            set { value_ = value; }
        }

        public RaceRecordHolder(string name, string nickname, double value)
        {
            name_ = name;
            nickname_ = nickname;
            value_ = value;
        }

        public string ToJSON()
        {
            return "{\"Name\":\"" + name_ + "\",\"Nickname\":\"" + nickname_ + "\",\"Score\":" + HCJSON.ConvertForeignDecimal(value_) + "}";
        }

        /// <summary>
        /// Unlike the overall version, there is no null check or outer catch here, so a null table
        /// or a bad Score cast throws to the caller.
        /// </summary>
        public static RaceRecordHolder FromJSONObject(Hashtable table)
        {
            string name = (string)table["Name"];
            double score = (double)table["Score"];
            string nickname = name;
            
            try
            {
                nickname = (string)table["Nickname"] ?? name;
            }
            catch
            {

            }

            return new RaceRecordHolder(name, nickname, score);
        }
    }
}
