using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// One item of the calendar_exceptions array. Recurring items populate
/// <c>Recurrence</c> + <c>Block</c>; one-off items populate <c>Start</c> +
/// <c>Finish</c> + <c>Working</c>. Both shapes share <c>Name</c> and
/// whichever of the optional fields apply.
///
/// <c>Shifts</c> is an optional list of working-hour range strings,
/// e.g. ["8am-12pm", "1pm-5pm"].
/// </summary>
public sealed record CalendarExceptionDto
{
    /// <summary>
    /// Defaults to empty so an item read without a name still has a non-null Name.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>
    /// Start, Finish and Working have no ignore condition, so recurring items still write them, as
    /// DateTime.MinValue and false.
    /// </summary>
    public DateTime Start { get; init; }
    public DateTime Finish { get; init; }
    public bool Working { get; init; }

    /// <summary>
    /// Working hours as "9am-12pm"-style range strings. Omitted from the
    /// serialized output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Shifts { get; init; }

    /// <summary>
    /// Present only for recurring exceptions.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RecurrenceDto? Recurrence { get; init; }

    /// <summary>See <see cref="Recurrence"/>. Only present when Recurrence is set.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Block { get; init; }

    /// <summary>
    /// When true, consecutive days within <c>[Start, Finish)</c> are treated
    /// as one continuous event spanning the run. Omitted from the serialized
    /// output when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Continuous { get; init; }
}
