using System.Text.Json;

namespace Belnotro.Connector.Dispatch;

/// <summary>
/// One verb call as the hub hands it to the connector: <c>{type, requestId, fileId?, payload?}</c>
/// (a <c>payloadRef</c> has already been swapped for the payload by the hub client). Without a type
/// or a request id the envelope is dropped unanswered.
/// </summary>
internal sealed record ConnectorEnvelope
{
    /// <summary>The verb, e.g. <c>tasks:query</c>.</summary>
    public string? Type { get; init; }

    /// <summary>Echoed on the ack and on progress frames.</summary>
    public string? RequestId { get; init; }

    /// <summary>The addressed open file's durable id; null means the active file.</summary>
    public string? FileId { get; init; }

    /// <summary>The verb's payload; null when absent.</summary>
    public JsonElement? Payload { get; init; }
}
