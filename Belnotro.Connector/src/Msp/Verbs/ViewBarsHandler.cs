/*
 * Carries out one change to the Gantt chart's bars per request: create or edit a named bar style,
 * delete one, switch built-in bars on or off, or format chosen tasks' bars directly. Run enforces
 * that exactly one part is given and turns MS Project's alert dialogs off for the duration,
 * restoring the earlier setting in a finally block. It then hands the request to the matching
 * helper, each of which returns a one-line summary that is logged and returned. The Parse helpers
 * turn colour, shape and pattern text into interop values, or into Type.Missing so that argument
 * is passed as omitted. COM failures other than a lost server become "refused" errors, or per-task
 * warnings in TaskFormat.
 */
using System.Runtime.InteropServices;
using MSP = Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// view_bars — the Gantt chart's bars, scriptable. Exactly one job per call:
///   * style: create or edit a NAMED bar style — colour / shape / pattern /
///     row (1-4) / texts / what it shows for — via GanttBarStyleEdit
///     (GanttBarEditEx for an #RRGGBB colour).
///   * deleteStyle: remove a named bar style.
///   * toggles: the chart's built-in bars — baseline, slack, critical, late
///     and slippage.
///   * taskFormat: how given tasks' bars are drawn, with no style at all —
///     GanttBarFormat (GanttBarFormatEx for an #RRGGBB colour).
/// All are one-shot COM calls: each writes the bars and returns.
/// </summary>
internal sealed class ViewBarsHandler : VerbHandler<ViewBarsPayload, ViewBarsResult>
{
    /// <summary>
    /// Case-insensitive map from colour words to MS Project's palette enum; cyan, magenta, grey and
    /// automatic are aliases for the same values as aqua, fuchsia, gray and auto. Only ParseColor
    /// reads it.
    /// </summary>
    private static readonly Dictionary<string, MSP.PjColor> Colors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["black"] = MSP.PjColor.pjBlack, ["red"] = MSP.PjColor.pjRed,
        ["yellow"] = MSP.PjColor.pjYellow, ["lime"] = MSP.PjColor.pjLime,
        ["aqua"] = MSP.PjColor.pjAqua, ["cyan"] = MSP.PjColor.pjAqua,
        ["blue"] = MSP.PjColor.pjBlue, ["fuchsia"] = MSP.PjColor.pjFuchsia,
        ["magenta"] = MSP.PjColor.pjFuchsia, ["white"] = MSP.PjColor.pjWhite,
        ["maroon"] = MSP.PjColor.pjMaroon, ["green"] = MSP.PjColor.pjGreen,
        ["olive"] = MSP.PjColor.pjOlive, ["navy"] = MSP.PjColor.pjNavy,
        ["purple"] = MSP.PjColor.pjPurple, ["teal"] = MSP.PjColor.pjTeal,
        ["gray"] = MSP.PjColor.pjGray, ["grey"] = MSP.PjColor.pjGray,
        ["silver"] = MSP.PjColor.pjSilver,
        ["auto"] = MSP.PjColor.pjColorAutomatic, ["automatic"] = MSP.PjColor.pjColorAutomatic,
    };

    /// <summary>
    /// Validates the one-of rule before touching any COM state. Warnings is returned as null rather
    /// than as an empty list when nothing went wrong.
    /// </summary>
    protected override ViewBarsResult Run(MspSession session, ViewBarsPayload payload)
    {
        // Held as dynamic, so every call made on app below is bound at run time.
        dynamic app = session.TypedApp;
        var project = session.RequireProject();

        // Counts the non-null request parts; e.g. style plus toggles gives 2 and no part at all
        // gives 0, and both are rejected.
        var picked = new[] { payload.Style != null, payload.DeleteStyle != null,
                             payload.Toggles != null, payload.TaskFormat != null }.Count(x => x);
        if (picked != 1)
            throw new VerbException("bad-payload",
                "give exactly one of style | deleteStyle | toggles | taskFormat");

        // Keep MS Project's alert dialogs from blocking while the bars are changed.
        var displayAlerts = true;
        // Reading or writing DisplayAlerts can throw; the failure is swallowed and displayAlerts
        // stays true, so the finally block then sets alerts on.
        try { displayAlerts = (bool)app.DisplayAlerts; app.DisplayAlerts = false; } catch { }
        try
        {
            string line;
            var warnings = new List<string>();
            if (payload.Style != null) line = Style(app, payload.Style, warnings);
            else if (payload.DeleteStyle is { } gone)
            {
                // Goes through Try, so any failure other than a lost server becomes a "refused"
                // error and no summary line is built.
                Try(() => session.TypedApp.GanttBarStyleDelete(gone),
                    "delete bar style \"" + gone + "\"");
                line = "deleted bar style \"" + gone + "\"";
            }
            else if (payload.Toggles is { } tg) line = Toggles(app, tg, warnings);
            else line = TaskFormat(app, project, payload.TaskFormat!, warnings);

            session.LogMessage("bars: " + line);
            return new ViewBarsResult
            {
                Applied = line,
                Warnings = warnings.Count > 0 ? warnings : null,
            };
        }
        finally { try { app.DisplayAlerts = displayAlerts; } catch { } }
    }

    // ------------------------ the three verbs -----------------------------

    /// <summary>
    /// Create or edit a named bar style (GanttBarStyleEdit, or GanttBarEditEx
    /// for an RGB colour). The style is edited by name first; if that fails it
    /// is created from the "Task" style, which needs the from/to date fields.
    /// </summary>
    private static string Style(dynamic app, BarStyleSpec s, List<string> warnings)
    {
        if (string.IsNullOrWhiteSpace(s.Name))
            throw new VerbException("bad-payload", "style.name is required");

        // Fills at most one of rgb (a #RRGGBB value already turned into BGR) or named (a palette
        // entry); with no colour given both stay null.
        ParseColor(s.Color, out var rgb, out var named);
        var shape = ParseShape(s.Shape);
        var pattern = ParsePattern(s.Pattern);
        // Every option left null becomes Type.Missing, so that argument is passed to the COM call
        // as omitted.
        var showFor = (object?)s.ShowFor ?? Type.Missing;
        // Row accepts only 1 to 4; e.g. row 5 throws bad-payload before any COM call, while no row
        // is passed as omitted.
        object row = s.Row is { } rw
            ? (rw is >= 1 and <= 4 ? (object)rw
                : throw new VerbException("bad-payload", "style.row must be 1-4"))
            : Type.Missing;
        var from = (object?)s.From ?? Type.Missing;
        var to = (object?)s.To ?? Type.Missing;
        var left = (object?)s.LeftText ?? Type.Missing;
        var right = (object?)s.RightText ?? Type.Missing;
        var top = (object?)s.TopText ?? Type.Missing;
        var bottom = (object?)s.BottomText ?? Type.Missing;
        var inside = (object?)s.InsideText ?? Type.Missing;
        var startShape = (object?)s.StartShape ?? Type.Missing;
        var endShape = (object?)s.EndShape ?? Type.Missing;

        // Edit: the item is the style's own name. Create: the item is the
        // "Task" style and the new style gets the given name.
        void Edit(bool create)
        {
            object src = create ? "Task" : s.Name;
            object nm = create ? s.Name : Type.Missing;
            // An RGB colour selects GanttBarEditEx, which takes the integer in the same argument
            // position where GanttBarStyleEdit takes the palette value; with no colour, named is
            // null and that position is omitted.
            if (rgb is { } n)
                app.GanttBarEditEx(src, create, nm,
                    startShape, Type.Missing, Type.Missing,
                    shape, n, pattern,
                    endShape, Type.Missing, Type.Missing,
                    showFor, row,
                    from, to,
                    bottom, top, left, right,
                    inside);
            else
                app.GanttBarStyleEdit(src, create, nm,
                    startShape, Type.Missing, Type.Missing,
                    shape, named ?? Type.Missing, pattern,
                    endShape, Type.Missing, Type.Missing,
                    showFor, row,
                    from, to,
                    bottom, top, left, right,
                    inside);
        }

        bool created = false;
        // The first attempt edits by name. A lost COM server is rethrown untouched; any other
        // exception leads to the create path, and the first line of its message is kept as a
        // warning.
        try { Edit(false); }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch (Exception e)
        {
            // No such style to edit: create it, which needs both date fields.
            warnings.Add("edit attempt: " + e.GetType().Name + ": " + e.Message.Split('\n')[0]);
            // E.g. from "Start1" with no to is refused here, and the earlier warning is lost
            // because the exception replaces the result.
            if (string.IsNullOrWhiteSpace(s.From) || string.IsNullOrWhiteSpace(s.To))
                throw new VerbException("refused",
                    "bar style \"" + s.Name + "\" does not exist in this view — to create it give from= and to= (the two date fields), e.g. from=\"Start1\" to=\"Finish1\"");
            // created is set only after the create call returns, so the summary says "updated"
            // whenever the first edit succeeded.
            try { Edit(true); created = true; }
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch (Exception e2)
            {
                throw new VerbException("refused",
                    $"bar style \"{s.Name}\": MS Project rejected it — {e2.Message.Split('\n')[0]} (check the field names, and that a Gantt chart view is active — view(\"Gantt Chart\") first)");
            }
        }
        // Lists only the options that were given; e.g. an edit with from "Start1", row 2 and color
        // "#FF0000" gives: updated bar style "X", Start1 → ?, row 2, #FF0000.
        var parts = new List<string> { (created ? "created" : "updated") + " bar style \"" + s.Name + "\"" };
        if (s.From != null || s.To != null) parts.Add((s.From ?? "?") + " → " + (s.To ?? "?"));
        if (s.ShowFor != null) parts.Add("for " + s.ShowFor);
        if (s.Row != null) parts.Add($"row {s.Row}");
        if (s.Color != null) parts.Add(s.Color);
        if (s.Shape != null) parts.Add(s.Shape);
        return string.Join(", ", parts);
    }

    /// <summary>
    /// The chart's built-in bars: baseline and slippage take a baseline index
    /// (0-10) and a shown flag; slack, critical and late are shown or hidden.
    /// </summary>
    private static string Toggles(dynamic app, BarTogglesSpec t, List<string> warnings)
    {
        // Toggles run in a fixed order (baseline, slack, critical, late, slippage), each with its
        // own COM call, so a later toggle that fails leaves the earlier ones already applied.
        var did = new List<string>();
        if (t.Baseline is { } bl)
        {
            // BaselineShow defaults to true, so baseline 3 with no flag shows baseline 3's bar.
            if (bl is < 0 or > 10) throw new VerbException("bad-payload", "toggles.baseline must be 0-10");
            Try(() => app.GanttBarStyleBaseline(
                (short)bl, t.BaselineShow ?? true), "baseline bar");
            did.Add($"baseline {bl} {(t.BaselineShow ?? true ? "shown" : "hidden")}");
        }
        if (t.Slack is { } sl)
        {
            Try(() => app.GanttBarStyleSlack(sl), "slack bar");
            did.Add("slack " + (sl ? "shown" : "hidden"));
        }
        if (t.Critical is { } cr)
        {
            Try(() => app.GanttBarStyleCritical(cr), "critical bars");
            did.Add("critical " + (cr ? "shown" : "hidden"));
        }
        if (t.Late is { } la)
        {
            Try(() => app.GanttBarStyleLate(la), "late bars");
            did.Add("late " + (la ? "shown" : "hidden"));
        }
        if (t.Slippage is { } sp)
        {
            // Checked only after the earlier toggles have already been applied, so slippage 11
            // throws bad-payload even though baseline or slack may already have changed.
            // SlippageShow also defaults to true.
            if (sp is < 0 or > 10) throw new VerbException("bad-payload", "toggles.slippage must be 0-10");
            Try(() => app.GanttBarStyleSlippage((short)sp, t.SlippageShow ?? true), "slippage bar");
            did.Add($"slippage vs baseline {sp} {(t.SlippageShow ?? true ? "shown" : "hidden")}");
        }
        // A toggles object whose fields are all null applies nothing and is rejected here.
        if (did.Count == 0)
            throw new VerbException("bad-payload", "toggles: give baseline / slack / critical / late / slippage");
        return string.Join(", ", did);
    }

    /// <summary>
    /// Format the given tasks' bars without any style (GanttBarFormat, or
    /// GanttBarFormatEx for an RGB colour). reset puts the bars back to the
    /// default; a task that is missing or refused becomes a warning.
    /// </summary>
    private static string TaskFormat(dynamic app, MSP.Project project, BarTaskFormatSpec f, List<string> warnings)
    {
        // Each uid is looked up through WriteSupport.TryTask, and the COM calls address the task
        // by its ID rather than by the uid.
        if (f.Uids.Count == 0) throw new VerbException("bad-payload", "taskFormat.uids is required");
        ParseColor(f.Color, out var rgb, out var named);
        var shape = ParseShape(f.Shape);
        var pattern = ParsePattern(f.Pattern);
        var left = (object?)f.LeftText ?? Type.Missing;
        var right = (object?)f.RightText ?? Type.Missing;
        var top = (object?)f.TopText ?? Type.Missing;
        var bottom = (object?)f.BottomText ?? Type.Missing;
        var inside = (object?)f.InsideText ?? Type.Missing;

        // done counts only tasks whose call returned. A missing task or a refused call adds a
        // warning and the loop goes on, so one bad uid does not stop the others.
        int done = 0;
        foreach (var uid in f.Uids)
        {
            var task = WriteSupport.TryTask(project, uid);
            if (task == null) { warnings.Add($"uid {uid}: not found — skipped"); continue; }
            try
            {
                // Reset takes precedence: it passes true as the last argument with every other
                // option omitted, so any colour, shape, pattern or text given alongside reset is
                // ignored.
                if (f.Reset == true)
                    app.GanttBarFormat(task.ID,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        true);
                else if (rgb is { } n)
                    app.GanttBarFormatEx(task.ID,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        shape, pattern, n,
                        Type.Missing, Type.Missing, Type.Missing,
                        left, right, top, bottom, inside,
                        false);
                else
                    app.GanttBarFormat(task.ID,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        shape, pattern, named ?? Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing,
                        left, right, top, bottom, inside,
                        false);
                done++;
            }
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch (Exception e) { warnings.Add($"uid {uid}: {e.Message.Split('\n')[0]}"); }
        }
        // The request fails only when no task succeeded, and the message quotes at most the first
        // three warnings; e.g. with five failing uids, the last two are not shown.
        if (done == 0)
            throw new VerbException("refused", "no bars formatted — " +
                string.Join("; ", warnings.Take(3)) +
                " (needs a Gantt chart view active)");
        // E.g. 4 tasks formatted with color "red" and shape "top" gives "formatted bars of 4
        // task(s) red top".
        return (f.Reset == true ? "reset" : "formatted") + $" bars of {done} task(s)" +
               (f.Color != null ? " " + f.Color : "") + (f.Shape != null ? " " + f.Shape : "");
    }

    // ------------------------------- helpers -------------------------------

    /// <summary>Run a call that needs a Gantt chart view; refuse cleanly if it
    /// fails, but let a lost server through.</summary>
    private static void Try(Action act, string what)
    {
        // Only the first line of the error message is kept. A server-gone COMException is rethrown
        // unchanged rather than turned into "refused".
        try { act(); }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch (Exception e)
        {
            throw new VerbException("refused",
                what + ": " + e.Message.Split('\n')[0] + " (needs a Gantt chart view active — view(\"Gantt Chart\") first)");
        }
    }

    private static string? ParseColor(string? text, out int? rgb, out object? named)
    {
        // Both outs are cleared first, so blank or whitespace-only text leaves no colour and the
        // calls pass colour as omitted.
        rgb = null; named = null;
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Trim();
        // Only '#' followed by exactly six hex digits takes this path; "#F00" or "#GG0000" falls
        // through to the name lookup and then throws.
        if (t.StartsWith('#') && t.Length == 7 &&
            int.TryParse(t[1..], System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var hex))
        {
            // #RRGGBB → BGR, MSP's colour order (red = 0x0000FF).
            var r = (hex >> 16) & 0xFF; var g = (hex >> 8) & 0xFF; var b = hex & 0xFF;
            // E.g. "#FF8000" gives r=0xFF, g=0x80, b=0x00, so rgb = 0x0080FF.
            rgb = (b << 16) | (g << 8) | r;
            return t;
        }
        // The lookup uses the trimmed text and ignores case, so " Red " matches red.
        if (Colors.TryGetValue(t, out var c)) { named = c; return t; }
        throw new VerbException("bad-payload",
            $"colour '{text}': use black red yellow lime aqua blue fuchsia white maroon green olive navy purple teal gray silver, or #RRGGBB");
    }

    /// <summary>
    /// Input is trimmed and lower-cased, so "Line-Top" matches. Null or blank gives Type.Missing,
    /// and any other word throws bad-payload listing the accepted names.
    /// </summary>
    private static object ParseShape(string? text) => (text ?? "").Trim().ToLowerInvariant() switch
    {
        "" => Type.Missing,
        "bar" or "rectangle" or "full" => MSP.PjBarShape.pjRectangleBar,
        "top" => MSP.PjBarShape.pjRectangleTop,
        "mid" or "middle" or "thin" => MSP.PjBarShape.pjRectangleMiddle,
        "bottom" => MSP.PjBarShape.pjRectangleBottom,
        "linetop" or "line-top" => MSP.PjBarShape.pjLineTop,
        "line" or "linemiddle" or "line-middle" => MSP.PjBarShape.pjLineMiddle,
        "linebottom" or "line-bottom" => MSP.PjBarShape.pjLineBottom,
        "none" => MSP.PjBarShape.pjNone,
        var other => throw new VerbException("bad-payload",
            $"shape '{other}': bar | top | middle | bottom | linetop | line | linebottom | none"),
    };

    /// <summary>
    /// Uses the same normalisation as ParseShape; "framed", "hollow" and "outline" all select the
    /// hollow pattern.
    /// </summary>
    private static object ParsePattern(string? text) => (text ?? "").Trim().ToLowerInvariant() switch
    {
        "" => Type.Missing,
        "solid" => MSP.PjFillPattern.pjSolidFillPattern,
        "framed" or "hollow" or "outline" => MSP.PjFillPattern.pjHollowPattern,
        "dashed" => MSP.PjBarType.pjDashed,
        var other => throw new VerbException("bad-payload", $"pattern '{other}': solid | framed | dashed"),
    };
}
