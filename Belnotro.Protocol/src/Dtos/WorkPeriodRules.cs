namespace Belnotro.Protocol.Dtos;

public static class WorkPeriodRules
{
    /// <summary>The span work actually happens in, or null when it is the whole task. Overlapping periods are
    /// joined, as are touching periods at the same rate.</summary>
    public static IReadOnlyList<WorkPeriod>? Normalise(IEnumerable<WorkPeriod> raw, DateTime? taskStart, DateTime? taskFinish)
    {
        // Periods with no work or no length are dropped first. If none remain, the work spans the
        // whole task.
        var ordered = raw.Where(p => p.WorkMinutes > 0 && p.Finish > p.Start).OrderBy(p => p.Start).ToList();
        if (ordered.Count == 0) return null;
        var result = new List<WorkPeriod>();
        foreach (var p in ordered)
        {
            if (result.Count > 0)
            {
                var last = result[^1];
                // Overlapping periods join whatever their rates, and their work minutes add up.
                if (p.Start < last.Finish)
                    result[^1] = last with
                    {
                        Finish = p.Finish > last.Finish ? p.Finish : last.Finish,
                        WorkMinutes = last.WorkMinutes + p.WorkMinutes,
                    };
                else if (p.Start == last.Finish && SameRate(last, p))
                    result[^1] = last with { Finish = p.Finish, WorkMinutes = last.WorkMinutes + p.WorkMinutes };
                else
                    result.Add(p);
            }
            else
                result.Add(p);
        }

        // A single period within a minute of the task's start and finish is the whole task, so
        // null is returned.
        if (result.Count == 1 && taskStart is { } s && taskFinish is { } f
            && Math.Abs((result[0].Start - s).TotalMinutes) <= 1 && Math.Abs((result[0].Finish - f).TotalMinutes) <= 1)
            return null;
        return result;
    }

    /// <summary>Whether two periods are the same work at the same rate, to within the float error repeated
    /// normalisation accumulates.</summary>
    private static bool SameRate(WorkPeriod a, WorkPeriod b)
    {
        var ra = a.WorkMinutes / (a.Finish - a.Start).TotalMinutes;
        var rb = b.WorkMinutes / (b.Finish - b.Start).TotalMinutes;
        // The tolerance is relative, e.g. rates of 0.5 may differ by up to 5e-7.
        return Math.Abs(ra - rb) <= 1e-6 * Math.Max(ra, rb);
    }
}
