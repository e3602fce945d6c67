namespace Belnotro.Formulas;

/// <summary>
/// What counts as <em>high</em> float and a <em>high</em> duration — one rule, for the
/// dashboard and for a user running a query, so the two cannot drift apart.
/// </summary>
public static class Health
{
	/// <summary>Float beyond this many days is high. Float is given in minutes; divide to read it in days.</summary>
	public const int HighFloatDays = 44;

	/// <summary>A duration beyond this many days is high.</summary>
	public const int HighDurationDays = 44;

	public static int HighFloatMinutes(int minutesPerDay)
	{
		// At the default 480-minute day this is 21,120 minutes. The caller's own day length is
		// used, so a 450-minute day gives 19,800.
		return HighFloatDays * minutesPerDay;
	}

	public static int HighDurationMinutes(int minutesPerDay)
	{
		return HighDurationDays * minutesPerDay;
	}
}
