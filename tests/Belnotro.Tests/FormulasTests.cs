/*
 * Checks the scheduling arithmetic in Belnotro.Formulas with worked numbers. Units turns amounts
 * and unit words into minutes, then back into duration and lag text. Progress derives percents and
 * done or remaining minutes, and Work trades work, units and duration. Standings and
 * EarnedValueFigures grade cost, schedule and progress. Several cases feed one helper's output
 * into the next, such as DayMinutes into WeekMinutes or CostVariance into Cost. The theories pin
 * the edges: fallbacks for missing or non-positive inputs, clamps at range ends, and null where a
 * ratio has no denominator.
 */
using Belnotro.Formulas;
using Xunit;

namespace Belnotro.Tests;

public class FormulasTests
{
    // Units and duration/lag text

    [Fact]
    public void Units_turn_an_amount_into_minutes_and_text()
    {
        // With nothing configured, the day falls back to 480 minutes and the week to five such
        // days, 2400.
        int day = Units.DayMinutes(null), week = Units.WeekMinutes(null, day);
        // 1.5 working days at 480 minutes a day is 720 minutes; the week argument plays no part
        // for the "d" unit.
        int minutes = Units.Minutes(1.5, "d", false, day, week);
        Assert.Equal((480, 2400, 720), (day, week, minutes));
        // 720 minutes is not a whole number of 480-minute days but is a whole 12 hours, so the
        // text drops to hours, while Days still reports the fractional 1.5.
        Assert.Equal("12h", Units.DurationText(minutes, false, day));
        Assert.Equal(1.5, Units.Days(minutes, day));
    }

    /// <summary>
    /// Null, zero or negative per-day and per-week values fall back, and the week default follows
    /// the day actually in force, so a 450-minute day gives a 2250-minute week.
    /// </summary>
    [Theory]
    [InlineData(null, null, 480, 2400)]
    [InlineData(0, -1, 480, 2400)]
    [InlineData(450, null, 450, 2250)]
    [InlineData(450, 2000, 450, 2000)]
    public void Day_and_week_fall_back_when_not_positive(int? perDay, int? perWeek, int day, int week)
    {
        Assert.Equal(day, Units.DayMinutes(perDay));
        Assert.Equal(week, Units.WeekMinutes(perWeek, Units.DayMinutes(perDay)));
    }

    /// <summary>
    /// Unit words are trimmed and matched regardless of case, so " M " means minutes. "d" uses the
    /// working day passed in (450), but elapsed units use 1440 a day and 10080 a week. "mo" and an
    /// empty unit both give the last argument, 2000.
    /// </summary>
    [Theory]
    [InlineData("min", false, 1)]
    [InlineData(" M ", false, 1)]
    [InlineData("hours", false, 60)]
    [InlineData("d", false, 450)]
    [InlineData("days", true, 1440)]
    [InlineData("mo", false, 2000)]
    [InlineData("", false, 2000)]
    [InlineData("w", true, 10080)]
    public void Unit_words_map_to_minutes(string unit, bool elapsed, int expected)
        => Assert.Equal(expected, Units.UnitMinutes(unit, elapsed, 450, 2000));

    /// <summary>
    /// Whole days win over whole hours, which win over minutes, and zero reads as "0d". Elapsed
    /// text marks the unit with "e" and uses 1440-minute days, so 480 elapsed minutes is "8eh"
    /// rather than a day.
    /// </summary>
    [Theory]
    [InlineData(0, false, "0d")]
    [InlineData(540, false, "9h")]
    [InlineData(50, false, "50min")]
    [InlineData(1440, true, "1ed")]
    [InlineData(480, true, "8eh")]
    public void Duration_text_picks_days_then_hours_then_minutes(int minutes, bool elapsed, string expected)
        => Assert.Equal(expected, Units.DurationText(minutes, elapsed, 480));

    /// <summary>
    /// A non-null percent decides the text even when minutes are set, and a stored 0.0 blanks it
    /// just as a zero minute lag does. Otherwise positive lags carry an explicit "+", so 960
    /// minutes at 480 a day reads "+2d".
    /// </summary>
    [Theory]
    [InlineData(0, null, "")]
    [InlineData(-540, null, "-9h")]
    [InlineData(960, null, "+2d")]
    [InlineData(120, 0.0, "")]
    [InlineData(120, -12.5, "-12.5%")]
    [InlineData(0, 25.0, "+25%")]
    public void Lag_text_prefers_a_stored_percent(int lag, double? percent, string expected)
        => Assert.Equal(expected, Units.LagText(lag, false, percent, 480));

