/*
 * Loads string tables from JSON files into one shared static dictionary and applies them to WPF
 * controls. LoadLanguage must run before lookups can return translations, and each call discards
 * what was loaded before. Get and GetWithDefault resolve a key with a fallback, GetImage turns a
 * value into an image source, and each Set overload fills a control from a key and two suffixed
 * keys.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System;

namespace RaceCoordinator
{
    class Localization
    {
        /// <summary>
        /// Files are read from last to first, so a file nearer the start of the list overwrites
        /// keys from later files and wins. Example: if files[0] and files[1] both define "Start",
        /// files[1] is read first and files[0]'s value is kept.
        /// </summary>
        public static void LoadLanguage(List<string> files)
        {
            localizationMap_.Clear();

            string lastKey = null;
            for (int i = files.Count - 1; i >= 0; i--)
            { // Process bottom of list first... 
                string file = files[i];
                try
                {
                    string strInput = System.IO.File.ReadAllText(file);

                    // A parse error, a result that is not a Hashtable (leaving ht null) or a
                    // non-string value ends this file through the general catch; entries already
                    // copied from it stay, and the next file is still read.
                    Hashtable ht = HCJSON.parseJSONStringThrow(strInput) as Hashtable;
                    foreach (DictionaryEntry entry in ht)
                    {
                        string value = (string)entry.Value;

                        // A null value is skipped, so it never erases the same key loaded from
                        // another file.
                        if (entry.Value != null)
                        {
                            localizationMap_[(string)entry.Key] = (string)entry.Value;
                        }

                        lastKey = (string)entry.Key;
                    }
                }
                catch (FileNotFoundException)
                {
                    // A missing file is only logged; loading continues with the remaining files.
                    Logger.GetInstance().LogMsg(Logger.Error, "Localization", "Cannot open file '" + file + "'");
                }
                catch (Exception e)
                {
                    System.Windows.Forms.MessageBox.Show("Localization file had errors...' " + file + "'.  Last valid key was: " + e.Message,
                                                         "Load Failure", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// With no entry, the key itself is returned, e.g. Get("Start") gives "Start".
        /// </summary>
        public static string Get(string key)
        {
            return GetWithDefault(key, key);
        }
        public static string Get(string key, string defaultValue)
        {
            return GetWithDefault(key, defaultValue);
        }
        public static string GetWithDefault(string key, string defaultValue)
        {
            String value;
            if (localizationMap_.TryGetValue(key, out value)) { return value; }
            return defaultValue;
        }

        /// <summary>
        /// The image keeps its current Source when the key is absent; a found value is used as a
        /// relative URI.
        /// </summary>
        public static void GetImage(string key, Image image)
        {
            string value;
            if (localizationMap_.TryGetValue(key, out value))
            {
                Uri uri = new Uri(value, UriKind.Relative);
                image.Source = new BitmapImage(uri);
            }
        }

        /// <summary>
        /// Uses keyBase for the content, keyBase + "TT" for the tooltip and keyBase + "Font" for
        /// the font size; an empty tooltip keeps the existing one. Example: "SaveFont" = "14" sets
        /// FontSize 14, while "big" makes Convert.ToInt32 throw and the empty catch leaves the size
        /// unchanged.
        /// </summary>
        public static void Set(Button button, string keyBase)
        {
            button.Content = Get(keyBase);
            string tt = GetWithDefault(keyBase + "TT", "");
            if (tt.Length > 0) button.ToolTip = tt;
            string font = GetWithDefault(keyBase + "Font", "");
            if (font.Length > 0)
            {
                try
                {
                    int fontSize = Convert.ToInt32(font);
                    button.FontSize = fontSize;
                } catch { }
            }

        }

        public static void Set(CheckBox checkBox, string keyBase)
        {
            checkBox.Content = Get(keyBase);
            string tt = GetWithDefault(keyBase + "TT", "");
            if (tt.Length > 0) checkBox.ToolTip = tt;
            string font = GetWithDefault(keyBase + "Font", "");
            if (font.Length > 0)
            {
                try
                {
                    int fontSize = Convert.ToInt32(font);
                    checkBox.FontSize = fontSize;
                }
                catch { }
            }
        }

        /// <summary>
        /// TextBlock has no Content, so the string goes to Text; tooltip and font keys work as for
        /// Button.
        /// </summary>
        public static void Set(TextBlock text, string keyBase)
        {
            text.Text = Get(keyBase);
            string tt = GetWithDefault(keyBase + "TT", "");
            if (tt.Length > 0) text.ToolTip = tt;
            string font = GetWithDefault(keyBase + "Font", "");
            if (font.Length > 0)
            {
                try
                {
                    int fontSize = Convert.ToInt32(font);
                    text.FontSize = fontSize;
                }
                catch { }
            }
        }

        public static void Set(Label text, string keyBase)
        {
            text.Content = Get(keyBase);
            string tt = GetWithDefault(keyBase + "TT", "");
            if (tt.Length > 0) text.ToolTip = tt;
            string font = GetWithDefault(keyBase + "Font", "");
            if (font.Length > 0)
            {
                try
                {
                    int fontSize = Convert.ToInt32(GetWithDefault(keyBase + "Font", ""));
                    text.FontSize = fontSize;
                }
                catch { }
            }
        }

        public static void Set(RadioButton button, string keyBase)
        {
            button.Content = Get(keyBase);
            string tt = GetWithDefault(keyBase + "TT", "");
            if (tt.Length > 0) button.ToolTip = tt;
            string font = GetWithDefault(keyBase + "Font", "");
            if (font.Length > 0)
            {
                try
                {
                    int fontSize = Convert.ToInt32(font);
                    button.FontSize = fontSize;
                }
                catch { }
            }
        }

        /// <summary>
        /// Every method reads this map; keys compare case-sensitively under the default string
        /// comparer.
        /// </summary>
        private static Dictionary<string, string> localizationMap_ = new Dictionary<string, string>();


    }
}
