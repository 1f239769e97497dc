namespace Multimedia
{
/// <summary>
/// Specifies mode flags.
/// </summary>
public enum TimerMode
	{
	/// <summary>Timer event occurs periodically.</summary>
	Periodic    = 0x0001,	// TIME_PERIODIC

   /// <summary>Timer event occurs once.</summary>	
	OneShot		=	0x0000,	// TIME_ONESHOT
	};

/// <summary>
/// Contains information about the capabilities of a timer.
/// </summary>
public struct TimerCaps
	{
	/// <summary>
  /// Minimum supported period in milliseconds.
  /// </summary>
  public int periodMin;

	/// <summary>
  /// Maximum supported period in milliseconds.
  /// </summary>
  public int periodMax;
	};
}
