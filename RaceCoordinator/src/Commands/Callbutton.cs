/*
 * Command that is always enabled and passes a call-button tone number to the race.
 */
using System;
using System.Windows.Input;

namespace RaceCoordinator.Commands {
    public class Callbutton : ICommand {
        private IRace race_;

        public Callbutton(IRace race) {
            race_ = race;
        }
        #region ICommand Members

        public bool CanExecute(object parameter) {
			return true;
		}

		public event EventHandler CanExecuteChanged;

		public void Execute(object parameter) {
			// A value that cannot convert leaves -1, which is still forwarded; null converts to 0,
			// and "3" gives 3.
			int toneVal = -1;
			try {
				toneVal = Convert.ToInt32(parameter);
            } catch {
			}
			race_.HandleCallbuttonCommand(toneVal);
		}
        #endregion
    }
}
