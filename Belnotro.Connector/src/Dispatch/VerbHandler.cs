using System.Text.Json;
using Belnotro.Connector.Msp;
using Belnotro.Protocol;

namespace Belnotro.Connector.Dispatch;

/// <summary>Throw from a handler to produce a failure ack with a specific machine code (shared by all verb handlers).</summary>
internal sealed class VerbException(string code, string message) : Exception(message)
{
    /// <summary>
    /// The dispatcher copies this as the failure code of the ack.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>Base for verbs that take a payload and produce a result (6.a): bad payloads map to a
/// <c>bad-payload</c> ack instead of crashing the pipe worker; a <see cref="VerbException"/> thrown
/// from <c>Run</c> is mapped to its code by the dispatcher. Data-less verbs implement
/// <see cref="IVerbHandler"/> directly.</summary>
internal abstract class VerbHandler<TPayload, TResult> : IVerbHandler
{
    public VerbAck Execute(MspSession session, JsonElement? payload)
    {
        TPayload typed;
        // An absent payload, JSON null, or a deserializer returning null all fall back to a
        // default TPayload, made through reflection since payloads with required members cannot meet new().
        if (payload is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null })
        {
            try { typed = VerbJson.Deserialize<TPayload>(payload.Value) ?? Activator.CreateInstance<TPayload>(); }
            catch (JsonException ex) { return VerbAck.Fail("bad-payload", $"Payload failed to deserialize: {ex.Message}"); }
        }
        else typed = Activator.CreateInstance<TPayload>();
        return VerbAck.Success(VerbJson.ToElement(Run(session, typed)));
    }

    protected abstract TResult Run(MspSession session, TPayload payload);
}

/// <summary>Refusing handler for catalog verbs that have no real handler registered, so every
/// catalog verb still gets an ack.</summary>
internal sealed class NotImplementedHandler : IVerbHandler
{
    /// <summary>
    /// This uses "refused", not "unknown-verb", because the verb is declared in the catalog.
    /// </summary>
    public VerbAck Execute(MspSession session, JsonElement? payload) => VerbAck.Fail("refused", "verb not yet implemented");
}
