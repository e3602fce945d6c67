using System;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>One activity pushed out by leveling, and by how much.</summary>
public sealed record LeveledTask
{
    public required int Uid { get; init; }
    /// <summary>
    /// Defaults to empty and has no ignore attribute, so the key is always written.
    /// </summary>
    public string Name { get; init; } = "";
    /// <summary>
    /// Required even for a task that did not move. Only Start and StartBefore are dropped then.
    /// </summary>
    public required int DelayMinutes { get; init; }

    /// <summary>Where the task now starts after leveling. Null when it did
    /// not move.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? Start { get; init; }

    /// <summary>Where the task started before leveling. Null when it did
    /// not move.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? StartBefore { get; init; }
}
