/*
 * Negates a bool in both binding directions; a value that is not a boxed bool, including null,
 * makes the cast throw.
 */
using System;
using System.Windows.Data;

namespace RaceCoordinator.Converters {
    public class InvertBooleanConverter : IValueConverter {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			return !(bool)value;
		}
		
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			return !(bool)value;
		}
    }
}
