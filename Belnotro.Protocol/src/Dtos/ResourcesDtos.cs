using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>Payload of <c>resources.create</c>.</summary>
public sealed record ResourcesCreatePayload : IBulkPayload, IUndoLabeled
{
    public string UndoLabel { get; init; } = "";
    /// <summary>
    /// When the items key is absent, this stays an empty list, so ItemCount needs no null check.
    /// </summary>
    public IReadOnlyList<ResourceCreateItem> Items { get; init; } = [];

    /// <summary>
    /// Derived from Items, so it is neither written to nor read from JSON. With no items it is 0.
    /// </summary>
    [JsonIgnore]
    public int ItemCount => Items.Count;
}

/// <summary>
/// Optional members are nullable with no default, so a field missing from the JSON stays null and
/// can be told apart from an explicit 0, false or empty value.
/// </summary>
public sealed record ResourceCreateItem
{
    public string Name { get; init; } = "";
    public string? Initials { get; init; }
    public string? Group { get; init; }
    public ResourceType? Type { get; init; }                 // Work (default) · Material · Cost
    public string? Unit { get; init; }
    public double? MaxUnitsPercent { get; init; }            // 100 = full time
    public RateSpec? StandardRate { get; init; }
    public RateSpec? OvertimeRate { get; init; }
    public string? BaseCalendar { get; init; }
    public string? AccrueAt { get; init; }                   // Start · End · Prorated
    public bool? VariesWithDuration { get; init; }           // EWA
    public bool? AllowDuplicate { get; init; }
    public IReadOnlyList<TextFieldValue>? Text { get; init; }
    /// <summary>number1.., duration&lt;n&gt;, start/finish&lt;n&gt;, flag&lt;n&gt; plus the catalogue aliases
    /// ResourceMaxUnits, StandardRateFormat, OvertimeRateFormat, OvertimeRate, AccrueAs, …</summary>
    public IReadOnlyList<FieldValue>? Fields { get; init; }
}

/// <summary>An amount per period, e.g. 1.25 per hour.</summary>
public sealed record RateSpec
{
    public double Amount { get; init; }
    public string? Per { get; init; }    // Minute · Hour · Day · Week · Month · Quarter · Year
}

/// <summary>Result of <c>resources.create</c>.</summary>
public sealed record ResourcesCreateResult : BulkWriteResult
{
    public IReadOnlyList<CreatedResource> Created { get; init; } = [];
}
