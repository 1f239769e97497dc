/*
 * Ranks race participants within the heat being run and overall across groups and steps, and adds
 * bonus points for lap records and laps led. BeginRace stores the scoring settings and sorts the
 * first overall order. Each BeginHeat ranks a copy of the heat's drivers, copies and sorts the
 * overall steps, and snapshots that order and the lap records so AbortHeat can roll them back.
 * During a heat, Lap, FastestLap and FastestHeatLap update the record holders, and Update
 * re-sorts. Setting a score list switches every overall ranking to points, and
 * GetFinalStandingsDriver merges the groups into one finishing order.
 */
using System;
using System.Xml.Serialization;
using System.Windows;
using System.Collections.Generic;
using System.Reflection;

namespace RaceCoordinator
{
    /// <summary>
    /// PreSave and PostSave must bracket a save so the score list travels as text, and PostLoad
    /// rebuilds derived state after loading.
    /// </summary>
    [Serializable]
    public class Standings_v2
    {
    /// <summary>
    /// Ranking method codes passed as the method argument throughout. Lap count ranks higher values
    /// first. Fastest lap and total time rank lower positive times first.
    /// </summary>
    public const int LAP_COUNT_ = 0;
    public const int FASTEST_LAP_ = 1;
    public const int TOTAL_TIME_ = 2;

    /// <summary>
    /// Method code forced by SortOverall and GetOverallValueByPositionImpl whenever scoreList_ is
    /// set, so overall ranking then uses heat points plus bonuses.
    /// </summary>
    private const int OVERALL_POINTS_ = 10000;
    private Logger log_;
    private CrashNLearnConfig cnlConfig_;
    private CrashNLearnManager cnl_;
    private bool raceOver_;
    /// <summary>
    /// Points for each place in the sorted heat, with index 0 for first place. When this is null,
    /// heat and overall standings rank by raw method values instead.
    /// </summary>
    private List<int> scoreList_;
    /// <summary>
    /// Holds the score list as text only between PreSave and PostSave. PreSave nulls scoreList_
    /// while this is set.
    /// </summary>
    private string scoreListStr_;
    private double carryOverPCT_;
    private int bonusLap_;
    private int bonusHeatLap_;
    private int bonusLaneLap_;
    private bool oneBonusLaneLap_;
    private int bonusOverallLed_;
    private int bonusOverallLedOne_;
    private int bonusHeatLed_;
    private int bonusHeatLedOne_;
    /// <summary>
    /// When true, CheckSwap puts drivers whose BlackFlagTolerance is zero behind those whose
    /// tolerance is not, before any value is compared.
    /// </summary>
    private bool allowDQ_;
    private RaceParticpant fastestLap_;
    private RaceParticpant savedFastestLap_;
    /// <summary>
    /// Ranked holders of each lane's record, indexed [lane, rank, 0], fastest first. Lap keeps at
    /// most numLanes entries per lane.
    /// </summary>
    private MultidimensionalList<RaceParticpant> fastestLaneLap_;
    private MultidimensionalList<RaceParticpant> savedFastestLaneLap_;
    /// <summary>
    /// Scratch buffers whose length is the drop count. Every accumulate calculation reuses them for
    /// the driver being evaluated, one for the values to drop and one for their tie values. While
    /// they are null, no heats are dropped.
    /// </summary>
    private double[] lowestValues_;
    private double[] lowestTimes_;
    /// <summary>
    /// Overall order indexed [group, step, position]. SortOverall reorders participants only within
    /// a step, never between steps or groups.
    /// </summary>
    private MultidimensionalList<RaceParticpant> steps_;
    /// <summary>
    /// Copy of steps_ taken right after each sort in SetSteps and BeginHeat. AbortHeat restores
    /// steps_ from it.
    /// </summary>
    private MultidimensionalList<RaceParticpant> savedSteps_;
    private bool useOverallTieBreaker_;
    private string overallTieBreaker_;
    private string overallHeatTieBreaker_;
    private bool useHeatTieBreaker_;
    private string heatTieBreaker_;
    /// <summary>
    /// One slot per lane naming that lane's bonus holder when each driver may take the lane bonus
    /// only once.
    /// </summary>
    private List<RaceParticpant> oneBonusFastestLaneLap_;
    /// <summary>
    /// One slot per heat opened by StatsBeginHeat, holding that heat's fastest-lap driver or null.
    /// Each slot earns its driver bonusHeatLap_ again.
    /// </summary>
    private List<RaceParticpant> fastestHeatLaps_;
    /// <summary>
    /// Ranked copy of the current heat made in BeginHeat. It is null after AbortHeat, and SortHeat
    /// then returns at once.
    /// </summary>
    private List<DriverHeatData> sortedHeat_;

    /// <summary>
    /// steps_, savedSteps_ and savedFastestLaneLap_ stay null here. SetSteps or BeginRace must run
    /// before any sort or lookup. StatsBeginHeat or ClearBests must run before ClearDriverBests or
    /// AbortHeat.
    /// </summary>
    public Standings_v2()
    {
      log_ = Logger.GetInstance();
      raceOver_ = false;
      fastestLaneLap_ = new MultidimensionalList<RaceParticpant>();
      oneBonusFastestLaneLap_ = new List<RaceParticpant>();
      fastestHeatLaps_ = new List<RaceParticpant>();
    }

    /// <summary>
    /// GetHeatValue and UpdateDriverHeatPoints dereference these without a null check, so this must
    /// be called before any heat is sorted.
    /// </summary>
    public void SetCnL(CrashNLearnConfig cnlConfig, CrashNLearnManager cnl)
    {
      cnlConfig_ = cnlConfig;
      cnl_ = cnl;
    }

    /// <summary>
    /// Fills a new container entry by entry with the same participant objects. steps_ and
    /// savedSteps_ are therefore separate containers, apart from each other and from the caller's
    /// list.
    /// </summary>
    private MultidimensionalList<RaceParticpant> SetStepsImpl(MultidimensionalList<RaceParticpant> steps)
    {
      MultidimensionalList<RaceParticpant> steps2 = new MultidimensionalList<RaceParticpant>();
      for (int group = 0; group < steps.Count(); group++)
      {
        for (int step = 0; step < steps.Count(group); step++)
        {
          for (int stepPosition = 0; stepPosition < steps.Count(group, step); stepPosition++)
          {
            steps2[group, step, stepPosition] = steps[group, step, stepPosition];
          }
        }
      }
      return steps2;
    }
    /// <summary>
    /// The snapshot is taken after sorting, so AbortHeat restores the sorted order.
    /// </summary>
    public void SetSteps(MultidimensionalList<RaceParticpant> steps, int method, bool accumulate)
    {
      steps_ = SetStepsImpl(steps);
      SortOverall(method, accumulate);
      savedSteps_ = SetStepsImpl(steps_);
    }

