namespace Belnotro.Protocol;

/// <summary>A schedule's hard ceiling, per kind of thing.</summary>
public sealed record ImportLimits(
    int Tasks, int Links, int Resources, int Assignments, int Calendars, long TextBytes)
{
    /// <summary>What a schedule the task guard refuses was turned away by, for the user; <see langword="null"/> for the
    /// ordinary message.</summary>
    public string? TasksReason { get; init; }

    /// <summary>Throws <see cref="ImportLimitException"/> when the schedule has more tasks than the ceiling.</summary>
    /// <remarks>
    /// When <see cref="TasksReason"/> is set, that text is the exception's message instead of the ordinary one.
    /// </remarks>
    public void CheckTasks(int count)
    {
        // Strictly more than the ceiling is refused, as in Check; the custom reason only replaces
        // the message.
        if (TasksReason is not null && count > Tasks)
            throw new ImportLimitException(TasksReason);
        // Also reached without a custom reason, giving the ordinary message.
        Check(count, Tasks, "tasks");
    }

    public void CheckLinks(int count) => Check(count, Links, "links");

    public void CheckResources(int count) => Check(count, Resources, "resources");

    public void CheckAssignments(int count) => Check(count, Assignments, "resource assignments");

    public void CheckCalendars(int count) => Check(count, Calendars, "calendars");

    static void Check(int count, int max, string what)
    {
        // A count equal to max passes. With max 10000, a count of 10001 is refused and the message
        // shows "10,000", grouped by the current culture.
        if (count > max)
            throw new ImportLimitException(
                $"This file has more than {max:n0} {what} and a schedule holds at most {max:n0}, so it was not imported.");
    }
}

/// <summary>The import is turned away rather than stored half-built. One place, so every format that imports says the
/// same with the same number in it.</summary>
public sealed class ImportLimitException(string message) : Exception(message);
