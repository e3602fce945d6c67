using System;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// <c>file.save</c> — the project's native FileSave (the same as Ctrl+S / File > Save).
///
/// Refuses a project that has never been saved: FileSave on an Untitled project opens MS Project's modal Save As dialog,
/// the worst outcome for a headless verb. Returns the saved file's full path.
/// </summary>
internal sealed class FileSaveHandler : VerbHandler<FileSavePayload, FileSaveResult>
{
    protected override FileSaveResult Run(MspSession session, FileSavePayload payload)
    {
        var app = session.TypedApp;
        var project = session.RequireProject();

        // A null FullName becomes "", which then fails the separator check and is refused.
        string path = ProjectDataReader.SafeText(() => project.FullName) ?? "";
        // A saved project's FullName is a path containing a separator; a never-saved one has none.
        if (path.IndexOfAny(['\\', '/']) < 0)
            throw new VerbException("refused",
                "the file has never been saved - FileSave would open a modal Save As dialog; " +
                "save it manually in MS Project first.");

        // The path is read before the save and is what gets logged and returned.
        app.FileSave();
        session.LogMessage($"file: saved \"{path}\".");

        return new FileSaveResult { FullPath = path };
    }
}
