/*
 * Defines the serialized request for resource leveling and the entries of its Windows list. Nearly
 * every payload member is a nullable init-only value, and most of them are dropped from JSON
 * output when null.
 */
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// Payload for resource leveling; carries its own <c>UndoLabel</c> via <see cref="IUndoLabeled"/>.
/// </summary>
public sealed record ResourcesLevelPayload : IUndoLabeled
{
    /// <summary>
    /// Implements IUndoLabeled and defaults to an empty string rather than null when not set.
    /// </summary>
    public string UndoLabel { get; init; } = "";

    /// <summary>
    /// Clear, WithinSlack, Order, Uids and CanSplit carry no ignore attribute, so, unlike the
    /// members below, they are not dropped by attribute when null.
    /// </summary>
    public bool? Clear { get; init; }
    public bool? WithinSlack { get; init; }
    public string? Order { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Expenses { get; init; }
    public IReadOnlyList<int>? Uids { get; init; }
    public bool? CanSplit { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? From { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? To { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Basis { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>? ResourceUids { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ClearFirst { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Manual { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LevelWindow>? Windows { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Goal { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public double? Cap { get; init; }
}

/// <summary>
/// One entry of Windows; End is a non-nullable DateTime, so an entry built without it holds
/// DateTime.MinValue, while Rule and Uids default to empty.
/// </summary>
public sealed record LevelWindow
{
    public string Rule { get; init; } = "";
    public IReadOnlyList<int> Uids { get; init; } = [];
    public DateTime End { get; init; }
}
