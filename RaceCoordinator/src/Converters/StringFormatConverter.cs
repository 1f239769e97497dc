/*
 * Formats one or more bound values with string.Format and uses the converter parameter as the
 * format string. The single-value Convert wraps its value in a one-element array and reuses the
 * multi-value path, so both behave the same. Back-conversion is not supported and only writes a
 * trace error.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Data;

namespace RaceCoordinator.Converters
{
    /// <summary>
    /// Formats a single source value.
    /// </summary>
    [ValueConversion(typeof(object), typeof(string))]
    public class StringFormatConverter : IValueConverter, IMultiValueConverter
    {
        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Convert(new object[] { value }, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            Trace.TraceError("StringFormatConverter: does not support TwoWay or OneWayToSource bindings.");
            return DependencyProperty.UnsetValue;
        }
        #endregion
        #region IMultiValueConverter Members
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // With no format, one placeholder is built per value, so three values become
                // {0}{1}{2} and are simply joined.
                string format = parameter == null ? null : parameter.ToString();
                if (string.IsNullOrEmpty(format))
                {
                    StringBuilder sb = new StringBuilder();
                    for (int x = 0; x < values.Length; ++x)
                        sb.Append("{" + x.ToString() + "}");
                    format = sb.ToString();
                }
                return string.Format(format, values);
            }
            catch (Exception ex)
            {
                // A bad format or too few values is logged and answered with
                // DependencyProperty.UnsetValue, so the binding does not throw.
                Trace.TraceError("StringFormatConverter({0}): {1}", parameter, ex.Message);
                return DependencyProperty.UnsetValue;
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            Trace.TraceError("StringFormatConverter: does not support TwoWay or OneWayToSource bindings.");
            return null;
        }
        #endregion
    }
}
