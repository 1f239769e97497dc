/*
 * Asks whether the race scores season points, as a yes/no question built on GIDYesNo. Because the
 * class lists GIDIQuestion again, its own Deactivate is the one the dialog calls through that
 * interface, and GIDYesNo's Deactivate is not called.
 */
namespace RaceCoordinator {
    /// <summary>
    /// Asks whether the race scores season points; No empties the season score lists.
    /// </summary>
    public class GIDRaceUseSeasonPoints : GIDYesNo, GIDIQuestion {
        private RaceConfig model_;

        public GIDRaceUseSeasonPoints(Database db, RaceConfig model,
            GIDDialogProperties yesProperties, GIDDialogProperties noProperties,
            string headerText, string lessText, GIDIDialogNeedsAsking needsAsking) :
            base(db, yesProperties, noProperties, headerText, lessText, needsAsking) {
            model_ = model;
        }

        public new void Deactivate(bool yesSelected) {
            if (!yesSelected) {
                // No empties both lists, written as "[]"; Yes leaves them as they are.
                model_.SeasonScoreListStr = "[]";
                model_.SeasonHeatScoreListStr = "[]";
            }
        }
    }
}
