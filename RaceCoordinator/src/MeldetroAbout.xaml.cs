using System.Reflection;
using System.Windows;

namespace RaceCoordinator
{
    /// <summary>
    /// The About window: the program's name, version and copyright from its assembly.
    /// </summary>
    public partial class MeldetroAbout : Window
    {
        public MeldetroAbout()
        {
            InitializeComponent();
            Assembly assembly = Assembly.GetExecutingAssembly();
            AssemblyProductAttribute product = assembly.GetCustomAttribute<AssemblyProductAttribute>();
            AssemblyCopyrightAttribute copyright = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>();
            Title = Localization.Get("RDS_About", "About");
            ProductText.Text = product != null ? product.Product : assembly.GetName().Name;
            VersionText.Text = assembly.GetName().Version.ToString();
            CopyrightText.Text = copyright != null ? copyright.Copyright : "";
        }

        private void OkCB(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// The About window as the race-day and list windows open it.
    /// </summary>
    public class ScorpiusAbout : MeldetroAbout
    {
    }
}
