/*
 * Static introduction page for the event wizard; its four text blocks are localized at
 * construction and nothing else happens.
 */
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZEventIntro.xaml
    /// </summary>
    public partial class WIZEventIntro : UserControl, IProceedureComponent
    {        
        public WIZEventIntro()
        {
	    InitializeComponent();
	    WEVENT_Intro.Text  = Localization.Get("WEVENT_Intro", WEVENT_Intro.Text);
	    WEVENT_IntroTB1.Text  = Localization.Get("WEVENT_IntroTB1", WEVENT_IntroTB1.Text);
	    WEVENT_IntroTB2.Text  = Localization.Get("WEVENT_IntroTB2", WEVENT_IntroTB2.Text);
	    WEVENT_IntroTB3.Text  = Localization.Get("WEVENT_IntroTB3", WEVENT_IntroTB3.Text);
	
        }

        #region IProceedureComponent interface

        public string KeyText
        {
            get { return Localization.Get("WEVENT_IntroExpander", "Overview"); }
        }

        public void Activated()
        {
            
        }

        public bool IsValid
        {
            get { return true; }
        }

        /// <summary>
        /// IsDirty always reads false and ignores writes, and SetManager keeps no manager. The page
        /// never reports changes, and because IsValid is always true it never blocks the dialog.
        /// </summary>
        public bool IsDirty
        {
            get { return false; }
            set { }
        }

        public void SetManager(ProceedureDialog manager)
        {

        }

        #endregion
    }
}
