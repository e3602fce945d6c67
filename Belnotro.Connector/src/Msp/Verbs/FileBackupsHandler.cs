using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// Verb: file:backups — the in-file safety net of the open project.
internal sealed class FileBackupsHandler : VerbHandler<FileBackupsPayload, FileBackupsResult>
{
    protected override FileBackupsResult Run(MspSession session, FileBackupsPayload payload)
    {
        var project = session.RequireProject();
        // A null full name is passed on as an empty string, so the listing never receives null.
        return BackupStore.List(ProjectDataReader.SafeText(() => project.FullName) ?? string.Empty);
    }
}
