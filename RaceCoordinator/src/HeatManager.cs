/*
 * Picks the heat manager for a race from its Type.
 */
using System;
using System.Collections.Generic;

namespace RaceCoordinator
{
    public class HeatManager
    {
        /// <summary>
        /// Type 0 gives King of the Hill and 1 gives a bracket; any other type returns null.
        /// </summary>
        public static IHeatManager Create(RaceModel raceModel, List<RaceParticpant> drivers)
        {
            switch (raceModel.Type)
            {
                case 0: return new KingOfTheHill(raceModel, drivers);
                case 1: return new Bracket(raceModel, drivers);
            }
            return null;
        }
    }
}
