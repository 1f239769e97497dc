using System.Collections;

using System.Windows.Controls;

namespace RaceCoordinator
{
  public partial class GIDRaceTimedBFValue : UserControl, GIDIQuestion, System.Windows.Markup.IComponentConnector
  {
    private static double DEFAULT_VALUE_ = 10.0;

    private RaceConfig model_;
    private bool falseStart_;
    private bool safetyCar_;
    private bool needsAsking_;
    private GIDIQuestionResponseHandler responseHandler_;

    public GIDRaceTimedBFValue(RaceConfig model, bool falseStart, bool safetyCar, bool needsAsking)
    {
      model_ = model;
      falseStart_ = falseStart;
      safetyCar_ = safetyCar;
      needsAsking_ = needsAsking;
      InitializeComponent();
      GID_RValue.Minimum = 0.0;
      GID_RValue.Increment = 0.5;
      SetDefaults();
      // If both flags are true, the suffix is "SafetyCar", which gives the key
      // "GID_RTimedBFSafetyCarValueHeader". If neither is true, the key is
      // "GID_RTimedBFValueHeader". The label key is the same for all three cases.
      string suffix = falseStart_ ? "FalseStart" : "";
      if (safetyCar)
        suffix = "SafetyCar";
      Localization.Set(GID_RHeader, "GID_RTimedBF" + suffix + "ValueHeader");
      Localization.Set(GID_RLess, "GID_RTimedBF" + suffix + "ValueLess");
      GID_RLabel.Content = Localization.Get("GID_RTimedBFValueLabel", "GID_RTimedBFValueLabel");
    }

    public void SetDefaults()
    {
      GID_RValue.Value = DEFAULT_VALUE_;
      // Every method applies the same precedence: safety car first, then false start, then the
      // standard black flag.
      if (safetyCar_)
        model_.SafetyCar.BlackFlagTime = DEFAULT_VALUE_;
      else if (falseStart_)
        model_.BlackFlagFalseStartTime = DEFAULT_VALUE_;
      else
        model_.BlackFlagTime = DEFAULT_VALUE_;
    }

    public void Active(Hashtable actionButtons, GIDIQuestionResponseHandler handler, bool opaque)
    {
      if (safetyCar_)
        GID_RValue.Value = model_.SafetyCar.BlackFlagTime;
      else if (falseStart_)
        GID_RValue.Value = model_.BlackFlagFalseStartTime;
      else
        GID_RValue.Value = model_.BlackFlagTime;
      responseHandler_ = handler;
    }

    public void Deactivate(bool yesSelected)
    {
      if (yesSelected)
      {
        if (safetyCar_)
          model_.SafetyCar.BlackFlagTime = GID_RValue.Value.Value;
        else if (falseStart_)
          model_.BlackFlagFalseStartTime = GID_RValue.Value.Value;
        else
          model_.BlackFlagTime = GID_RValue.Value.Value;
      }
    }

    public void HandleYes()
    {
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
      if (safetyCar_)
        return needsAsking_ && model_.SafetyCar.BlackFlagType == RaceConfig.BLACK_FLAG_TIMED_STOP_;
      else if (falseStart_)
        return needsAsking_ && model_.BlackFlagFalseStartPenaltyType == RaceConfig.BLACK_FLAG_TIMED_STOP_;
      return needsAsking_ && model_.BlackFlagPenaltyType == RaceConfig.BLACK_FLAG_TIMED_STOP_;
    }
  }
}
