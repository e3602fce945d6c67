/*
 * Merges the plan's task and resource user-field columns into the UDFTYPE and UDFVALUE tables of a
 * P6Rows set. For each column, Write finds or creates a type row, which fixes the table its values
 * attach to and the logical data type they are stored as. It then clears that type's old values on
 * the covered rows and adds one value row per plan row it can map to an fk_id. Fill converts each
 * value to the stored form, and Row builds blank rows from the table's current columns. Counts are
 * reported through notes.
 */
using System.Globalization;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.P6;

/// <summary>
/// Writes the plan's user fields into P6_UDFTYPE and P6_UDFVALUE. A field is
/// matched to an existing type by its id, or else by table and label; one that
/// matches none is created. Its existing values on the rows it covers are
/// replaced by the plan's.
/// </summary>
public static class P6Udfs
{
    public static void Write(P6Rows rows, string projId, IEnumerable<P6UdfColumn> columns, P6UdfKeys keys, List<string> notes, int minutesPerDay)
    {
        // Columns for any other entity are ignored; with none left, neither table is touched, not
        // even its headers.
        List<P6UdfColumn> mine = columns.Where(c => c.Entity is FieldEntity.Task or FieldEntity.Resource).ToList();
        if (mine.Count == 0) return;

        string[] typeCols = { "udf_type_id", "table_name", "udf_type_name", "udf_type_label", "logical_data_type", "super_flag",
                              "indicator_expression", "summary_indicator_expression", "export_flag" };
        string[] valueCols = { "udf_type_id", "fk_id", "proj_id", "udf_date", "udf_number", "udf_text", "udf_code_id" };
        // Headers are set only on an empty header list, so existing layouts are kept and new rows
        // follow them through Row.
        if (rows.Columns("UDFTYPE").Length == 0) rows.SetColumns("UDFTYPE", typeCols);
        if (rows.Columns("UDFVALUE").Length == 0) rows.SetColumns("UDFVALUE", valueCols);
        List<Dictionary<string, string>> types = rows.Table("UDFTYPE");
        List<Dictionary<string, string>> values = rows.Table("UDFVALUE");
        // Highest numeric udf_type_id, with unparsable ids counted as 0 and an empty table giving
        // 0; ids "12" and "x" make the next new type 13.
        int nextId = types.Select(r => int.TryParse(r.GetValueOrDefault("udf_type_id"), out int n) ? n : 0).DefaultIfEmpty().Max();
        int added = 0, overwritten = 0, unresolved = 0;

        foreach (P6UdfColumn c in mine)
        {
            string table = c.Entity == FieldEntity.Resource ? "RSRC" : "TASK";
            string? own = c.P6TypeId;
            // The id match is an exact string compare against any table, while the fallback
            // compares table and label ignoring case.
            Dictionary<string, string>? have = own == null ? null : types.FirstOrDefault(r =>
                r.GetValueOrDefault("udf_type_id") == own);
            have ??= types.FirstOrDefault(r =>
                string.Equals(r.GetValueOrDefault("table_name"), table, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(r.GetValueOrDefault("udf_type_label"), c.Name, StringComparison.OrdinalIgnoreCase));
            if (have == null)
            {
                nextId++;
                string id = nextId.ToString(CultureInfo.InvariantCulture);
                have = Row(rows.Columns("UDFTYPE"));
                have["udf_type_id"] = id;
                have["table_name"] = table;
                have["udf_type_name"] = $"user_field_{id}";
                have["udf_type_label"] = c.Name;
                have["logical_data_type"] = Logical(c);
                have["super_flag"] = "N";
                have["export_flag"] = "Y";
                types.Add(have);
                added++;
            }
            else
            {
                // Counts every matched type, whether or not any of its values change.
                overwritten++;
            }

            // The matched row's own table_name picks the key lookup, so a type found by id on
            // PROJWBS routes values through the WBS keys.
            string typeId = have.GetValueOrDefault("udf_type_id") ?? "";
            // An existing type's logical type wins over the column's, so Fill converts values to
            // what that type stores.
            string logical = have.GetValueOrDefault("logical_data_type") ?? Logical(c);
            (Func<int, string?> Row, HashSet<string> Owned, bool OnProject) target =
                (have.GetValueOrDefault("table_name") ?? table).ToUpperInvariant() switch
                {
                    "PROJWBS" => (keys.UidWbsId, keys.KnownWbsIds, true),
                    "RSRC" => (keys.UidRsrcId, keys.KnownRsrcIds, false),
                    _ => (keys.UidTaskId, keys.KnownTaskIds, true),
                };

            // Activity and WBS values belong to a project: only this project's
            // (or unassigned) ones are replaced. Resource values are global.
            values.RemoveAll(v => v.GetValueOrDefault("udf_type_id") == typeId &&
                target.Owned.Contains(v.GetValueOrDefault("fk_id") ?? "") &&
                (!target.OnProject || string.IsNullOrEmpty(v.GetValueOrDefault("proj_id")) || v.GetValueOrDefault("proj_id") == projId));

            foreach (KeyValuePair<int, FieldValue?> entry in c.Values)
            {
                int key = entry.Key;
                FieldValue? v = entry.Value;
                // A null fk_id means the plan row has no counterpart in the target table; it is
                // counted and skipped.
                string? fkId = target.Row(key);
                if (fkId == null) { unresolved++; continue; }
                Dictionary<string, string> valueRow = Row(rows.Columns("UDFVALUE"));
                valueRow["udf_type_id"] = typeId;
                valueRow["fk_id"] = fkId;
                // Resource values carry an empty proj_id, matching the removal rule above that
                // treats them as global.
                valueRow["proj_id"] = target.OnProject ? projId : "";
                // A null value or one Fill cannot convert adds no row, so the old value stays
                // removed.
                if (v != null && Fill(valueRow, logical, v, minutesPerDay)) values.Add(valueRow);
            }
        }

        // A typical note reads "3 user field(s), 1 new, 2 written back to P6's own".
        List<string> parts = [$"{mine.Count} user field(s)"];
        if (added > 0) parts.Add($"{added} new");
        if (overwritten > 0) parts.Add($"{overwritten} written back to P6's own");
        notes.Add(string.Join(", ", parts));
        if (unresolved > 0) notes.Add($"{unresolved} value(s) not written — on rows the user field does not cover (an activity field's on a WBS band, a resource not in the file)");
    }

    private static string Logical(P6UdfColumn c)
    {
        // New types never get a duration type; durations become two-decimal floats, so FT_DURATION
        // only comes from existing types.
        return c.Categorical ? "FT_TEXT" : c.Type switch
        {
            FieldType.Number or FieldType.Duration => "FT_FLOAT_2_DECIMALS",
            FieldType.Cost => "FT_MONEY",
            FieldType.Date => "FT_START_DATE",
            _ => "FT_TEXT",
        };
    }

    private static bool Fill(Dictionary<string, string> row, string logical, FieldValue v, int minutesPerDay)
    {
        switch (logical.ToUpperInvariant())
        {
            case "FT_DURATION":
                // Minutes are used first, and a Number is read as minutes rounded half away from
                // zero; 90 is stored as "1.5" hours.
                int? minutes = v.Minutes ?? (v.Number is double dn ? (int)Math.Round(dn, MidpointRounding.AwayFromZero) : null);
                if (minutes is not int dm) return false;
                row["udf_number"] = (dm / 60.0).ToString("0.####", CultureInfo.InvariantCulture);
                return true;
            case "FT_INT":
            case "FT_FLOAT":
            case "FT_MONEY":
            case "FT_FLOAT_2_DECIMALS":
                // Minutes become days rounded to two decimals: 1200 minutes at 480 per day gives
                // 2.5. A flag gives 1 or 0.
                double? number = v.Number ?? (v.Minutes is int wholeMinutes ? Math.Round(wholeMinutes / (double)minutesPerDay, 2, MidpointRounding.AwayFromZero) : v.Flag is bool b ? (b ? 1 : 0) : null);
                if (number is not double d) return false;
                // The format gives up to four decimals without grouping, so 3.14159 becomes
                // "3.1416".
                row["udf_number"] = d.ToString("0.####", CultureInfo.InvariantCulture);
                return true;
            case "FT_END_DATE":
            case "FT_START_DATE":
                if (v.Date is not DateTime dt) return false;
                // Dates keep minutes, as with 2.5 days written for a start at 08:00 on the same
                // day; seconds are dropped.
                row["udf_date"] = dt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                return true;
            default:
                // Text is tried first, then Flag as Yes/No, then Number, then minutes as days with
                // a "d" suffix (720 minutes at 480 gives "1.5d"), then a date without time.
                string? text = v.Text ?? (v.Flag is bool fl ? (fl ? "Yes" : "No") : v.Number is double plainNumber ? plainNumber.ToString(CultureInfo.InvariantCulture) : v.Minutes is int dayMinutes ? (Math.Round(dayMinutes / (double)minutesPerDay, 2, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture) + "d" : v.Date is DateTime date ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null);
                // An empty string counts as no value, so no row is added.
                if (string.IsNullOrEmpty(text)) return false;
                row["udf_text"] = text;
                return true;
        }
    }

    private static Dictionary<string, string> Row(string[] cols)
    {
        Dictionary<string, string> r = P6Rows.NewRow();
        // Each column is present but null, giving every new row the table's full column set.
        foreach (string c in cols) r[c] = null!;
        return r;
    }
}
