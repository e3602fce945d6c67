using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// text(…) — format the plan’s TEXT, the way MS Project’s own Format → Font does.
///
/// <para><b>rows</b> — <c>text({items:[{uids:[uid…], color, cell, bold, italic,
/// underline, size, font, reset?, onTimeline?}]})</c>. Selects exactly the named rows
/// (by uid) and formats their text, or resets it. With onTimeline the tasks' Timeline
/// elements are formatted instead of the table rows.</para>
///
/// <para><b>categories</b> — <c>{styles:[{category, …}]}</c>: not driven through
/// automation yet; the verb refuses and asks for the rows to be named instead.</para>
///
/// <para>Colours are a colour name (white, red, blue, navy, orange, lightgrey …) or
/// #RRGGBB.</para>
/// </summary>
internal sealed class ViewTextHandler : VerbHandler<ViewTextPayload, ViewTextResult> {
    /// <summary>
    /// Values are 0xRRGGBB like #RRGGBB, and Rgb turns them into Project's BGR order. Names match
    /// case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, int> Named = new(StringComparer.OrdinalIgnoreCase) {
        ["black"] = 0x000000, ["white"] = 0xffffff, ["red"] = 0xff0000, ["yellow"] = 0xffff00,
        ["lime"] = 0x00ff00, ["green"] = 0x008000, ["aqua"] = 0x00ffff, ["cyan"] = 0x00ffff,
        ["blue"] = 0x0000ff, ["navy"] = 0x000080, ["fuchsia"] = 0xff00ff, ["magenta"] = 0xff00ff,
        ["purple"] = 0x800080, ["maroon"] = 0x800000, ["olive"] = 0x808000, ["teal"] = 0x008080,
        ["gray"] = 0x808080, ["grey"] = 0x808080, ["silver"] = 0xc0c0c0, ["orange"] = 0xffa500,
        ["lightgray"] = 0xd3d3d3, ["lightgrey"] = 0xd3d3d3, ["darkblue"] = 0x1f3864,
        ["lightblue"] = 0xddebf7,
    };

    protected override ViewTextResult Run(MspSession session, ViewTextPayload payload)
    {
        dynamic typed = session.TypedApp;
        session.RequireProject();
        var warnings = new List<string>();
        // Either list may be missing or empty, but not both.
        if ((payload.Items is null || payload.Items.Count == 0) && (payload.Styles is null || payload.Styles.Count == 0))
            throw new VerbException("bad-payload", "give items (rows by uid) and/or styles (categories)");

        // Alerts go off for the whole verb and back to what they were whatever happens —
        // a failed formatting pass must never leave the user's alerts switched off.
        bool previousAlerts = true;
        // If DisplayAlerts cannot be read, previousAlerts stays true and the finally restores
        // alerts to on.
        try { previousAlerts = (bool)typed.DisplayAlerts; typed.DisplayAlerts = false; }
        catch { }
        try
        {
            var applied = new List<string>();
            // Styles run before items and Style always throws, so any styles entry refuses the
            // whole verb before a single row is formatted.
            foreach (var style in payload.Styles ?? Array.Empty<TextStyleSpec>())
                applied.Add(Style(typed, style));
            foreach (var f in payload.Items ?? Array.Empty<TextRowsSpec>())
                applied.Add(Rows(typed, session, f, warnings));
            var text = string.Join(", ", applied);
            session.LogMessage($"text: {text}");
            return new ViewTextResult { Applied = text, Warnings = warnings.Count > 0 ? warnings : null };
        }
        finally { try { typed.DisplayAlerts = previousAlerts; } catch { } }
    }

    /// <summary>Text styles per category are not driven through automation yet: the
    /// verb refuses and points to naming the rows instead.</summary>
    private static string Style(object app, TextStyleSpec s) =>
        throw new VerbException("refused",
            $"text styles per category (\"{s.Category}\") are not driven through automation yet — name the rows instead: " +
            "text(#uids, color=…, cell=…), with the uids from a query (SELECT uid FROM tasks WHERE summary = 1 …)");

    private static string Rows(object app, MspSession session, TextRowsSpec f, List<string> warnings)
    {
        var typed = session.TypedApp;
        var project = session.RequireProject();
        // An empty uid list is rejected before any colour is parsed or any selection is made.
        if (f.Uids.Count == 0) throw new VerbException("bad-payload", "items.uids is required");
        // Both colours are parsed before anything is selected, so a bad colour refuses the item
        // without touching the plan.
        var color = Rgb(f.Color, "color");
        var cell = Rgb(f.CellColor, "cell");

        // A formatting pass is a selection plus a font call — exposed to an editor who
        // is mid-click. Retry rather than give up on BUSY.
        using var patient = ComMessageFilter.RetryScope(10000);

        // uid → id first; the rows are selected by their id.
        var ids = new List<(int Uid, int Id)>();
        foreach (var uid in f.Uids)
        {
            var task = WriteSupport.TryTask(project, uid);
            if (task is null) { warnings.Add($"uid {uid}: not found — skipped"); continue; }
            // A vanished Project is rethrown so the verb fails, instead of being turned into one
            // warning per uid.
            try { ids.Add((uid, (int)task.ID)); }
            catch (COMException e) when (ComErrors.IsServerGone(e)) { throw; }
            catch (Exception e) { warnings.Add($"uid {uid}: {e.Message.Split('\n')[0]}"); }
        }
        // Only the first three warnings go into the message, to keep it short.
        if (ids.Count == 0)
            throw new VerbException("refused",
                "no rows formatted — " + string.Join("; ", warnings.Take(3)) + " (needs a task view active)");

        bool previousScreen = true;
        // Same pattern for ScreenUpdating: it is off during selection and formatting, and restored
        // in the finally.
        try { previousScreen = (bool)((dynamic)app).ScreenUpdating; ((dynamic)app).ScreenUpdating = false; }
        catch { }
        int done = 0;
        try
        {
            // With onTimeline the formatting goes on the tasks' Timeline elements
            // instead of the table rows.
            if (f.OnTimeline == true)
            {
                var wanted = new HashSet<int>(ids.Select(r => r.Uid));
                TimelineWalk.Walk(session, uid =>
                {
                    // Remove both tests and consumes the uid, so a uid met twice during the walk
                    // is formatted only once.
                    if (wanted.Remove(uid))
                        try { Apply(); done++; }
                        catch (COMException e) when (ComErrors.IsServerGone(e)) { throw; }
                        catch (Exception e) { warnings.Add($"uid {uid}: formatting its Timeline element — {e.Message.Split('\n')[0]}"); }
                    // Tells the walk whether any wanted uid is still left.
                    return wanted.Count > 0;
                }, warnings);
                // Whatever is left in `wanted` was never met on the Timeline.
                foreach (var missed in wanted)
                    warnings.Add($"uid {missed}: not on the Timeline — skipped");
                if (done == 0)
                    throw new VerbException("refused", "no Timeline element formatted — " + string.Join("; ", warnings.Take(3)) + " (put the tasks on the Timeline first: #uid timeline)");
            }
            else
            {
                bool first = true;
                foreach (var (uid, id) in ids)
                {
                    // The first successful select replaces the current selection and later ones
                    // add to it. `first` flips only after a success, so a failed first select does
                    // not make the next one additive.
                    try { dynamic d = app; d.SelectRow(Row: id, RowRelative: false, Add: !first); first = false; }
                    catch (COMException e) when (ComErrors.IsServerGone(e)) { throw; }
                    catch (Exception e) { warnings.Add($"uid {uid}: could not select its row — {e.Message.Split('\n')[0]}"); }
                }
                // `first` still being true means nothing was selected, and Apply would otherwise
                // format whatever selection the user already had.
                if (first)
                    throw new VerbException("refused", "no rows could be selected — " + string.Join("; ", warnings.Take(3)) + " (needs a task view active; collapsed rows cannot be selected)");
                // A single Font32Ex call formats the whole selection at once.
                try { Apply(); done = ids.Count; }
                catch (COMException e) when (ComErrors.IsServerGone(e)) { throw; }
                catch (Exception e) { throw new VerbException("refused", "formatting the selected rows: " + e.Message.Split('\n')[0]); }
            }
        }
        finally { try { ((dynamic)app).ScreenUpdating = previousScreen; } catch { } }
        var what = f.OnTimeline == true ? "Timeline element(s)" : "row(s)";
        return f.Reset == true
            ? $"reset the text of {done} {what}"
            : $"formatted the text of {done} {what} {Describe(f.Color, f.CellColor, f.Bold, f.Italic, f.Underline, f.Size, f.Font)}";

        void Apply()
        {
            // Reset ignores every other option in the item.
            if (f.Reset == true) { typed.Font32Ex(Reset: true); return; }
            // Type.Missing leaves that attribute as it is. Solid fill goes with a cell colour
            // only; without one the pattern is left untouched.
            typed.Font32Ex(Name: f.Font ?? Type.Missing,
                Size: f.Size ?? (object)Type.Missing, Bold: f.Bold ?? (object)Type.Missing,
                Italic: f.Italic ?? (object)Type.Missing, Underline: f.Underline ?? (object)Type.Missing,
                Color: color ?? (object)Type.Missing,
                BackColor: cell ?? (object)Type.Missing,
                BackPattern: cell is not null ? PjBackgroundPattern.pjBackgroundSolidFill : Type.Missing);
        }
    }

    /// <summary>
    /// Only the options actually given appear. For example, color "red", cell "navy" and bold true
    /// give "red on navy bold".
    /// </summary>
    private static string Describe(string? color, string? cell, bool? bold, bool? italic, bool? underline, int? size, string? font)
    {
        var bits = new List<string>();
        if (color is not null) bits.Add(color);
        if (cell is not null) bits.Add("on " + cell);
        if (bold is not null) bits.Add(bold.Value ? "bold" : "not bold");
        if (italic is not null) bits.Add(italic.Value ? "italic" : "not italic");
        if (underline is not null) bits.Add(underline.Value ? "underlined" : "not underlined");
        if (size is not null) bits.Add($"{size}pt");
        if (font is not null) bits.Add(font);
        return string.Join(" ", bits);
    }

    private static PjTextItem Category(string category) => category.Trim().ToLowerInvariant() switch
    {
        "all" => PjTextItem.pjAll,
        "noncritical" or "non-critical" or "normal" => PjTextItem.pjNoncritical,
        "critical" => PjTextItem.pjCritical,
        "milestone" or "milestones" => PjTextItem.pjMilestone,
        "summaries" or "summary" => PjTextItem.pjSummary,
        "project" or "projectsummary" => PjTextItem.pjProjectSummary,
        "marked" => PjTextItem.pjMarked,
        "highlighted" => PjTextItem.pjTaskFilterHighlight,
        "titles" or "headers" => PjTextItem.pjTaskRowColumnTitles,
        "external" => PjTextItem.pjGanttMajorTimescale,
        var other => throw new VerbException("bad-payload",
            $"category '{other}': all | noncritical | critical | milestone | summary | project | marked | highlighted | titles | external"),
    };

    /// <summary>A colour name or #RRGGBB → the Long MS Project's COM surface wants.
    /// Project's Long colour is 0x00BBGGRR — NOT #RRGGBB — so the value is turned
    /// round to BGR.</summary>
    private static object? Rgb(string? text, string what)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text!.Trim();
        int rgb;
        // Exactly six hex digits follow '#', so the value is at most 0xFFFFFF.
        if (t.StartsWith('#') && t.Length == 7 && int.TryParse(t[1..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var hex)) rgb = hex;
        else if (Named.TryGetValue(t, out var named)) rgb = named;
        else throw new VerbException("bad-payload", $"{what} '{text}': a colour name (white, blue, navy, orange, lightgrey …) or #RRGGBB");
        int r = (rgb >> 16) & 0xff, g = (rgb >> 8) & 0xff;
        // Swaps red and blue. For example, orange #FFA500 gives r=0xFF, g=0xA5, b=0x00, which
        // yields 0x00A5FF.
        return ((rgb & 0xff) << 16) | (g << 8) | r;   // BGR, which is what Project means
    }
}
