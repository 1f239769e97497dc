/*
 * Provides a wizard page with one text box. Every change in the box is written to the CarModel's
 * Number and reported to the managing ProceedureDialog as dirty. The page always counts as valid.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for WIZCarInfo.xaml
    /// </summary>
    public partial class WIZCarInfo : UserControl, IProceedureComponent
    {
        private CarModel model_;
        private bool dirty_;
        private ProceedureDialog manager_;
        public WIZCarInfo(CarModel model)
        {
            model_ = model;
            InitializeComponent();
            WCAR_Info.Text = Localization.Get("WCAR_Info", WCAR_Info.Text );
            WCAR_InfoTB1.Text = Localization.Get("WCAR_InfoTB1", WCAR_InfoTB1.Text);
            WCAR_InfoTB2.Text = Localization.Get("WCAR_InfoTB2", WCAR_InfoTB2.Text);
            WCAR_InfoTB3.Text = Localization.Get("WCAR_InfoTB3", WCAR_InfoTB3.Text);
            WCAR_InfoGroup.Content = Localization.Get("WCAR_InfoGroup", (String)WCAR_InfoGroup.Content);
            WCAR_InfoTextBox.ToolTip = Localization.Get("WCAR_InfoTextBoxTT", (String)WCAR_InfoTextBox.ToolTip);
            // Ok, this is horroble code, but it's the only way to not display the text but keep it selected by default
            WCAR_InfoTextBox.Text = " ";
            WCAR_InfoTextBox.Text = "";
            // Any TextChanged raised by the two assignments above would mark the page dirty and
            // write Number; resetting here makes the page start clean.
            dirty_ = false;
        }

        public string KeyText
        {
            get { return Localization.Get("WCAR_InfoExpander", "Info"); }
        }
        public void Activated() { }
        public bool IsValid { get { return true; } }
        public bool IsDirty 
        {
            get { return dirty_;} 
            set { dirty_ = value; } 
        }
        public void SetManager(ProceedureDialog manager)
        {
            manager_ = manager;
        }

        private void CarInfo_TextChanged(object sender, TextChangedEventArgs e)
        {
            model_.Number = WCAR_InfoTextBox.Text;
            dirty_ = true;
            // Text changes can arrive before SetManager has run, for example during the
            // constructor, so a missing manager is skipped.
            if(manager_ != null)
            {
                manager_.ComponentDirty(this);
            }
        }
    }
}
