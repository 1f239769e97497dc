namespace RaceCoordinator
{
  /// <summary>
  /// Gates a wizard question: it is asked only when it was enabled at construction and the config's
  /// RotationType, read on each call, is ROTATION_NONE.
  /// </summary>
  public class GIDRacePracticeNeedsAsking : GIDNeedsAsking
  {
    private RaceConfig model_;
    private bool needsAsking_;

    public GIDRacePracticeNeedsAsking(RaceConfig model, bool needsAsking) : base(needsAsking)
    {
      model_ = model;
      needsAsking_ = needsAsking;
    }

    public override bool NeedsAsking()
    {
      return needsAsking_ && model_.RotationType == (int)eRotationTypes.ROTATION_NONE;
    }
  }
}
