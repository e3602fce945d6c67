using System.Linq;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>files.list</c> — the set of projects open in MS Project. Always refreshes the open-file scan right before reporting.
/// </summary>
internal sealed class FilesListHandler : VerbHandler<FilesListPayload, FilesListResult>
{
    protected override FilesListResult Run(MspSession session, FilesListPayload payload)
    {
        // Rescanned first, so files opened or closed since the last scan are reflected.
        session.RefreshOpenFilesNow();
        return new FilesListResult { Files = session.OpenFiles.Select(f => f.ToOpenFileInfo()).ToList() };
    }
}
