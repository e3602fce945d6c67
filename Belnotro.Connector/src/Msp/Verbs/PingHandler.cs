using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// ping — sanity check and server identity: (host machine, connector version, whether MS Project
/// is attached, whether a project is open and its name, whether read-only mode is on).
/// </summary>
internal sealed class PingHandler : VerbHandler<PingPayload, PingResult>
{
    private readonly System.Func<bool> readOnlyMode;

    public PingHandler(System.Func<bool> readOnlyMode)
    {
        // A delegate, read on every ping, so each reply shows the current read-only setting.
        this.readOnlyMode = readOnlyMode;
    }

    protected override PingResult Run(MspSession session, PingPayload payload)
    {
        // Without TypedApp no project is read, so ProjectOpen is false and ProjectName is null.
        Project? project = session.TypedApp != null ? session.TryGetProject() : null;
        return new PingResult
        {
            Machine = System.Environment.MachineName,
            ConnectorVersion = ConnectorVersion.Current,
            MspRunning = session.State == ConnectionState.Connected,
            ProjectOpen = project != null,
            ProjectName = project != null ? ProjectDataReader.SafeText(() => project.Name) : null,
            ReadOnlyMode = readOnlyMode(),
        };
    }
}
