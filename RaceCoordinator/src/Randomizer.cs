/*
 * Returns random values from one lazily created, shared Random instance.
 */
using System;

namespace RaceCoordinator
{
    public class Randomizer
    {
        private static Random random_;

        public static int RandomNumber(int min, int max)
        {
            if (random_ == null)
            {
                random_ = new Random();
            }
            // Random.Next excludes max, so RandomNumber(1, 4) yields 1, 2 or 3.
            return random_.Next(min, max);
        }

        public static double NextDouble(double min, double max)
        {
            if (random_ == null)
            {
                random_ = new Random();
            }

            double val = random_.NextDouble();
            double mul = (max - min) * val;

            // Scales [0, 1) onto [min, max): min 1.0, max 1.5 and val 0.4 give 1.2.
            return mul + min;
        }
    }
}
