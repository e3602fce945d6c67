namespace Belnotro.Formulas;

/// <summary>
/// Whether a figure stands where it should: on and under, early, *ahead* or *behind*, good,
/// near or bad. Each judgement is its own threshold, kept <em>at that threshold</em> rather
/// than gathered into one notion of <em>material</em> — so a project, a division, a task and
/// a selection answer one question with one rule and cannot disagree about which tone they owe.
/// </summary>
public static class Standings
{
	// What a tone is called. Colors are the caller's look; a word is the renderer's.
	public const string Over = "over";

	public const string Under = "under";
	public const string On = "on";
	/// <summary>
	/// None means there is no figure to judge. On means it was judged and fell inside the
	/// tolerance.
	/// </summary>
	public const string None = "none";

	public const string Late = "late";
	public const string Early = "early";

	public const string Ahead = "ahead";
	public const string Behind = "behind";
	public const string InStep = "in step";

	public const string Good = "good";
	public const string Near = "near";
	public const string Bad = "bad";

	/// <summary>OVER and UNDER are called once the figure is clear of rounding.</summary>
	public const double CostMaterialShare = 0.005;

	/// <summary>
	/// With no budget to measure against — a milestone, a summary — 0.5% of nothing is nothing,
	/// and every cost would read as over. Below one unit is rounding; anything past it is not.
	/// </summary>
	public const double CostMaterialFloor = 1;

	/// <summary>
	/// Half a day: inside it a slip is just arithmetic, outside it the finish is early, or late.
	/// </summary>
	public const double FinishToleranceDays = 0.5;

	/// <summary>
	/// Half a percentage point: a progress gap inside it is in step.
	/// </summary>
	public const double ProgressTolerancePoints = 0.5;

	/// <summary>
	/// 2% of the budget: below it, an index is not judged — a ratio over a sliver of the budget
	/// tells you nothing about how the budget was spent.
	/// </summary>
	public const double IndexSettleShare = 0.02;

	/// <summary>Within 2% of plan is good.</summary>
	public const double GoodIndex = 0.98;

	/// <summary>Below 90% is off the plan.</summary>
	public const double NearIndex = 0.9;

	/// <summary>
	/// The bar on the remaining work: a TCPI up to 1.02 holds the budget.
	/// </summary>
	public const double TcpiHolds = 1.02;

	/// <summary>Past 1.10 the budget is out of reach.</summary>
	public const double TcpiOutOfReach = 1.10;

	/// <summary>
	/// The variance a list table shows beside those rules: the estimate against the money it
	/// was asked for.
	/// </summary>
	/// <param name="atCompletion">The estimate at completion.</param>
	/// <param name="baselineBudget">Null where there is no baseline to compare against.</param>
	public static double? CostVariance(double atCompletion, double? baselineBudget)
	{
		// A missing baseline gives a null variance, which Cost reads as None.
		return baselineBudget is not { } budget ? null : atCompletion - budget;
	}

	/// <summary>Within this the reading is rounding, and is printed clean of it.</summary>
	public static double CostMateriality(double budget)
	{
		// A budget of 1000 gives a threshold of 5. A zero budget gives the floor of 1.
		return Math.Max(CostMaterialFloor, Math.Abs(budget) * CostMaterialShare);
	}

	/// <summary>OVER, UNDER, or clean — the rule the cards, the grid and a query all read by.</summary>
	public static string Cost(double? variance, double budget)
	{
		// Positive is over, matching CostVariance's estimate-minus-budget. A variance exactly at
		// the threshold is called over or under.
		return variance is not { } v ? None : Math.Abs(v) < CostMateriality(budget) ? On : v > 0 ? Over : Under;
	}

	/// <summary>
	/// Cost at completion <em>as an overrun</em>: negate VAC, since a positive VAC is
	/// UNDER budget. OVER/UNDER names the direction away from plan.
	/// </summary>
	public static string AtCompletion(double? vac, double bac)
	{
		// A VAC of -50 on a Bac of 1000 becomes +50, which is past the threshold of 5, so it reads
		// over.
		return Cost(vac is { } v ? -v : null, bac);
	}

	/// <summary>
	/// The TCPI bar, in one place — the figure every renderer asks a tone by: good up to
	/// <see cref="TcpiHolds"/>, near up to <see cref="TcpiOutOfReach"/>, bad past it.
	/// </summary>
	public static string TcpiTone(double? tcpi)
	{
		if (tcpi is not { } t)
			return None;

		// Both bounds are inclusive: 1.02 is good and 1.10 is near.
		return t <= TcpiHolds ? Good : t <= TcpiOutOfReach ? Near : Bad;
	}

	/// <summary>
	/// A variance judged by <see cref="Cost(double?,double)"/> with its sign turned: below the
	/// budget is bad, above it good, within rounding none.
	/// </summary>
	public static string Variance(double variance, double bac)
	{
		// A positive variance, as with CV or SV, is good. On maps to None here.
		return Cost(-variance, bac) switch
		{
			Over => Bad,
			Under => Good,
			_ => None,
		};
	}

	/// <summary>
	/// When a slip reads late or early — anything past the tolerance does, and a figure with no
	/// prediction has neither to check.
	/// </summary>
	public static string Finish(double? slipDays)
	{
		// Exactly half a day counts as late, and exactly minus half a day counts as early.
		return slipDays is not { } slip ? None : slip >= FinishToleranceDays ? Late : slip <= -FinishToleranceDays ? Early : On;
	}

	/// <summary>How far complete runs ahead of due — rounded to what a bar prints.</summary>
	public static double ProgressGap(double percentComplete, double percentPlanned)
	{
		// Rounded before Progress judges it, so a gap of 0.46 becomes 0.5 and reads ahead,
		// matching the printed bar.
		return Math.Round(percentComplete - percentPlanned, 1, MidpointRounding.AwayFromZero);
	}

	/// <summary>Where a task stands against what is due, and with it the bar's colour.</summary>
	public static string Progress(double gap)
	{
		return gap >= ProgressTolerancePoints ? Ahead : gap <= -ProgressTolerancePoints ? Behind : InStep;
	}

	/// <summary>
	/// An index judged good, near or bad — and not judged at all where there is no index, or
	/// where <paramref name="under"/> is below <see cref="IndexSettleShare"/> of the budget.
	/// </summary>
	public static string IndexTone(double? index, double under, double bac)
	{
		// A Bac of 1000 needs under ≥ 20 before the index is judged. A zero Bac judges any
		// non-negative under. The bounds 0.98 and 0.9 are inclusive.
		return index is not { } i || under < bac * IndexSettleShare ? None : i >= GoodIndex ? Good : i >= NearIndex ? Near : Bad;
	}
}
