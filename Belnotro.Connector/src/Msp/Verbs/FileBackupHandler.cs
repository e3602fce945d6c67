/*
 * Sends a backup request to one of three BackupStore operations, chosen by kind, and returns that
 * operation's result as it is.
 */
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// Backup kinds for the open project file: a once-per-day copy, an hourly
/// copy, or a working copy (the default).
/// </summary>
internal sealed class FileBackupHandler : VerbHandler<FileBackupPayload, FileBackupResult>
{
    protected override FileBackupResult Run(MspSession session, FileBackupPayload payload)
    {
        var app = session.TypedApp;
        var project = session.RequireProject();
        // A null kind means working; trimming and lowercasing let " Day " match "day".
        string kind = (payload.Kind ?? "working").Trim().ToLowerInvariant();
        switch (kind)
        {
            // Day and hourly copies get only the project's full path, which is empty when it can't
            // be read.
            case "day":
                return BackupStore.EnsureDayCopy(
                    ProjectDataReader.SafeText(() => project.FullName) ?? "", session.LogMessage);
            case "hourly":
                return BackupStore.EnsureHourlyCopy(
                    ProjectDataReader.SafeText(() => project.FullName) ?? "", payload.Gesture, session.LogMessage);
            // Only the working copy gets the live application, the project and the reason.
            case "working":
                return BackupStore.TakeWorkingCopy(
                    app, project, payload.Gesture, payload.Reason, session.LogMessage);
            default:
                // The error message echoes the kind exactly as it was sent, before trimming.
                throw new VerbException("bad-payload", $"kind '{payload.Kind}': use day | hourly | working");
        }
    }
}
