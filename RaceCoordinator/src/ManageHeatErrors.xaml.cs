/*
 * Shows a window listing each given error message in a list box, in input order, with the
 * background image hidden.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;

using De.TorstenMandelkow.MetroChart;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for ManageHeatErrors.xaml
    /// </summary>
    public partial class ManageHeatErrors : Window
    {
        public ManageHeatErrors(List<string> errors)
        {
            // Must run first, because it creates BackgroundImage and listBox1 from the markup.
            InitializeComponent();
            BackgroundImage.Visibility = System.Windows.Visibility.Collapsed;
            // An empty list leaves the box empty, and a null list throws here.
            foreach (string e in errors)
            {
                listBox1.Items.Add(e);
            }
        }
    }
}
