/*
 * Passes a lane shift count from the command parameter to the race and defaults to 1 when no
 * parameter is given.
 */
using System;
using System.Windows.Forms;

namespace RaceCoordinator.Commands {
  public class ShiftLanes : System.Windows.Input.ICommand {
    public ShiftLanes(IRace race) {
      race_ = race;
    }

    public bool CanExecute(object parameter) {
      return true;
    }

    public event EventHandler CanExecuteChanged;

    public void Execute(object parameter) {
      // The default is a simple left/right swap.
      int shift = 1;

      // Client can explicitly specify
      try {
        if (parameter != null) {
          // Convert.ToInt32 accepts numbers and numeric strings such as "2"; a non-numeric string
          // or an unsupported type throws and is caught below.
          shift = Convert.ToInt32(parameter);
        }
      }
      catch (Exception) {
        MessageBox.Show("Invalid shift paramater '" + (parameter != null ? parameter.ToString() : null) + "'", "Shift Failed",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // When the value is invalid, the warning is shown and the race is never called.
        return;
      }

      race_.HandleShiftLanesCommand(shift);
    }

    private IRace race_;
  }
}