    // Progress

    [Fact]
    public void Progress_reads_percent_done_and_due()
    {
        // PercentOf(240, 240) is done over done plus left, 50, and PercentDue(300, 480) is 62.5,
        // rounded to 63. With only 25 percent stored, Remaining and Done split 480 into 360 left
        // and 120 done.
        Assert.Equal(50, Progress.PercentOf(240, 240));
        Assert.Equal(63, Progress.PercentDue(300, 480));
        Assert.Equal(240, Progress.DoneMinutes(480, 50));
        Assert.Equal(360, Progress.Remaining(480, null, null, 25));
        Assert.Equal(120, Progress.Done(480, null, null, 25));
    }

    /// <summary>
    /// Nothing done and nothing left counts as complete (100). Otherwise the result stays off both
    /// ends, so 1 of 1000 minutes shows 1 and 995 of 1000 shows 99, not 100.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 100)]
    [InlineData(0, 240, 0)]
    [InlineData(1, 999, 1)]
    [InlineData(995, 5, 99)]
    public void Percent_of_holds_the_ends_for_none_and_all(int done, int left, int expected)
        => Assert.Equal(expected, Progress.PercentOf(done, left));

    /// <summary>
    /// Planned time past the task length is capped at 99 (600 of 480 would be 125), and a zero
    /// length gives 0 rather than dividing by zero.
    /// </summary>
    [Theory]
    [InlineData(600, 480, 99)]
    [InlineData(10, 0, 0)]
    public void Percent_due_is_below_100_and_zero_without_length(int planned, int length, int expected)
        => Assert.Equal(expected, Progress.PercentDue(planned, length));

    /// <summary>
    /// Done minutes are held between 1 and length minus 1, so 100 percent of 480 gives 479, 0
    /// percent gives 1, and even a zero length gives 1.
    /// </summary>
    [Theory]
    [InlineData(480, 100, 479)]
    [InlineData(480, 0, 1)]
    [InlineData(0, 50, 1)]
    public void Done_minutes_are_never_none_or_all(int length, int percent, int expected)
        => Assert.Equal(expected, Progress.DoneMinutes(length, percent));

    /// <summary>
    /// A stored remaining value wins for Remaining, and Done then takes the actual if given, else
    /// length minus remaining (480 − 100 = 380). With only an actual, remaining is held at zero
    /// while done keeps the full 600. A percent of 150 gives 0 left and 480 done, and with nothing
    /// stored the whole 480 remains.
    /// </summary>
    [Theory]
    [InlineData(100, 400, null, 100, 400)]
    [InlineData(null, 400, null, 80, 400)]
    [InlineData(100, null, null, 100, 380)]
    [InlineData(null, 600, null, 0, 600)]
    [InlineData(null, null, 150, 0, 480)]
    [InlineData(null, null, null, 480, 0)]
    public void Remaining_and_done_follow_their_precedence(int? remaining, int? actual, int? percent, int left, int done)
    {
        Assert.Equal(left, Progress.Remaining(480, remaining, actual, percent));
        Assert.Equal(done, Progress.Done(480, remaining, actual, percent));
    }

    // Work

    [Fact]
    public void Work_and_duration_are_inverses()
    {
        // At 50 percent units, 480 minutes of work takes 960 minutes of duration, and back again.
        // UnitsFor(100, 300) gives 33.3333, rounded to four places, and CompleteShare(2, 6) is 2
        // of 2 + 6, 0.25.
        Assert.Equal(960, Work.DurationFor(480, 50));
        Assert.Equal(480, Work.WorkFor(960, 50));
        Assert.Equal(33.3333, Work.UnitsFor(100, 300));
        Assert.Equal(0.25, Work.CompleteShare(2, 6));
    }

    [Fact]
    public void Work_edges_give_zero_null_or_a_clamped_share()
    {
        // Zero units yield a zero duration instead of a division error, and units over a zero
        // duration or a share of nothing are null. 10 done against −2 left (10 of 8, 1.25) is
        // clamped to 1.
        Assert.Equal(0, Work.DurationFor(480, 0));
        Assert.Null(Work.UnitsFor(100, 0));
        Assert.Null(Work.CompleteShare(0, 0));
        Assert.Equal(1, Work.CompleteShare(10, -2));
    }

    // Health and standings

