/*
 * Declares fuel-model queries: capacity, start level, usage for a time and throttle, refuel
 * amount, pit delay range and heat flags.
 */
namespace RaceCoordinator
{
public interface IFuelManager
   {
   bool GetEndHeat();
   bool GetResetBetweenHeats();
   double GetCapcity();
   double GetUsage(double time, double throttle);
   double GetThrottlePct(RaceConfig config, double fuelPct);
   double GetRefuelAmount(double time);
   double GetStartLevel();
   double GetPitStartDelayMin();
   double GetPitStartDelayMax();
   }
}
