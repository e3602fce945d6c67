using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.P6;

/// <summary>
/// Parses P6's CLNDR_DATA calendar blob into a <see cref="CalendarDayDto"/> weekly pattern plus
/// <see cref="CalendarExceptionDto"/> list.
///
/// Format (observed):
///   (0||CalendarData()((0||DaysOfWeek()(
///        (0||1()((0||0(f|00:00|s|08:00)())(0||1(f|12:00|s|13:00)())))
///        (0||2()((0||0(f|00:00|s|24:00)())))
///      ))(0||Exceptions()(
///        (0||0(d|46627)((0||0(f|08:00|s|07:00)())))
///      ))))
///
/// Day index 1..7 maps Sunday..Saturday. A weekday with no shift nodes is non-working.
/// Each DOW block groups the weekday's shift list in child number order (0, 1, …), each shift written as
/// <c>f|finish|s|start</c>. Exceptions' <c>d|&lt;days-since-1899-12-30&gt;</c>
/// is a Delphi DateTime serial.
/// </summary>
public static class P6ClndrData
{
    /// <summary>
    /// Exception dates are whole-day serials from this epoch, so serial 0 is 1899-12-30 and serial
    /// 2 is 1900-01-01.
    /// </summary>
    private static readonly DateTime Epoch = new DateTime(1899, 12, 30);

    // 1..7 → Sunday..Saturday, P6's own DOW TYPE enum (sun=1 … sat=7).
    private static readonly string[] DayNames =
    {
        "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday",
    };

    public static (IReadOnlyList<CalendarDayDto> Week, IReadOnlyList<CalendarExceptionDto> Exceptions) Parse(string data)
    {
        var week = new List<CalendarDayDto>();
        var exceptions = new List<CalendarExceptionDto>();
        // Null or blank input yields two empty lists rather than an error.
        if (string.IsNullOrWhiteSpace(data)) return (week, exceptions);

        var root = Node.Parse(data);
        // The outermost node usually is CalendarData itself, so this search of its children misses
        // and root is used; a wrapper holding CalendarData as a child also works.
        var calendarData = root?.Find("CalendarData") ?? root;
        if (calendarData is null) return (week, exceptions);

        // DaysOfWeek → child node per weekday number, each holding one child node per shift
        // with (f)inish/(s)tart props, e.g. DaysOfWeek(3(0(f|00:00|s|08:00)())(1(f|12:00|s|13:00)())).
        var dowGroup = calendarData.Find("DaysOfWeek");
        foreach (var dow in dowGroup?.Children ?? new List<Node>())
        {
            // Non-numeric day numbers or ones outside 1..7 are dropped, which keeps the DayNames
            // lookup in range.
            if (!int.TryParse(dow.Name, out var dayNum) || dayNum < 1 || dayNum > 7) continue;
            var shifts = new List<string>();
            foreach (var s in dow.Children)
                if (Shift(s) is { } sh)
                    shifts.Add(sh);
            var working = shifts.Count > 0;
            // Days come out in blob order, and a weekday that appears twice yields two entries.
            week.Add(new CalendarDayDto { Day = DayNames[dayNum - 1], Working = working, Shifts = shifts });
        }

        var excGroup = calendarData.Find("Exceptions");
        foreach (var exc in excGroup?.Children ?? new List<Node>())
        {
            // An exception without a numeric d prop is skipped; a serial outside DateTime's range
            // makes AddDays throw.
            if (!exc.Props.TryGetValue("d", out var dStr) || !int.TryParse(dStr, out var serial)) continue;
            var date = Epoch.AddDays(serial);
            var shifts = new List<string>();
            foreach (var s in exc.Children)
                if (Shift(s) is { } sh)
                    shifts.Add(sh);
            exceptions.Add(new CalendarExceptionDto
            {
                Name = "",                       // P6 exceptions carry no distinguishing name
                Start = date,
                Finish = date,
                Working = shifts.Count > 0,      // an exception with shifts replaces the day's pattern
                Shifts = shifts.Count > 0 ? shifts : null,
            });
        }

        return (week, exceptions);
    }

