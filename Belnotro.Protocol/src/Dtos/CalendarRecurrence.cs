using Belnotro.Formulas;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Repeat rules of calendar exceptions: the days they fall on, the check that two exceptions don't share a
/// day, and the short text form of a pattern.
/// </summary>
public static class CalendarRecurrence {
	/// <summary>
	/// Order matters: the index of each name is its DayOfWeek value, Sunday being 0.
	/// </summary>
	public static readonly string[] DayNames = ["Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat"];
	/// <summary>
	/// The index plus one is the month number.
	/// </summary>
	private static readonly string[] MonthNames = ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"];
	/// <summary>
	/// The index plus one is the position, so 5 is last.
	/// </summary>
	private static readonly string[] Positions = ["first", "second", "third", "fourth", "last"];
	/// <summary>
	/// Caps every rule, so a continuous one running to the horizon stays bounded.
	/// </summary>
	private const int MaxOccurrences = 5000;

	/// <summary>The end of a continuous repeating exception.</summary>
	public static readonly DateTime Horizon = new(2149, 12, 31);

	/// <summary>
	/// The last day the exception may cover: the horizon for a continuous repeating one, otherwise its
	/// finish date, but never before its start date.
	/// </summary>
	public static DateTime Until(CalendarExceptionDto e) {
		// Continuous counts only with a rule. A finish before the start is clamped, so a single
		// exception always covers at least one day.
		return e.Continuous == true && e.Recurrence is not null ? Horizon : e.Finish.Date < e.Start.Date ? e.Start.Date : e.Finish.Date;
	}

	/// <summary>Whether a daily rule occurs on that day, within its start, its end and its count.</summary>
	public static bool DailyOn(CalendarExceptionDto e, DateTime day) {
		if (e.Recurrence is not { Kind: "daily" } r) throw new ArgumentException("not a daily rule", nameof(e));
		DateTime d = day.Date;
		if (d < e.Start.Date || d > Until(e)) return false;
		// Offset 0 is the start day. With every 3 and 2 occurrences, offsets 0 and 3 qualify,
		// while 6 is index 2 and is refused.
		int every = Math.Max(1, r.Every), off = (int)(d - e.Start.Date).TotalDays;
		return off % every == 0 && off / every < Math.Min(r.Occurrences > 0 ? r.Occurrences.Value : int.MaxValue, MaxOccurrences);
	}

	/// <summary>
	/// The occurrence days, ascending: every day of the range for a single exception, otherwise the rule's
	/// days within the range, capped by its count and by <see cref="MaxOccurrences"/>.
	/// </summary>
	public static IEnumerable<DateTime> Days(CalendarExceptionDto e) {
		var from = e.Start.Date;
		var to = Until(e);
		if (e.Recurrence is not { } r) {
			for (var day = from; day <= to; day = day.AddDays(1)) yield return day;
			yield break;
		}
		var count = 0;
		// A count of zero or less means no count, leaving only the cap.
		var limit = r.Occurrences is > 0 and var n ? Math.Min(n, MaxOccurrences) : MaxOccurrences;
		foreach (var day in Candidates(r, from, to)) {
			// Weekly and monthly candidates can fall before the start. They are skipped without
			// using up the count.
			if (day < from) continue;
			// Candidates come in ascending order, so the first one past the end, or past the
			// limit, ends the sequence.
			if (day > to || count >= limit) yield break;
			count++;
			yield return day;
		}
	}

	/// <summary>The candidate days of a rule up to <paramref name="to"/>; days before the range are left to the caller.</summary>
	private static IEnumerable<DateTime> Candidates(RecurrenceDto r, DateTime from, DateTime to) {
		int every = Math.Max(1, r.Every);
		switch (r.Kind) {
			case "daily":
				for (var day = from; day <= to; day = day.AddDays(every)) yield return day;
				break;

			case "weekly": {
				// Walked week by week from the Sunday on or before the start.
				IEnumerable<int> set = r.Days is { Count: > 0 } ? r.Days.Select(DayIndex).Where(i => i >= 0) : [(int)from.DayOfWeek];
				var days = set.Distinct().Order().ToArray();
				// For a start on a Wednesday, the walk begins three days earlier, and the day
				// offsets are added to that Sunday.
				var week = from.AddDays(-(int)from.DayOfWeek);
				for (; week <= to; week = week.AddDays(7 * every)) {
					foreach (var o in days) yield return week.AddDays(o);
				}
				break;
			}

			case "monthly": {
				// Months are stepped from the first, so clipping a short month never shifts the
				// months after it.
				for (var month = new DateTime(from.Year, from.Month, 1); month <= to; month = month.AddMonths(every)) {
					if (InMonth(r, month.Year, month.Month, from.Day) is { } c) yield return c;
				}
				break;
			}

			case "yearly": {
				// Without a valid month, the yearly rule uses the start's month.
				var month = r.Month is >= 1 and <= 12 ? r.Month.Value : from.Month;
				for (var year = from.Year; year <= to.Year; year += every) {
					if (InMonth(r, year, month, from.Day) is { } c) yield return c;
				}
				break;
			}
		}
	}

