namespace RaceCoordinator
{
  public class GIDRacePracticeNeedsAsking : GIDIDialogNeedsAsking
  {
    private RaceConfig model_;
    private bool needsAsking_;

    public GIDRacePracticeNeedsAsking(RaceConfig model, bool needsAsking)
    {
      model_ = model;
      needsAsking_ = needsAsking;
    }

    public bool NeedsAsking()
    {
      return needsAsking_ && model_.RotationType == 0;
    }
  }
}
