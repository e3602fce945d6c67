using System.Globalization;

namespace Belnotro.Protocol.P6;

/// <summary>
/// The tables of a P6 export as plain rows: per table its column list and its rows (column → cell text,
/// null for an empty cell), tables in the order first seen. <see cref="Add"/> holds each table to the
/// <see cref="Limits"/> the rows travel with.
/// </summary>
public sealed class P6Rows
{
    private readonly List<string> _tables = [];
    private readonly Dictionary<string, string[]> _columns = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<Dictionary<string, string?>>> _rows = new(StringComparer.Ordinal);

    public P6Rows() { }

    /// <summary>Tables declared up front with their columns, in the given order.</summary>
    public P6Rows((string Table, string[] Columns)[] schema)
    {
        foreach (var (table, columns) in schema) SetColumns(table, columns);
    }

    /// <summary>The ceilings <see cref="Add"/> enforces; none when null.</summary>
    public ImportLimits? Limits { get; init; }

    /// <summary>Table names in the order first seen.</summary>
    public IReadOnlyList<string> Tables => _tables;

    /// <summary>An empty row. Column names match ignoring case.</summary>
    public static Dictionary<string, string?> NewRow() => new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The table's columns; empty for a table with none declared.</summary>
    public string[] Columns(string table) => _columns.TryGetValue(table, out var c) ? c : [];

    public void SetColumns(string table, string[] columns)
    {
        Table(table);
        _columns[table] = columns;
    }

    /// <summary>The table's rows: the live list, so adding to or removing from it changes the table.</summary>
    public List<Dictionary<string, string?>> Table(string table)
    {
        if (!_rows.TryGetValue(table, out var list))
        {
            _rows[table] = list = [];
            _tables.Add(table);
        }
        return list;
    }

    /// <summary>Appends a row; throws <see cref="ImportLimitException"/> when the table would pass its ceiling.</summary>
    public void Add(string table, Dictionary<string, string?> row)
    {
        var list = Table(table);
        if (Limits is { } limits)
        {
            var count = list.Count + 1;
            switch (table)
            {
                case "TASK": limits.CheckTasks(count); break;
                case "TASKPRED": limits.CheckLinks(count); break;
                case "RSRC": limits.CheckResources(count); break;
                case "TASKRSRC": limits.CheckAssignments(count); break;
                case "CALENDAR": limits.CheckCalendars(count); break;
            }
        }
        list.Add(row);
    }

    /// <summary>The rows as XER text under an ERMHDR line of the given version.</summary>
    public static string Emit(P6Rows rows, string version)
    {
        var today = DateTime.Today;
        return XerWriter.Write(rows, today,
            "ERMHDR\t" + version + "\t" + today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            + "\tProject\tbelnotro\tbelnotro\tdbxDatabaseNoName\tProject Management\tUSD");
    }
}