    [Fact]
    public void Health_thresholds_use_the_callers_day()
    {
        // Both thresholds are 44 of the given days: 44 × 480 = 21120 and 44 × 450 = 19800.
        Assert.Equal(21120, Health.HighFloatMinutes(Units.DefaultMinutesPerDay));
        Assert.Equal(19800, Health.HighDurationMinutes(450));
    }

    [Fact]
    public void Standings_judge_an_overrun_project()
    {
        // These are the figures traced in the earned-value test below. Eac 1250 on a 1000 budget,
        // Vac −250, Cv −100, Cpi 0.8 on Ac 500 and Tcpi 1.2 all land on the unfavourable side.
        var ev = new EarnedValueFigures(1000, 500, 400, 500, 1100);
        Assert.Equal(Standings.Over, Standings.Cost(Standings.CostVariance(ev.Eac, ev.Bac), ev.Bac));
        Assert.Equal(Standings.Over, Standings.AtCompletion(ev.Vac, ev.Bac));
        Assert.Equal(Standings.Bad, Standings.TcpiTone(ev.Tcpi));
        Assert.Equal(Standings.Bad, Standings.Variance(ev.Cv, ev.Bac));
        Assert.Equal(Standings.Bad, Standings.IndexTone(ev.Cpi, ev.Ac, ev.Bac));
        // A finish slip of 2 is past the half-day line, and ProgressGap(40, 63) is −23 points,
        // well behind.
        Assert.Equal(Standings.Late, Standings.Finish(2));
        Assert.Equal(Standings.Behind, Standings.Progress(Standings.ProgressGap(40, 63)));
    }

    /// <summary>
    /// The asserted bounds put materiality at 5 on a 1000 budget and at 1 on a zero budget,
    /// inclusive either way. A null variance gives None, and a negative one past the line is Under.
    /// </summary>
    [Theory]
    [InlineData(null, 1000, Standings.None)]
    [InlineData(4.99, 1000, Standings.On)]
    [InlineData(5.0, 1000, Standings.Over)]
    [InlineData(-5.0, 1000, Standings.Under)]
    [InlineData(0.5, 0, Standings.On)]
    [InlineData(1.0, 0, Standings.Over)]
    public void Cost_is_judged_past_the_materiality(double? variance, double budget, string expected)
        => Assert.Equal(expected, Standings.Cost(variance, budget));

    [Fact]
    public void Cost_variance_and_variance_tone_edges()
    {
        // Without a budget there is no cost variance, and a positive at-completion variance (50)
        // reads as Under. A variance of 10 on 1000 is Good, while 1 on 1000 is too small to earn a
        // tone.
        Assert.Null(Standings.CostVariance(1100, null));
        Assert.Equal(Standings.Under, Standings.AtCompletion(50, 1000));
        Assert.Equal(Standings.Good, Standings.Variance(10, 1000));
        Assert.Equal(Standings.None, Standings.Variance(1, 1000));
    }

    /// <summary>
    /// Bounds are inclusive: 1.02 is still Good and 1.10 still Near, and only above 1.10 does the
    /// tone turn Bad.
    /// </summary>
    [Theory]
    [InlineData(null, Standings.None)]
    [InlineData(1.02, Standings.Good)]
    [InlineData(1.10, Standings.Near)]
    [InlineData(1.11, Standings.Bad)]
    public void Tcpi_tone_bounds_are_inclusive(double? tcpi, string expected)
        => Assert.Equal(expected, Standings.TcpiTone(tcpi));

    /// <summary>
    /// Half a day either way already counts as Late or Early, while 0.49 stays On.
    /// </summary>
    [Theory]
    [InlineData(null, Standings.None)]
    [InlineData(0.5, Standings.Late)]
    [InlineData(-0.5, Standings.Early)]
    [InlineData(0.49, Standings.On)]
    public void Finish_is_judged_at_half_a_day(double? slip, string expected)
        => Assert.Equal(expected, Standings.Finish(slip));

    /// <summary>
    /// The gap is rounded to one decimal first, so 0.46 becomes 0.5 and counts as Ahead. −0.5 is
    /// Behind and 0.4 stays InStep.
    /// </summary>
    [Theory]
    [InlineData(50.46, 50, Standings.Ahead)]
    [InlineData(50, 50.5, Standings.Behind)]
    [InlineData(50.4, 50, Standings.InStep)]
    public void Progress_gap_is_rounded_before_it_is_judged(double complete, double planned, string expected)
        => Assert.Equal(expected, Standings.Progress(Standings.ProgressGap(complete, planned)));

