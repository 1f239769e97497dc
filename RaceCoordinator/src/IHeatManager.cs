/*
 * Contract for closing a matchup and choosing the next one from the previous.
 */
using System.Xml.Serialization;

namespace RaceCoordinator
{
    public interface IHeatManager
    {
        void EndMatchup(MatchupModel prevMatchup);

        MatchupModel NextMatchup(MatchupModel prevMatchup);
    }
}
