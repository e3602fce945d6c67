using System.Text;

namespace Belnotro.Protocol.P6;

/// <summary>Write rows as XER text (the inverse of <see cref="XerReader"/>).</summary>
public static class XerWriter
{
    public static string Write(P6Rows rows, DateTime today, string? headerLine = null)
    {
        var sb = new StringBuilder();
        // Carry the original header through verbatim: XER interpretation depends on
        // the language of the site that wrote it, so we never synthesise one when
        // a header is at hand.
        sb.Append(headerLine is { Length: > 0 } ? headerLine
                  : "ERMHDR\t23.12\t" + today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + "\tProject\tbelnotro\tbelnotro\tdbxDatabaseNoName\tProject Management\tUSD")
          .Append("\r\n");

        foreach (var table in rows.Tables)
        {
            var cols = rows.Columns(table);
            // A table with no columns or no rows is left out entirely, so it does not survive a
            // read and write round trip.
            if (cols.Length == 0 || rows.Table(table).Count == 0) continue;
            sb.Append("%T\t").Append(table).Append("\r\n");
            sb.Append("%F\t").Append(string.Join('\t', cols)).Append("\r\n");
            foreach (var row in rows.Table(table))
            {
                sb.Append("%R");
                foreach (var c in cols)
                    sb.Append('\t').Append(Clean(row.GetValueOrDefault(c)));
                sb.Append("\r\n");
            }
        }
        // XerReader stops at this terminator.
        sb.Append("%E\r\n");
        return sb.ToString();
    }

    /// <summary>Cell text may not carry the structural characters.</summary>
    private static string Clean(string? v)
        => v is null ? "" : v.IndexOfAny(['\t', '\r', '\n']) >= 0 ? v.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ') : v;
}