    /// <summary>
    /// Emit the blob from a weekly pattern and exceptions. <paramref name="week"/> accepts any sequence of
    /// (day, shifts); <paramref name="exceptions"/> takes any sequence of (date, shifts) where shifts are
    /// "HH:mm-HH:mm" strings. Days whose name doesn't match a weekday (at least three letters) are skipped.
    /// </summary>
    public static string Write(IEnumerable<(string Day, IReadOnlyList<string> Shifts)> week,
                               IEnumerable<(DateTime Date, IReadOnlyList<string> Shifts)> exceptions)
    {
        var sb = new System.Text.StringBuilder("(0||CalendarData()((0||DaysOfWeek()(");
        foreach (var (day, shifts) in week)
        {
            // The three-letter minimum keeps prefixes like "T" or "S" from matching the first of
            // two days; a miss gives -1, so the +1 turns it into 0.
            var idx = Array.FindIndex(DayNames, d => d.StartsWith(day, StringComparison.OrdinalIgnoreCase)
                                                  && (day.Length >= 3)) + 1;
            if (idx <= 0) continue;
            sb.Append($"(0||{idx}()(");
            AppendShifts(sb, shifts);
            sb.Append("))");
        }
        sb.Append("))(0||Exceptions()(");
        int e = 0;
        foreach (var (date, shifts) in exceptions)
        {
            // Only the date part counts, so 1900-01-01 at any hour writes d|2.
            sb.Append($"(0||{e++}(d|{(int)(date.Date - Epoch).TotalDays})(");
            AppendShifts(sb, shifts);
            sb.Append("))");
        }
        sb.Append("))))");
        return sb.ToString();
    }

    /// <summary>Write a shift list as P6 child nodes: (0||0(f|finish|s|start)())(0||1(f|finish|s|start)())…</summary>
    private static void AppendShifts(System.Text.StringBuilder sb, IReadOnlyList<string> shifts)
    {
        int k = 0;
        foreach (var s in shifts)
        {
            // Surrounding spaces are trimmed, and a string with no '-' is dropped rather than
            // written as a half shift.
            var p = s.Split('-', 2, StringSplitOptions.TrimEntries);
            if (p.Length != 2) continue;
            // A 24:00 finish is stored as 00:00, so 00:00-24:00 is written as 00:00 to 00:00 and
            // Shift reads it back as the whole day.
            sb.Append($"(0||{k++}(f|{(p[1] == "24:00" ? "00:00" : p[1])}|s|{p[0]})())");
        }
    }

    // A shift node: (f|<finish>|s|<start>); 00:00 to 00:00 means the whole day.
    private static string? Shift(Node n)
    {
        // Both f and s must be present, or the node is not counted as a shift.
        if (!n.Props.TryGetValue("s", out var s) || !n.Props.TryGetValue("f", out var f) || s == null || f == null) return null;
        if (s == "00:00" && f == "00:00") return "00:00-24:00";
        return s + "-" + f;
    }

    private sealed class Node
    {
        public string Name = "";
        public Dictionary<string, string> Props { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<Node> Children { get; } = new();

        public Node? Find(string name) => Children.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        public static Node? Parse(string s)
        {
            int i = 0;
            return ParseNode(s, ref i);
        }

        private static Node? ParseNode(string s, ref int i)
        {
            while (i < s.Length && s[i] != '(') i++;
            if (i >= s.Length) return null;
            i++;                                     // consume '('
            var n = new Node();
            var nameStart = i;
            while (i < s.Length && s[i] != '(') i++;
            var name = s[nameStart..Math.Min(i, s.Length)];
            // Name may be "<counter>||<label>"; the label (second part) is the name we care about.
            var nameParts = name.Split("||", 2);
            // "0||DaysOfWeek" becomes "DaysOfWeek"; a name with no "||" is kept whole.
            n.Name = (nameParts.Length > 1 ? nameParts[1] : name).Trim();
            if (i >= s.Length) return n;
            i++;                                     // consume '('
            var propStart = i;
            var depth = 1;
            while (i < s.Length && depth > 0)
            {
                if (s[i] == '(') depth++; else if (s[i] == ')') depth--;
                i++;
            }
            // The block runs up to the matching ')' and leaves that paren out.
            var propBlock = s[propStart..Math.Max(propStart, i - 1)];
            // Props are "key|value|key|value" flattened across lines/pipes.
            var toks = propBlock.Split('|');
            // A trailing key with no value is ignored, and a repeated key keeps its last value.
            for (int t = 0; t + 1 < toks.Length; t += 2)
            {
                var key = toks[t].Trim();
                if (key.Length > 0) n.Props[key] = toks[t + 1].Trim();
            }
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i < s.Length && s[i] == '(')         // children group
            {
                i++;
                while (i < s.Length)
                {
                    while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                    // A ')' here closes the children group and is consumed.
                    if (i >= s.Length || s[i] == ')') { i++; break; }
                    var child = ParseNode(s, ref i);
                    if (child is null) break;
                    n.Children.Add(child);
                }
            }
            // Consume the rest of this node's closing paren(s).
            while (i < s.Length && s[i] != ')') i++;
            if (i < s.Length) i++;
            return n;
        }
    }
}
