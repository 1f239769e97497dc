namespace RaceCoordinator
{
  /// <summary>
  /// Gates a wizard question: it is asked only when it was enabled at construction, the config uses
  /// some rotation other than ROTATION_NONE, and StepUp is off.
  /// </summary>
  public class GIDRaceReverseNeedsAsking : GIDIDialogNeedsAsking
  {
    private RaceConfig model_;
    private bool needsAsking_;

    public GIDRaceReverseNeedsAsking(RaceConfig model, bool needsAsking)
    {
      model_ = model;
      needsAsking_ = needsAsking;
    }

    public bool NeedsAsking()
    {
      return needsAsking_ && model_.RotationType != (int)eRotationTypes.ROTATION_NONE && !model_.StepUp;
    }
  }
}
