using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// Defines a custom field's title, value list and/or calculation - the inverse of <see cref="FieldsGetHandler"/>. The title is set with
/// CustomFieldRename, guarded by "overwriteExisting" when the field already carries another title. The value list replaces all old values
/// (CustomFieldValueListDelete / CustomFieldValueListAdd, then the restrict options); the calculation goes through CustomFieldSetFormula +
/// CustomFieldProperties(formula attribute, rollup mode).
/// </summary>
internal sealed class FieldsDefineHandler : VerbHandler<FieldsDefinePayload, FieldsDefineResult>
{
    protected override FieldsDefineResult Run(MspSession session, FieldsDefinePayload payload)
    {
        // Entity is matched case-insensitively, and anything other than task or resource is
        // refused before the host is touched.
        var forResource = payload.Entity.ToLowerInvariant() switch
        {
            "task" => false,
            "resource" => true,
            _ => throw new VerbException("bad-payload", "entity must be 'task' or 'resource'.")
        };
        var cf = payload.Field.Trim();
        // The enum name is built from the trimmed field, e.g. task + "text5" gives
        // pjCustomTaskText5, so the field's case does not matter.
        if (!Enum.TryParse("pjCustom" + (forResource ? "Resource" : "Task") + cf, ignoreCase: true, out PjCustomField field))
            throw new VerbException("bad-payload", $"'{payload.Field}' is not a definable {payload.Entity} custom field (expected e.g. 'Text5', 'Number3', 'Flag2', 'Date1', 'OutlineCode1').");
        // An empty list or empty formula still counts as given, because each one means "remove".
        if (payload.Title == null && payload.Values == null && payload.Formula == null)
            throw new VerbException("bad-payload", "give at least one of title, values, formula.");
        // An empty formula does not conflict with a value list, since it only removes the formula.
        if (payload.Values != null && !string.IsNullOrEmpty(payload.Formula))
            throw new VerbException("bad-payload", "a field has either a value list or a formula, not both.");

        var app = session.TypedApp;
        var exported = new List<string>();
        var warnings = new List<string>();

        // What the host app sees the field as (the NAME column in grids): its existing title, or null for an untitled custom field.
        string? existing;
        // Any failure except a lost server counts as an untitled field, so the overwrite guard
        // below will not fire.
        try
        {
            var got = app.CustomFieldGetName(field);
            existing = string.IsNullOrWhiteSpace(got) ? null : got;
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch { existing = null; }

        var title = payload.Title?.Trim();
        // A title of only whitespace trims to empty and is refused, never applied.
        if (title != null && title.Length == 0)
            throw new VerbException("bad-payload", "title cannot be empty (omit it to keep the current title).");
        // overwriteExisting guards against replacing the field's HOST title (what the rename below actually overwrites).
        if (title != null && existing != null && !string.Equals(existing, title, StringComparison.Ordinal) && payload.OverwriteExisting != true)
            throw new VerbException("refused", $"{cf} already carries the title \"{existing}\" - it is likely in use; set overwriteExisting to retitle anyway.");

        // This is parsed before the undo scope opens, so a bad rollup refuses the call with
        // nothing changed. Null or blank means none.
        var rollup = (payload.Rollup ?? "").Trim().ToLowerInvariant() switch
        {
            "none" or "" => PjSummaryCalc.pjCalcNone,
            "sum" => PjSummaryCalc.pjCalcRollupSum,
            "max" => PjSummaryCalc.pjCalcRollupMax,
            "min" => PjSummaryCalc.pjCalcRollupMin,
            "avg" or "average" => PjSummaryCalc.pjCalcRollupAverage,
            "count" => PjSummaryCalc.pjCalcRollupCountAll,
            "formula" => PjSummaryCalc.pjCalcFormula,
            var other => throw new VerbException("bad-payload", $"rollup '{other}': use none | sum | max | min | average | count | formula")
        };

        // All validation is done before this point, so refused payloads leave no undo entry. The
        // scope closes when the method returns.
        using var undo = WriteSupport.OpenScope(session, payload.UndoLabel);

        // Title first, so the value list and formula below address the field by its new title.
        if (title != null && !string.Equals(existing, title, StringComparison.Ordinal))
        {
            ((_MSProject)app).CustomFieldRename(field, title);
            exported.Add($"title \"{title}\"");
        }

        // Value list: exactly the NEW values (none of the old ones remain). An empty list removes the list; allowOtherValues=true lifts the restriction, otherwise it is restricted to the new values.
        if (payload.Values != null)
        {
            if (payload.Values.Count == 0)
            {
                Guard(() => app.CustomFieldProperties(field, PjCustomFieldAttribute.pjFieldAttributeNone, PjSummaryCalc.pjCalcNone, false, false), warnings, "remove value list");
                exported.Add("value list removed");
            }
            else
            {
                Guard(() => app.CustomFieldProperties(field, PjCustomFieldAttribute.pjFieldAttributeValueList, PjSummaryCalc.pjCalcNone, false, false), warnings, "value list attribute");
                var replaced = 0;
                // Index 1 is always deleted because the remaining values shift up. The cap of 500
                // ends the loop even if deletion never fails.
                for (var i = 0; i < 500; i++) // remove in order; stop at the first index with no value left
                {
                    try { app.CustomFieldValueListDelete(field, 1); replaced++; }
                    catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
                    catch { break; }
                }
                var added = 0;
                // Blank values are dropped, the rest trimmed and de-duplicated ignoring case with
                // the first spelling kept: ["A", " a ", "", "B"] adds A and B.
                foreach (var raw in payload.Values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // A rejected value only adds a warning. The other values are still added.
                    try { ((_MSProject)app).CustomFieldValueListAdd(field, raw); added++; }
                    catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
                    catch (Exception ex) { warnings.Add($"value \"{raw}\": {ex.Message.Split('\n')[0]}"); }
                }
                // Only an explicit true lifts the restriction. Null or false restricts to the new
                // values.
                var restrict = payload.AllowOtherValues != true;
                Guard(() => app.CustomFieldValueList(field, Type.Missing, Type.Missing, restrict, !restrict, false, (PjListOrder)(-1)), warnings, "value list options");
                exported.Add($"value list {added} value(s){(replaced > 0 ? $" (replaced {replaced})" : "")}{(restrict ? ", restricted" : ", other values allowed")}");
            }
        }

        // Calculation: a formula (plus its functional rollup), or a rollup of plain values.
        if (payload.Formula != null)
        {
            if (payload.Formula.Trim().Length == 0)
            {
                if (payload.Values == null || payload.Values.Count == 0)
                    Guard(() => app.CustomFieldProperties(field, PjCustomFieldAttribute.pjFieldAttributeNone, PjSummaryCalc.pjCalcNone, false, false), warnings, "remove formula");
                exported.Add("formula removed");
            }
            else
            {
                var calc = payload.Rollup == null ? PjSummaryCalc.pjCalcFormula : rollup; // a formula's default functional rollup is Formula itself, otherwise the given one
                try
                {
                    // Unlike the value-list steps, a failing formula refuses the whole call
                    // instead of adding a warning. The formula is set before the formula
                    // attribute.
                    app.CustomFieldSetFormula(field, payload.Formula);
                    app.CustomFieldProperties(field, PjCustomFieldAttribute.pjFieldAttributeFormula, calc, false, false);
                }
                catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
                catch (Exception ex) { throw new VerbException("refused", $"formula rejected by MS Project: {ex.Message.Split('\n')[0]} — check field names in [brackets] and function syntax"); }
                exported.Add($"formula {payload.Formula} (rollup {(calc == PjSummaryCalc.pjCalcFormula ? "formula" : payload.Rollup ?? "none")})");
            }
        }
        else if (payload.Rollup != null && payload.Values == null)
        {
            Guard(() => app.CustomFieldProperties(field, PjCustomFieldAttribute.pjFieldAttributeNone, rollup, false, false), warnings, "rollup");
            exported.Add($"rollup {payload.Rollup}");
        }

        session.LogMessage($"field {cf}: {string.Join(", ", exported)}.");
        // PreviousTitle is the title read before any change, even when the title did not change.
        return new FieldsDefineResult
        {
            Field = cf,
            Title = title ?? existing,
            PreviousTitle = existing,
            Applied = exported,
            Warnings = warnings.Count > 0 ? warnings : null
        };
    }

    /// <summary>
    /// Runs a non-essential step, turning its failure into a one-line warning. A lost server still
    /// propagates.
    /// </summary>
    private static void Guard(Action act, List<string> warnings, string what)
    {
        try { act(); }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch (Exception ex) { warnings.Add($"{what}: {ex.Message.Split('\n')[0]}"); }
    }
}
