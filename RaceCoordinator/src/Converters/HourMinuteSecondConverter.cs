/*
 * Shows a number of seconds as H:MM:SS, M:SS, or plain seconds with two decimals, depending on the
 * size of the value; only the forward direction is supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace RaceCoordinator.Converters
{
    /// <summary>
    /// Interprets the source as seconds and converts it to an H:M:S format.
    /// </summary>
    public class HourMinuteSecondConverter : IValueConverter
    {
        #region Methods
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            TimeSpan timespan = TimeSpan.FromSeconds((double)value);
            // Seconds is an integer, so the H and M forms drop fractions. Examples: 3725.4 gives
            // 1:02:05, 125.5 gives 2:05, and 45.678 falls through to 45.68.
            if (timespan.Hours > 0)
            {
                string seconds = timespan.Seconds.ToString("00.#");
                string minutes = timespan.Minutes.ToString("00.#");
                return timespan.Hours.ToString() + ":" + minutes + ":" + seconds;
            }
            if (timespan.Minutes > 0)
            {
                string seconds = timespan.Seconds.ToString("00.#");
                return timespan.Minutes.ToString() + ":" + seconds;
            }
            return ((double)value).ToString("0.00");
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
