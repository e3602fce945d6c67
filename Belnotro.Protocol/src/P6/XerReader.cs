/*
 * Parses XER text line by line into P6Rows, dispatching on each line's leading tag. A %T line sets
 * the current table, %F gives that table's column names, and each %R maps its fields by position
 * onto those columns. Records that arrive out of that order are skipped with a warning. The ERMHDR
 * line is kept verbatim alongside its version and user fields.
 */
namespace Belnotro.Protocol.P6;

/// <summary>The XER tab-delimited format (ERMHDR / %T / %F / %R records).</summary>
public static class XerReader
{
    public sealed record XerFile(
        P6Rows Rows,
        /// <summary>Version component of the ERMHDR line (e.g. "19.12"); null when absent.</summary>
        string? Version,
        /// <summary>User column of the ERMHDR line; null when absent.</summary>
        string? ExportUser,
        IReadOnlyList<string> Warnings,
        /// <summary>Verbatim ERMHDR record. XER interpretation depends on the writing site's
        /// language, so we carry the header through untouched when writing back.</summary>
        string? HeaderLine = null);

    public static XerFile Read(string text, ImportLimits? limits = null)
    {
        var rows = new P6Rows { Limits = limits };
        var warnings = new List<string>();
        string? currentTable = null, version = null, user = null, header = null;
        string[]? columns = null;
        var lineNumber = 0;

        foreach (var rawLine in text.Split('\n'))
        {
            lineNumber++;
            // Splitting on '\n' and then trimming '\r' accepts both LF and CRLF line endings.
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0) continue;
            var fields = line.Split('\t');
            // Tags other than the five handled here fall through the switch and are silently
            // ignored.
            switch (fields[0])
            {
                case "ERMHDR":
                    version = fields.Length > 1 ? fields[1] : null;
                    user = fields.Length > 5 ? fields[5] : null;
                    header = line; // the form P6 wrote, as-is
                    break;

                case "%T":
                    currentTable = fields.Length > 1 ? fields[1].Trim() : null;
                    // Columns are reset so that a %R under a new %T with no %F is rejected instead
                    // of reusing the previous table's columns.
                    columns = null;
                    break;

                case "%F":
                    if (currentTable is null)
                    {
                        warnings.Add($"line {lineNumber}: %F before any %T — ignored");
                        break;
                    }
                    columns = fields.Skip(1).Select(f => f.Trim()).ToArray();
                    rows.SetColumns(currentTable, columns);
                    break;

                case "%R":
                    if (currentTable is null || columns is null)
                    {
                        warnings.Add($"line {lineNumber}: %R before %T/%F — ignored");
                        break;
                    }
                    var row = P6Rows.NewRow();
                    for (var i = 0; i < columns.Length; i++)
                    {
                        // Short rows get empty trailing cells, and extra fields beyond the column
                        // count are dropped.
                        var v = i + 1 < fields.Length ? fields[i + 1] : "";
                        // Empty cells become null, so "%R\tA\t\tC" over three columns yields A,
                        // null, C.
                        row[columns[i]] = v.Length == 0 ? null : v;
                    }
                    rows.Add(currentTable, row);
                    break;

                case "%E":
                    // Returning here ignores any lines after %E and skips the no-tables warning.
                    return new XerFile(rows, version, user, warnings, header);
            }
        }

        if (rows.Tables.Count == 0)
            warnings.Add("no %T tables found — is this an XER file?");
        return new XerFile(rows, version, user, warnings, header);
    }
}
