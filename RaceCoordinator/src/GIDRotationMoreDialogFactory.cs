using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;

namespace RaceCoordinator
{
  /// <summary>
  /// Builds the "more" dialog that previews a custom round-robin rotation from sequence text. Get
  /// passes the text through a throwaway RaceConfig to obtain a custom sequence. It then creates a
  /// GIDRaceMoreRotations preview with ROTATION_CRR, no heat files and the stored config, and wraps
  /// it in a GIDMoreDialog under the stored window title.
  /// </summary>
  public class GIDRotationMoreDialogFactory
  {
    private Database db_;
    private string startDir_;
    private RaceConfig model_;
    private string windowTitle_;

    public GIDRotationMoreDialogFactory(Database db, string startDir, RaceConfig model, string windowTitle)
    {
      db_ = db;
      startDir_ = startDir;
      model_ = model;
      windowTitle_ = windowTitle;
    }

    public GIDMoreDialog Get(string text)
    {
      // A temporary config turns the text into CustomSequence, so the shared model_ is not changed
      // by the preview.
      RaceConfig localModel = new RaceConfig(null, null);
      localModel.CustomSequenceStr = text;
      UserControl uc = new GIDRaceMoreRotations(db_, startDir_, model_, (int)eRotationTypes.ROTATION_CRR, null, localModel.CustomSequence,
        "GID_RHeatCustomRRMoreTitle", "GID_RHeatCustomRRMore", "GID_RHeatCustomRRMoreLabel");
      return new GIDMoreDialog(windowTitle_, uc);
    }
  }
}
