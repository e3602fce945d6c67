using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// view:apply — put a saved/custom view on screen: activate a View (which switches the screen and
/// its bundled Table and Filter), apply a Table or a Filter independently, set the timescale, and
/// add/remove columns of the active table by field name. Everything Project itself offers, nothing
/// of its logic reimplemented.
/// </summary>
internal sealed class ViewApplyHandler : VerbHandler<ViewApplyPayload, ViewApplyResult>
{
    protected override ViewApplyResult Run(MspSession session, ViewApplyPayload payload)
    {
        var applied = new List<string>();
        var warnings = new List<string>();                // order-independent problems, reported only
        // Runs one step and records it as applied only if it succeeds. A COM error meaning the
        // server is gone is rethrown so the whole verb fails; any other error becomes a warning
        // and later steps still run.
        void Do(string what, Action a)
        {
            try { a(); applied.Add(what); }
            catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
            catch (Exception ex) { warnings.Add($"{what}: {ex.InnerException?.Message ?? ex.Message}"); }
        }

        var app = session.TypedApp;
        Project project = session.RequireProject();

        // The view goes first because activating it switches in its bundled table and filter; a
        // table, filter or group given alongside then overrides those.
        if (!string.IsNullOrWhiteSpace(payload.View)) Do($"view \"{payload.View}\"", () => app.ViewApply(payload.View));
        if (!string.IsNullOrWhiteSpace(payload.Table)) Do($"table \"{payload.Table}\"", () => app.TableApply(payload.Table));
        if (!string.IsNullOrWhiteSpace(payload.Filter)) Do($"filter \"{payload.Filter}\"",
            () => app.FilterApply(payload.Filter, Highlight: payload.Highlight == true));
        if (!string.IsNullOrWhiteSpace(payload.Group)) Do($"group \"{payload.Group}\"", () => app.GroupApply(payload.Group));

        if (!string.IsNullOrWhiteSpace(payload.Zoom))
        {
            switch (payload.Zoom.Trim().ToLowerInvariant())
            {
                case "entire" or "all": Do("zoom entire", () => app.ZoomTimescale(Entire: true)); break;
                case "in": Do("zoom in", () => app.ZoomIn()); break;
                case "out": Do("zoom out", () => app.ZoomOut()); break;
                default:
                    // The pair is the major then minor tier unit, the minor one step finer, so
                    // "days" gives (3, 4); "years" uses the same unit on both tiers. (-1, -1)
                    // marks an unknown word.
                    var (major, minor) = payload.Zoom.Trim().ToLowerInvariant() switch
                    {
                        "hours" => (4, 5),
                        "days" => (3, 4),
                        "weeks" => (2, 3),
                        "months" => (1, 2),
                        "quarters" => (0, 1),
                        "years" => (0, 0),
                        _ => (-1, -1),
                    };
                    // An unknown zoom word only warns and never reaches Do, so it is not listed as
                    // applied.
                    if (major < 0) warnings.Add($"zoom '{payload.Zoom}': use entire | in | out | hours | days | weeks | months | quarters | years");
                    else Do($"zoom {payload.Zoom.Trim().ToLowerInvariant()}",
                        () => app.TimescaleEdit(MajorUnits: major, MinorUnits: minor,
                            MajorCount: 1, MinorCount: 1, TierCount: 2));
                    break;
            }
        }

        // Columns act on the active table; successive inserts shift to the right, so remember the left anchor.
        string? currentTable = null;
        // If this read fails, every added column below becomes a warning instead of an edit.
        try { currentTable = project.CurrentTable; } catch { /* no active table */ }
        // after wins: it keeps a growing sequence in document order; before then preserves block order.
        var after = string.IsNullOrWhiteSpace(payload.After) ? null : payload.After;
        // Whitespace-only anchors count as absent, so with neither given, columns are added
        // without a position.
        var before = after is null && !string.IsNullOrWhiteSpace(payload.Before) ? payload.Before : null;
        foreach (var field in payload.AddColumns ?? [])
            if (currentTable is null)
                warnings.Add($"add column \"{field}\": no active table");
            else Do($"add column \"{field}\"", () =>
            {
                // Worked example: with after "Name", adding A then B gives Name, A, B because the
                // anchor moves to A. With before "Finish", each insert lands just left of Finish,
                // giving A, B, Finish.
                var anchor = before ?? after;
                if (anchor is not null)
                {
                    // Looked up again for every insert because earlier inserts shift positions. It
                    // matches the trimmed field name or shown title, ignoring case; the first
                    // match wins and -1 means none.
                    int at = ColumnIndex(app, project, currentTable, anchor);
                    if (at < 0) throw new InvalidOperationException(
                        $"the table \"{currentTable}\" has no column \"{anchor}\" to put it {(after is not null ? "after" : "before")}");
                    // Index 0 would need position -1, so inserting before the first column is
                    // refused.
                    if (after is null && at == 0) throw new InvalidOperationException(
                        $"\"{anchor}\" is the table's first column and nothing goes before it");
                    // For after, the anchor's own index is passed; for before, the index one to
                    // its left.
                    app.TableEditEx(currentTable, TaskTable: true, NewFieldName: field,
                        ColumnPosition: after is not null ? at : at - 1);
                    if (after is not null) after = field;
                }
                else app.TableEditEx(currentTable, TaskTable: true, NewFieldName: field);
                app.TableApply(currentTable);            // the edit lands in the edited table; land us in it too
            });

        foreach (var field in payload.RemoveColumns ?? [])
            Do($"remove column \"{field}\"", () =>
            {
                // Removal selects the column by field name in the active view and does not use
                // currentTable. An unknown field ends up as a warning.
                app.SelectTaskColumn(field);
                app.ColumnDelete();
            });

        // The state now, so the caller can confirm without more reads.
        string? view = null, table = null, filter = null, group = null;
        // Each property is read on its own, so one failure leaves only that value null.
        try { view = project.CurrentView; } catch { }
        try { table = project.CurrentTable; } catch { }
        try { filter = project.CurrentFilter; } catch { }
        try { group = project.CurrentGroup; } catch { }
        IReadOnlyList<string>? columns = null;
        // Columns are reported only when some were added or removed and a table is active;
        // otherwise they stay null.
        if (((payload.AddColumns?.Count ?? 0) + (payload.RemoveColumns?.Count ?? 0)) > 0 && table is not null)
            try { columns = Columns(app, project, table).Select(c => c.Title ?? c.Name).ToList(); } catch { }

        return new ViewApplyResult
        {
            View = view, Table = table, Filter = filter, Group = group,
            Applied = applied, Columns = columns,
            Warnings = warnings.Count > 0 ? warnings : null,
        };
    }

    /// <summary>The active table's columns: the field's canonical name and the title shown for it.</summary>
    private static List<(string Name, string? Title)> Columns(Microsoft.Office.Interop.MSProject.Application app,
        Project project, string table)
    {
        var names = new List<(string, string?)>();
        foreach (TableField tf in project.TaskTables[table].TableFields)
        {
            if (tf.Field == (PjField)(-1)) continue;      // a spacer column has no field
            string name = "", title = "";
            // A column whose name or title can't be read still gets an entry, with an empty name.
            try { name = app.FieldConstantToFieldName(tf.Field); } catch { }
            try { title = tf.Title; } catch { }
            // A blank title is stored as null, so the reported column list falls back to the field
            // name.
            names.Add((name, string.IsNullOrWhiteSpace(title) ? null : title));
        }
        return names;
    }

    /// <summary>The index of a column in the active table, by field name or the title shown for it.</summary>
    private static int ColumnIndex(Microsoft.Office.Interop.MSProject.Application app, Project project,
        string table, string column)
        => Columns(app, project, table).FindIndex(c =>
            string.Equals(c.Name, column.Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(c.Title, column.Trim(), StringComparison.OrdinalIgnoreCase));

}
