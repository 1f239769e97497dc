/*
 * Static helpers for the WPF side of the program: a hex-and-text dump of bytes, file dialogs for
 * audio, xaml and image files, image loading through ElementUtils, window creation from a xaml
 * file, and the median of a sorted list of times. All the browse methods go through the private
 * Browse, which shortens picked paths to be relative to the start folder.
 */
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;


namespace RaceCoordinator
{
    public class Utils
    {
        /// <summary>
        /// Writes the first count bytes of data as hex, each followed by a space, then the same
        /// bytes decoded as UTF-8 in quotes. "X1" gives at least one digit, so 10 prints as "A" and
        /// 255 as "FF". data must hold at least count bytes.
        /// </summary>
        public static string ByteArrayToString(byte[] data, int count)
        {
            byte[] bytes = new byte[count];
            string result = "";
            for (int i = 0; i < count; i++)
            {
                result += data[i].ToString("X1");
                result += " ";
                bytes[i] = data[i];
            }
            string result2 = ASCIIEncoding.UTF8.GetString(bytes);
            result = result += " -- '" + result2 + "'";
            return result;
        }

        public static string BrowseWavFile(string startDir, string subDir)
        {
            return Browse(startDir, subDir, "wav files (*.wav)|*.wav|All files (*.*)|*.*", "Select an audio file");
        }

        public static string BrowseXamlFile(string startDir, string subDir)
        {
            return Browse(startDir, subDir, "xaml file (*.xaml)|*.xaml|All files (*.*)|*.*", "Select xaml file for the UI");
        }

        /// <summary>
        /// Also hands back the picked image, loaded, in bmf (null when nothing was picked).
        /// </summary>
        public static string BrowseImageFile(string startDir, string subDir, out BitmapFrame bmf)
        {
            string file = Browse(startDir, subDir, "All files (*.*)|*.*|jpg files (*.jpg)|*.jpg|bmp files (*.bmp)|*.bmp|png files (*.png)|*.png|gif files (*.gif)|*.gif", "Select an image file");
            bmf = null;
            if (file != null)
            {
                // UpdateImages works on a list, so a fresh Image is wrapped in one and its Source
                // is read back afterwards. bmf stays null if that Source is not a BitmapFrame.
                List<Image> images = new List<Image>();
                images.Add(new Image());
                ElementUtils.UpdateImages(startDir, images, file, true);
                bmf = images[0].Source as BitmapFrame;
            }
            return file;
        }

        public static void SetupImage(Image image, string uri, string startDir)
        {
            List<Image> images = new List<Image>();
            images.Add(image);
            ElementUtils.UpdateImages(startDir, images, uri, true);
        }

        /// <summary>
        /// The window a xaml file under the start folder describes.
        /// </summary>
        public static Window GetGenericWindow(string startDir, string xamlFile)
        {
            GenericWindow window = new GenericWindow();
            window.Load(startDir, xamlFile);
            return window.Win;
        }

        /// <summary>
        /// Opens the file dialog in startDir\subDir; a file under startDir comes back relative to it,
        /// as the program stores paths. Null when cancelled.
        /// </summary>
        private static string Browse(string startDir, string subDir, string filter, string title)
        {
            string file = ElementUtils.BrowseImageFile(startDir + "\\" + subDir, filter, title);
            // The root always ends in exactly one backslash. With startDir "C:\RC", a pick of
            // "c:\rc\sounds\a.wav" gives "sounds\a.wav", and files outside the root keep their
            // full path.
            string root = System.IO.Path.GetFullPath(startDir).TrimEnd('\\') + "\\";
            if (file != null && file.StartsWith(root, System.StringComparison.OrdinalIgnoreCase))
            {
                file = file.Substring(root.Length);
            }
            return file;
        }

        /// <summary>
        /// Expects the list to be sorted already. For 4 times the values at indices 1 and 2 are
        /// averaged, and for 5 times the value at index 2 is returned. An empty list reads index -1
        /// and throws.
        /// </summary>
        public static double GetMedianTime(List<double> sortedTimes)
        {
            if (sortedTimes.Count % 2 == 0)
            {
                // There is no middle index.  Return average of 2 middle values.
                int iA = sortedTimes.Count / 2;
                int iB = iA - 1;
                double A = sortedTimes[iB];
                double B = sortedTimes[iA];
                double avg = (A + B) / 2;
                return avg;
            }
            else
            {
                // There is a middle index.  Return it.
                int i = sortedTimes.Count / 2;
                return sortedTimes[i];
            }
        }
    }
}
