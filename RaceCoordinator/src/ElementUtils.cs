/*
 * Binds the named elements of a loaded race-day view and fills them. An element is found by its
 * name, then name_1, name_2 ... while they exist; a per-lane element by name_<lane> (lane from 1)
 * and name_<lane>_1, name_<lane>_2 ... The outer list index is the lane (or position) from 0, and
 * that index is what the context table holds for each element handed a click handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RaceCoordinator
{
    /// <summary>
    /// Turns numbers and times into display text, opens file dialogs, and binds named view elements
    /// to lists that later calls fill. FindAll collects an element and its numbered siblings.
    /// PerLane repeats that per lane and passes each element to a setup function that wraps text
    /// elements in ITextElement, attaches handlers and records a context index. The Update methods
    /// then take those lists and push formatted values, colours, visibility or images to every
    /// element. Setup must run first; the Update methods can then be called any number of times on
    /// the same lists.
    /// </summary>
    public static class ElementUtils
    {
        // Default number of decimals; an element's DataContext 'decimals' overrides it.
        public const int LAP_TIME_FORMAT = 3;
        public const int POSITION_FORMAT = 0;
        public const int RACE_SCORE_FORMAT = 2;

        /// <summary>
        /// Uses the fixed-point "F" format, so 1.23456 with 3 decimals gives "1.235". The plus sign
        /// is added only for values above zero. Zero gets no sign, and negatives already carry
        /// their minus.
        /// </summary>
        public static string FormatDecimal(double value, int decimals, bool showSign)
        {
            string text = value.ToString("F" + decimals.ToString());
            if (showSign && value > 0.0)
            {
                text = "+" + text;
            }
            return text;
        }

        // Seconds as H:MM:SS, M:SS or S.ss; a negative time means none.
        public static string FormatTime(double seconds)
        {
            // Zero is not treated as missing and gives "0.00".
            if (seconds < 0.0)
            {
                return "--";
            }
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            // For example, 3725 seconds gives TotalHours of about 1.03, which prints as "1:02:05".
            // Hours are not wrapped at a day, because TotalHours is used.
            if (span.TotalHours >= 1.0)
            {
                return ((int)span.TotalHours).ToString() + ":" + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00");
            }
            // For example, 75.5 seconds prints as "1:15", dropping the fraction. Only times under
            // a minute keep two decimals, so 12.5 gives "12.50".
            if (span.Minutes > 0)
            {
                return span.Minutes.ToString() + ":" + span.Seconds.ToString("00");
            }
            return seconds.ToString("0.00");
        }

        /// <summary>
        /// Returns null when the dialog is cancelled. Otherwise it returns the first selected path.
        /// </summary>
        public static string BrowseImageFile(string initialDir, string filter, string title)
        {
            string[] files = Browse(initialDir, filter, title, false);
            return (files == null) ? null : files[0];
        }

        public static string[] BrowseImageFiles(string initialDir, string filter, string title)
        {
            return Browse(initialDir, filter, title, true);
        }

        private static string[] Browse(string initialDir, string filter, string title, bool multi)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            // GetFullPath resolves a relative initialDir against the process's current directory.
            dialog.InitialDirectory = Path.GetFullPath(initialDir);
            dialog.Filter = filter;
            dialog.Title = title;
            dialog.Multiselect = multi;
            // RestoreDirectory sets the current directory back after the dialog closes.
            dialog.RestoreDirectory = true;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                return dialog.FileNames;
            }
            return null;
        }

        /// <summary>
        /// The base name is optional, but the numbered names must be contiguous from _1. With name,
        /// name_1 and name_3, only the first two are found because the search stops at the missing
        /// name_2.
        /// </summary>
        private static List<object> FindAll(IElementFinder elements, string name)
        {
            List<object> ret = new List<object>();
            object first = elements.FindElementByName(name);
            if (first != null)
            {
                ret.Add(first);
            }
            for (int i = 1; ; ++i)
            {
                object element = elements.FindElementByName(name + "_" + i.ToString());
                if (element == null)
                {
                    break;
                }
                ret.Add(element);
            }
            return ret;
        }

        // Calls setup for every element of each lane until a lane has none.
        private static List<List<T>> PerLane<T>(IElementFinder elements, string baseName, Func<object, int, T> setup)
        {
            // The lane index handed to setup is ret.Count, so it runs from 0 while the names run
            // from 1. The scan ends at the first lane that yields nothing, so with time_1 and
            // time_3 but no time_2, only one lane is returned. A lane whose elements all have
            // unsupported types also ends the scan.
            List<List<T>> ret = new List<List<T>>();
            while (true)
            {
                List<T> lane = new List<T>();
                foreach (object element in FindAll(elements, baseName + "_" + (ret.Count + 1).ToString()))
                {
                    T item = setup(element, ret.Count);
                    if (item != null)
                    {
                        lane.Add(item);
                    }
                }
                if (lane.Count == 0)
                {
                    return ret;
                }
                ret.Add(lane);
            }
        }

        private static ITextElement SetupText(object element, int context, MouseButtonEventHandler dblClickHandler, Dictionary<object, object> contextTable)
        {
            // The context is recorded before the type check, so elements that are then dropped
            // still get an entry in the table.
            if (contextTable != null)
            {
                contextTable[element] = context;
            }
            // Label and TextBox are Controls and get the double-click handler. TextBlock is not a
            // Control, so it is wrapped but never receives double-clicks.
            if (dblClickHandler != null && element is Control)
            {
                ((Control)element).MouseDoubleClick += dblClickHandler;
            }
            if (element is Label)
            {
                return new LabelWrapper((Label)element);
            }
            if (element is TextBlock)
            {
                return new TextBlockWrapper((TextBlock)element);
            }
            if (element is TextBox)
            {
                return new TextBoxWrapper((TextBox)element);
            }
            // Returning null makes callers skip the element.
            return null;
        }

        public static List<ITextElement> SetupLabelObserver(IElementFinder elements, string name, MouseButtonEventHandler dblClickHandler, Dictionary<object, object> contextTable)
        {
            List<ITextElement> ret = new List<ITextElement>();
            foreach (object element in FindAll(elements, name))
            {
                // Elements that are not per-lane all get context 0.
                ITextElement text = SetupText(element, 0, dblClickHandler, contextTable);
                if (text != null)
                {
                    ret.Add(text);
                }
            }
            return ret;
        }

        public static List<List<ITextElement>> SetupPerLaneLabelObserver(IElementFinder elements, string baseName, MouseButtonEventHandler dblClickHandler, Dictionary<object, object> contextTable)
        {
            return PerLane(elements, baseName, (element, lane) => SetupText(element, lane, dblClickHandler, contextTable));
        }

        public static List<Image> SetupImageObserver(IElementFinder elements, string name)
        {
            // Elements of other types become null and are filtered out.
            return FindAll(elements, name).ConvertAll(element => element as Image).FindAll(image => image != null);
        }

        public static List<List<Image>> SetupPerLaneImageObserver(IElementFinder elements, string baseName)
        {
            // PerLane skips the nulls that the as-cast gives for elements that are not Images.
            return PerLane(elements, baseName, (element, lane) => element as Image);
        }

        public static List<List<TextBox>> SetupPerLaneTextBox(IElementFinder elements, string baseName, TextChangedEventHandler changedHandler, Dictionary<object, object> contextTable)
        {
            return PerLane(elements, baseName, (element, lane) =>
            {
                TextBox box = element as TextBox;
                if (box != null)
                {
                    // contextTable is written without a null check here, unlike in SetupText, so
                    // callers must supply one.
                    contextTable[box] = lane;
                    if (changedHandler != null)
                    {
                        box.TextChanged += changedHandler;
                    }
                }
                return box;
            });
        }

        public static List<List<Button>> SetupPerLaneButton(Window window, IElementFinder elements, string baseName, RoutedCommand command, RoutedEventHandler clickHandler, MouseButtonEventHandler dblClickHandler, Dictionary<object, object> contextTable)
        {
            return PerLane(elements, baseName, (element, lane) =>
            {
                Button button = element as Button;
                if (button != null)
                {
                    contextTable[button] = lane;
                    if (command != null)
                    {
                        // The button's DataContext string is read as the shortcut spec. The key
                        // binding reuses the button's CommandParameter, so a key press and a click
                        // execute the same command with the same argument.
                        BindKeyboard(window, button, command, button.CommandParameter, button.DataContext as string);
                        button.Command = command;
                    }
                    if (clickHandler != null)
                    {
                        button.Click += clickHandler;
                    }
                    if (dblClickHandler != null)
                    {
                        button.MouseDoubleClick += dblClickHandler;
                    }
                }
                return button;
            });
        }

        // DataContext "'key':'F5','modifier':'Control'" gives the command a keyboard shortcut.
        public static void BindKeyboard(Window window, FrameworkElement element, RoutedCommand command, object commandParameter, string dataContext)
        {
            if (dataContext == null)
            {
                return;
            }
            // Single quotes become double quotes and the text is wrapped in braces, so 'key':'F5'
            // parses as {"key":"F5"}. If parsing gives no table, or key is missing or not a
            // string, nothing is bound.
            Hashtable ht = HCJSON.parseJSONString("{" + dataContext.Replace("'", "\"") + "}") as Hashtable;
            if (ht == null || !(ht["key"] is string))
            {
                return;
            }
            KeyBinding binding = new KeyBinding();
            binding.Command = command;
            binding.CommandParameter = commandParameter;
            binding.Key = Keyboard.GetKeyMapping((string)ht["key"]);
            if (ht["modifier"] is string)
            {
                binding.Modifiers = Keyboard.GetModifierMapping((string)ht["modifier"]);
            }
            // The binding is added to the window, so the shortcut works while focus is anywhere in
            // that window, not only on the element.
            window.InputBindings.Add(binding);
        }

        private static Brush GetBrush(string color)
        {
            // Both a null colour and a string that BrushConverter cannot parse give null, and
            // SetText then leaves that colour unchanged.
            try
            {
                return (color == null) ? null : (Brush)new BrushConverter().ConvertFromString(color);
            }
            catch
            {
                return null;
            }
        }

        private static void SetText(ITextElement element, string text, Brush background, Brush foreground)
        {
            element.Set(text);
            if (background != null)
            {
                element.Background(background);
            }
            if (foreground != null)
            {
                element.FontColor(foreground);
            }
        }

        public static void UpdateTextFields(List<ITextElement> elements, string text, string color, string fontColor)
        {
            // Brushes are parsed once per call and the same instances are shared by every element.
            Brush background = GetBrush(color);
            Brush foreground = GetBrush(fontColor);
            foreach (ITextElement element in elements)
            {
                SetText(element, text, background, foreground);
            }
        }

        public static void UpdateTextFields(List<ITextElement> elements, double value, int format, bool showSign, string color, string fontColor)
        {
            Brush background = GetBrush(color);
            Brush foreground = GetBrush(fontColor);
            foreach (ITextElement element in elements)
            {
                // Each element may use its own number of decimals, falling back to format.
                SetText(element, FormatDecimal(value, element.GetDecimals(format), showSign), background, foreground);
            }
        }

        // Each element shows the value at its 'index' (0 the latest, or the first with 'reverse').
        public static void UpdateTextFieldsList(List<ITextElement> elements, List<double> values, int format, bool showSign, string color, string fontColor)
        {
            Brush background = GetBrush(color);
            Brush foreground = GetBrush(fontColor);
            foreach (ITextElement element in elements)
            {
                // This maps index to a value: with three values, index 0 shows values[0], and with
                // reverse it shows values[2]. An index outside the list shows an empty string,
                // which clears old text.
                int index = element.GetReverse() ? values.Count - 1 - element.GetIndex() : element.GetIndex();
                string text = (index >= 0 && index < values.Count) ? FormatDecimal(values[index], element.GetDecimals(format), showSign) : "";
                SetText(element, text, background, foreground);
            }
        }

        // Each element shows the segment at its 'index' of the lap at its 'row' (0 the latest, or the first with 'reverse').
        public static void UpdateTextFieldsMdl(List<ITextElement> elements, MultidimensionalList<double> values, int format, bool showSign, string color, string fontColor)
        {
            List<double> row = new List<double>();
            foreach (ITextElement element in elements)
            {
                // This maps row to a lap the other way round from the list variant: without
                // reverse, row 0 is the last lap, so with 5 laps it reads lap 4. With reverse, row
                // is used directly.
                int rowIndex = element.GetReverse() ? element.GetRow() : values.Count() - 1 - element.GetRow();
                // The buffer is cleared for every element, so a row that does not exist gives an
                // empty list and a blank element rather than the previous element's data.
                row.Clear();
                if (rowIndex >= 0 && rowIndex < values.Count())
                {
                    values.GetRow(row, rowIndex);
                }
                // Each element goes through the list variant on its own, so the colours are parsed
                // again for every element.
                UpdateTextFieldsMdlList(new List<ITextElement> { element }, row, format, showSign, color, fontColor);
            }
        }

        // Each element shows the segment at its 'index'.
        public static void UpdateTextFieldsMdlList(List<ITextElement> elements, List<double> values, int format, bool showSign, string color, string fontColor)
        {
            Brush background = GetBrush(color);
            Brush foreground = GetBrush(fontColor);
            foreach (ITextElement element in elements)
            {
                int index = element.GetIndex();
                // A null list or an index past the end shows an empty string.
                string text = (values != null && index < values.Count) ? FormatDecimal(values[index], element.GetDecimals(format), showSign) : "";
                SetText(element, text, background, foreground);
            }
        }

        public static void UpdateTextVisibility(List<ITextElement> elements, bool visible)
        {
            foreach (ITextElement element in elements)
            {
                element.Visible(visible);
            }
        }

        public static void UpdateImageVisibility(List<Image> images, bool visible)
        {
            foreach (Image image in images)
            {
                // Hidden keeps the image's layout space, so surrounding elements do not move when
                // it is hidden.
                image.Visibility = visible ? Visibility.Visible : Visibility.Hidden;
            }
        }

        // A missing image shows the no-image picture when useDefault, else nothing.
        public static void UpdateImages(string startDir, List<Image> images, string uri, bool useDefault)
        {
            BitmapFrame frame = null;
            // When there are no images nothing is loaded. An empty or null uri without useDefault
            // leaves frame null, which clears every image below.
            if (images.Count > 0 && ((uri != null && uri.Length > 0) || useDefault))
            {
                string dir = Directory.GetCurrentDirectory();
                // The current directory is set to startDir only during the conversion and then set
                // back. Relative paths resolved during the conversion therefore start from
                // startDir.
                Directory.SetCurrentDirectory(startDir);
                frame = (BitmapFrame)new ImageConverter().Convert(uri, null, null, null);
                Directory.SetCurrentDirectory(dir);
            }
            UpdateImages(images, frame);
        }

        public static void UpdateImages(List<Image> images, BitmapFrame frame)
        {
            foreach (Image image in images)
            {
                // A null frame clears the image.
                image.Source = frame;
            }
        }
    }
}
