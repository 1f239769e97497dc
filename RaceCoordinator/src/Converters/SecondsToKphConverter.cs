/*
 * Formats a time in seconds as a scaled speed in kilometres per hour over a distance chosen by the
 * converter parameter. The first space-separated token is turned into a length by
 * SecondsToMphConverter.GetLength, and an optional second token replaces the default format. The
 * static TrackModel must be set first because it supplies Scale, and any failure gives 0.000.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace RaceCoordinator.Converters
{
    /// <summary>
    /// Interprets the source as seconds and converts to kilometers per hour using the specified
    /// length as a parameter.
    /// </summary>
    public class SecondsToKphConverter : IValueConverter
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
        /// Feet become kilometres and seconds become hours before the division. Example: 66 ft in
        /// 1.0 s is 0.020117 km over 1/3600 h, about 72.42 KPH at Scale 1. A time of zero or less
        /// gives 0.
        /// </summary>
        private double CalculateKPH(double length, double time)
        {
            const double feetPerKilometer = 3280.8399;

            if (time <= 0.0)
                return 0.0;
            double distance = length / feetPerKilometer;
            double hours = time / 60.0 / 60.0;
            return (distance / hours) * track_.Scale;
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // The parameter is split on spaces, so a replacement format in the second token
                // cannot contain a space.
                string[] parameters = (parameter as string).Split(' ');
                double length = SecondsToMphConverter.GetLength(parameters[0]);

                double kph = CalculateKPH(length, (double)value);

                string format = "{0:KPH 0.000;KPH -0.000;KPH -\\.---}";
                if (parameters.Length > 1)
                    format = parameters[1];

                StringFormatConverter converter = new StringFormatConverter();
                return converter.Convert(kph, typeof(string), format, culture);
            }
            catch
            {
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
