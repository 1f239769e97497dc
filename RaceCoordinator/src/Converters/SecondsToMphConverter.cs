/*
 * Formats a time in seconds as a scaled speed in miles per hour. It also holds GetLength, which
 * this converter and the feet-per-second and kilometres-per-hour converters use to turn a
 * parameter token into a distance on the static track model. Any failure gives null.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace RaceCoordinator.Converters
{
    /// <summary>
    /// Interprets the source as seconds and converts to miles per hour using the specified
    /// length as a parameter.
    /// </summary>
    public class SecondsToMphConverter : IValueConverter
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
        /// Example: 66 ft in 1.0 s is 0.0125 mi over 1/3600 h, which gives 45 MPH at Scale 1.
        /// </summary>
        private double CalculateMPH(double length, double time)
        {
            const double feetPerMile = 5280.0;

            if (time <= 0.0)
                return 0.0;
            double distance = length / feetPerMile;
            double hours = time / 60.0 / 60.0;
            return (distance / hours) * track_.Scale;
        }

        /// <summary>
        /// The first character picks the source. # is a literal number, L is a lane's length by
        /// index, T is a trap's distance from the start, and S is the length of one segment between
        /// timing points. Any other prefix throws, and Convert turns that into null.
        /// </summary>
        public static double GetLength(string parameter)
        {
            double length;
            if (parameter.StartsWith("#"))
            {
                length = double.Parse(parameter.Substring(1));
            }
            else if (parameter.StartsWith("L"))
            {
                int trackId = Int32.Parse(parameter.Substring(1));
                length = track_.Lanes[trackId].Length;
            }
            else if (parameter.StartsWith("T"))
            {
                int trapNum = Int32.Parse(parameter.Substring(1));
                // Negative numbers count from the end. With 3 traps, T-1 becomes 3, which equals
                // the trap count and so means lane 0's full length; T-2 becomes trap 2.
                if (trapNum < 0)
                    trapNum = track_.Traps.Count + (trapNum + 1);
                if (trapNum == track_.Traps.Count)
                    length = track_.Lanes[0].Length;
                else
                    length = track_.Traps[trapNum].Length;
            }
            else if (parameter.StartsWith("S"))
            {
                int trapNum = Int32.Parse(parameter.Substring(1));
                if (trapNum < 0)
                    trapNum = track_.Traps.Count + (trapNum + 1);
                // Segment 0 runs from the start to the first trap, or covers all of lane 0 when
                // there are no traps, and the last segment ends at lane 0's length. Example with
                // traps at 60 and 330 ft on a 660 ft lane: S0 is 60, S1 is 270 and S2 is 330.
                if (trapNum == 0)
                {
                    if (trapNum == track_.Traps.Count)
                        length = track_.Lanes[0].Length;
                    else
                        length = track_.Traps[trapNum].Length;
                }
                else if (trapNum == track_.Traps.Count)
                    length = track_.Lanes[0].Length - track_.Traps[track_.Traps.Count - 1].Length;
                else
                    length = track_.Traps[trapNum].Length - track_.Traps[trapNum - 1].Length;
            }
            else
            {
                throw new NotSupportedException("Parameter [" + parameter + "] is not valid");
            }
            return length;
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                string[] parameters = (parameter as string).Split(' ');
                double length = GetLength(parameters[0]);

                double mph = CalculateMPH(length, (double)value);

                string format = "{0:MPH 0.000;MPH -0.000;MPH -\\.---}";
                if (parameters.Length > 1)
                    format = parameters[1];

                StringFormatConverter converter = new StringFormatConverter();
                return converter.Convert(mph, typeof(string), format, culture);
            }
            catch
            {
                return null;
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
