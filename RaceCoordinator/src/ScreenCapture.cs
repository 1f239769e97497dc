using System.Drawing;
using System.Drawing.Imaging;

namespace RaceCoordinator
{
    /// <summary>
    /// Saves what a window shows on screen to an image file.
    /// </summary>
    public static class ScreenCapture
    {
        private static int nextId_ = 0;

        /// <summary>
        /// A new number on each call, for numbering capture files.
        /// </summary>
        public static int GetUniqueID()
        {
            return System.Threading.Interlocked.Increment(ref nextId_);
        }

        public static void CaptureWindowToFile(System.Windows.Window window, string filename, ImageFormat format)
        {
            using (Bitmap bitmap = new Bitmap((int)window.ActualWidth, (int)window.ActualHeight))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen((int)window.Left, (int)window.Top, 0, 0, bitmap.Size);
                }
                bitmap.Save(filename, format);
            }
        }
    }
}
