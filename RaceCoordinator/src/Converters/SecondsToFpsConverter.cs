/*
 * Formats a time in seconds as a scaled speed in feet per second. SecondsToMphConverter.GetLength
 * turns the first space-separated token of the parameter into a distance, and an optional second
 * token replaces the default format. The static TrackModel must be set first because it supplies
 * Scale.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace RaceCoordinator.Converters
{
    /// <summary>
    /// Interprets the source as seconds and converts to feet per second using the specified
    /// length as a parameter.
    /// </summary>
    public class SecondsToFpsConverter : IValueConverter
    {
        #region Fields
        static TrackModel track_;
        #endregion
        #region Properties
        public static TrackModel TrackModel
        {
            set
            {
                track_ = value;
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Example: 66 ft in 2.0 s at Scale 1 gives 33.0. A time of zero or less gives 0, which the
        /// default format's zero section shows as dashes.
        /// </summary>
        private double CalculateFPS(double length, double time)
        {
            if (time <= 0.0)
                return 0.0;
            return (length / time) * track_.Scale;
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                string[] parameters = (parameter as string).Split(' ');
                double length = SecondsToMphConverter.GetLength(parameters[0]);

                double fps = CalculateFPS(length, (double)value);

                string format = "{0:FPS 0.000;FPS -0.000;FPS -\\.---}";
                if (parameters.Length > 1)
                    format = parameters[1];

                StringFormatConverter converter = new StringFormatConverter();
                return converter.Convert(fps, typeof(string), format, culture);
            }
            catch
            {
                // Any failure gives the text 0.000, whether from an unset track, a bad parameter
                // or a value that is not a double.
                return "0.000";
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
