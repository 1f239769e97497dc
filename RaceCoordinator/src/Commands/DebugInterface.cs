/*
 * Command that parses a space-separated debug text naming a simulated staging event plus a number,
 * and forwards the number to the matching debug method on the race. Any exception while parsing or
 * forwarding is caught and shown as a warning box rather than propagating.
 */
using System;
using System.Windows.Forms;
using System.Windows.Input;

namespace RaceCoordinator.Commands {
    public class DebugInterface : ICommand {
        private IRace race_;
        //=======================================================================
        public DebugInterface(IRace race) {
            race_ = race;
        }
        //=======================================================================
        #region ICommand Members
        public bool CanExecute(object parameter) {
			return true;
		}

		public event EventHandler CanExecuteChanged;

		public void Execute(object parameter) {
			try {
				// The first token picks the handler and the second carries its value, e.g.
				// "prestage 3" calls DbgPrestage(3); a null parameter or a missing second token
				// throws into the warning box.
				string[] tokens = (parameter as string).Split(' ');
				// Matching is case-sensitive; start, segment and finish are accepted but do
				// nothing, and an unknown first token is ignored without a warning.
				if(tokens[0].Equals("has-prestage")) {
					this.HandleHasPrestage(tokens);
				} else if(tokens[0].Equals("has-stage")) {
					this.HandleHasStage(tokens);
				} else if(tokens[0].Equals("prestage")) {
					this.HandlePrestage(tokens);
				} else if(tokens[0].Equals("stage")) {
					this.HandleStage(tokens);
				} else if(tokens[0].Equals("start")) {
				} else if(tokens[0].Equals("segment")) {
				} else if(tokens[0].Equals("finish")) {
				} else if(tokens[0].Equals("callbutton")) {
					this.HandleCallbutton(tokens);
				}
            } catch {
				MessageBox.Show("Invalid DebugInterface command '" + parameter + "'",
					"Command Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}
		#endregion
		private void HandleHasPrestage(string[] tokens) {
			int dbgVal = -1;
			dbgVal = Convert.ToInt32(tokens[1]);
			// Any nonzero value turns the flag on: "has-prestage 0" passes false, "has-prestage 2"
			// passes true.
			race_.DbgHasPrestage(dbgVal != 0);
		}

		private void HandleHasStage(string[] tokens) {
			int dbgVal = -1;
			dbgVal = Convert.ToInt32(tokens[1]);
			race_.DbgHasStage(dbgVal != 0);
		}

		private void HandlePrestage(string[] tokens) {
			int dbgVal = -1;
			dbgVal = Convert.ToInt32(tokens[1]);
			race_.DbgPrestage(dbgVal);
		}

		private void HandleStage(string[] tokens) {
			int dbgVal = -1;
			dbgVal = Convert.ToInt32(tokens[1]);
			race_.DbgStage(dbgVal);
		}

		private void HandleCallbutton(string[] tokens) {
			int dbgVal = -1;
			dbgVal = Convert.ToInt32(tokens[1]);
			race_.DbgCallbutton(dbgVal);
		}
	}
}
