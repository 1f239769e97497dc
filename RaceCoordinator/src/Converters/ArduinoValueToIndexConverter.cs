/*
 * Maps an integer binding value to a list index and back by delegating to Protocols.ArduinoSetup;
 * the parameter "analog" selects the analog mapping, and any other string or null selects the
 * other mapping.
 */
using System.Windows.Data;

namespace RaceCoordinator.Converters
{
    public class ArduinoValueToIndexConverter : IValueConverter
    {
        #region Methods
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A parameter that is not a string throws InvalidCastException here, and nothing
            // catches it.
            bool isAnalog = ((string)parameter == "analog");
            return Protocols.ArduinoSetup.ValueToIndex((int)value, isAnalog);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool isAnalog = ((string)parameter == "analog");
            return Protocols.ArduinoSetup.IndexToValue((int)value, isAnalog);
        }
        #endregion
    }
}
