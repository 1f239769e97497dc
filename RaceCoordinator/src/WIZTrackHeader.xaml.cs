using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZTrackHeader.xaml
    /// </summary>
    public partial class WIZTrackHeader : UserControl
    {
        public WIZTrackHeader()
        {
            this.InitializeComponent();
        }
    }
}
