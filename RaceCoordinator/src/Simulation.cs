using System;

namespace RaceCoordinator
{
    public static class Simulation
    {
        /// <summary>
        /// The share of full power left at pct (0..1) of a load: full (1) up to the fraction max,
        /// then falling along the curve to 1 - min at pct 1. With max 0.3 and min 0.1 a full tank
        /// leaves 0.9 throttle and anything under 30% fuel leaves full throttle.
        /// </summary>
        public static double LinearInterpolation(FuelCurveType type, double pct, double max, double min)
        {
            if (pct <= max || max >= 1)
            {
                return 1.0;
            }
            double frac = (Math.Min(pct, 1.0) - max) / (1.0 - max);
            switch (type)
            {
                case FuelCurveType.Cubic: frac = Math.Pow(frac, 3); break;
                case FuelCurveType.Quadratic: frac = Math.Pow(frac, 2); break;
            }
            return 1.0 - min * frac;
        }
    }
}
