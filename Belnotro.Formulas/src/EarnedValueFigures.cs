namespace Belnotro.Formulas;

/// <summary>
/// The one earned-value set. A project, a task, a selection and a bucket all reduce to the
/// same shape: what it was budgeted at completion (<see cref="Bac"/>), what was planned to be spent
/// (<see cref="Pv"/>), what that work was worth (<see cref="Ev"/>) and what it really cost
/// (<see cref="Ac"/>).
///
/// <para>
/// The <em>ratios</em> — variance, CPI, SPI, EAC, TCPI — are the part every caller used to
/// repeat, together with its zero guard. They live here so a figure is computed once.
/// </para>
///
/// <para>
/// <see cref="Outside"/> marks a row that contributes nothing — the separator that closes a
/// division or a phase — so an addition can skip it without each caller special-casing one.
/// </para>
/// </summary>
public readonly record struct EarnedValueFigures(
	double Bac,
	double Pv,
	double Ev,
	double Ac,
	double Forecast,
	bool NoBaseline = false,
	bool Outside = false)
{
	/// <summary>Cost variance: what the work was worth less what it cost.</summary>
	public double Cv => Ev - Ac;

	/// <summary>Schedule variance: what was earned less what was planned. Positive is ahead.</summary>
	public double Sv => Ev - Pv;

	/// <summary>Cost variance as a fraction of the earning.</summary>
	public double? CvPercent => Ev == 0 ? null : 100 * Cv / Ev;

	/// <summary>Schedule variance as a fraction of the plan.</summary>
	public double? SvPercent => Pv == 0 ? null : 100 * Sv / Pv;

	/// <summary>Cost performance index: work earned per unit spent.</summary>
	public double? Cpi => NoBaseline || Ac <= 0 ? null : Ev / Ac;

	/// <summary>Schedule performance index: work earned per unit planned.</summary>
	public double? Spi => NoBaseline || Pv <= 0 ? null : Ev / Pv;

	/// <summary>
	/// Estimate at completion at the current cost efficiency. Without a baseline there is
	/// no plan to hold the work against, so the programme's own forecast stands.
	/// </summary>
	public double Eac
	{
		get
		{
			// Checked first, so a figure without a baseline keeps its forecast even where a cost
			// index could be formed.
			if (NoBaseline)
				return Forecast;

			// With Bac 1000, Ev 400, Ac 500, Cpi is 0.8 and the estimate is 500 + 600 / 0.8 =
			// 1250. Where Cpi is null, zero or negative, the remaining budget is added as planned,
			// floored at zero, so there is no division by zero or by a negative index.
			return Cpi is > 0 ? Ac + (Bac - Ev) / Cpi.Value : Ac + Math.Max(Bac - Ev, 0);
		}
	}

	/// <summary>
	/// What finishing would cost with the remaining work run as planned. Nothing is added back
	/// for work earned beyond the budget.
	/// </summary>
	public double EacAtPlan => NoBaseline ? Forecast : Ac + Math.Max(Bac - Ev, 0);

	/// <summary>
	/// The remaining work run at this cost efficiency <em>and</em> at this schedule efficiency;
	/// where either index is missing, the plain estimate.
	/// </summary>
	public double EacComposite =>
		NoBaseline ? Forecast : Cpi is > 0 && Spi is > 0 ? Ac + (Bac - Ev) / (Cpi.Value * Spi.Value) : Eac;

	/// <summary>Work the project still has to pay for, at the estimate.</summary>
	public double Etc => Eac - Ac;

	/// <summary>Variance at completion: the budget less the estimate.</summary>
	public double Vac => Bac - Eac;

	/// <summary>
	/// The efficiency the remaining work must hold to land on <see cref="Bac"/>.
	/// <see langword="null"/> when the budget is already spent, or when there was no baseline.
	/// </summary>
	public double? Tcpi => NoBaseline || Bac - Ac <= 0 ? null : (Bac - Ev) / (Bac - Ac);

	/// <summary>The efficiency the remaining work must hold to land on the estimate.</summary>
	public double? TcpiToEac => NoBaseline || Eac - Ac <= 0 ? null : (Bac - Ev) / (Eac - Ac);

	/// <summary>
	/// Two figures side by side are one larger figure. A figure outside contributes nothing,
	/// and the other is returned as it is.
	/// </summary>
	public static EarnedValueFigures operator +(EarnedValueFigures a, EarnedValueFigures b)
	{
		// b is checked first, so two outside figures return a, which is still outside.
		if (b.Outside)
			return a;
		if (a.Outside)
			return b;

		// The sum is never outside. One figure without a baseline makes the whole sum
		// baseline-less, so its indices are null and its estimates fall back to the summed
		// forecast.
		return new EarnedValueFigures(
			a.Bac + b.Bac,
			a.Pv + b.Pv,
			a.Ev + b.Ev,
			a.Ac + b.Ac,
			a.Forecast + b.Forecast,
			NoBaseline: a.NoBaseline || b.NoBaseline);
	}
}
