/*
 * Checks that text is a JSON array of numbers. It returns true when parsing and converting every
 * element both succeed. Any exception leads to a localized warning and a return of false.
 */
using System.Collections.Generic;

using System.Windows.Forms;

using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;

namespace RaceCoordinator
{
  public class GIDRaceScoreListValidator : GIDIDialogTextValidator
  {
    private RaceConfig model_;

    public GIDRaceScoreListValidator(RaceConfig model)
    {
      model_ = model;
    }

    public bool Validate(string json)
    {
      try
      {
        // If the parse does not yield a List<object>, the as-cast gives null, and the Count access
        // then throws; that exception is caught below.
        List<object> objValues = HCJSON.parseJSONString(json) as List<object>;
        List<int> values = new List<int>();
        for (int i = 0; i < objValues.Count; ++i)
          values.Add((int)((double)objValues[i]));
        return true;
      }
      catch { }

      string mmCaption = Localization.Get("GID_RPointsScoreListErrorTitle", "GID_RPointsScoreListErrorTitle");
      string mmText = Localization.Get("GID_RPointsScoreListError", "GID_RPointsScoreListError");
      System.Windows.Forms.MessageBox.Show(mmText, mmCaption, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
      return false;
    }
  }
}
