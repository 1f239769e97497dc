using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZEventHeader.xaml
    /// </summary>
    public partial class WIZEventHeader : UserControl
    {
        public WIZEventHeader()
        {
            this.InitializeComponent();
        }
    }
}
