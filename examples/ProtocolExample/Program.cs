// Example for Belnotro.Protocol: reads a schedule file (MS Project XML, Primavera P6 XER or P6 PMXML, told apart
// by content) into the library's model and prints its project, tasks, links, resources and calendars.
// Usage: ProtocolExample.exe FILE [--limit-tasks N]
using System.Globalization;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;
using Belnotro.Protocol.Mspdi;
using Belnotro.Protocol.P6;

if (args.Length is not (1 or 3) || args.Length == 3 && args[1] != "--limit-tasks")
{
	Console.Error.WriteLine("usage: ProtocolExample.exe FILE [--limit-tasks N]");
	return 2;
}
var inv = CultureInfo.InvariantCulture;
MspdiDocument doc;
string format;
try
{
	// An import ceiling only when asked for: the readers refuse a file over it with ImportLimitException.
	ImportLimits? limits = args.Length == 3
		? new ImportLimits(int.Parse(args[2], inv), 100_000, 10_000, 100_000, 1_000, 200_000_000)
		: null;
	var text = File.ReadAllText(args[0]);
	if (PmxmlReader.Looks(text))
	{
		format = "P6 PMXML";
		var file = PmxmlReader.Read(text, limits);
		Warn(file.Warnings);
		doc = P6ModelBuilder.Build(file.Rows, DateTime.Today);
	}
	else if (text.StartsWith("ERMHDR", StringComparison.Ordinal))
	{
		var file = XerReader.Read(text, limits);
		format = "P6 XER " + file.Version;
		Warn(file.Warnings);
		foreach (var p in P6ModelBuilder.Projects(file.Rows))
			Console.WriteLine($"P6 project {p.ProjIdKey} {p.ShortName}: {p.TaskCount} activities");
		doc = P6ModelBuilder.Build(file.Rows, DateTime.Today);
	}
	else
	{
		format = "MS Project XML";
		using var stream = File.OpenRead(args[0]);
		doc = MspdiReader.Read(stream, limits);
	}
}
catch (Exception ex) when (ex is ImportLimitException or InvalidOperationException or System.Xml.XmlException
	or IOException or UnauthorizedAccessException or FormatException or OverflowException)
{
	// A file over a limit, one missing or unreadable, a limit that is no whole number, or a file
	// that holds no schedule the readers know.
	Console.Error.WriteLine((ex is ImportLimitException ? "refused: " : "not read: ") + ex.Message);
	return 1;
}
Warn(doc.Warnings);

var p0 = doc.Project;
Console.WriteLine($"{format}: \"{p0.Name}\" {D(p0.ProjectStart)} .. {D(p0.ProjectFinish)}, calendar {p0.CalendarName ?? "-"}, {p0.TaskCount} tasks, {p0.ResourceCount} resources");

Console.WriteLine("Tasks:");
foreach (var t in doc.Tasks)
{
	var kind = t.Summary ? "summary" : t.Milestone ? "milestone" : $"{t.DurationMinutes / 60.0:0.##}h";
	var fields = t.Fields is { } fs ? " " + string.Join(" ", fs.Select(f => $"[{Field(f.Field)}={f.Text ?? f.Number?.ToString(inv) ?? D(f.Date)}]")) : "";
	Console.WriteLine($"  {new string(' ', 2 * ((t.OutlineLevel ?? 1) - 1))}{t.Uid} {t.Name} ({kind}) {D(t.Start)} .. {D(t.Finish)}{fields}");
}

var names = doc.Tasks.ToLookup(t => t.Uid, t => t.Name);
Console.WriteLine("Links:");
foreach (var l in doc.Links)
	Console.WriteLine($"  {names[l.PredUid].FirstOrDefault()} -> {names[l.SuccUid].FirstOrDefault()} {l.Type}" + (l.LagMinutes != 0 ? $" lag {l.LagMinutes}m" : ""));

Console.WriteLine("Resources:");
foreach (var r in doc.Resources)
{
	var on = doc.Assignments.Where(a => a.ResourceUid == r.Uid).Select(a => $"{a.TaskName} {a.UnitsPercent.ToString(inv)}%");
	Console.WriteLine($"  {r.Uid} {r.Name} ({r.Type}{(r.StandardRate is { } rate ? ", " + rate.Raw : "")}) on: {string.Join(", ", on)}");
}

Console.WriteLine("Calendars:");
foreach (var c in doc.Calendars)
{
	Console.WriteLine($"  {c.Name}: works {string.Join(" ", c.WorkingDays)}");
	foreach (var d in c.Days?.Where(d => d.Working) ?? [])
		Console.WriteLine($"    {d.Day} {string.Join(", ", d.Shifts)}");
	foreach (var e in c.Exceptions ?? [])
		Console.WriteLine($"    exception {CalendarRecurrence.Text(e)}");
}
return 0;

string D(DateTime? d) => d?.ToString("yyyy-MM-dd HH:mm", inv) ?? "-";
string Field(string id) => doc.Fields.FirstOrDefault(f => f.Id == id)?.Name ?? id;
void Warn(IEnumerable<string> warnings)
{
	foreach (var w in warnings) Console.WriteLine("warning: " + w);
}
