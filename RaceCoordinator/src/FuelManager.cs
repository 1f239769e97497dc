/*
 * Holds one set of fuel rules for a race and answers fuel questions from them. It gives the fuel
 * used over a time span, bent by a curve type; the fuel added while refuelling; and the start,
 * capacity, pit-delay and heat settings. The constructor sets every value and the class only reads
 * them afterwards.
 */
using System;

namespace RaceCoordinator
{
    public class FuelManager : IFuelManager
    {
        /// <summary>
        /// Chooses how GetUsage bends the time ratio: Quadratic squares it, Cubic cubes it, and any
        /// other value leaves it unchanged.
        /// </summary>
        private FuelCurveType type_;
        private double time_;
        private double usage_;
        private bool resetBetweenHeats_;
        private double refuelRate_;
        private double capacity_;
        private bool endHeat_;
        private double startLevel_;
        private double pitStartDelayMin_;
        private double pitStartDelayMax_;

        public FuelManager(FuelCurveType type, double time, double usage, double capacity, double refuelRate, bool resetBetweenHeats, bool endHeat, double startLevel, double pitStartDelayMin, double pitStartDelayMax)
        {
            type_ = type;
            time_ = time;
            usage_ = usage;
            capacity_ = capacity;
            refuelRate_ = refuelRate;
            resetBetweenHeats_ = resetBetweenHeats;
            endHeat_ = endHeat;
            startLevel_ = startLevel;
            pitStartDelayMin_ = pitStartDelayMin;
            pitStartDelayMax_ = pitStartDelayMax;
        }

        public double GetPitStartDelayMin()
        {
            return pitStartDelayMin_;
        }

        public double GetPitStartDelayMax()
        {
            return pitStartDelayMax_;
        }

        public double GetStartLevel()
        {
            return startLevel_;
        }

        public bool GetEndHeat()
        {
            return endHeat_;
        }

        public bool GetResetBetweenHeats()
        {
            return resetBetweenHeats_;
        }

        public double GetCapcity()
        {
            return capacity_;
        }
        /// <summary>
        /// Divides the stored reference time by the given time, raises that ratio to the power the
        /// curve type picks, then scales by usage_. For example, time_ 2, time 4 and usage_ 10 give
        /// a ratio of 0.5, which becomes 0.25 under Quadratic, so the result is 2.5. Because these
        /// are doubles, a time of zero yields infinity or NaN rather than an exception.
        /// </summary>
        public double GetUsage(double time, double throttle)
        {
            double ratio = time_ / time;
            switch (type_)
            {
                case FuelCurveType.Quadratic:
                    {
                        ratio = Math.Pow(ratio, 2.0);
                        break;
                    }
                case FuelCurveType.Cubic:
                    {
                        ratio = Math.Pow(ratio, 3.0);
                        break;
                    }
            }

            return ratio * usage_;
            
        }

        /// <summary>
        /// Grows linearly with time: a rate of 2 over 3 time units gives 6.
        /// </summary>
        public double GetRefuelAmount(double time)
        {
            return refuelRate_ * time;
        }

        public double GetThrottlePct(RaceConfig config, double fuelPct)
        {
            return 1.0;
        }
    }
}
