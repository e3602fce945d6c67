/*
 * Holds one batched verb's outcome: its name, an Ok flag, a raw JSON Result and an Error.
 */
using System.Text.Json;

namespace Belnotro.Protocol.Dtos;

public sealed record BatchCallResult
{
    public string Verb { get; init; } = "";
    public bool Ok { get; init; }
    public JsonElement? Result { get; init; }
    public VerbError? Error { get; init; }
}
