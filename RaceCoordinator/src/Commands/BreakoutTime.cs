/*
 * Command that opens a time breakdown window for one lane while the race model's breakout flag is
 * set, registering it as a child of an OpenWindow command so that command's CloseAll closes it
 * too.
 */
using System;
using System.Linq;
using System.Windows.Input;

namespace RaceCoordinator.Commands {
    public class BreakoutTime : ICommand {
        private OpenWindow openWindow_;
        private IRace race_;
        //=======================================================================
        public BreakoutTime(OpenWindow openWindow, IRace race) {
            openWindow_ = openWindow;
            race_ = race;
        }
        //=======================================================================
        #region ICommand Members

        public bool CanExecute(object parameter) {
            return race_.Model.IsBreakoutDYO;
        }
        //=======================================================================
        public event EventHandler CanExecuteChanged;
        //=======================================================================
        public void Execute(object parameter) {
            int lane = -1;
            try {
                // A non-string parameter fails the cast and unparsable text fails the conversion,
                // so either returns without opening anything; a null string converts to 0 and
                // opens lane 0.
                lane = Convert.ToInt32((string)parameter);
            }
            catch {
                return;
            }

            if (lane < race_.Heat.Drivers.Count) {
                Breakout window = new Breakout(race_, lane);
                openWindow_.AddChildWindow(window);
                window.Show();
            }
        }
        #endregion
    }
}
