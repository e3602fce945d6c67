using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol.Dtos;

/// <summary>
/// One verb invocation inside a <c>batch.run</c>. <see cref="Payload"/> is the verb's own
/// DTO shape carried raw.
/// </summary>
public sealed record BatchCall
{
    /// <summary>The verb the call invokes (e.g. <c>"tasks.set_parent"</c>).</summary>
    public string Verb { get; init; } = "";

    /// <summary>
    /// The verb's raw DTO payload; omit it for payload-less verbs.
    /// </summary>
    public JsonElement? Payload { get; init; }

    /// <summary>
    /// Returned-value reference for a later call; omitted from the wire when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Placeholder { get; init; }
}

/// <summary>The <c>batch.run</c> request.</summary>
public sealed record BatchRunPayload : IBulkPayload, IUndoLabeled
{
    /// <inheritdoc />
    public string UndoLabel { get; init; } = "";

    /// <summary>Passed through to a new undo transaction's gesture id.</summary>
    public int? Gesture { get; init; }

    /// <summary>The calls, in submission order.</summary>
    public IReadOnlyList<BatchCall> Calls { get; init; } = Array.Empty<BatchCall>();

    /// <inheritdoc />
    public int ItemCount => Calls.Count;
}

/// <summary>
/// The batch.run result. <see cref="Warnings"/> carries warnings the per-call results
/// cannot; absent values are omitted from the wire.
/// </summary>
public sealed record BatchRunResult
{
    /// <summary>How many calls returned a success envelope.</summary>
    public required int Succeeded { get; init; }

    /// <summary>How many calls returned a failure envelope.</summary>
    public required int Failed { get; init; }

    /// <summary>One entry per submitted call, in entry order.</summary>
    public IReadOnlyList<BatchCallResult> Results { get; init; } = Array.Empty<BatchCallResult>();

    /// <summary>Pass-through undo.undo warnings; null when none.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Warnings { get; init; }

    /// <summary>Pass-through undo.undo backupPath when a ladder restore ran; null otherwise.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BackupPath { get; init; }

    /// <summary>Pass-through advisory undo note; null otherwise.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UndoNote { get; init; }

    /// <summary>
    /// Pass-through applied-empty marker for an undo that restored a rung carrying zero
    /// applied steps; omitted from the wire when <c>false</c>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool UndoEmptied { get; init; }
}
