using System;

namespace RaceCoordinator
{
#region CarLocation types
public enum CarLocation
   {
   Unused = -1,
   Main = 0,
   PitRow = 1,
   PitBayBase = 2000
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
