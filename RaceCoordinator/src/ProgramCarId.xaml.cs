/*
 * Saves the given race to a file from this window. Save_Click reuses race_.SaveName when one is
 * set and otherwise falls through to SaveAs_Click. SaveAs_Click asks for a path with a file
 * dialog, stores it in SaveName and saves there, so later saves go straight to that file.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Ionic.Zip;

namespace RaceCoordinator
{
    /// <summary>
    /// Interaction logic for ProgramCarId.xaml
    /// </summary>
    public partial class ProgramCarID : Window
    {
        private Race race_;
        
        public ProgramCarID(Race race)
        {
            race_ = race;
            InitializeComponent();
        }

        /// <summary>
        /// A race with no SaveName gets the file dialog instead of a direct save.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (race_.SaveName != null)
            {
                race_.Save(race_.SaveName, false);
                e.Handled = true;
                System.Windows.Forms.MessageBox.Show("Race saved as " + race_.SaveName, "Save Complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
            else
            {
                SaveAs_Click(sender, e);
            }
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog1 = new SaveFileDialog();
            saveFileDialog1.Filter = "json files (*.json)|*.json|All files (*.*)|*.*";
            saveFileDialog1.FilterIndex = 1;
            saveFileDialog1.RestoreDirectory = true;

            if (saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Recorded before saving so that the next Save_Click writes to this file without
                // asking; cancelling the dialog leaves SaveName unchanged.
                race_.SaveName = saveFileDialog1.FileName;
                race_.Save(saveFileDialog1.FileName, false);
                e.Handled = true;
                System.Windows.Forms.MessageBox.Show("Race saved as " + saveFileDialog1.FileName, "SaveAs Complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
        }
    }
}
