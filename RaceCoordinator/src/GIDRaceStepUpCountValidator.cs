using System.Windows.Forms;

using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;

namespace RaceCoordinator
{
  /// <summary>
  /// Validates a step-up count from a spinner. The value is accepted when it is at least 1 and
  /// below the track's lane count; otherwise a localized warning is shown and false is returned.
  /// </summary>
  public class GIDRaceStepUpCountValidator : GIDIDialogSpinnerValidator
  {
    private RaceConfig model_;

    public GIDRaceStepUpCountValidator(RaceConfig model)
    {
      model_ = model;
    }

    public bool Validate(double value)
    {
      // With 4 lanes, the values 1, 2 and 3 pass and 4 fails. A one-lane track accepts no value.
      // The comparisons are on doubles, so 1.5 also passes.
      if (value < 1 || value >= model_.Track.Lanes.Length)
      {
        string mmCaption = Localization.Get("GID_RHeatStepUpCountTitle", "GID_RHeatStepUpCountTitle");
        string mmText = Localization.Get("GID_RHeatStepUpCountError", "GID_RHeatStepUpCountError");
        System.Windows.Forms.MessageBox.Show(mmText, mmCaption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        return false;
      }
      return true;
    }
  }
}
