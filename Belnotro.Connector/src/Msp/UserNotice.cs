namespace Belnotro.Connector.Msp;

/// <summary>
/// A user-visible notice, nameable from any layer, defined here as frozen
/// keys + text that the UI maps onto its own notifications.
/// </summary>
public sealed record UserNotice(string Key, string Text)
{
    /// <summary>Emitted just before COM work that reads project data.</summary>
    public const string Reading = "reading";

    /// <summary>Emitted once a read of project data is done.</summary>
    public const string ReadDone = "read-done";

    /// <summary>Emitted while MSP is busy, e.g. a native dialog is open.</summary>
    public const string Busy = "busy";

    /// <summary>Emitted while local gestures are held until MSP is safe to
    /// talk to.</summary>
    public const string Waiting = "waiting";
}
