/*
 * Lets a WPF TextBox be driven through ITextElement in the same way as labels and text blocks. The
 * constructor enables colour overrides only for opaque starting brushes, then reads row, index,
 * reverse and decimals hints from a string DataContext. Every setter writes straight to the
 * wrapped box.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RaceCoordinator
{
    public class TextBoxWrapper : ITextElement
    {
        private TextBox box_;
        /// <summary>
        /// Colour changes are blocked unless the XAML brush was fully opaque.
        /// </summary>
        private bool allowFontColor_;
        private bool allowBackgroundColor_;
        private int row_;
        private int index_;
        private bool reverse_;
        private int decimals_;

        public TextBoxWrapper(TextBox box)
        {
            box_ = box;
            if (box_.Foreground != null)
            {
                // "#FFFFFFFF" from an opaque white brush becomes "##FFFFFFFF" and passes the test,
                // while a transparent brush does not.
                string colorStr = string.Format("#{0}", box_.Foreground.ToString());
                if (colorStr.StartsWith("##FF"))
                {
                    allowFontColor_ = true;
                }
            }
            if (box_.Background != null)
            {
                string colorStr = string.Format("#{0}", box_.Background.ToString());
                if (colorStr.StartsWith("##FF"))
                {
                    allowBackgroundColor_ = true;
                }
            }
            row_ = 0;
            index_ = 0;
            reverse_ = false;
            decimals_ = -1;
            PraseJSONDataContext();
        }

        private void PraseJSONDataContext()
        {
            try
            {
                // A DataContext like 'row':0,'index':1 is turned into {"row":0,"index":1} before
                // parsing; a null one gives "{}".
                string dataContext = (string?)box_.DataContext;
                string jsonStr = "{" + dataContext + "}";
                jsonStr = jsonStr.Replace("'", "\"");
                Hashtable jsonTbl = (Hashtable?)HCJSON.parseJSONString(jsonStr);
                try
                {
                    if (jsonTbl.ContainsKey("row"))
                    {
                        // Each key is read in its own try, so a badly typed row still lets index,
                        // decimals and reverse be read.
                        row_ = (int)(double)jsonTbl["row"];
                    }
                }
                catch
                {
                    // Turns out the number is integer type, not double type
                }
                try
                {
                    if (jsonTbl.ContainsKey("index"))
                    {
                        index_ = (int)(double)jsonTbl["index"];
                    }
                }
                catch
                {
                    // Turns out the number is integer type, not double type
                }
                try
                {
                    if (jsonTbl.ContainsKey("decimals"))
                    {
                        decimals_ = (int)(double)jsonTbl["decimals"];
                    }
                }
                catch
                {
                    // Turns out the number is integer type, not double type
                }
                try
                {
                    if (jsonTbl.ContainsKey("reverse"))
                    {
                        // Only a boxed boolean is accepted; anything else leaves reverse_ false.
                        reverse_ = (bool)jsonTbl["reverse"];
                    }
                }
                catch
                {
                }
            }
            catch
            {
                // No control over the JSON that will be passed
            }
        }

        public void Visible(bool visible)
        {
            if (visible)
            {
                box_.Visibility = Visibility.Visible;
            }
            else
            {
                // Hidden hides the box but keeps its place in the layout.
                box_.Visibility = Visibility.Hidden;
            }
        }

        public void Enable(bool enable)
        {
            box_.IsEnabled = enable;
        }

        public string Name()
        {
            return box_.Name;
        }

        public string? GetDataContext()
        {
            try
            {
                // A non-string DataContext makes the cast throw, which is reported as null.
                return (string?)box_.DataContext;
            }
            catch
            {
                return null;
            }
        }

        public void Set(string text)
        {
            // Writes the Text property directly, replacing whatever the user typed.
            box_.Text = text;
        }

        public void FontColor(Brush brush)
        {
            if (allowFontColor_)
            {
                box_.Foreground = brush;
            }
        }

        public void Background(Brush brush)
        {
            if (allowBackgroundColor_)
            {
                box_.Background = brush;
            }
        }

        public int GetRow() => row_;

        public int GetIndex() => index_;

        public bool GetReverse() => reverse_;

        public int GetDecimals(int defaultDecimals)
        {
            // -1 means no hint was parsed, so the caller's default is returned.
            if (decimals_ != -1)
            {
                return decimals_;
            }
            return defaultDecimals;
        }
    }
}
