// Test-only stand-in for the WPF markup interface that compiled windows implement, so that a window class
// whose static helpers the program calls can be loaded in the Linux test host.
namespace System.Windows.Markup
{
    public interface IComponentConnector
    {
        void Connect(int connectionId, object target);
        void InitializeComponent();
    }
}
