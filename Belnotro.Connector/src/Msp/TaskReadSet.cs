using System.Text;

namespace Belnotro.Connector.Msp;

/// <summary>
/// Which task fields a read fetches. Uid, ID, WBS, name, summary and milestone are always read;
/// every other field is read only when its flag is set, and the indexed custom families only for
/// the slot numbers listed.
/// </summary>
internal sealed class TaskReadSet
{
    public bool Notes { get; set; }
    public bool ParentUid { get; set; }
    public bool OutlineLevel { get; set; }
    public bool DurationMinutes { get; set; }
    public bool WorkMinutes { get; set; }
    public bool Start { get; set; }
    public bool Finish { get; set; }
    public bool ActualStart { get; set; }
    public bool ActualFinish { get; set; }
    public bool PercentComplete { get; set; }
    public bool Deadline { get; set; }
    public bool ConstraintType { get; set; }
    public bool ConstraintDate { get; set; }
    public bool Critical { get; set; }
    public bool Active { get; set; }
    public bool Estimated { get; set; }
    public bool TaskType { get; set; }
    public bool EffortDriven { get; set; }
    public bool ResourceNames { get; set; }
    public bool Predecessors { get; set; }
    public bool Successors { get; set; }
    public bool Slack { get; set; }
    public bool CalendarName { get; set; }
    public bool Priority { get; set; }
    public bool Manual { get; set; }
    public bool Baselines { get; set; }
    public bool AssignmentResourceNames { get; set; }

    // The wider surface read by TaskFieldsExtra.ReadScalars.
    public bool PercentWorkComplete { get; set; }
    public bool PhysicalPercentComplete { get; set; }
    public bool RemainingDuration { get; set; }
    public bool ActualDuration { get; set; }
    public bool ActualWork { get; set; }
    public bool RemainingWork { get; set; }
    public bool Cost { get; set; }
    public bool FixedCost { get; set; }
    public bool Hyperlink { get; set; }
    public bool Contact { get; set; }
    public bool Marked { get; set; }
    public bool HideBar { get; set; }
    public bool Rollup { get; set; }
    public bool DisplayOnTimeline { get; set; }
    public bool IgnoreResourceCalendar { get; set; }
    public bool Leveling { get; set; }
    public bool EarlyLate { get; set; }
    public bool Created { get; set; }
    public bool Guid { get; set; }
    public bool OutlineNumber { get; set; }

    // Indexed custom fields: the slot numbers to read.
    public HashSet<int> Text { get; } = new();
    public HashSet<int> Flag { get; } = new();
    public HashSet<int> Number { get; } = new();
    public HashSet<int> Date { get; } = new();
    public HashSet<int> CostN { get; } = new();
    public HashSet<int> DurationN { get; } = new();
    public HashSet<int> StartN { get; } = new();
    public HashSet<int> FinishN { get; } = new();
    public HashSet<int> OutlineCodeN { get; } = new();

    /// <summary>True when any field of the wider surface (read in one more pass) is asked for.</summary>
    public bool AnyExtra =>
        PercentWorkComplete || PhysicalPercentComplete || RemainingDuration || ActualDuration
        || ActualWork || RemainingWork || Cost || FixedCost || Hyperlink || Contact || Marked
        || HideBar || Rollup || DisplayOnTimeline || IgnoreResourceCalendar || Leveling || EarlyLate
        || Created || Guid || OutlineNumber
        || CostN.Count > 0 || DurationN.Count > 0 || StartN.Count > 0 || FinishN.Count > 0 || OutlineCodeN.Count > 0;

    /// <summary>Every field and every slot.</summary>
    public static TaskReadSet All()
    {
        var set = new TaskReadSet();
        foreach (var p in typeof(TaskReadSet).GetProperties())
            if (p.PropertyType == typeof(bool) && p.CanWrite) p.SetValue(set, true);
        Fill(set.Text, 30);
        Fill(set.Flag, 20);
        Fill(set.Number, 20);
        Fill(set.Date, 10);
        Fill(set.CostN, 10);
        Fill(set.DurationN, 10);
        Fill(set.StartN, 10);
        Fill(set.FinishN, 10);
        Fill(set.OutlineCodeN, 10);
        return set;
    }

    /// <summary>A key naming exactly the fields this set reads: two sets with the same signature
    /// read the same rows.</summary>
    public string Signature()
    {
        var sb = new StringBuilder();
        foreach (var p in typeof(TaskReadSet).GetProperties().OrderBy(p => p.Name, StringComparer.Ordinal))
            if (p.PropertyType == typeof(bool) && p.CanWrite)
                sb.Append((bool)p.GetValue(this)! ? '1' : '0');
        Slots(sb, "t", Text);
        Slots(sb, "f", Flag);
        Slots(sb, "n", Number);
        Slots(sb, "d", Date);
        Slots(sb, "c", CostN);
        Slots(sb, "u", DurationN);
        Slots(sb, "s", StartN);
        Slots(sb, "e", FinishN);
        Slots(sb, "o", OutlineCodeN);
        return sb.ToString();
    }

    private static void Fill(HashSet<int> slots, int max)
    {
        for (var i = 1; i <= max; i++) slots.Add(i);
    }

    private static void Slots(StringBuilder sb, string family, HashSet<int> slots)
    {
        sb.Append('|').Append(family);
        foreach (var i in slots.OrderBy(x => x)) sb.Append(i).Append(',');
    }
}
