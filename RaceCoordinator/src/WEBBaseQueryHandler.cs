/*
 * Shared helpers for the web query handlers: one reads comma-separated, bit-tagged query-string
 * parameters, and the others build JSON text by hand in a StringBuilder. Each subclass overrides
 * Handle, reads its options through GetParamter, and then appends a JSON object. WriteField and
 * GetJSONKeyValuePair write the key-value pairs, and the Start/End helpers open and close arrays
 * and objects. Callers must pair each start string with its end string, because nothing here
 * tracks nesting.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

using System.Net;


namespace RaceCoordinator
{
    public abstract class WEBBaseQueryHandler
    {
        // Matches first occurrence of 'param' returns array.
        public static String[] GetParamter(HttpListenerRequest request, String param, int wantBit, int whichIndex)
        {
            String[] ret = null;
            String reqParam = request.QueryString[param];
            if (reqParam != null)
            {
                String[] bitMappedInputs = reqParam.Split(',');
                int indexIntoRet = 0;
                for (int i = 0; i < bitMappedInputs.Length; i++)
                {
                    String bitMappedInput = bitMappedInputs[i];
                    String[] after = bitMappedInput.Split(':');

                    // The part before the first colon is the entry's bit. A non-numeric part makes
                    // Convert.ToInt32 throw a FormatException.
                    int bit = Convert.ToInt32(after[0]);
                    if (bit == wantBit)
                    {
                        // With whichIndex >= 0, a single value is returned, counted across all
                        // matching entries in order. For "3:a:b,3:c" with wantBit 3 and whichIndex
                        // 2, the count drops to 1 at a, 0 at b and -1 at c, so ["c"] is returned.
                        if (whichIndex >= 0)
                        {
                            for (int j = 1; j < after.Length; j++)
                            {
                                --whichIndex;
                                if (whichIndex < 0)
                                {
                                    ret = new String[1];
                                    ret[0] = after[j];
                                    return ret;
                                }
                            }
                        }
                        else
                        {
                            // With a negative whichIndex, all values of all matching entries are
                            // gathered. The array grows by each entry's value count and keeps
                            // earlier values at the front, so "3:a:b,3:c" yields [a, b, c].
                            if (ret == null)
                            {
                                ret = new String[after.Length - 1];
                            }
                            else
                            {
                                String[] newRet = new String[ret.Length + after.Length - 1];
                                ret.CopyTo(newRet, 0);
                                ret = newRet;
                            }

                            for (int j = 1; j < after.Length; j++)
                            {
                                ret[indexIntoRet] = after[j];
                                ++indexIntoRet;
                            }
                        }

                    }
                }

            }
            return ret;
        }

        /// <summary>
        /// Writes the pair only when all is set or the key is in table, with a comma first unless
        /// first is true. It returns false once something is written and true otherwise, so callers
        /// can chain it with &amp;= on one flag that turns false after the first written field.
        /// </summary>
        public static bool WriteField(StringBuilder sb, bool all, HashSet<String> table, String key, object value, bool first)
        {
            if (all || table.Contains(key))
            {
                if (first == false)
                {
                    sb.Append(",");
                }
                sb.Append(GetJSONKeyValuePair(key, value));
                return false;
            }
            return true;
        }

        public static String GetJSONKeyValuePair(String key, object value)
        {
            String ret;
            ret = "\"" + key + "\":";
            if (value is String)
            {
                String sValue = value as String;
                // A string starting with '{' is treated as ready-made JSON and inserted without
                // quotes. Other strings are quoted, with backslashes and double quotes escaped.
                if (sValue.StartsWith("{") == true)
                {
                    ret += value.ToString();
                }
                else
                {
                    ret += "\"" + sValue.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                }
            }
            else if(value is bool)
            {
                bool bValue = (bool)value;
                if (bValue == true)
                {
                    ret += "true";
                }
                else
                {
                    ret += "false";
                }

            }
            else if (value is List<double>)
            {
                List<double> doubleArray = value as List<double>;
                ret += "[";
                for (int i = 0; i < doubleArray.Count; i++)
                {
                    if (i != 0)
                    {
                        ret += ",";
                    }
                    // Each element is rounded to three decimals and written in the invariant
                    // culture, so 1.23456 becomes 1.235.
                    ret += Math.Round(doubleArray[i], 3).ToString(CultureInfo.InvariantCulture);
                }

                ret += "]";
            }
            else
            {
                // Other values go through Convert.ToString in the invariant culture, so doubles
                // keep '.' as the separator and are not rounded here. A null value appends nothing
                // after the colon.
                ret += value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : null;
            }
            return ret;
        }

        public static String GetJSONArrayKeyStart(String key)
        {
            return "\"" + key + "\":[";
        }

        public static String GetJSONArrayKeyEnd()
        {
            return "]";
        }

        public static String GetJSONObjectStart()
        {
            return "{";
        }

        public static String GetJSONObjectKeyStart(String key)
        {
            return "\"" + key + "\": {";
        }

        public static String GetJSONObjectKeyEnd()
        {
            return "}";
        }

        public abstract bool Handle(Race race, StringBuilder sb, HttpListenerRequest request);

    }
}
