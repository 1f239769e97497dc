/*
 * Shows a static introduction page that only localizes its texts. It is always valid and never
 * dirty, ignores writes to IsDirty and keeps no manager, so it never reports edits to the dialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZCarIntro.xaml
    /// </summary>
    public partial class WIZCarIntro : UserControl, IProceedureComponent
    {
        public WIZCarIntro()
        {
            InitializeComponent();
            // Each text is looked up by its control's name, with the markup text passed as the
            // second argument.
            WCAR_Intro.Text = Localization.Get("WCAR_Intro", WCAR_Intro.Text);
            WCAR_IntroTB1.Text = Localization.Get("WCAR_IntroTB1", WCAR_IntroTB1.Text);
            WCAR_IntroTB2.Text = Localization.Get("WCAR_IntroTB2", WCAR_IntroTB2.Text);
            WCAR_IntroTB3.Text = Localization.Get("WCAR_IntroTB3", WCAR_IntroTB3.Text);
        }

        public string KeyText
        {
            get { return Localization.Get("WCAR_IntroExpander", "Overview"); }
        }
        public void Activated() { }
        public bool IsValid { get { return true; } }
        public bool IsDirty
        {
            get { return false; }
            set { }
        }
        public void SetManager(ProceedureDialog manager)
        { }
    }
}
