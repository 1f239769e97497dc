/*
 * Exports one race's statistics to an .xlsx file built from a template workbook. The template path
 * lives in the "ExportTemplate" setting, which fills the text box on opening and is written back
 * on each edit. ExportCB asks for a target file and passes the template, track and race to
 * Excel.ExportSingleRaceStats.
 */
namespace RaceCoordinator
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Data;
    using System;

    /// <summary>
    /// Interaction logic for RaceExportWindow.xaml
    /// </summary>
    public partial class RaceExportWindow : Window
    {
        string startDir_;
        TrackModel track_;
        Race race_;

        public RaceExportWindow(String startDir, TrackModel track, Race race)
        {
            startDir_ = startDir;
            track_ = track;
            race_ = race;
            InitializeComponent();

            BackgroundImage.Visibility = Visibility.Collapsed;
            TemplateFile.Text = Settings.GetInstance().GetString("ExportTemplate");
        }

        private void ExportCB(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog o = new System.Windows.Forms.SaveFileDialog();
            o.Filter = "xlsx files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
            o.FilterIndex = 1;
            o.RestoreDirectory = true;
            // The default name is the race name, a hyphen and the event date; colons, which
            // Windows forbids in file names, become dots.
            o.FileName = race_.Config.RaceName + "-" + race_.EventModel.Date + ".xlsx";
            o.FileName = o.FileName.Replace(':', '.');

            if (o.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The wait cursor covers the export, and the window closes only after a target
                // file was chosen.
                this.Cursor = Cursors.Wait;
                Excel.ExportSingleRaceStats(this, startDir_, TemplateFile.Text, track_, race_,
                    o.FileName);
                this.Cursor = Cursors.Arrow;
                this.Close();
            }
        }
        private void BrowseXLS(TextBox text)
        {
            String fileName = ElementUtils.BrowseImageFile(".",
                "xlsx file (*.xlsx)|*.xlsx|All files (*.*)|*.*", "Select xlsx file for the template");
            if (fileName != null)
            {
                // Removes every occurrence of startDir_ from the chosen path, so a template inside
                // the start folder is stored relative to it.
                fileName = fileName.Replace(startDir_, "");
                text.Text = fileName;
            }
        }

        private void TemplateFileDoublClickCB(object sender, MouseButtonEventArgs e)
        {
            BrowseXLS(TemplateFile);
        }

        private void TemplateFile_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Saves the settings on each text change, so the typed path is kept without a separate
            // save step.
            Settings.GetInstance().Set("ExportTemplate", TemplateFile.Text);
            Settings.GetInstance().Save();
        }
    }
}
