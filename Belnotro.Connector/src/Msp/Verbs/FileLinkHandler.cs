using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>file.link</c> — ensures the link for the named open project (or the active one) exists via
/// <see cref="MspSession.LinkFile"/> and returns its id and whether it was already linked.
/// </summary>
internal sealed class FileLinkHandler : VerbHandler<FileLinkPayload, FileLinkResult>
{
    protected override FileLinkResult Run(MspSession session, FileLinkPayload payload)
    {
        // A null or empty FullName falls back to the active project; a named file that isn't open
        // is an error rather than a silent fallback.
        var project = payload.FullName is { Length: > 0 } fullName
            ? session.FindOpenProject(fullName) ?? throw new VerbException("file-not-open", $"\"{fullName}\" is not open in MS Project.")
            : session.RequireProject();

        // LinkFile returns null when there is no project to link.
        var result = session.LinkFile(project)
            ?? throw new VerbException("no-project", "No project is open in MS Project.");
        var (fileId, alreadyLinked) = result;

        return new FileLinkResult { FileId = fileId, AlreadyLinked = alreadyLinked };
    }
}
