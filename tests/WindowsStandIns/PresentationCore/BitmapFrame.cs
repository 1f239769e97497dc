// Test-only stand-in for the WPF image frame, which the Linux test host cannot load. The race hands (empty)
// lists of it to its driver notifications; no image is ever made here.
namespace System.Windows.Media.Imaging
{
    public abstract class BitmapFrame
    {
    }
}
