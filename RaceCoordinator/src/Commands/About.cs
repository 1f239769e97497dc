/*
 * Command that is always enabled and opens the about box as a modal dialog, so Execute returns
 * only after the dialog closes.
 */
using System;
using System.Windows.Input;

namespace RaceCoordinator.Commands {
    public class About : ICommand {
        public About() { }
        #region ICommand Members
        public bool CanExecute(object parameter) {
            return true;
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter) {
            MeldetroAbout dlg = new MeldetroAbout();
            dlg.ShowDialog();
        }
        #endregion
    }
}
