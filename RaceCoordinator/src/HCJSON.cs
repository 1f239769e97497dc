/*
 * The program's JSON reader. Parse walks the text with Newtonsoft's reader and hands each token to
 * an HCJSONTokenHandler; the builder below turns them into objects: a JSON object becomes a
 * Hashtable, an array a List<object> (ArrayList for JSON.JsonDecode), every number a double.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace RaceCoordinator
{
    public class HCJSON
    {
        /// <summary>
        /// Returns null for empty or broken text.
        /// </summary>
        public static object parseJSONString(string str)
        {
            try
            {
                return parseJSONStringThrow(str);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static object parseJSONStringThrow(string str)
        {
            HCJSONBuilder builder = new HCJSONBuilder(false);
            Parse(str, builder);
            return builder.Result;
        }

        /// <summary>
        /// Writes a number with a '.' decimal point whatever the culture.
        /// </summary>
        public static string ConvertForeignDecimal(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static void Parse(string str, HCJSONTokenHandler handler)
        {
            JsonTextReader reader = new JsonTextReader(new StringReader(str));
            reader.DateParseHandling = DateParseHandling.None;
            reader.FloatParseHandling = FloatParseHandling.Double;
            int tokens = 0;
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonToken.StartArray: handler.beginArray(); break;
                    case JsonToken.EndArray: handler.endArray(); break;
                    case JsonToken.StartObject: handler.beginObject(); break;
                    case JsonToken.EndObject: handler.endObject(); break;
                    case JsonToken.PropertyName:
                    case JsonToken.String: handler.pushString((string)reader.Value); break;
                    case JsonToken.Null: handler.pushNull(); break;
                    case JsonToken.Boolean: handler.pushBoolean((bool)reader.Value); break;
                    case JsonToken.Integer:
                    case JsonToken.Float: handler.pushNumber(Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture)); break;
                    case JsonToken.Comment: continue;
                    default: throw new JsonReaderException("Unexpected JSON token " + reader.TokenType);
                }
                tokens++;
            }
            // The reader stops quietly at the end of the text, also inside an open object or list.
            if (tokens == 0 || reader.Depth > 0 || reader.TokenType == JsonToken.StartObject || reader.TokenType == JsonToken.StartArray)
            {
                throw new JsonReaderException("Unexpected end of JSON text at line " + reader.LineNumber + ", position " + reader.LinePosition);
            }
        }
    }

    /// <summary>
    /// Builds the value tree from the token stream. Inside an object the strings alternate
    /// between key and value.
    /// </summary>
    public class HCJSONBuilder : HCJSONTokenHandler
    {
        private bool arrayList_;
        private Stack<object> containers_ = new Stack<object>();
        private string key_;
        private object result_;

        public HCJSONBuilder(bool arrayList)
        {
            arrayList_ = arrayList;
        }

        public object Result
        {
            get { return result_; }
        }

        private void Add(object value)
        {
            if (containers_.Count == 0)
            {
                result_ = value;
            }
            else if (containers_.Peek() is Hashtable)
            {
                ((Hashtable)containers_.Peek())[key_] = value;
                key_ = null;
            }
            else
            {
                ((IList)containers_.Peek()).Add(value);
            }
        }

        private void Begin(object container)
        {
            Add(container);
            containers_.Push(container);
        }

        private void End()
        {
            containers_.Pop();
        }

        public void beginArray()
        {
            Begin(arrayList_ ? (IList)new ArrayList() : new List<object>());
        }

        public void endArray()
        {
            End();
        }

        public void beginObject()
        {
            Begin(new Hashtable());
        }

        public void endObject()
        {
            End();
        }

        public void pushString(string value)
        {
            if (containers_.Count > 0 && containers_.Peek() is Hashtable && key_ == null)
            {
                key_ = value;
                return;
            }
            Add(value);
        }

        public void pushNull()
        {
            Add(null);
        }

        public void pushBoolean(bool b)
        {
            Add(b);
        }

        public void pushNumber(double number)
        {
            Add(number);
        }
    }

    public class JSON
    {
        /// <summary>
        /// Objects come back as Hashtable, arrays as ArrayList, numbers as double; null for broken
        /// text.
        /// </summary>
        public static object JsonDecode(string json)
        {
            try
            {
                HCJSONBuilder builder = new HCJSONBuilder(true);
                HCJSON.Parse(json, builder);
                return builder.Result;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
