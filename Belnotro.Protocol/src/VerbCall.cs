using System.Text.Json;

namespace Belnotro.Protocol;

/// <summary>One request from the client, as the connector receives it.</summary>
/// <param name="Payload">The verb's payload, or the unreadable wire message when it could not be read as one: see <see cref="FromWire"/></param>
public sealed record VerbCall(string Verb, object? Payload)
{
    /// <summary>
    /// Builds a call out of a request as it arrived, where the payload has not been read yet and may not be readable.
    /// </summary>
    /// <remarks>
    /// The connector is external to the client, so neither end can be checked against the other at build time. A
    /// message whose payload does not read as the verb's own is kept as it came, with the error, for the reply that
    /// says so.
    /// </remarks>
    public static VerbCall FromWire(string verb, JsonElement? payload)
    {
        // An unknown verb loses its payload just as a missing one does, so its call carries null.
        if (payload is not { } element || VerbCatalog.ByName(verb) is not { } descriptor)
            return new VerbCall(verb, null);
        try
        {
            return new VerbCall(verb, VerbJson.Deserialize(element, descriptor.PayloadType));
        }
        catch (JsonException error)
        {
            // Only reading errors are kept. The raw element lets Wire send the message back
            // unchanged and lets PayloadAs rethrow the error.
            return new VerbCall(verb, new Unreadable(element, error));
        }
    }

    /// <summary>The payload as it goes on the wire.</summary>
    public JsonElement? Wire => Payload switch
    {
        null => null,
        Unreadable u => u.Json,
        _ => VerbJson.ToElement(Payload),
    };

    /// <summary>
    /// The payload, read as the verb's own type: a new one where there was none.
    /// </summary>
    /// <remarks>
    /// A handler reads its payload through this instead of casting it. A payload of some other type is named in an
    /// <see cref="ArgumentException"/>; a payload the connector could not read throws the error that reading it gave,
    /// unchanged.
    /// </remarks>
    public T PayloadAs<T>() where T : new() => Payload switch
    {
        // A missing payload, including any unknown verb's, reads as a new T, so handlers need not
        // check for null.
        null => new T(),
        T given => given,
        Unreadable unreadable => throw unreadable.Error,
        var other => throw new ArgumentException($"{Verb} takes {typeof(T).Name}, not {other.GetType().Name}"),
    };

    /// <summary>The wire payload could not be read as this verb's: kept for the reply that says so, rather than thrown out.</summary>
    private sealed record Unreadable(JsonElement Json, JsonException Error);
}
