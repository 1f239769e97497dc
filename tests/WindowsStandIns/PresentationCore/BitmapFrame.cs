// Test-only stand-in for the WPF image frame, which the Linux test host cannot load. The race hands lists of it
// (an indicator's frames, one made for each file) to its driver notifications.
namespace System.Windows.Media.Imaging
{
    public class BitmapFrame
    {
        public static BitmapFrame Create(Uri uri)
        {
            return new BitmapFrame();
        }
    }
}
