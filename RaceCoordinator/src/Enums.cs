/*
 * Defines codes for where a car is (main, pit row, pit bay, or a lane numbered from 1001 upward)
 * and the shapes a fuel usage curve can take.
 */
using System;

namespace RaceCoordinator
{
#region CarLocation types
public enum CarLocation
   {
   Unused = -1,
   Main = 0,
   PitRow = 1,
   Lane1 = 1001,
   Lane2 = 1002,
   Lane3 = 1003,
   Lane4 = 1004,
   Lane5 = 1005,
   Lane6 = 1006,
   Lane7 = 1007,
   Lane8 = 1008,
   PitBayBase = 2000,
   /// <summary>
   /// PitBay takes the same value, 2000, as PitBayBase, so the two names compare equal.
   /// </summary>
   PitBay = PitBayBase
   };
#endregion

#region Fuel Usage Type
public enum FuelCurveType
   {
   Linear = 0,
   Quadratic = 1,
   Cubic = 2
   };
#endregion
} //namespace
