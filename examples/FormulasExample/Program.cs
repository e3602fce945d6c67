// Example for Belnotro.Formulas: computes each group of figures from numbers on the command line.
// Usage: FormulasExample.exe [name=value ...]; names and their defaults are in the table below.
using System.Globalization;
using Belnotro.Formulas;

var inv = CultureInfo.InvariantCulture;
var a = new Dictionary<string, double>
{
	// Defaults: minutes unless named otherwise; money for the earned-value set.
	["day"] = 480, ["week"] = 0, ["amount"] = 1.5, ["lag"] = -540, ["lagpct"] = double.NaN,
	["done"] = 240, ["left"] = 240, ["planned"] = 300, ["length"] = 480, ["percent"] = 25,
	["work"] = 480, ["units"] = 50, ["duration"] = 960,
	["bac"] = 1000, ["pv"] = 500, ["ev"] = 400, ["ac"] = 500, ["forecast"] = 1100, ["slip"] = 0.5, ["complete"] = 40,
	// 1: the project has no baseline, so the estimates at completion are the forecast.
	["nobaseline"] = 0,
};
foreach (var arg in args)
{
	var kv = arg.Split('=');
	if (kv.Length != 2 || !a.ContainsKey(kv[0]) || !double.TryParse(kv[1], NumberStyles.Float, inv, out var v))
	{
		Console.Error.WriteLine($"bad argument '{arg}'; use name=value with one of: {string.Join(" ", a.Keys)}");
		return 1;
	}
	a[kv[0]] = v;
}
int I(string k) => (int)a[k];
string F(double? d) => d is { } x ? x.ToString("0.####", inv) : "null";

int day = Units.DayMinutes(I("day")), week = Units.WeekMinutes(I("week"), day);
int minutes = Units.Minutes(a["amount"], "d", false, day, week);
double? lagPct = double.IsNaN(a["lagpct"]) ? null : a["lagpct"];
Console.WriteLine($"units:     day={day} week={week} {F(a["amount"])}d={minutes}min text={Units.DurationText(minutes, false, day)} days={F(Units.Days(minutes, day))} lag='{Units.LagText(I("lag"), false, lagPct, day)}'");
Console.WriteLine($"progress:  percentOf={Progress.PercentOf(I("done"), I("left"))} percentDue={Progress.PercentDue(I("planned"), I("length"))} doneMinutes={Progress.DoneMinutes(I("length"), I("percent"))} remaining={Progress.Remaining(I("length"), null, null, I("percent"))} done={Progress.Done(I("length"), null, null, I("percent"))}");
Console.WriteLine($"work:      durationFor={Work.DurationFor(I("work"), a["units"])} workFor={Work.WorkFor(I("duration"), a["units"])} unitsFor={F(Work.UnitsFor(I("work"), I("duration")))} completeShare={F(Work.CompleteShare(a["done"] / 60, a["left"] / 60))}");
Console.WriteLine($"health:    highFloat={Health.HighFloatMinutes(day)} highDuration={Health.HighDurationMinutes(day)}");
var ev = new EarnedValueFigures(a["bac"], a["pv"], a["ev"], a["ac"], a["forecast"], NoBaseline: a["nobaseline"] != 0);
Console.WriteLine($"earned:    cv={F(ev.Cv)} sv={F(ev.Sv)} cv%={F(ev.CvPercent)} sv%={F(ev.SvPercent)} cpi={F(ev.Cpi)} spi={F(ev.Spi)} eac={F(ev.Eac)} eacAtPlan={F(ev.EacAtPlan)} eacComposite={F(ev.EacComposite)} etc={F(ev.Etc)} vac={F(ev.Vac)} tcpi={F(ev.Tcpi)} tcpiToEac={F(ev.TcpiToEac)}");
double gap = Standings.ProgressGap(a["complete"], Progress.PercentDue(I("planned"), I("length")));
Console.WriteLine($"standings: cost={Standings.Cost(Standings.CostVariance(ev.Eac, ev.Bac), ev.Bac)} atCompletion={Standings.AtCompletion(ev.Vac, ev.Bac)} tcpi={Standings.TcpiTone(ev.Tcpi)} cv={Standings.Variance(ev.Cv, ev.Bac)} sv={Standings.Variance(ev.Sv, ev.Bac)} cpi={Standings.IndexTone(ev.Cpi, ev.Ac, ev.Bac)} spi={Standings.IndexTone(ev.Spi, ev.Pv, ev.Bac)} finish={Standings.Finish(a["slip"])} progress={Standings.Progress(gap)} (gap {F(gap)})");
Console.WriteLine($"version:   {Formulas.Version}");
return 0;