	/// <summary>The rule's day in one month: its position and item if it has one, otherwise its day of the month, clipped to the month's length.</summary>
	private static DateTime? InMonth(RecurrenceDto r, int year, int month, int defaultDay) {
		var days = DateTime.DaysInMonth(year, month);

		// Day 31 in a 30-day month gives the 30th.
		if (r.Position is not { } position) return new DateTime(year, month, Math.Min(r.Day ?? defaultDay, days));
		// No item counts every day, so "last" alone means the month's last day.
		var all = Enumerable.Range(1, days).Select(d => new DateTime(year, month, d)).Where(d => ItemMatches(r.Item ?? "day", d)).ToList();
		if (all.Count == 0) return null;
		// Positions 1 to 4 pick that match, and the month is skipped if there are fewer. 5 or more
		// picks the last match.
		return position < 5 ? position - 1 >= all.Count ? null : all[position - 1] : all[^1];
	}

	/// <summary>Whether the day is of the item: any day, a weekday, a weekend day or the named day of the week.</summary>
	private static bool ItemMatches(string item, DateTime d) => item.ToLowerInvariant() switch {
		"day" => true,
		"weekday" => d.DayOfWeek is not (DayOfWeek.Sunday or DayOfWeek.Saturday),
		"weekend" => d.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday,
		_ => DayIndex(item.ToLowerInvariant()) == (int)d.DayOfWeek
	};

