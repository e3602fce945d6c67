/*
 * Exports the open project to a separate XML or .mpp file through the app's Save As, and checks
 * the request before writing anything. The path is made absolute and given the format's extension
 * if it has none. It is refused if the extension doesn't match the format, the directory is
 * missing, the path lies under a Windows or Program Files folder, the path is the open file, or
 * the file already exists and overwrite wasn't passed. Alerts are turned off around each Save As
 * and put back afterwards. If an XML save leaves the project pointing at the export, a project
 * that already had a saved name is saved back under that name as .mpp; a never-saved one gets a
 * warning instead.
 */
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>file:export — save the project elsewhere, leaving the open file untouched unless asked.</summary>
internal sealed class FileExportHandler : VerbHandler<FileExportPayload, FileExportResult>
{
    protected override FileExportResult Run(MspSession session, FileExportPayload payload)
    {
        var app = session.TypedApp;
        var project = session.RequireProject();
        var warnings = new List<string>();

        // Format defaults to xml when null and is matched ignoring case and surrounding spaces, so
        // " MPP " is accepted as mpp.
        string format = (payload.Format ?? "xml").Trim().ToLowerInvariant();
        if (format is not "xml" and not "mpp")
            throw new VerbException("bad-payload", $"format '{payload.Format}': use xml | mpp");
        if (string.IsNullOrWhiteSpace(payload.Path))
            throw new VerbException("bad-payload", "path is required");

        string target = Path.GetFullPath(payload.Path);
        // Only a path with no extension gets one: "C:\out\plan" with xml becomes
        // "C:\out\plan.xml", while "C:\out\plan.txt" keeps .txt and is refused just below.
        if (!Path.HasExtension(target)) target += format == "xml" ? ".xml" : ".mpp";
        string ext = Path.GetExtension(target).ToLowerInvariant();
        if (ext != (format == "xml" ? ".xml" : ".mpp"))
            throw new VerbException("refused", $"path must end in .{format} for a {format} export (got {ext})");

        string? dir = Path.GetDirectoryName(target);
        if (dir is null || !Directory.Exists(dir))
            throw new VerbException("refused", $"directory does not exist: {dir}");
        // Never write into a system folder — no legitimate export lands there.
        string[] guarded =
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.System),
        };
        // A separator is appended after trimming any trailing one, so "C:\Windows" blocks
        // "C:\Windows\x.xml" but not "C:\WindowsBackup\x.xml"; folders that come back empty are
        // skipped.
        foreach (string g in guarded)
            if (!string.IsNullOrEmpty(g)
                && target.StartsWith(g.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                throw new VerbException("refused", $"refusing to write into a system folder: {dir}");

        string current = ProjectDataReader.SafeText(() => project.FullName) ?? "";
        // Compared ignoring case, like Windows paths; target is already a full path.
        if (string.Equals(target, current, StringComparison.OrdinalIgnoreCase))
            throw new VerbException("refused", "that is the open file itself — use file:save to save it");
        if (File.Exists(target) && payload.Overwrite != true)
            throw new VerbException("refused", $"file exists: {target} (pass overwrite:true to replace it)");

        string oldFull = ProjectDataReader.SafeText(() => project.FullName) ?? "";
        // Captured before saving, so the check after the save can compare against the old name and
        // tell whether there is an earlier file to return to.
        bool neverSaved = MspSession.IsNeverSaved(oldFull);
        bool oldAlerts = true;
        // If reading DisplayAlerts throws, oldAlerts stays true, so alerts are restored as on.
        try { oldAlerts = app.DisplayAlerts; app.DisplayAlerts = false; } catch { }
        try
        {
            // XML is written through FileSaveAs with the MSProject.XML format ID; mpp uses the
            // plain pjMPP format.
            if (format == "xml")
                app.FileSaveAs(target, PjFileFormat.pjMPP, FormatID: "MSProject.XML");
            else
                app.FileSaveAs(target, PjFileFormat.pjMPP);
        }
        finally
        {
            // Restore alerts exactly as we found them.
            try { app.DisplayAlerts = oldAlerts; } catch { }
        }

        // SaveAs may have re-homed the project onto the export (XML); if so, put it back on the original file.
        bool repointed = !string.Equals(
            ProjectDataReader.SafeText(() => project.FullName) ?? "", oldFull, StringComparison.OrdinalIgnoreCase);
        // Only XML exports are moved back; an mpp export that repoints the project is just
        // reported through ProjectNowPointsAtExport.
        if (format == "xml" && repointed)
        {
            // With no earlier file to return to, the project stays on the XML and repointed
            // remains true in the result.
            if (neverSaved)
                warnings.Add("the project had never been saved as .mpp; it now refers to the exported "
                    + "XML — Save As .mpp in MS Project to keep working on a Project file");
            else
            {
                // Save it back as .mpp under its old name so the original file holds it again.
                try { try { app.DisplayAlerts = false; } catch { } app.FileSaveAs(oldFull, PjFileFormat.pjMPP); repointed = false; }
                catch (Exception ex) { warnings.Add($"could not re-associate the project with {oldFull}: {ex.Message} — Save As .mpp in MS Project"); }
                finally { try { app.DisplayAlerts = oldAlerts; } catch { } }
            }
        }

        // If the file can't be read after the save, the size is reported as 0 and the export is
        // not failed over it.
        long bytes = 0;
        try { bytes = new FileInfo(target).Length; }
        catch { }
        session.LogMessage($"file: exported {format} to \"{target}\" ({bytes} bytes).");

        // Warnings is null rather than an empty list when nothing went wrong.
        return new FileExportResult
        {
            FullPath = target,
            Bytes = bytes,
            ProjectNowPointsAtExport = repointed,
            Warnings = warnings.Count > 0 ? warnings : null,
        };
    }
}
