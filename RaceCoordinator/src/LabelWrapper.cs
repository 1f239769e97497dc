/*
 * Wraps a WPF Label behind ITextElement so display code can set text, visibility, enabled state
 * and colours the same way as for other text controls. At construction it reads per-control layout
 * hints (row, index, reverse, decimals) from a string DataContext. It also records whether each
 * colour may be overridden.
 */
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RaceCoordinator
{
    // Wrapper to allow same interface for labels/textblocks/textboxes so they can be updated generically.
    public class LabelWrapper : ITextElement
    {
        private Label label_;
        private int row_;
        private int index_;
        private bool reverse_;
        private int decimals_;
        /// <summary>
        /// Colour overrides are allowed only when the XAML brush's string form is an opaque colour.
        /// </summary>
        private bool allowFontColor_;
        private bool allowBackgroundColor_;

        public LabelWrapper(Label label)
        {
            label_ = label;
            if (label_.Foreground != null)
            {
                // A solid colour brush prints as "#AARRGGBB", so prefixing "#" and testing "##FF"
                // accepts only full alpha. "#FF000000" passes; a transparent or partly transparent
                // brush does not.
                string colorStr = string.Format("#{0}", label_.Foreground.ToString());
                if (colorStr.StartsWith("##FF"))
                {
                    allowFontColor_ = true;
                }
            }
            if (label_.Background != null)
            {
                string colorStr = string.Format("#{0}", label_.Background.ToString());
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

        // Parse JSON-lite from DataContext to support row/index/reverse/decimals attributes.
        private void PraseJSONDataContext()
        {
            try
            {
                // A DataContext such as 'row':1,'decimals':2 becomes {"row":1,"decimals":2}; a
                // missing DataContext becomes "{}". A non-string one throws and keeps all
                // defaults.
                string dataContext = (string?)label_.DataContext;
                string jsonStr = "{" + dataContext + "}";
                jsonStr = jsonStr.Replace("'", "\"");
                Hashtable jsonTbl = (Hashtable?)HCJSON.parseJSONString(jsonStr);
                try
                {
                    if (jsonTbl.ContainsKey("row"))
                    {
                        // The boxed value is unboxed as double and truncated. A value boxed as any
                        // other type throws, and the default 0 stays.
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
                        // The reverse flag is kept only if the parser produced a boolean.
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

        public void Enable(bool enable)
        {
            label_.IsEnabled = enable;
        }

        public string Name()
        {
            return label_.Name;
        }

        public void Visible(bool visible)
        {
            if (visible)
            {
                label_.Visibility = Visibility.Visible;
            }
            else
            {
                // Hidden keeps the label's layout space, so neighbouring controls do not shift.
                label_.Visibility = Visibility.Hidden;
            }
        }

        public void Set(string text)
        {
            label_.Content = text;
        }

        public void FontColor(Brush brush)
        {
            if (allowFontColor_)
            {
                label_.Foreground = brush;
            }
        }

        public void Background(Brush brush)
        {
            if (allowBackgroundColor_)
            {
                label_.Background = brush;
            }
        }

        public int GetRow() => row_;

        public int GetIndex() => index_;

        public bool GetReverse() => reverse_;

        /// <summary>
        /// -1 marks "not set", so an explicit 'decimals':-1 also falls back to the caller's
        /// default.
        /// </summary>
        public int GetDecimals(int defaultDecimals)
        {
            if (decimals_ != -1)
            {
                return decimals_;
            }
            return defaultDecimals;
        }
    }
}
