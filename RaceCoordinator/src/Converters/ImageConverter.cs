/*
 * Loads images from file paths or URIs for binding and keeps each result in a static table that
 * all instances share. A failed load falls back to a fixed no-image picture. Convert sends null
 * values straight to that picture and sends everything else through ConvertWithDefault, which
 * checks the cache, loads on a miss and stores the result.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace RaceCoordinator
{
    /// <summary>
    /// Converts file names to image objects.
    /// </summary>
    public class ImageConverter : IValueConverter
    {
        #region Fields
        static Dictionary<string, object> imageCache_ = new Dictionary<string, object>();
        #endregion
        #region Methods
        object ConvertImpl(string imageName)
        {
            try
            {
                // An empty name gives null without building a Uri, and any exception while loading
                // also gives null.
                return (imageName.Length > 0) ? BitmapFrame.Create(new Uri(imageName, UriKind.RelativeOrAbsolute)) : null;
            }
            catch
            {
                return null;
            }
        }

        public object ConvertWithDefault(string imageName, string defaultName)
        {
            lock (imageCache_)
            {
                if (imageCache_.ContainsKey(imageName))
                    return imageCache_[imageName];
            }
            object retVal = ConvertImpl(imageName);
            if (retVal == null)
                retVal = ConvertImpl(defaultName);
            // The lock guards only the lookup and the store, so two callers can load the same name
            // at once and the later store wins. The entry is keyed by the requested name even when
            // it holds the fallback image or null.
            lock (imageCache_)
            {
                imageCache_[imageName] = retVal;
            }
            return retVal;
        }

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return ConvertImpl("data/resources/noimage.jpg");
            return ConvertWithDefault(value.ToString(), "data/resources/noimage.jpg");
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
        #endregion
    }
}
