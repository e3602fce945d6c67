namespace Belnotro.Formulas;

/// <summary>
/// How far a task is through — the bar beside its name, and the figures a query has to
/// agree with it on. The caller hands over its own minutes.
/// </summary>
public static class Progress
{
	/// <summary>
	/// The percent (0–100) that <paramref name="done"/> is of <paramref name="done"/> plus
	/// <paramref name="left"/>: 100 once nothing is left, 0 before anything is done, and otherwise
	/// kept within 1–99 so a task with work left is never <em>done</em>, and one started never
	/// <em>not started</em>.
	/// </summary>
	public static int PercentOf(int done, int left)
	{
		// Checked before done, so a task with nothing left reads 100 even when nothing was
		// recorded as done.
		if (left <= 0)
			return 100;

		// Done 1, left 999 rounds to 0 and is lifted to 1. Done 995, left 5 rounds to 100 and is
		// held at 99.
		return done <= 0 ? 0 : Math.Clamp((int)Math.Round(100.0 * done / (done + left), MidpointRounding.AwayFromZero), 1, 99);
	}

	/// <summary>
	/// The share (0–99) of a task that is due at <paramref name="planned"/> into its
	/// <paramref name="length"/>; 0 for a task with no length.
	/// </summary>
	public static int PercentDue(int planned, int length)
	{
		// A planned figure past the length reads 99, never 100.
		return length <= 0 ? 0 : Math.Clamp((int)Math.Round(100.0 * planned / length, MidpointRounding.AwayFromZero), 0, 99);
	}

	/// <summary>
	/// The work already done when only the share of it is known — at least a minute, and never
	/// all of it, which is what <c>percent-complete 0</c> and <c>percent-complete 100</c> are kept for.
	/// </summary>
	public static int DoneMinutes(int length, int percent)
	{
		// 50% of 480 is 240. The upper bound never drops below 1, so Clamp keeps min ≤ max for
		// lengths of 0 or 1. Those lengths give 1.
		return Math.Clamp((int)Math.Round(length * percent / 100.0, MidpointRounding.AwayFromZero), 1, Math.Max(1, length - 1));
	}

	/// <summary>What is left of a task: the figure written, else what has been recorded against it, else by its percent.</summary>
	public static int Remaining(int length, int? remaining, int? actual, int? percent)
	{
		// Precedence is remaining, then actual, then percent. A missing percent counts as 0, so
		// the whole length is left. For example, 25% of 480 leaves 360.
		return remaining is { } left ? Math.Max(0, left) :
			(actual is { } spent ? Math.Max(0, length - spent) : Math.Max(0, (int)Math.Round(length * (100 - Math.Clamp(percent ?? 0, 0, 100)) / 100.0, MidpointRounding.AwayFromZero)));
	}

	/// <summary>What is done of a task: the figure recorded, else its length less what is left, else by its percent.</summary>
	public static int Done(int length, int? remaining, int? actual, int? percent)
	{
		// Actual wins here but remaining wins in Remaining, so when both are given the two results
		// need not add up to the length.
		return actual is { } spent ? Math.Max(0, spent) :
			(remaining is { } left ? Math.Max(0, length - left) : Math.Max(0, (int)Math.Round(length * Math.Clamp(percent ?? 0, 0, 100) / 100.0, MidpointRounding.AwayFromZero)));
	}
}
