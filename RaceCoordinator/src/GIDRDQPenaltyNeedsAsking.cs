/*
 * Decides whether a penalty question is shown: only when constructed with needsAsking true and at
 * least one of the two black-flag penalty types in the race config is not BLACK_FLAG_NONE.
 */
namespace RaceCoordinator
{
    class GIDRDQPenaltyNeedsAsking : GIDIDialogNeedsAsking
    {
        RaceConfig model_;
        bool needsAsking_;

        public GIDRDQPenaltyNeedsAsking(RaceConfig model, bool needsAsking)
        {
            model_ = model;
            needsAsking_ = needsAsking;
        }

        public bool NeedsAsking()
        {
            return (needsAsking_ && 
                ((model_.BlackFlagFalseStartPenaltyType != RaceConfig.BLACK_FLAG_NONE) ||
                (model_.BlackFlagPenaltyType != RaceConfig.BLACK_FLAG_NONE)));
        }
    }
}
