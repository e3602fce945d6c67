namespace Belnotro.Protocol.Dtos;

/// <summary>Outcome of <c>links.remove</c>.</summary>
public sealed record LinksRemoveResult : BulkWriteResult
  {
    /// <summary>Number of links removed.</summary>
    public int   RemovedCount   { get; init; }
  }

/// <summary>Payload of <c>links.chain</c>: tasks linked in sequence, each to the next one.</summary>
public sealed record LinksChainPayload : IBulkPayload, IUndoLabeled
{
  /// <inheritdoc />
  public string UndoLabel { get; init; } = "";

  /// <summary>Task UIDs in chain order (at least two). Each consecutive pair gains a link.</summary>
  public IReadOnlyList<int> OrderedUids { get; init; } = Array.Empty<int>();

  /// <summary>Dependency type applied to every new link.</summary>
  public LinkType? Type { get; init; }

  /// <summary>Lag applied to every new link, in minutes.</summary>
  public int?      LagMinutes { get; init; }

  /// <summary>True when the lag is elapsed time.</summary>
  [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
  public bool?     LagElapsed { get; init; }

  /// <summary>Continue past summary rows instead of rejecting the whole request.</summary>
  [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
  public bool?     SkipSummaries { get; init; }

  /// <inheritdoc />
  [System.Text.Json.Serialization.JsonIgnore]
  public int ItemCount => Math.Max(0, OrderedUids.Count - 1);
}

/// <summary>Outcome of <c>links.chain</c>.</summary>
public sealed record LinksChainResult : BulkWriteResult
  {
    /// <summary>Links created (at most the payload's ItemCount).</summary>
    public int                      LinksCreated      { get; init; }

    /// <summary>Pairs that could not be linked.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>?   Rejected          { get; init; }

    /// <summary>Summary rows skipped (only with <see cref="LinksChainPayload.SkipSummaries"/>).</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<int>?      SkippedSummaries  { get; init; }
  }
