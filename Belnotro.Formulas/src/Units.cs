namespace Belnotro.Formulas;

/// <summary>
/// Lengths in minutes. A working day defaults to eight hours and a working week to five
/// of those days; a file may carry its own.
/// </summary>
public static class Units
{
	public const int DefaultMinutesPerDay = 8 * 60;
	public const int DefaultMinutesPerWeek = 5 * DefaultMinutesPerDay;

	/// <summary>An elapsed day and week: time that runs whether anyone works or not.</summary>
	public const int ClockMinutesPerDay = 24 * 60;
	public const int ClockMinutesPerWeek = 7 * ClockMinutesPerDay;

	public static int DayMinutes(int? minutesPerDay)
	{
		// Null, zero or negative falls back to 480.
		return minutesPerDay is > 0 ? minutesPerDay.Value : DefaultMinutesPerDay;
	}

	public static int WeekMinutes(int? minutesPerWeek, int dayMinutes)
	{
		// The fallback uses the given day, not the default: 450 gives 2250.
		return minutesPerWeek is > 0 ? minutesPerWeek.Value : 5 * dayMinutes;
	}

	/// <summary>
	/// Days in any length: <paramref name="minutes"/> are the engine's currency. A caller with a
	/// calendar hands over its own <c>dayMinutes</c>; the number means nothing without it.
	/// </summary>
	public static double Days(double minutes, int dayMinutes)
	{
		// In double arithmetic a zero dayMinutes gives infinity or NaN rather than throwing.
		return minutes / dayMinutes;
	}

	/// <summary>
	/// A duration word's magnitude, in minutes. A minute is a minute and an hour is an hour;
	/// a day or a week is that programme's calendar, unless <paramref name="elapsed"/> is set:
	/// then it is clock time, 24 hours and 7 days. Any other word counts as a week.
	/// </summary>
	public static int UnitMinutes(string unit, bool elapsed, int dayMinutes, int weekMinutes)
	{
		string u = unit.Trim().ToLowerInvariant();
		// Only "m" alone or a word starting with "min" is a minute, so "mo" or "month" falls
		// through to the week.
		if (u.StartsWith("min") || u == "m")
			return 1;
		if (u.StartsWith('h'))
			return 60;
		if (u.StartsWith('d'))
		{
			return !elapsed ? dayMinutes : ClockMinutesPerDay;
		}

		// Any unrecognised word, including an empty one, counts as a week.
		return !elapsed ? weekMinutes : ClockMinutesPerWeek;
	}

	/// <summary>A magnitude in a unit word; <see cref="UnitMinutes"/> holds what those words mean.</summary>
	public static int Minutes(double amount, string unit, bool elapsed, int dayMinutes, int weekMinutes)
	{
		// 1.5 "d" at 480 minutes a day is 720.
		return (int)Math.Round(amount * UnitMinutes(unit, elapsed, dayMinutes, weekMinutes), MidpointRounding.AwayFromZero);
	}

	/// <summary>
	/// Readable: whole days, else whole hours, else minutes, with an <c>e</c> for elapsed time.
	/// </summary>
	public static string DurationText(int minutes, bool elapsed, int dayMinutes)
	{
		int dayLength = elapsed ? ClockMinutesPerDay : dayMinutes;
		string e = elapsed ? "e" : "";
		// Days are tried before hours, so 0 reads "0d". At 480 minutes a day, 540 reads "9h".
		// Elapsed, 1440 reads "1ed".
		if (minutes % dayLength == 0)
			return $"{minutes / dayLength}{e}d";
		if (minutes % 60 == 0)
			return $"{minutes / 60}{e}h";
		return $"{minutes}{e}min";
	}

	/// <summary>
	/// A lag's display text: empty for none, a signed percentage where one is stored, else a
	/// signed readable duration.
	/// </summary>
	public static string LagText(int lagMinutes, bool elapsed, double? lagPercent, int dayMinutes)
	{
		if (lagPercent is { } p)
		{
			// A stored percentage wins even when lagMinutes is non-zero. A negative value carries
			// its own minus sign from formatting, so -12.5 reads "-12.5%".
			return p == 0 ? "" : (p > 0 ? "+" : "") + p.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";
		}

		if (lagMinutes == 0)
			return "";
		// The magnitude is passed on, so the sign is written exactly once.
		return (lagMinutes > 0 ? "+" : "-") + DurationText(Math.Abs(lagMinutes), elapsed, dayMinutes);
	}
}
