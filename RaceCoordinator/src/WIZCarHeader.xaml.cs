/*
 * Builds the car wizard's header control, replacing its heading with Localization.Get for
 * "WCAR_Header" and passing the markup text along.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZCarHeader.xaml
    /// </summary>
    public partial class WIZCarHeader : UserControl
    {
        public WIZCarHeader()
        {
            InitializeComponent();
            WCAR_Header.Content = Localization.Get("WCAR_Header", (String)WCAR_Header.Content);
        }
    }
}
