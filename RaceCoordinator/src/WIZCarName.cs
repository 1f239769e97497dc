/*
 * Wizard step that edits a car's name. Every text change is copied into the shared CarModel, and
 * the step is valid whenever that name is non-empty. The constructor localizes the static labels.
 * After SetManager supplies the ProceedureDialog, each edit also calls both ComponentChanged and
 * ComponentDirty on it.
 */
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZCarName.xaml
    /// </summary>
    public partial class WIZCarName : UserControl, IProceedureComponent
    {        
        public WIZCarName(CarModel model)
        {
            model_ = model;
	        InitializeComponent();
	        
            // Each label's current XAML text is passed to Localization.Get together with its key,
            // and the returned string replaces it.
            WCAR_Name.Text  = Localization.Get("WCAR_Name", WCAR_Name.Text);
            WCAR_NameTB1.Text  = Localization.Get("WCAR_NameTB1", WCAR_NameTB1.Text);
            WCAR_NameTB2.Text  = Localization.Get("WCAR_NameTB2", WCAR_NameTB2.Text);
            WCAR_NameTB3.Text  = Localization.Get("WCAR_NameTB3", WCAR_NameTB3.Text);

            WCAR_NameGroup.Content = Localization.Get("WCAR_NameGroup", (string)WCAR_NameGroup.Content);
            WCAR_NameTextBox.Text = Localization.Get("WCAR_NameTextBox", WCAR_NameTextBox.Text);
	    
            // Workaround: Force CarName_TextChanged to get invoked
            WCAR_NameTextBox.Text = " ";
            WCAR_NameTextBox.Text = "";
            // manager_ is still null at this point, so the forced handler call only wrote the
            // empty text into model_.Name. IsValid therefore stays false until the user types, and
            // the control starts out clean.
            dirty_ = false;
        }

        #region IProceedureComponent interface

        public string KeyText
        {
            get { return Localization.Get("WCAR_NameExpander", "Name"); }
        }

        public void Activated()
        {
            
        }

        public bool IsValid
        {
            get { return model_.Name.Length > 0; }
        }

        public bool IsDirty
        {
            get { return dirty_; }
            set { dirty_ = value; }
        }

        public void SetManager(ProceedureDialog manager)
        {
            manager_ = manager;
        }

        private void CarName_TextChanged(object sender, TextChangedEventArgs e)
        {
            model_.Name = WCAR_NameTextBox.Text;

            // Before SetManager runs there is nobody to notify, so the edit reaches the model but
            // is not counted as dirty.
            if (manager_ != null)
            {
                this.dirty_ = true;
                manager_.ComponentChanged(this);
                manager_.ComponentDirty(this);
            }
        }

        #endregion

        #region  private variables

        private CarModel model_;
        private ProceedureDialog manager_;
        private bool dirty_;

        #endregion
    }
}
