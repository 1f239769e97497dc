/*
 * Chains converters in list order, passing each one's output to the next, so one binding can apply
 * several conversions; only the forward direction is supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;

namespace RaceCoordinator.Converters
{
    /// <summary>
    /// Combines a list of value converters.
    /// </summary>
    public class GroupConverter : List<IValueConverter>, IValueConverter
    {
        #region Methods
        /// <summary>
        /// Every converter gets the same targetType, parameter and culture, and an empty group
        /// returns the value unchanged.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // simple linq statement which chain-calls the Convert method of each converter in the group.
            return this.Aggregate(value, (current, converter) => converter.Convert(current, targetType, parameter, culture));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
