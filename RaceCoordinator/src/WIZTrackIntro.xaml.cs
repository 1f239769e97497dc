/*
 * A page of introductory text for a procedure dialog: on construction it swaps four text blocks
 * for localized strings, keeping each XAML text as the fallback, and as a procedure component it
 * is always valid, never dirty, and ignores activation and its manager.
 */
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZTrackIntro.xaml
    /// </summary>
    public partial class WIZTrackIntro : UserControl, IProceedureComponent
    {
        public WIZTrackIntro()
        {
            InitializeComponent();
            WTRK_Intro.Text = Localization.Get("WTRK_Intro", WTRK_Intro.Text);
            WTRK_IntroTB1.Text = Localization.Get("WTRK_IntroTB1", WTRK_IntroTB1.Text);
            WTRK_IntroTB2.Text = Localization.Get("WTRK_IntroTB2", WTRK_IntroTB2.Text);
            WTRK_IntroTB3.Text = Localization.Get("WTRK_IntroTB3", WTRK_IntroTB3.Text);
        }

        public string KeyText
        {
            get { return Localization.Get("WTRK_IntroExpander", "Overview"); }
        }
        public void Activated() { }
        public bool IsValid { get { return true; } }
        public bool IsDirty
        {
            get { return false; }
            // The setter discards the value, so IsDirty stays false.
            set { }
        }
        public void SetManager(ProceedureDialog manager)
        { }
    }
}
