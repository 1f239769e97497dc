// Test-only stand-in for the WPF message box, which the Linux test host cannot load. The program names it
// in the error branches of the methods under test; the tests fail if one is ever shown.
namespace System.Windows
{
    public enum MessageBoxButton { OK, OKCancel, YesNoCancel = 3, YesNo }
    public enum MessageBoxImage { None, Hand = 16, Question = 32, Exclamation = 48, Asterisk = 64 }
    public enum MessageBoxResult { None, OK, Cancel, Yes = 6, No }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string text) { throw new NotSupportedException(text); }
        public static MessageBoxResult Show(string text, string caption) { throw new NotSupportedException(text); }
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button) { throw new NotSupportedException(text); }
        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon) { throw new NotSupportedException(text); }
    }
}

namespace System.Windows
{
    // Only the base of the windows whose static helpers the program calls; no window is ever shown.
    public class Window
    {
    }

    // Only the base of the program's App, whose static folder helpers the race calls; no application is ever run.
    public class Application
    {
    }
}
