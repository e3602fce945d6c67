using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnotro.Protocol;

/// <summary>The JSON the connector sends back for one verb.</summary>
public sealed record VerbAck
{
    /// <summary>Whether the work succeeded. When it did not, <see cref="Error"/> says why.</summary>
    public bool Ok { get; init; }

    /// <summary>What a query or read asked for, or <see langword="null"/> when there is nothing to send back.</summary>
    public JsonElement? Result { get; init; }

    /// <summary>Why the work failed. <see langword="null"/> when <see cref="Ok"/>.</summary>
    public VerbError? Error { get; init; }

    /// <summary>
    /// The project's state version once the verb's change is applied, or <see langword="null"/> when the verb reports
    /// none. Left out of the JSON when <see langword="null"/>.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? StateVersion { get; init; }

    /// <summary>A success, carrying <paramref name="result"/>.</summary>
    public static VerbAck Success(JsonElement result) =>
        new() { Ok = true, Result = result };

    /// <summary>A failure, with <paramref name="code"/> and <paramref name="message"/> as its error.</summary>
    public static VerbAck Fail(string code, string message) =>
        new() { Ok = false, Error = new VerbError { Code = code, Message = message } };
}
