namespace Belnotro.Formulas;

/// <summary>
/// The relations between a task's work, its duration and how much of that duration its
/// resource asked for, and between what a task has to do and what it has done.
/// The inverses agree where the division is even; where it is not, each of them is as
/// good as the other — a remainder is never added.
/// </summary>
public static class Work
{
	/// <summary>How long a task on this much work, at this share of its effort, has to last.</summary>
	public static int DurationFor(int workMinutes, double unitsPercent)
	{
		// 480 minutes of work at 50% lasts 960. Zero or negative units give 0 rather than
		// dividing.
		return unitsPercent <= 0 ? 0 : (int)Math.Round(workMinutes * 100.0 / unitsPercent, MidpointRounding.AwayFromZero);
	}

	/// <summary>The work a task does at this share of its effort over that length.</summary>
	public static int WorkFor(int durationMinutes, double unitsPercent)
	{
		// The inverse of DurationFor: 960 at 50% is 480.
		return (int)Math.Round(durationMinutes * unitsPercent / 100.0, MidpointRounding.AwayFromZero);
	}

	/// <summary>
	/// The share of the work that has been done, between 0 and 1.
	/// null when there is no work on either side.
	/// </summary>
	public static double? CompleteShare(double workedHours, double toGoHours)
	{
		// Clamped because a negative side can push the ratio out of range. For example, 10 worked
		// against -2 to go is 1.25, which reads 1.
		return workedHours + toGoHours <= 0 ? null : Math.Clamp(workedHours / (workedHours + toGoHours), 0, 1);
	}

	/// <summary>
	/// The share of its effort a task with this much work asks for over this length.
	/// null where no duration is stated — a percentage then has nothing to hold
	/// its work against, and pretending otherwise would fabricate a figure.
	/// </summary>
	public static double? UnitsFor(int workMinutes, int durationMinutes)
	{
		// Kept to four places: 100 over 300 is 33.3333.
		return durationMinutes <= 0 ? null : Math.Round(100.0 * workMinutes / durationMinutes, 4, MidpointRounding.AwayFromZero);
	}
}
