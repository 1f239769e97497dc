/*
 * Turns an integer binding value into a boolean that is true when the value is at least the
 * integer given as the converter parameter, so a trigger can act on a threshold; only the forward
 * direction is supported.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace RaceCoordinator.Converters
{
    public class GREConverter : IValueConverter
    {
        #region Methods
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                int val = (int)value;
                int compare = int.Parse(parameter as string);
                return val >= compare;   
            }
            catch
            {
                // A value that is not an int, or a null or non-numeric parameter, gives false
                // instead of failing the binding.
                return false;
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