    /// <summary>
    /// No tone is given until the second figure reaches 2 percent of the budget (20 of 1000; 19
    /// gives None). Past that, 0.98 is Good, 0.9 Near and 0.89 Bad, and a zero budget passes the 2
    /// percent test at once.
    /// </summary>
    [Theory]
    [InlineData(null, 100, 1000, Standings.None)]
    [InlineData(1.0, 19, 1000, Standings.None)]
    [InlineData(0.98, 20, 1000, Standings.Good)]
    [InlineData(0.9, 20, 1000, Standings.Near)]
    [InlineData(0.89, 20, 1000, Standings.Bad)]
    [InlineData(0.5, 0, 0, Standings.Bad)]
    public void Index_tone_waits_for_two_percent_of_the_budget(double? index, double under, double bac, string expected)
        => Assert.Equal(expected, Standings.IndexTone(index, under, bac));

    // Earned-value figures

    [Fact]
    public void Earned_value_figures_and_indices()
    {
        // From budget 1000, figures 500 and 400, Ac 500 and 1100, the asserted values trace as
        // follows. Cv = 400 − 500 and Sv = 400 − 500 are both −100, giving −100/400 = −25 and
        // −100/500 = −20 percent. Cpi = Spi = 0.8 and Eac = 1000/0.8 = 1250, while the plan-rate
        // estimate is 500 + 600 = 1100 and the composite 500 + 600/0.64 = 1437.5. Etc is 750, Vac
        // −250, Tcpi 600/500 = 1.2 and to-EAC 600/750 = 0.8.
        var ev = new EarnedValueFigures(1000, 500, 400, 500, 1100);
        Assert.Equal((-100, -100, -25, -20), (ev.Cv, ev.Sv, ev.CvPercent, ev.SvPercent));
        Assert.Equal((0.8, 0.8), (ev.Cpi, ev.Spi));
        Assert.Equal((1250, 1100), (ev.Eac, ev.EacAtPlan));
        Assert.Equal(1437.5, ev.EacComposite, 10);
        Assert.Equal((750, -250), (ev.Etc, ev.Vac));
        Assert.Equal(1.2, ev.Tcpi!.Value, 10);
        Assert.Equal(0.8, ev.TcpiToEac!.Value, 10);
    }

    [Fact]
    public void Zero_figures_give_no_indices_and_the_plan_estimate()
    {
        // With no work measured every ratio is null, and both Eac and the composite fall back to
        // the 1000 budget.
        var ev = new EarnedValueFigures(1000, 0, 0, 0, 0);
        Assert.Equal((null, null, null, null), (ev.CvPercent, ev.SvPercent, ev.Cpi, ev.Spi));
        Assert.Equal((1000, 1000), (ev.Eac, ev.EacComposite));
        // A third figure of 1200, past the 1000 budget, gives a plan-rate estimate of 0 rather
        // than a negative one. Ac equal to the budget leaves nothing to spend, so Tcpi is null.
        Assert.Equal(0.0, new EarnedValueFigures(1000, 0, 1200, 0, 0).EacAtPlan);
        Assert.Null(new EarnedValueFigures(1000, 500, 400, 1000, 0).Tcpi);
    }

    [Fact]
    public void Without_a_baseline_the_forecast_stands()
    {
        // NoBaseline makes the fifth figure, 1100, stand for every estimate and leaves every index
        // null.
        var ev = new EarnedValueFigures(1000, 500, 400, 500, 1100, NoBaseline: true);
        Assert.Equal((1100, 1100, 1100), (ev.Eac, ev.EacAtPlan, ev.EacComposite));
        Assert.Equal((null, null, null, null), (ev.Cpi, ev.Spi, ev.Tcpi, ev.TcpiToEac));
    }

    [Fact]
    public void Adding_figures_skips_outside_rows_and_spreads_no_baseline()
    {
        // An Outside row acts as zero in a sum from either side, and two Outside rows stay
        // Outside. Otherwise figures add field by field, and NoBaseline carries over if either
        // side has it.
        var a = new EarnedValueFigures(1000, 500, 400, 500, 1100);
        var outside = new EarnedValueFigures(9, 9, 9, 9, 9, Outside: true);
        Assert.Equal(a, a + outside);
        Assert.Equal(a, outside + a);
        Assert.True((outside + outside).Outside);
        var sum = a + new EarnedValueFigures(100, 50, 40, 50, 110, NoBaseline: true);
        Assert.Equal(new EarnedValueFigures(1100, 550, 440, 550, 1210, NoBaseline: true), sum);
    }
}
