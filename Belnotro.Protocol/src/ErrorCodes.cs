/*
 * Holds the machine-readable error codes as string constants, grouped by where the failure arises:
 * activation and scope, targeting and sequencing, the local connector, the cloud API, the call
 * relay, billing gates, guest sessions and the language model. Every value is lowercase words
 * joined by hyphens.
 */
namespace Belnotro.Protocol;

/// <summary>Machine-readable error codes.</summary>
public static class ErrorCodes
{
    // --- activation / scope ---
    public const string NoProject = "no-project";
    /// <summary>
    /// Because these are const fields, each value is copied into every assembly that uses it when
    /// that assembly compiles. Changing a string therefore reaches other assemblies only once they
    /// are rebuilt.
    /// </summary>
    public const string WrongFile = "wrong-file";
    public const string FileNotOpen = "file-not-open";
    public const string NotActive = "not-active";
    public const string ReadOnly = "read-only";

    // --- targeting / sequencing ---
    public const string Busy = "busy";
    public const string UserEditing = "user-editing";
    public const string StaleTarget = "stale-target";
    public const string Refused = "refused";
    public const string UndoMismatch = "undo-mismatch";
    public const string MspGone = "msp-gone";
    public const string Unavailable = "unavailable";

    // --- connector-local ---
    public const string UnknownVerb = "unknown-verb";
    public const string BadPayload = "bad-payload";
    public const string ConnectorError = "connector-error";

    // --- cloud/api-level ---
    public const string BadRequest = "bad-request";
    public const string NotFound = "not-found";
    public const string SessionGone = "session-gone";
    public const string RunActive = "run-active";
    public const string RunLimit = "run-limit";
    public const string NoSchedule = "no-schedule";

    // --- MSP call relay ---
    public const string ConnectorOffline = "connector-offline";
    public const string ConnectorUpdateRequired = "connector-update-required";

    // --- billing gates ---
    public const string QuotaExceeded = "quota-exceeded";
    public const string NotEntitled = "not-entitled";
    public const string Conflict = "conflict";
    public const string ConfirmRequired = "confirm-required";
    public const string Forbidden = "forbidden";

    // --- guest (unauthenticated) demo ---
    /// <summary>The guest tried something that needs a signed-in account.</summary>
    public const string NeedsAccount = "needs-account";
    /// <summary>The guest session cap was reached.</summary>
    public const string GuestClosed = "guest-closed";

    // --- LLM (cloud) ---
    public const string LlmUnavailable = "llm-unavailable";

    /// <summary>
    /// Internal is the one code placed outside every group.
    /// </summary>
    public const string Internal = "internal";
}
