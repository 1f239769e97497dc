// Test-only stand-in for the WPF markup interface that compiled windows with styled event setters implement, so
// that such a window class (ManageHeat) whose static helpers the program calls can be loaded in the Linux test host.
namespace System.Windows.Markup
{
    public interface IStyleConnector
    {
        void Connect(int connectionId, object target);
    }
}