    /// <summary>
    /// All settings are stored before SetSteps because the sort reads scoreList_ and the bonus
    /// fields.
    /// </summary>
    public void BeginRace(MultidimensionalList<RaceParticpant> steps,
      List<int> scoreList,
      int bonusLap,
      int bonusLaneLap,
      bool oneBonusLaneLap,
      int bonusHeatLap,
      int bonusOverallLed,
      int bonusOverallLedOne,
      int bonusHeatLed,
      int bonusHeatLedOne,
      double carryOverPCT,
      int dropHeats,
      int method,
      bool accumulate,
      bool allowDQ)
    {
      scoreList_ = scoreList;
      carryOverPCT_ = carryOverPCT;
      bonusLap_ = bonusLap;
      bonusLaneLap_ = bonusLaneLap;
      oneBonusLaneLap_ = oneBonusLaneLap;
      bonusHeatLap_ = bonusHeatLap;
      bonusOverallLed_ = bonusOverallLed;
      bonusOverallLedOne_ = bonusOverallLedOne;
      bonusHeatLed_ = bonusHeatLed;
      bonusHeatLedOne_ = bonusHeatLedOne;
      allowDQ_ = allowDQ;

      SetSteps(steps, method, accumulate);
      // The buffers are allocated only when heats are to be dropped. Their length is the drop
      // count that every accumulate calculation reads.
      if (dropHeats > 0)
      {
        lowestValues_ = new double[dropHeats];
        lowestTimes_ = new double[dropHeats];
      }
    }

    /// <summary>
    /// Undoes a heat started by BeginHeat. It restores the sorted overall order and the lap records
    /// from the snapshots, discards the heat ranking, and rebuilds the one-bonus lane holders.
    /// </summary>
    public void AbortHeat()
    {
      steps_ = SetStepsImpl(savedSteps_);
      sortedHeat_ = null;
      // Removes the slot StatsBeginHeat appended. On an empty list this throws
      // ArgumentOutOfRangeException.
      fastestHeatLaps_.RemoveAt(fastestHeatLaps_.Count - 1);
      fastestLap_ = savedFastestLap_;
      fastestLaneLap_ = new MultidimensionalList<RaceParticpant>(savedFastestLaneLap_);
      CalculateOneBonusBestLaneLap();
    }

    /// <summary>
    /// Returns true when the second driver should rank ahead of the first. If DQ ranking is off, or
    /// both tolerances are zero or both non-zero, the values decide. Otherwise the driver with zero
    /// tolerance goes behind. Example with allowDQ_ set: bft1 = 0 and bft2 = 2 swaps even when v1
    /// is better, and bft1 = 2 and bft2 = 0 never swaps.
    /// </summary>
    private bool CheckSwap(int method, double v1, double v2, double t1, double t2, int bft1, int bft2)
    {
      bool swap = false;
      if (!allowDQ_ || (bft1 == 0) == (bft2 == 0))
      {
        if (CompareValues(v1, v2, method, t1, t2))
        {
          swap = true;
        }
      }
      else if (bft1 == 0)
      {
        swap = true;
      }
      return swap;
    }

