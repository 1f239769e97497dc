/*
 * Wizard step that edits a car's type by copying the text box into the shared CarModel on every
 * change. Any type counts as valid, including an empty one, so this step never blocks the dialog.
 * Edits mark the control dirty but, unlike the name step, make no call on the ProceedureDialog
 * received through SetManager.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZCarType.xaml
    /// </summary>
    public partial class WIZCarType : UserControl, IProceedureComponent
    {        
        public WIZCarType(CarModel model)
        {
            model_ = model;
	
            InitializeComponent();
	    WCAR_Type.Text  = Localization.Get("WCAR_Type", WCAR_Type.Text);
	    WCAR_TypeTB1.Text  = Localization.Get("WCAR_TypeTB1", WCAR_TypeTB1.Text);
	    WCAR_TypeTB2.Text  = Localization.Get("WCAR_TypeTB2", WCAR_TypeTB2.Text);
	    WCAR_TypeTB3.Text  = Localization.Get("WCAR_TypeTB3", WCAR_TypeTB3.Text);

	    WCAR_TypeGroup.Content = Localization.Get("WCAR_TypeGroup",  (string)WCAR_TypeGroup.Content);
	    WCAR_TypeTextBox.ToolTip = Localization.Get("WCAR_TypeTextBoxTT", (string)WCAR_TypeTextBox.ToolTip);
	    
            // Workaround: Force CarType_TextChanged to get invoked
            WCAR_TypeTextBox.Text = " ";
            WCAR_TypeTextBox.Text = "";
            // The text-change handler sets dirty_ unconditionally, so without this reset the two
            // forced assignments above would leave the new control dirty. They also leave
            // model_.Type as an empty string.
            dirty_ = false;
        }

        #region IProceedureComponent interface

        public string KeyText
        {
            get { return Localization.Get("WCAR_TypeExpander", "Type"); }
        }

        public void Activated()
        {
            
        }

        public bool IsDirty
        {
            get { return dirty_; }
            set { dirty_ = value; }
        }

        public bool IsValid
        {
            get { return true; }
        }
        
        private void CarType_TextChanged(object sender, TextChangedEventArgs e)
        {
            model_.Type = WCAR_TypeTextBox.Text;
            dirty_ = true;
        }

        public void SetManager(ProceedureDialog manager)
        {
            manager_ = manager;
        }

        #endregion

        #region  private variables

        private CarModel model_;

        private bool dirty_;
        private ProceedureDialog manager_;

        #endregion
    }
}
