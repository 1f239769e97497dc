using System.Collections;

using System.Windows.Controls;






namespace RaceCoordinator
{
  public partial class GIDRaceTimeBasedValue : UserControl, GIDIQuestion, System.Windows.Markup.IComponentConnector
  {
    private static int DEFAULT_VALUE_ = 120;

    private Database db_;
    private RaceConfig model_;
    private GIDIQuestionResponseHandler responseHandler_;

    public GIDRaceTimeBasedValue(Database db, RaceConfig model)
    {
      db_ = db;
      model_ = model;
      InitializeComponent();
      GID_RValue.Minimum = 0;
      GID_RValue.Increment = 1;
      SetDefaults();
      Localization.Set(GID_RHeader, "GID_RTimeBasedValueHeader");
      Localization.Set(GID_RLess, "GID_RTimeBasedValueLess");
      GID_RLabel.Content = Localization.Get("GID_RTimeBasedValueLabel", "GID_RTimeBasedValueLabel");
    }

    public void SetDefaults()
    {
      if (model_.RotationType == (int)eRotationTypes.ROTATION_G)
      {
        GID_RValue.Value = 0;
        model_.MaxTime = 0;
      }
      else
      {
        GID_RValue.Value = DEFAULT_VALUE_;
        model_.MaxTime = DEFAULT_VALUE_;
      }
    }

    public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
    {
      GID_RValue.Value = model_.MaxTime;
      responseHandler_ = handler;
    }

    public void Deactivate(bool yesSelected)
    {
      if (yesSelected)
      {
        model_.MaxLaps = 0;
        // The spinner value is nullable, so an empty spinner makes .Value throw here.
        model_.MaxTime = GID_RValue.Value.Value;
      }
    }

    public void HandleYes()
    {
      if (model_.RotationType == (int)eRotationTypes.ROTATION_G)
        responseHandler_.LastQuestionaire(true, 1);
      else
        responseHandler_.NextQuestion(true, true, 1);
    }

    public void HandleNo()
    {
    }

    public void HandleMore()
    {
    }

    public bool NeedsAsking()
    {
      return true;
    }
  }
}