    /// <summary>
    /// Bubble-sorts each step of each group in place, best first, and recomputes both drivers'
    /// overall values for every pair. stepPosition only counts passes. A pass with no swap ends
    /// that step early.
    /// </summary>
    private void SortOverall(int method, bool accumulate)
    {
      // A score list means points-based standings, so the caller's method is replaced.
      if (scoreList_ != null)
      {
        method = OVERALL_POINTS_;
      }
      for (int group = 0; group < steps_.Count(); group++)
      {
        for (int step = 0; step < steps_.Count(group); step++)
        {
          for (int stepPosition = 0; stepPosition < steps_.Count(group, step); stepPosition++)
          {
            bool didswap = false;
            // Bubble sort
            for (int pair = 0; pair < (steps_.Count(group, step) - 1); pair++)
            {
              double totalTime1;
              double totalTime2;
              // GetOverallValue is done with the shared drop buffers before it returns, so
              // computing v2 does not disturb v1.
              double v1 = GetOverallValue(steps_[group, step, pair], method, accumulate, out totalTime1);
              double v2 = GetOverallValue(steps_[group, step, pair + 1], method, accumulate, out totalTime2);

              if (CheckSwap(method, v1, v2, totalTime1, totalTime2,
                steps_[group, step, pair].BlackFlagTolerance,
                steps_[group, step, pair + 1].BlackFlagTolerance))
              {                
                RaceParticpant temp = steps_[group, step, pair + 1];
                steps_[group, step, pair + 1] = steps_[group, step, pair];
                steps_[group, step, pair] = temp;
                didswap = true;
              }
            }
            if (!didswap)
            {
              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Names of properties read by reflection. The first is a RaceParticpant property for the
    /// overall tiebreaker, and the second is a DriverHeatData property used per heat inside overall
    /// sums. Both must return double.
    /// </summary>
    public void SetOverallTieBreaker(string overallTieBreaker, string heatTieBreaker)
    {
      useOverallTieBreaker_ = true;
      overallTieBreaker_ = overallTieBreaker;
      overallHeatTieBreaker_ = heatTieBreaker;
    }
    /// <summary>
    /// Names the DriverHeatData property that breaks ties when a single heat is ranked.
    /// </summary>
    public void SetHeatTieBreaker(string heatTieBreaker)
    {
      useHeatTieBreaker_ = true;
      heatTieBreaker_ = heatTieBreaker;
    }

    /// <summary>
    /// Unboxes the named property as double. A missing property gives a null PropertyInfo and so a
    /// NullReferenceException. A property of another type gives an InvalidCastException. Returns 0
    /// when no overall tiebreaker is set.
    /// </summary>
    private double GetOverallTieBreaker(RaceParticpant driver)
    {
      if (useOverallTieBreaker_)
      {
        Type type = driver.GetType();
        PropertyInfo prop = type.GetProperty(overallTieBreaker_);
        return (double)prop.GetValue(driver, null);
      }
      return 0;
    }
    /// <summary>
    /// The switch and the property name are passed in, so the same lookup serves heat ranking and
    /// the per-heat parts of overall sums.
    /// </summary>
    private double GetHeatTieBreaker(bool useTiebreaker, string heatTiebreaker, DriverHeatData dhd)
    {
      if (useTiebreaker == true)
      {
        Type type = dhd.GetType();
        PropertyInfo prop = type.GetProperty(heatTiebreaker);
        return (double)prop.GetValue(dhd, null);
      }
      return 0;
    }

    /// <summary>
    /// Bubble-sorts in place with a full Count passes and no early exit. Entries whose DriverId is
    /// 0 sink below all others, and other pairs are ranked by heat value and heat tiebreaker
    /// through CheckSwap. With a score list, heat points are then reassigned from the new order.
    /// </summary>
    private void SortHeat(List<DriverHeatData> drivers, int method)
    {
      if (drivers == null)
      {
        return;
      }
      for (int i = 0; i < drivers.Count; i++)
      {
        for (int j = 0; j < (drivers.Count - 1); j++)
        {
          bool didswap = false;
          // Two zero-id entries never swap, and a real driver never moves below a zero-id entry.
          if (drivers[j].Driver.Driver.DriverId == 0)
          {
            if (drivers[j + 1].Driver.Driver.DriverId != 0)
            {
              didswap = true;
            }
          }
          else if (drivers[j + 1].Driver.Driver.DriverId == 0)
          {
            didswap = false;
          }
          else
          {
            double v1 = GetHeatValue(drivers[j], method);
            double v2 = GetHeatValue(drivers[j + 1], method);
            double g1 = GetHeatTieBreaker(useHeatTieBreaker_, heatTieBreaker_, drivers[j]);
            double g2 = GetHeatTieBreaker(useHeatTieBreaker_, heatTieBreaker_, drivers[j + 1]);

            didswap = CheckSwap(method, v1, v2, g1, g2, 
              drivers[j].Driver.BlackFlagTolerance, 
              drivers[j + 1].Driver.BlackFlagTolerance);            
          }

          // FinalPosition is written only for the two entries swapped. An entry that never moves
          // keeps the FinalPosition it already had.
          if (didswap)
          {
            DriverHeatData temp = drivers[j + 1];
            drivers[j + 1] = drivers[j];
            drivers[j + 1].FinalPosition = j + 1;
            drivers[j] = temp;
            drivers[j].FinalPosition = j;
          }
        }
      }
      // UpdateDriverHeatPoints walks sortedHeat_, not drivers. Every call in this class passes
      // sortedHeat_.
      if (scoreList_ != null)
      {
        UpdateDriverHeatPoints(method);
      }
    }

    /// <summary>
    /// Ranks the heat first, so any heat points it assigns are set before the overall sort reads
    /// them. It then snapshots the order and opens this heat's fastest-lap slot.
    /// </summary>
    public void BeginHeat(List<DriverHeatData> drivers,
      MultidimensionalList<RaceParticpant> steps, int method, bool accumulate)
    {
      // Sorting reorders this copy, not the caller's list. The DriverHeatData objects are shared,
      // so points and FinalPosition written later are seen through the caller's entries.
      sortedHeat_ = new List<DriverHeatData>(drivers);

      SortHeat(sortedHeat_, method);
      steps_ = SetStepsImpl(steps);
      SortOverall(method, accumulate);
      savedSteps_ = SetStepsImpl(steps_);

      StatsBeginHeat();
    }

    /// <summary>
    /// Must run once per heat before FastestHeatLap, which writes into the slot appended here.
    /// </summary>
    public void StatsBeginHeat()
    {
      savedFastestLap_ = fastestLap_;
      savedFastestLaneLap_ = new MultidimensionalList<RaceParticpant>(fastestLaneLap_);
      fastestHeatLaps_.Add(null);
    }

    /// <summary>
    /// Sorts the heat first so that refreshed heat points feed the overall sort. The two sorts can
    /// use different methods.
    /// </summary>
    public void Update(bool accumulate, int heatMethod, int overallMethod)
    {
      SortHeat(sortedHeat_, heatMethod);
      SortOverall(overallMethod, accumulate);
    }

    public void FastestLap(RaceParticpant driver)
    {
      fastestLap_ = driver;
    }

    /// <summary>
    /// Writes into the slot of the heat in progress. It throws if StatsBeginHeat has not added a
    /// slot.
    /// </summary>
    public void FastestHeatLap(RaceParticpant driver)
    {
        fastestHeatLaps_[fastestHeatLaps_.Count - 1] = driver;
    }

    /// <summary>
    /// Gives each driver the lane bonus for at most one lane. Each round finds every lane's best
    /// holder not yet awarded, awards the lane whose holder is fastest, and closes that lane.
    /// Example: lane 0 holds A at 5.1 then B at 5.3, and lane 1 holds A at 5.0 then C at 5.2. Round
    /// one gives lane 1 to A, and round two skips A in lane 0 and gives that lane to B.
    /// </summary>
    private void CalculateOneBonusBestLaneLap()
    {
        if (fastestLaneLap_ != null)
        {
            int numLanes = fastestLaneLap_.Count();
            int[] location = new int[numLanes];
            oneBonusFastestLaneLap_ = new List<RaceParticpant>();
            for (int i = 0; i < numLanes; i++)
            {
                oneBonusFastestLaneLap_.Add(null);
            }

            for (int laneNum = 0; laneNum < numLanes; laneNum++)
            {
                double fastestTime = 0;
                int fastestTimeLane = -1;
                for (int lane = 0; lane < numLanes; lane++)
                {
                    // l only bounds the scan. location[lane] is the cursor moved past holders
                    // already awarded. A null holder also matches an unfilled null slot and is
                    // skipped the same way.
                    for (int l = location[lane]; l < numLanes; l++)
                    {
                        bool usedAlready = false;
                        for (int ul = 0; ul < numLanes; ul++)
                        {
                            if (oneBonusFastestLaneLap_[ul] == fastestLaneLap_[lane, location[lane], 0])
                            {
                                usedAlready = true;
                                location[lane]++;
                                break;
                            }
                        }
                        if (usedAlready == false)
                        {
                            // fastestTime starts at 0, which CompareTime treats as 10000000, so
                            // any holder with a positive time below that qualifies. A slower
                            // holder ends this lane's scan for the round.
                            if (CompareTime(fastestTime,
                                fastestLaneLap_[lane, location[lane], 0].BestLaneLapTimes[lane]) == false)
                            {
                                break;
                            }
                            fastestTime = fastestLaneLap_[lane, location[lane], 0].BestLaneLapTimes[lane];
                            fastestTimeLane = lane;
                            break;
                        }
                    }
                }
                if (fastestTimeLane >= 0)
                {
                    oneBonusFastestLaneLap_[fastestTimeLane] =
                        fastestLaneLap_[fastestTimeLane, location[fastestTimeLane], 0];
                    // Moving the cursor to numLanes closes this lane for all later rounds.
                    location[fastestTimeLane] = numLanes;
                }
            }
        }
        else
        {
            ClearBests();
        }
    }

    /// <summary>
    /// Matches the driver by DriverId in the current and saved lane lists, the one-bonus list and
    /// the per-heat fastest laps. Entries are set to null rather than removed, so lengths and heat
    /// slots are kept. The nulls rank last in Lap because a missing time counts as very slow.
    /// </summary>
    public void ClearDriverBests(RaceParticpant driver, int numLanes, Database db, string startDir)
    {
      for (int lane = 0; lane < numLanes; lane++)
      {
        for (int l = 0; l < fastestLaneLap_.Count(lane); l++)
        {
          RaceParticpant racer = fastestLaneLap_[lane, l, 0];
          if (racer != null && racer.Driver.DriverId == driver.Driver.DriverId)
          {
            fastestLaneLap_[lane, l, 0] = null;
          }
        }
      }
      for (int lane = 0; lane < numLanes; lane++)
      {
        for (int l = 0; l < savedFastestLaneLap_.Count(lane); l++)
        {
          RaceParticpant racer = savedFastestLaneLap_[lane, l, 0];
          if (racer != null && racer.Driver.DriverId == driver.Driver.DriverId)
          {
            savedFastestLaneLap_[lane, l, 0] = null;
          }
        }
      }
      for (int i = 0; i < oneBonusFastestLaneLap_.Count; i++)
      {
        RaceParticpant racer = oneBonusFastestLaneLap_[i];
        if (racer != null && racer.Driver.DriverId == driver.Driver.DriverId)
        {
          oneBonusFastestLaneLap_[i] = null;
        }
      }
      for (int i = 0; i < fastestHeatLaps_.Count; i++)
      {
        RaceParticpant racer = fastestHeatLaps_[i];
        if (racer != null && racer.Driver.DriverId == driver.Driver.DriverId)
        {
          fastestHeatLaps_[i] = null;
        }
      }
    }

    /// <summary>
    /// Once both are null, a later AbortHeat cannot bring back the old fastest-lap holder.
    /// </summary>
    public void Stepup()
    {
      fastestLap_ = null;
      savedFastestLap_ = null;
    }

    /// <summary>
    /// Also empties the snapshot and the heat slots, so AbortHeat and FastestHeatLap throw until
    /// StatsBeginHeat runs again.
    /// </summary>
    public void ClearBests()
    {
      fastestLaneLap_ = new MultidimensionalList<RaceParticpant>();
      savedFastestLaneLap_ = new MultidimensionalList<RaceParticpant>(fastestLaneLap_);
      oneBonusFastestLaneLap_ = new List<RaceParticpant>();
      fastestHeatLaps_ = new List<RaceParticpant>();
    }

    /// <summary>
    /// Checks the driver against this lane's top numLanes list. An absent driver is appended while
    /// there is room, or replaces the last entry if faster. The list is then bubble-sorted fastest
    /// first. Example with numLanes 3 and times 4.9, 5.0 and 5.2: a new 5.1 replaces 5.2 and needs
    /// no swap.
    /// </summary>
    public void Lap(RaceParticpant driver, int numLanes, int lane)
    {
      bool found = false;
      bool newlap = false;

      // A driver already listed is only re-sorted, so an improved lane time moves them up without
      // a second entry.
      for (int l = 0; l < numLanes; l++)
      {
        if (fastestLaneLap_[lane, l, 0] == driver)
        {
          found = true;
          break;
        }
      }
      if (!found)
      {
        if (fastestLaneLap_.Count(lane) < numLanes)
        {
          fastestLaneLap_[lane, fastestLaneLap_.Count(lane), 0] = driver;
          found = true;
          newlap = true;
        }
        else
        {
          // A null last entry counts as time 0, which CompareTime treats as very slow, so any
          // positive time replaces it.
          RaceParticpant racer = fastestLaneLap_[lane, numLanes - 1, 0];
          double t1 = racer != null ? racer.BestLaneLapTimes[lane] : 0;
          double t2 = driver.BestLaneLapTimes[lane];
          if (CompareTime(t1, t2))
          {
            fastestLaneLap_[lane, numLanes - 1, 0] = driver;
            found = true;
            newlap = true;
          }
        }
      }
      // This also runs for a driver already listed, so a reorder caused by an improved time sets
      // newlap too.
      if (found) // Bubble sort
      {
        for (int l = 0; l < fastestLaneLap_.Count(lane); l++)
        {
          for (int l2 = 0; l2 < fastestLaneLap_.Count(lane) - 1; l2++)
          {
            RaceParticpant temp = fastestLaneLap_[lane, l2, 0];
            double t1 = temp != null ? temp.BestLaneLapTimes[lane] : 0;
            RaceParticpant temp2 = fastestLaneLap_[lane, l2 + 1, 0];
            double t2 = temp2 != null ? temp2.BestLaneLapTimes[lane] : 0;
            if (CompareTime(t1, t2))
            {
              fastestLaneLap_[lane, l2, 0] = temp2;
              fastestLaneLap_[lane, l2 + 1, 0] = temp;
              newlap = true;
            }
          }
        }
      }
      if (newlap)
      {
        CalculateOneBonusBestLaneLap();
      }
    }

    /// <summary>
    /// Returns true when t1 is slower than t2. A time of zero or below means no time and counts as
    /// 10000000. Two missing times compare equal and return false.
    /// </summary>
    private bool CompareTime(double t1, double t2)
    {
      if (t1 <= 0)
      {
        t1 = 10000000; // a long time
      }
      if (t2 <= 0)
      {
        t2 = 10000000;
      }
      return (t1 > t2);
    }
    /// <summary>
    /// Returns true when the second value ranks better. For lap count and points, the higher value
    /// wins, and equal values go to CompareTime on the tiebreakers, so the lower tiebreaker wins.
    /// For times, the lower positive time wins. Any other code never swaps. Example: v1 = v2 = 20,
    /// t1 = 61.2 and t2 = 60.8 returns true.
    /// </summary>
    private bool CompareValues(double v1, double v2, int method, double t1, double t2)
    {
      switch (method)
      {
        case LAP_COUNT_:
        case OVERALL_POINTS_:
          if (v1 == v2)
          {
            return (CompareTime(t1, t2));
          }
          else
          {
            return (v1 < v2);
          }
        case FASTEST_LAP_:
        case TOTAL_TIME_:
          return (CompareTime(v1, v2));
      }
      return false;
    }

    /// <summary>
    /// Collects every driver in race order from GetFinalStandingsDriver until it returns null, and
    /// scales each race value by carryOverPCT. It then adds season points by race index, season
    /// heat points by each heat's FinalPosition, and the passed bonus amounts. Returns null with
    /// value 0 when seasonPoints is null. seasonHeatPoints must be non-null whenever the position
    /// exists.
    /// </summary>
    public RaceParticpant GetFinalRaceSeasonStandingsDriver(int position,
      bool bySeasonPosition, int method, bool accumulate, int minFromGroup, bool stepup,
      List<int> seasonPoints, double carryOverPCT, List<int> seasonHeatPoints,
      int bonusLap, int bonusLaneLap, bool oneBonusLaneLap, int bonusHeatLap, out double value)
    {
      if (seasonPoints == null)
      {
        value = 0;
        return null;
      }

      List<RaceParticpant> parts = new List<RaceParticpant>();
      List<double> tempVal = new List<double>();
      int i = 0;
      // Each call redoes the merge from the start, so collecting n drivers runs n merges.
      while (true)
      {
        int outGroup;
        RaceParticpant temp = GetFinalStandingsDriver(
          i, method, accumulate, minFromGroup, stepup, out outGroup, out value);
        if (temp == null)
        {
          break;
        }
        parts.Add(temp);
        tempVal.Add(value * carryOverPCT);
        i++;
      }

      int[] seasonPosition;
      
      // A position at or past the number of finishers returns null.
      if (parts.Count > position)
      {
        seasonPosition = new int[parts.Count];
        for (int j = 0; j < parts.Count; j++)
        {
          seasonPosition[j] = j;
          if (seasonPoints.Count > j)
          {
            // Example: a race value of 30 with carryOverPCT 0.1 gives 3, and seasonPoints[0] = 50
            // makes the winner's total 53.
            tempVal[j] += seasonPoints[j];
          }
          foreach (DriverHeatData dhd in parts[j].Heats)
          {
            // A negative or out-of-range FinalPosition earns no heat points.
            if (seasonHeatPoints.Count > dhd.FinalPosition && 
              dhd.FinalPosition >= 0)
            {
              tempVal[j] += seasonHeatPoints[dhd.FinalPosition];
            }
          }
          if (parts[j] == fastestLap_)
          {
            tempVal[j] += bonusLap;
          }
          // The bonus amounts come from the parameters, but the holders come from this instance's
          // lap records, as in GetOverallPoints.
          if (oneBonusLaneLap)
          {
            foreach (RaceParticpant driver in oneBonusFastestLaneLap_)
            {
              if (driver == parts[j])
              {
                tempVal[j] += bonusLaneLap;
                break;
              }
            }
          }
          else
          {
            for (int lane = 0; lane < fastestLaneLap_.Count(); lane++)
            {
              if (fastestLaneLap_[lane, 0, 0] == parts[j])
              {
                tempVal[j] += bonusLaneLap;
              }
            }
          }
          foreach (RaceParticpant driver in fastestHeatLaps_)
          {
            if (parts[j] == driver)
            {
              tempVal[j] += bonusHeatLap;
            }
          }

        }
        // Sorts an index array by total, highest first. Equal totals never swap, so race order
        // breaks ties. Without this flag, the driver at the race position is returned with their
        // season total.
        if (bySeasonPosition)
        {
          for (int j = 0; j < parts.Count; j++)
          {
            for (int i2 = 0; i2 < (parts.Count - 1); i2++) // Bubble 
            {
              if (tempVal[seasonPosition[i2]] < tempVal[seasonPosition[i2 + 1]])
              {
                int temp = seasonPosition[i2 + 1];
                seasonPosition[i2 + 1] = seasonPosition[i2];
                seasonPosition[i2] = temp;
              }
            }
          }
        }
        value = tempVal[seasonPosition[position]];
        return parts[seasonPosition[position]];
      }
      return null;
    }

    /// <summary>
    /// The first numGroups * minFromGroup positions are dealt round robin. With 3 groups and
    /// minFromGroup 2, positions 0 to 5 take rank 0 from groups 0, 1 and 2, then rank 1 from each
    /// group. Later positions come from a merge of the remaining drivers.
    /// </summary>
    public RaceParticpant GetFinalStandingsDriver(int position, int method,
      bool accumulate, int minFromGroup, bool stepup, out int outGroup, out double value)
    {
      int numGroups = steps_.Count();
      if ((position < (numGroups * minFromGroup)) && minFromGroup > 0)
      {
        outGroup = position % numGroups;
        int newPosition = position / numGroups;
        double totalTime;
        int newstep;
        int newstepPosition;
        value = GetOverallValueByPositionImpl(newPosition, outGroup, method, accumulate,
          out totalTime, out newstep, out newstepPosition);
        return steps_[outGroup, newstep, newstepPosition];
      }
      // Each group's cursor starts after the ranks already dealt, and position becomes an index
      // into the merged remainder.
      int[] location = new int[numGroups];
      position -= minFromGroup * numGroups;
      int outPosition;
      int outStep;
      double t1;
      for (int i = 0; i < numGroups; i++)
      {
        location[i] = minFromGroup;
      }
      outGroup = -1;
      outPosition = -1;
      outStep = -1;
      value = -1;
      t1 = 0;

      // Makes position + 1 picks. Each pick takes the group cursor in the earliest step, breaks
      // step ties with CompareValues on value and tiebreaker, and advances that group's cursor.
      // Returns null once every group is exhausted.
      while (position >= 0)
      {
        int fastestGroup = -1;

        for (int group = 0; group < numGroups; group++)
        {
          double totalTime;
          int step;
          int stepPosition;
          double temp = GetOverallValueByPositionImpl(location[group], group, method, accumulate,
            out totalTime, out step, out stepPosition);
          if (step >= 0)
          {
            // value, t1 and outStep hold the best candidate so far. The first group that has a
            // candidate is always taken.
            if ((fastestGroup == -1) || 
              (step < outStep) ||
              ((step == outStep) && CompareValues(value, temp, method, t1, totalTime)))
            {
              t1 = totalTime;
              outStep = step;
              fastestGroup = group;
              value = temp;
            }
          }
        }
        if (fastestGroup >= 0)
        {
          outGroup = fastestGroup;
          outPosition = location[fastestGroup];
          location[fastestGroup]++;
        }
        else
        {
          return null;
        }
        position--;
      }
      // The last pick is looked up again to get its step and its index within the step, which the
      // merge loop does not keep.
      if (outGroup >= 0)
      {
        double totalTime; // don't care;
        int step;
        int stepPosition;
        value = GetOverallValueByPositionImpl(outPosition, outGroup, method, accumulate,
          out totalTime, out step, out stepPosition);

        return steps_[outGroup, step, stepPosition];
      }
      value = 0;
      outGroup = -1;
      return null;
    }

    /// <summary>
    /// Counts position through all steps of the group in order, as one list.
    /// </summary>
    public RaceParticpant GetDriverByOverallPosition(int position, int group)
    {
      int temp, temp2;
      return GetDriverByGroupPosition(position, group, 0, steps_.Count(group) - 1, out temp, out temp2);
    }

    public RaceParticpant GetDriverBySubGroupPosition(int position, int group, int step)
    {
      int temp, temp2;
      return GetDriverByGroupPosition(position, group, step, step, out temp, out temp2);
    }

    /// <summary>
    /// An out-of-range position returns null instead of throwing.
    /// </summary>
    public DriverHeatData GetDriverByHeatPosition(List<DriverHeatData> sortedHeat, int position)
    {
      if (position >= 0 && position < sortedHeat.Count)
      {
        return sortedHeat[position];
      }
      return null;
    }
    public DriverHeatData GetDriverByHeatPosition(int position)
    {
      return GetDriverByHeatPosition(sortedHeat_, position);
    }

    /// <summary>
    /// With accumulate, sums the heat points of the last step's heats and drops the lowest. The
    /// tiebreaker is then the overall tiebreaker less the dropped tie values. Otherwise the best
    /// single heat counts, with that heat's tiebreaker. Bonuses for laps and leading are added
    /// after. Heats must not be empty, which GetOverallValue checks first.
    /// </summary>
    private double GetOverallPoints(RaceParticpant driver, bool accumulate, out double tiebreaker)
    {
      double overallPoints = 0;
      if (accumulate)
      {
        double dropped = 0;
        double tbDropped = 0;
        int dropIndex = -1;
        int numDropped = 0;
        // Only heats in the step of the latest heat count, so a new step starts the total over.
        int lastStep = driver.Heats[driver.Heats.Count - 1].StepNumber;
        for (int i = 0; i < driver.Heats.Count; i++)
        {
          if (lastStep == driver.Heats[i].StepNumber)
          {
            if (dropIndex == -1)
            {
              dropIndex = i;
              if (lowestValues_ != null)
              {
                // The drop count is reduced by the gap between HeatNumbers.Count and Heats.Count
                // and by the number of heats before this step. Example: 2 drops, 6 heat numbers, 5
                // heats and a step starting at index 0 gives 1.
                numDropped = lowestValues_.Length - (driver.HeatNumbers.Count - driver.Heats.Count) - dropIndex;
              }
            }
            if (numDropped > 0)
            {
              double tb = GetHeatTieBreaker(useOverallTieBreaker_, overallHeatTieBreaker_, driver.Heats[i]);
              // The first argument counts the heats of this step already offered, so the buffer
              // restarts at slot 0 for each driver.
              InsertDroppedHeatValue(i - dropIndex, numDropped,
                driver.Heats[i].HeatPoints, tb, true);
            }
            overallPoints += driver.Heats[i].HeatPoints;
          }
        }
        for (int i = 0; i < numDropped; i++)
        {
          dropped += lowestValues_[i];
          tbDropped += lowestTimes_[i]; // TB
        }
        tiebreaker = GetOverallTieBreaker(driver) - tbDropped;
        overallPoints -= dropped;
      }
      else
      {
        // Every heat is considered here, not only the last step's. Only a strictly higher total
        // replaces chk, so the earliest of equal heats supplies the tiebreaker.
        if (driver.Heats.Count > 0)
        {
          double chk = driver.Heats[0].HeatPoints;
          tiebreaker = GetHeatTieBreaker(useOverallTieBreaker_, 
            overallHeatTieBreaker_, driver.Heats[0]);

          foreach (DriverHeatData dhd in driver.Heats)
          {
            double multiplier = 1;

            if (dhd.HeatPoints * multiplier > chk)
            {
              chk = dhd.HeatPoints * multiplier;
              tiebreaker = GetHeatTieBreaker(useOverallTieBreaker_, 
                overallHeatTieBreaker_, dhd);
            }
          }
          overallPoints = chk;
        }
        else
        {
          tiebreaker = 0;
          overallPoints = 0;
        }
      }
      if (driver == fastestLap_)
      {
        overallPoints += bonusLap_;
      }
      // In one-bonus mode, a driver takes the lane bonus at most once. Otherwise it is added for
      // each lane where the driver holds rank 0.
      if (oneBonusLaneLap_)
      {
        foreach (RaceParticpant driver2 in oneBonusFastestLaneLap_)
        {
          if (driver2 == driver)
          {
            overallPoints += bonusLaneLap_;
            break;
          }
        }
      }
      else
      {
        for (int lane = 0; lane < fastestLaneLap_.Count(); lane++)
        {
          if (fastestLaneLap_[lane, 0, 0] == driver)
          {
            overallPoints += bonusLaneLap_;
          }
        }
      }
      // Added once for each heat slot the driver holds.
      foreach (RaceParticpant driver2 in fastestHeatLaps_)
      {
        if (driver == driver2)
        {
          overallPoints += bonusHeatLap_;
        }
      }
      if (driver.LapsLed > 0)
      {
        overallPoints += bonusOverallLedOne_;
      }
      if (driver.LedLeader)
      {
        overallPoints += bonusOverallLed_;
      }
      // bonusHeatLedOne_ is added once, for the first heat with laps led. bonusHeatLed_ is added
      // for each heat with LedLeader set. All heats are checked, not only the last step's.
      if (bonusHeatLedOne_ > 0 || bonusHeatLed_ > 0)
      {
        bool ledOne = true;
        foreach (DriverHeatData dhd in driver.Heats)
        {
          if (dhd.LapsLed > 0 && ledOne == true)
          {
            overallPoints += bonusHeatLedOne_;
            ledOne = false;
          }
          if (dhd.LedLeader == true)
          {
            overallPoints += bonusHeatLed_;
          }
        }
      }
      return overallPoints;
    }

    /// <summary>
    /// Computes the raw value of the driver at position times carryOverPCT_, plus that place's
    /// score-list points if any. A DQ heat stores the result scaled by heatPct but returns the
    /// unscaled result. Example: 25 laps, carryOverPCT_ 0.1 and 10 place points give 12.5, and
    /// heatPct 0.5 stores 6.25 for a DQ heat.
    /// </summary>
    private double GetHeatPoints(DriverHeatData dhd, int position, int method, double heatPct)
    {
      if (scoreList_ != null)
      {
        double points = GetHeatValue(sortedHeat_[position], method) * carryOverPCT_;
        if (position < scoreList_.Count)
        {
          points += scoreList_[position];
        }

        if (dhd.IsDQ ==  true)
        {
          dhd.HeatPoints = points * heatPct;
        }
        else
        {
          dhd.HeatPoints = points;
        }
        return points;
      }
      return 0;
    }

    /// <summary>
    /// When cnl_ reports a DQ, laps are multiplied by DQHeatScorPct and times are divided by it, so
    /// both push the driver down. Example: at 50 percent, 20 laps count as 10 and 30 seconds as 60.
    /// At 0 percent, laps become 0 and times become infinite. Other codes return 0.
    /// </summary>
    public double GetHeatValue(DriverHeatData driver, int method)
    {
      double decutPCT = 1;

      if (cnl_.IsDQ(driver.Driver.Driver.DriverId))
      {
        decutPCT = cnlConfig_.DQHeatScorPct / 100.0;
      }
      
      switch (method)
      {
        case LAP_COUNT_:
          return driver.NumLaps * decutPCT;
        case TOTAL_TIME_:
          return driver.TotalLapTime / decutPCT;
        case FASTEST_LAP_:
          return driver.BestHeatLapTime / decutPCT;
        default:
          return 0;
      }
    }

    /// <summary>
    /// Rewrites HeatPoints for every place in order. The DQ scale applies only when the DQ
    /// configuration is enabled.
    /// </summary>
    private void UpdateDriverHeatPoints(int method)
    {
      double heatPct = 1;
      if (cnlConfig_.IsEnabled)
      {
        heatPct = cnlConfig_.DQHeatOverallScorPct / 100.0;
      }
      for (int i = 0; i < sortedHeat_.Count; i++)
      {
        DriverHeatData dhd = GetDriverByHeatPosition(i);
        GetHeatPoints(dhd, i, method, heatPct);
      }
    }
    /// <summary>
    /// Keeps the first min(count, max) slots sorted, holding the max lowest values seen when
    /// lowToHigh is true, or the max highest when it is false, and moves lowestTimes_ in step. A
    /// value goes in before the first slot it beats, which shifts the rest down so the last one
    /// falls off. Example with max 2 and lowToHigh: 5, then 3, then 7 leaves 3 and 5.
    /// </summary>
    private void InsertDroppedHeatValue(int count, int max, double value, double time, bool lowToHigh)
    {
      int localMax;
      if (count > max)
      {
        localMax = max;
      }
      else
      {
        localMax = count;
      }
      bool inserted = false;
      double hold2 = time;
      for (int i = 0; i < localMax; i++)
      {
        if ((lowestValues_[i] > value && lowToHigh == true) ||
          (lowestValues_[i] < value && lowToHigh == false))
        {
          for (int j = i; j < max; j++)
          {
            double hold = lowestValues_[j];
            lowestValues_[j] = value;
            value = hold;

            hold = lowestTimes_[j];
            lowestTimes_[j] = hold2;
            hold2 = hold;
          }
          inserted = true;
          break;
        }
      }
      // When count has reached max, a value that beats no entry is discarded.
      if (inserted == false && localMax < max)
      {
        lowestValues_[localMax] = value;
        lowestTimes_[localMax] = hold2;
      }
    }

    /// <summary>
    /// Only heats in the step of the driver's latest heat count, apart from points mode without
    /// accumulate. With accumulate, those heats are summed and the worst are dropped through the
    /// shared buffers. Otherwise the best single heat is taken. No heats gives 0 with tiebreaker 0.
    /// </summary>
    public double GetOverallValue(RaceParticpant driver, int method, 
      bool accumulate, out double tiebreaker)
    {
      tiebreaker = 0;
      if (driver.Heats.Count == 0)
      {
        return 0;
      }

      // DQ heats are scaled or penalised by DQHeatOverallScorPct only when the DQ configuration is
      // set and enabled.
      double heatPct = 1;
      if (cnlConfig_ != null && cnlConfig_.IsEnabled)
      {
        heatPct = cnlConfig_.DQHeatOverallScorPct / 100.0;
      }

      switch (method)
      {
        case LAP_COUNT_:
          {
            // Example: 20, 18 and 22 laps with one drop gives 42.
            if (accumulate)
            {
              double dropped = 0;
              double tbDropped = 0;
              int dropIndex = -1;
              int numDropped = 0;
              double totalLaps = 0;
              int lastStep = driver.Heats[driver.Heats.Count - 1].StepNumber;

              for (int i = 0; i < driver.Heats.Count; i++)
              {
                if (lastStep == driver.Heats[i].StepNumber)
                {
                  if (dropIndex == -1)
                  {
                    dropIndex = i;
                    if (lowestValues_ != null)
                    {
                      numDropped = lowestValues_.Length - (driver.HeatNumbers.Count - driver.Heats.Count) - dropIndex;
                    }
                  }

                  double tb = GetHeatTieBreaker(useOverallTieBreaker_, overallHeatTieBreaker_, driver.Heats[i]);
                  if (driver.Heats[i].IsDQ)
                  {
                    totalLaps += driver.Heats[i].NumLaps * heatPct;
                    if (numDropped > 0)
                    {
                      InsertDroppedHeatValue(i - dropIndex, numDropped,
                        driver.Heats[i].NumLaps * heatPct, tb, true);
                    }
                  }
                  else
                  {
                    totalLaps += driver.Heats[i].NumLaps;
                    if (numDropped > 0)
                    {
                      InsertDroppedHeatValue(i - dropIndex, numDropped,
                        driver.Heats[i].NumLaps, tb, true);
                    }
                  }
                }
              }

              // Caps the drops so at least one heat still counts.
              if (numDropped >= driver.Heats.Count)
              {
                numDropped = driver.Heats.Count - 1;
              }
              for (int i = 0; i < numDropped; i++)
              {
                dropped += lowestValues_[i];
                tbDropped += lowestTimes_[i];
              }

              // Only the lap-count and points paths set a tiebreaker. The time paths leave it at
              // 0.
              tiebreaker = GetOverallTieBreaker(driver) - tbDropped;
              return (totalLaps - dropped);
            }
            else
            {
              // A tie with the current best does not replace it, because CompareTime(0, 0) is
              // false, so the earliest best heat sets the tiebreaker.
              double bestValue = 0;
              int lastStep = driver.Heats[driver.Heats.Count - 1].StepNumber;
              for (int i = 0; i < driver.Heats.Count; i++)
              {
                if (lastStep == driver.Heats[i].StepNumber)
                {
                  if (driver.Heats[i].IsDQ)
                  {
                    if (CompareValues(bestValue, driver.Heats[i].NumLaps * heatPct, method, 0, 0))
                    {
                      bestValue = driver.Heats[i].NumLaps * heatPct;
                      tiebreaker = GetHeatTieBreaker(useOverallTieBreaker_, overallHeatTieBreaker_, driver.Heats[i]);
                    }
                  }
                  else
                  {
                    if (CompareValues(bestValue, driver.Heats[i].NumLaps, method, 0, 0))
                    {
                      bestValue = driver.Heats[i].NumLaps;
                      tiebreaker = GetHeatTieBreaker(useOverallTieBreaker_, overallHeatTieBreaker_, driver.Heats[i]);
                    }
                  }
                }
              }
              return bestValue;
            }
          }
        case TOTAL_TIME_:
          {
            // A DQ heat adds heatPct of its own time as a penalty, and lowToHigh false keeps the
            // slowest heats for dropping. Example: 60 seconds with heatPct 0.5 counts as 90.
            if (accumulate)
            {
              double dropped = 0;
              double tbDropped = 0;
              int dropIndex = -1;
              int numDropped = 0;
              double totalLapTime = 0;
              int lastStep = driver.Heats[driver.Heats.Count - 1].StepNumber;

              for (int i = 0; i < driver.Heats.Count; i++)
              {
                if (lastStep == driver.Heats[i].StepNumber && dropIndex == -1)
                {
                  dropIndex = i;
                  if (lowestValues_ != null)
                  {
                    numDropped = lowestValues_.Length - (driver.HeatNumbers.Count - driver.Heats.Count) - dropIndex;
                  }
                }
                if (lastStep != driver.Heats[i].StepNumber)
                {
                  continue;
                }
                if (driver.Heats[i].IsDQ)
                {
                  totalLapTime += driver.Heats[i].TotalLapTime + (heatPct * driver.Heats[i].TotalLapTime);
                }
                else
                {
                  totalLapTime += driver.Heats[i].TotalLapTime;
                }
                
                if (numDropped > 0)
                {
                  // tiebreak for 'points' type of racing is for ordering calculation only.
                  if (driver.Heats[i].IsDQ)
                  {
                    InsertDroppedHeatValue(i - dropIndex, numDropped,
                      driver.Heats[i].TotalLapTime + heatPct * driver.Heats[i].TotalLapTime, 0, false);
                  }
                  else
                  {
                    InsertDroppedHeatValue(i - dropIndex, numDropped,
                      driver.Heats[i].TotalLapTime, 0, false);
                  }
                }
              }

              if (numDropped >= driver.Heats.Count)
              {
                numDropped = driver.Heats.Count - 1;
              }
              for (int i = 0; i < numDropped; i++)
              {
                dropped += lowestValues_[i];
              }

              // A negative remainder is returned as 0, which the time comparisons treat as no
              // time.
              if (totalLapTime - dropped < 0)
              {
                return 0;
              }
              return totalLapTime - dropped;
            }
            else
            {
              // bestFastestLap starts at 0, which counts as no time, so the first positive heat
              // time replaces it.
              double bestFastestLap = 0;
              int lastStep = driver.Heats[driver.Heats.Count - 1].StepNumber;
              for (int i = 0; i < driver.Heats.Count; i++)
              {
                if (lastStep == driver.Heats[i].StepNumber)
                {
                  double t1 = 0;
                  double t2 = 0;

                  if (driver.Heats[i].IsDQ)
                  {
                    if (CompareValues(bestFastestLap,
                      driver.Heats[i].TotalLapTime + heatPct * driver.Heats[i].TotalLapTime,
                      method, t1, t2))
                    {
                      bestFastestLap = driver.Heats[i].TotalLapTime + heatPct * driver.Heats[i].TotalLapTime;
                    }
                  }
                  else if (CompareValues(bestFastestLap, driver.Heats[i].TotalLapTime, method, t1, t2))
                  {
                    bestFastestLap = driver.Heats[i].TotalLapTime;
                  }
                }
              }
              return bestFastestLap;
            }
          }
        case FASTEST_LAP_:
          {
            // Sums the best lap of each heat in the step, dropping the slowest. A heat without a
            // positive best lap neither adds time nor takes a drop slot.
            if (accumulate)
            {
              double totalTime = 0;
              double dropped = 0;
              int dropIndex = -1;
              int numDropped = 0;
              int lastStep = driver.Heats[driver.Heats.Count - 1].StepNumber;

              for (int i = 0; i < driver.Heats.Count; i++)
              {
                if (lastStep == driver.Heats[i].StepNumber && dropIndex == -1)
                {
                  dropIndex = i;
                  if (lowestValues_ != null)
                  {
                    numDropped = lowestValues_.Length - (driver.HeatNumbers.Count - driver.Heats.Count) - dropIndex;
                  }
                }

                if (lastStep != driver.Heats[i].StepNumber)
                {
                  continue;
                }
                if (driver.Heats[i].IsDQ)
                {
                  double tbt = driver.Heats[i].BestHeatLapTime + heatPct * driver.Heats[i].BestHeatLapTime;
                  if (tbt > 0)
                  {
                    totalTime += tbt;
                    if (numDropped > 0)
                    {
                      InsertDroppedHeatValue(i - dropIndex, numDropped,
                        tbt, 0, false);
                    }
                  }
                }
                else if (driver.Heats[i].BestHeatLapTime > 0)
                {
                  totalTime += driver.Heats[i].BestHeatLapTime;
                  if (numDropped > 0)
                  {
                    InsertDroppedHeatValue(i - dropIndex, numDropped,
                      driver.Heats[i].BestHeatLapTime, 0, false);
                  }
                }
              }

              if (numDropped >= driver.Heats.Count)
              {
                numDropped = driver.Heats.Count - 1;
              }
              for (int i = 0; i < numDropped; i++)
              {
                dropped += lowestValues_[i];
              }

              totalTime -= dropped;
              if (totalTime < 0)
              {
                totalTime = 0;
              }
              return totalTime;
            }
            else
            {
              // The lowest single best lap in the step, with the same DQ penalty. A heat without a
              // lap never replaces a real time.
              double bestTotalTime = 0;
              int lastStep = driver.Heats[driver.Heats.Count - 1].StepNumber;
              for (int i = 0; i < driver.Heats.Count; i++)
              {
                if (lastStep == driver.Heats[i].StepNumber)
                {
                  double t1 = 0;
                  double t2 = 0;

                  if (driver.Heats[i].IsDQ)
                  {
                    double bestTime = driver.Heats[i].BestHeatLapTime + heatPct * driver.Heats[i].BestHeatLapTime;
                    if (CompareValues(bestTotalTime, bestTime,
                      method, t1, t2))
                    {
                      bestTotalTime = driver.Heats[i].BestHeatLapTime + heatPct * driver.Heats[i].BestHeatLapTime;
                    }
                  }
                  else if (CompareValues(bestTotalTime, driver.Heats[i].BestHeatLapTime, method, t1, t2))
                  {
                    bestTotalTime = driver.Heats[i].BestHeatLapTime;
                  }
                }
              }
              return bestTotalTime;
            }
          }
        // Only points mode adds bonuses on top of the base value.
        case OVERALL_POINTS_:
          return GetOverallPoints(driver, accumulate, out tiebreaker);
      }
      return 0;
    }

    /// <summary>
    /// Subtracts each step's size until position falls inside a step. Example: step sizes 4 and 3
    /// with position 5 give step 1, index 1. Past the last step it returns null, with step and
    /// stepPosition at -1.
    /// </summary>
    private RaceParticpant GetDriverByGroupPosition(int position, int group, int startStep, int endStep,
      out int step, out int stepPosition)
    {
      RaceParticpant bestDriver = null;
      step = -1;
      stepPosition = -1;
      for (int i = startStep; i <= endStep; i++)
      {
        if (position < steps_.Count(group, i))
        {
          step = i;
          stepPosition = position;
          return steps_[group, i, position];
        }
        position -= steps_.Count(group, i);
      }
      return bestDriver;
    }

    /// <summary>
    /// Uses points whenever a score list is set. Returns 0 with step -1 when no driver is at the
    /// position.
    /// </summary>
    private double GetOverallValueByPositionImpl(int position, int group, int method, bool accumulate,
      out double totalTime, out int step, out int stepPosition)
    {
      totalTime = 0;
      RaceParticpant bestDriver = GetDriverByGroupPosition(position, group, 0, steps_.Count(group) - 1, 
        out step, out stepPosition);
      if (bestDriver != null)
      {
        if (scoreList_ == null)
        {
          return GetOverallValue(bestDriver, method, accumulate, out totalTime);
        }
        else
        {
          return GetOverallValue(bestDriver, OVERALL_POINTS_, accumulate, out totalTime);
        }
      }
      return 0;
    }

    public double GetOverallValueByPosition(int position, int group, int method, bool accumulate, out double totalTime)
    {
      int step;
      int stepPosition;
      return GetOverallValueByPositionImpl(position, group, method, accumulate, out totalTime,
        out step, out stepPosition);
    }

    /// <summary>
    /// Without a score list this is the raw heat value. Otherwise it is the stored HeatPoints,
    /// which carries any DQ scaling from GetHeatPoints.
    /// </summary>
    public double GetHeatValueByPosition(List<DriverHeatData> sortedHeat, int position, int method)
    {
      if (position >= 0 && position < sortedHeat.Count)
      {
        if (scoreList_ == null)
        {
          return GetHeatValue(sortedHeat[position], method);
        }
        else
        {
          DriverHeatData dhd = GetDriverByHeatPosition(sortedHeat, position);
          return dhd.HeatPoints;
        }
      }
      return 0;
    }
    public double GetHeatValueByPosition(int position, int method)
    {
      return GetHeatValueByPosition(sortedHeat_, position, method);
    }

    public bool RaceOver
    {
      get { return raceOver_; }
      set { raceOver_ = value; }
    }

    /// <summary>
    /// Matches by DriverId, not by reference, and returns -1 when absent. sortedHeat_ must not be
    /// null.
    /// </summary>
    public int GetHeatPostionByDriver(DriverHeatData driver)
    {
      int position = 0;
      foreach (DriverHeatData dhd in sortedHeat_)
      {
        if (driver.Driver.Driver.DriverId == dhd.Driver.Driver.DriverId)
        {
          return position;
        }
        position++;
      }
      return -1;
    }
    public List<DriverHeatData> GetSortedHeat()
    {
      return sortedHeat_;
    }

    //
    // Methods for Serializer
    //
    public void PostLoad()
    {
      // Rebuilding the one-bonus holders from the loaded lane lists keeps the lane bonus in step
      // with them, and PostSave turns the saved text back into the score list.
      log_ = Logger.GetInstance();
      CalculateOneBonusBestLaneLap();
      PostSave();
    }

    /// <summary>
    /// Writes the list as text such as [10,8,6] and clears it. Until PostSave runs, scoreList_ is
    /// null and rankings use raw values instead of points.
    /// </summary>
    public void PreSave()
    {
      if (scoreList_ != null)
      {
        scoreListStr_ = "[";
        for (int i = 0; i < scoreList_.Count; i++)
        {
          if (i != 0)
          {
            scoreListStr_ += ",";
          }
          scoreListStr_ += scoreList_[i].ToString();
        }
        scoreListStr_ += "]";
        scoreList_ = null;
      }
      else
      {
        scoreListStr_ = null;
      }
    }
    /// <summary>
    /// Text that does not parse to a list leaves an empty score list, which still counts as points
    /// mode.
    /// </summary>
    public void PostSave()
    {
      if (scoreListStr_ != null)
      {
        scoreList_ = new List<int>();
        List<object> strList = HCJSON.parseJSONString(scoreListStr_) as List<object>;
        if (strList != null)
        {
          for (int i = 0; i < strList.Count; i++)
          {
            // Each element is unboxed as double, so the parser must return numbers as doubles. Any
            // other boxed type throws InvalidCastException.
            scoreList_.Add((int) (double) strList[i]);
          }
        }
        scoreListStr_ = null;
      }
    }
    }
}
