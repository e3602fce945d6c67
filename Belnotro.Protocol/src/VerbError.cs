namespace Belnotro.Protocol;

/// <summary>Why a verb failed: a code to act on and a message to show.</summary>
public sealed record VerbError
{
    /// <summary>The kind of failure; a connector error unless set otherwise.</summary>
    public string Code { get; init; } = "connector-error";

    /// <summary>What the user sees about the failure.</summary>
    public string Message { get; init; } = "";
}
