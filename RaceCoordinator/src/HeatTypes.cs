/*
 * Ties the program's rotation, ghost car, breakout and heat order values to the constants in
 * ManageHeat and RaceModel. Each enum member or constant takes its value straight from those
 * constants, so an int cast of a member gives the number that code expects.
 */
namespace RaceCoordinator
{
    /// <summary>
    /// Heat rotations by the numbers ManageHeat.GetHeats takes.
    /// </summary>
    public enum eRotationTypes
    {
        ROTATION_NONE = ManageHeat.PRACTICE_,
        ROTATION_RR = ManageHeat.ROUND_ROBIN_,
        ROTATION_SLS_ONE = ManageHeat.STEP_UP_,
        ROTATION_CUSTOM_HEATS = ManageHeat.CUSTOM_,
        ROTATION_SLS = ManageHeat.SINGLE_LANE_,
        ROTATION_SOLO = ManageHeat.SOLO_,
        ROTATION_SL_ANY = ManageHeat.SOLO_ANY_LANE_,
        ROTATION_ERR = ManageHeat.ROUND_ROBIN_EURO,
        ROTATION_CRR = ManageHeat.ROUND_ROBIN_CUSTOM,
        ROTATION_FRR = ManageHeat.ROUND_ROBIN_FRIENDLY,
        ROTATION_G = ManageHeat.GHOST_CAR_RECORDING
    }

    /// <summary>
    /// DriverModel.GhostCarType: 0 is a human driver.
    /// </summary>
    public class GhostCarTypes
    {
        public const int NONE = 0;
        public const int CONSTANT_SPEED = 1;
    }

    /// <summary>
    /// Drag race breakout rule, as RaceModel.BreakoutType stores it.
    /// </summary>
    public class BreakoutType
    {
        public const int NONE = RaceModel.BREAKOUT_TYPE_HEADS_UP;
        public const int FIXED = RaceModel.BREAKOUT_FIXED_INDEX;
        public const int ADAPTIVE = RaceModel.BREAKOUT_DYO;
    }
}

namespace RaceLib
{
    /// <summary>
    /// Reuses the same two ManageHeat numbers as ROTATION_CUSTOM_HEATS and ROTATION_CRR, so casting
    /// a value from either enum to the other gives the matching member.
    /// </summary>
    public enum eHeatOrderType
    {
        CUSTOM_FILE = RaceCoordinator.ManageHeat.CUSTOM_,
        CUSTOM_SEQUENCE = RaceCoordinator.ManageHeat.ROUND_ROBIN_CUSTOM
    }
}