	/// <summary>The day of the week named, zero to six from Sunday, or -1.</summary>
	public static int DayIndex(string day) => Array.FindIndex(DayNames, n => day.StartsWith(n, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// The first added exception that falls on the same day as one kept or added before it, with that one and
	/// the day; null if there's none.
	/// </summary>
	public static (CalendarExceptionDto, CalendarExceptionDto, DateTime)? FirstClash(IEnumerable<CalendarExceptionDto> kept, IReadOnlyList<CalendarExceptionDto> added) {
		// Kept ones are copied, so adding to the list never changes the caller's sequence.
		var all = kept.ToList();
		foreach (var a in added) {
			foreach (var o in all) {
				// A block and a non-block may share days, and CutAround separates them.
				if (OnTopOfBlock(a, o)) continue;
				if (SharedDay(a, o) is { } day) return (a, o, day);
			}
			// Added only after its checks, so an exception is never compared with itself. Later
			// ones are checked against it.
			all.Add(a);
		}
		return null;
	}

	/// <summary>Whether one of the two is a block and the other isn't, in which case they may share days.</summary>
	public static bool OnTopOfBlock(CalendarExceptionDto a, CalendarExceptionDto b) => (a.Block != null) != (b.Block != null);

	/// <summary>
	/// A finite daily block split into runs around the days the other, unblocked exceptions fall on; the block
	/// itself when there's nothing to cut.
	/// </summary>
	public static IReadOnlyList<CalendarExceptionDto> CutAround(CalendarExceptionDto member, IEnumerable<CalendarExceptionDto> others) {
		// Only finite daily blocks are split. Anything else comes back unchanged.
		if (member.Block == null || member.Recurrence is not { Kind: "daily" } r || member.Continuous == true) return [member];
		var own = new HashSet<DateTime>();
		// Only unblocked ones whose range meets the block's are expanded.
		foreach (var o in others.Where(o => o.Block == null && Until(o) >= member.Start.Date && o.Start.Date <= Until(member)))
			foreach (var day in Days(o))
				own.Add(day);
		var days = Days(member).ToList();
		if (!days.Any(own.Contains)) return [member];
		var runs = new List<List<DateTime>>();
		foreach (var day in days) {
			if (own.Contains(day)) {
				// A cut day closes the current run. Leading or repeated cut days open no empty
				// runs.
				if (runs.Count > 0 && runs[^1].Count > 0) runs.Add([]);
				continue;
			}
			if (runs.Count == 0) runs.Add([]);
			runs[^1].Add(day);
		}
		// With a block Mon–Fri and another exception on Wed, the result is "X" Mon–Tue and "X (2)"
		// Thu–Fri. The count is cleared because each run's finish already bounds it.
		return runs.Where(x => x.Count > 0)
			.Select((x, i) => member with {
				Name = i == 0 ? member.Name : $"{member.Name} ({i + 1})"
				, Start = x[0], Finish = x[^1], Recurrence = r with { Occurrences = null }
			})
			.ToList();
	}

	/// <summary>The message for a clash found by <see cref="FirstClash"/>.</summary>
	public static string ClashText((CalendarExceptionDto, CalendarExceptionDto, DateTime) c)
		=> $"\"{c.Item1.Name}\" falls on {c.Item3:d MMM yyyy}, the same day as \"{c.Item2.Name}\", and a calendar can only have one exception per day.";

	/// <summary>The first day both exceptions fall on, or null.</summary>
	private static DateTime? SharedDay(CalendarExceptionDto a, CalendarExceptionDto b) {
		// Disjoint ranges are rejected before any days are expanded.
		if (Until(a) < b.Start.Date || Until(b) < a.Start.Date) return null;
		var ours = Days(a).ToHashSet();
		// Days(b) is ascending, so the first match is the earliest shared day.
		foreach (var day in Days(b)) if (ours.Contains(day)) return day;
		return null;
	}

	/// <summary>Whether the two have the same name, ignoring case, and the same start and finish dates.</summary>
	public static bool Same(CalendarExceptionDto a, CalendarExceptionDto b)
		=> a.Name.Equals(b.Name, StringComparison.OrdinalIgnoreCase) && a.Start.Date == b.Start.Date && a.Finish.Date == b.Finish.Date;

	/// <summary>The summary line: its name, its range, its pattern, its block and its shifts.</summary>
	public static string Text(CalendarExceptionDto e) {
		var r = e.Recurrence;
		// A continuous rule is shown with an open end, as "start..".
		var parts = new List<string> { e.Name, e.Continuous == true && e.Recurrence != null ? D(e.Start) + ".." : D(e.Start) + ".." + D(e.Finish) };
		if (r != null)
			parts.Add(PatternText(r));
		if (e.Block is { Length: > 0 } b)
			parts.Add("{" + b + "}");
		if (e.Working && e.Shifts is { Count: > 0 } s)
			parts.Add(string.Join(" ", s));
		// Empty parts are dropped, such as a monthly pattern with neither day nor position.
		return string.Join(" ", parts.Where(p => p.Length > 0));
	}

	/// <summary>The text form of a pattern, as <see cref="Parse"/> reads it.</summary>
	public static string PatternText(RecurrenceDto r) {
		var parts = new List<string> { r.Kind };
		if (r.Every > 1)
			parts.Add($"every {r.Every}");
		switch (r.Kind) {
			case "weekly" when r.Days is { Count: > 0 } days:
				parts.Add(string.Join(",", days.Select(d => d.ToLowerInvariant())));
				break;

			case "monthly":
				// Positions are clamped to 1–5 for naming, so 5 and above read as "last".
				parts.Add(r.Position is { } p ? Positions[Math.Clamp(p, 1, 5) - 1] + " " + (r.Item ?? "day").ToLowerInvariant() : r.Day is { } d ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
				break;

			case "yearly":
				var month = r.Month is >= 1 and <= 12 ? MonthNames[r.Month.Value - 1] : "";
				parts.Add(r.Position is { } pos ? $"{Positions[Math.Clamp(pos, 1, 5) - 1]} {(r.Item ?? "day").ToLowerInvariant()} {month}" : r.Day is { } dom ? $"{dom} {month}" : "");
				break;
		}
		// Written as "x10", the form Parse reads as a count.
		if (r.Occurrences > 0) parts.Add($"x{r.Occurrences}");
		return string.Join(" ", parts.Where(p => p.Length > 0)).Trim();
	}

	/// <summary>Reads a pattern from its tokens; the start fills in what the pattern leaves out. An error message when it can't be read.</summary>
	public static (RecurrenceDto?, string?) Parse(IReadOnlyList<string> tokens, DateTime start) {
		if (tokens.Count == 0) return (null, "no pattern");
		var kind = tokens[0].ToLowerInvariant();
		if (kind is not ("daily" or "weekly" or "monthly" or "yearly")) return (null, $"'{tokens[0]}': daily, weekly, monthly or yearly");
		var r = new RecurrenceDto { Kind = kind };
		// Index i here is i + 1 in tokens, so error messages can show the original casing.
		var rest = tokens.Skip(1).Select(t => t.ToLowerInvariant()).ToList();
		for (var i = 0; i < rest.Count; i++) {
			var t = rest[i];
			// "every" takes the next token as its number. Without a valid one, "every" falls
			// through and is refused.
			if (t == "every" && i + 1 < rest.Count && int.TryParse(rest[i + 1], out var n) && n >= 1) { r = r with { Every = n }; i++; continue; }
			if (t.Length > 1 && t[0] == 'x' && int.TryParse(t[1..], out var times) && times >= 1) { r = r with { Occurrences = times }; continue; }
			// A position is taken only when an item follows it.
			if (PositionOf(t) is { } position && i + 1 < rest.Count && IsItem(rest[i + 1])) {
				if (kind is not ("monthly" or "yearly")) return (null, $"'{t} {rest[i + 1]}': a position is for monthly or yearly");
				r = r with { Position = position, Item = ItemName(rest[i + 1]) };
				i++;
				continue;
			}
			if (MonthOf(t) is { } month) {
				if (kind != "yearly") return (null, $"'{t}': a month is for yearly");
				r = r with { Month = month };
			} else if (int.TryParse(t, out var day) && day is >= 1 and <= 31) {
				if (kind is not ("monthly" or "yearly")) return (null, $"'{t}': a day of the month is for monthly or yearly");
				r = r with { Day = day };
			} else if (t.Split(',', StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } days && days.All(d => DayIndex(d) >= 0 && d.Length >= 2)) {
				if (kind != "weekly") return (null, $"'{t}': days of the week are for weekly (monthly / yearly take a position: last fri)");
				// Days add up across tokens. Duplicates are removed below.
				r = r with { Days = [.. r.Days ?? [], .. days.Select(d => DayNames[DayIndex(d)])] };
			} else return (null, $"'{tokens[i + 1]}' isn't a repeat; use forms such as yearly, weekly sat, monthly last fri, every 2 or x10.");
		}
		r = kind switch {
			// What the pattern leaves out comes from the start day.
			"weekly" when r.Days is not { Count: > 0 } => r with { Days = [DayNames[(int)start.DayOfWeek]] },
			"monthly" when r.Position is null && r.Day is null => r with { Day = start.Day },
			"yearly" => r with { Month = r.Month ?? start.Month, Position = r.Position, Day = r.Position is null ? r.Day ?? start.Day : null },
			_ => r
		};
		// Days are listed once each, in week order.
		if (r.Days is { Count: > 0 }) r = r with { Days = r.Days.Distinct().OrderBy(DayIndex).ToList() };
		return (r, null);
	}

	/// <summary>The last occurrence within two hundred years of the start, or the start if there's none.</summary>
	public static DateTime LastOccurrence(CalendarExceptionDto e) {
		// A non-continuous rule is given a finish 200 years out. The count and the cap still
		// apply.
		var times = e with { Finish = e.Start.AddYears(200) };
		var last = Days(times).LastOrDefault();
		// No occurrence gives the default date, and then the start is returned.
		return last == default ? e.Start : last;
	}

	/// <summary>Whether the token is a pattern kind, so a pattern starts there.</summary>
	public static bool IsPatternWord(string t) => t.ToLowerInvariant() is "daily" or "weekly" or "monthly" or "yearly";

	/// <summary>The position a word names, 1 to 4 or 5 for last; null if it names none.</summary>
	private static int? PositionOf(string t) => t switch {
		"first" or "1st" => 1, "2nd" or "second" => 2, "third" or "3rd" => 3, "fourth" or "4th" => 4, "last" => 5, _ => null
	};

	/// <summary>Whether the token is an item: day, weekday, weekend or a single day of the week.</summary>
	private static bool IsItem(string t) => t is "day" or "weekday" or "weekend" || DayIndex(t) >= 0 && t.Length >= 2 && !t.Contains(',');

	/// <summary>The item as it's stored: day, weekday and weekend as they are, a day of the week by its name.</summary>
	private static string ItemName(string t) => t is "day" or "weekday" or "weekend" ? t : DayNames[DayIndex(t)];

	/// <summary>The month a token names by its first three letters or more, 1 to 12; null if it names none.</summary>
	private static int? MonthOf(string t) {
		// Any token starting with the three-letter name matches, so "march" gives 3.
		var i = Array.FindIndex(MonthNames, m => t.StartsWith(m, StringComparison.Ordinal) && t.Length >= 3);
		return i < 0 ? null : i + 1;
	}

	/// <summary>A date as it is written in the text form.</summary>
	private static string D(DateTime d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
