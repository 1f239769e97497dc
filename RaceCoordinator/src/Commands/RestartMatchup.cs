/*
 * Restarts the current heat matchup through the race given at construction, but only when the race
 * reports that a restart is allowed.
 */
using System;

namespace RaceCoordinator.Commands {
  public class RestartMatchup : System.Windows.Input.ICommand {
    public RestartMatchup(IRace race) {
      race_ = race;
    }

    public bool CanExecute(object parameter) {
      return true;
    }

    public event EventHandler CanExecuteChanged;

    public void Execute(object parameter) {
      // CanExecute always returns true, so this check is the only gate; otherwise Execute does
      // nothing.
      if (race_.CanRestartMatchup) {
        race_.HandleRestartMatchupCommand();
      }
    }

    private IRace race_;
  }
}
