using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol.Dtos;
using Project = Microsoft.Office.Interop.MSProject.Project;

namespace Belnotro.Connector.Msp.Verbs;

/// Verb: file:restore — put the open file back to a backup it kept.
internal sealed class FileRestoreHandler : VerbHandler<FileRestorePayload, FileRestoreResult>
{
    protected override FileRestoreResult Run(MspSession session, FileRestorePayload payload)
    {
        var app = session.TypedApp;
        var project = session.RequireProject();
        var fullPath = ProjectDataReader.SafeText(() => project.FullName) ?? string.Empty;
        // Checked first: with no file on disk there is nothing to copy over, and nothing has been
        // changed yet.
        if (MspSession.IsNeverSaved(fullPath))
            throw new VerbException("refused", "the file has never been saved - there is nothing on disk to restore over.");
        if (string.IsNullOrWhiteSpace(payload.Path))
            throw new VerbException("bad-payload", "path is required (a copy listed by file:backups)");
        // Normalised so the store is asked about the same full path that is later copied from.
        var source = Path.GetFullPath(payload.Path);
        if (!BackupStore.Knows(fullPath, source))
            throw new VerbException("refused", $"{source} is not a backup belnotro keeps for \"{fullPath}\" — restore only ever uses the store's own copies.");
        var warnings = new List<string>();
        // Starts true: if reading DisplayAlerts throws, the finally block turns alerts back on.
        var oldAlerts = true;
        try { oldAlerts = app.DisplayAlerts; app.DisplayAlerts = false; } catch { } // file verbs run silent; restored below
        string? replaced = null;
        try
        {
            try { project.Activate(); } catch { } // the replaced copy is of the active project
            // A failure to keep a copy of the current state only adds a warning; the restore still
            // goes ahead.
            try
            {
                (string? saved, string why) = BackupStore.TakeReplacedCopy(app, fullPath, source, session.LogMessage);
                replaced = saved;
                if (saved == null) warnings.Add($"no copy of the file as it stood was kept: {why}");
            }
            catch (Exception x) { warnings.Add("no copy of the file as it stood was kept: " + x.Message); }

            // Validate the source before touching anything else — a bad path must come back "the file was
            // left as it is", not "an empty project was left open".
            if (!File.Exists(source))
                throw new VerbException("refused", $"{source} is not a backup belnotro keeps for \"{fullPath}\" — the file was left as it is.");

            // Close over a disposable project, not over the one being restored: overwriting the file a
            // _MSProject still points at fails, and closing it would open a prompt (a number field's unit
            // set by the broken build being restored) in the user's face, with every dialog suppressed.
            Project? placeholder = null;
            try { placeholder = app.Projects.Add(); project.Activate(); } catch { placeholder = null; }
            // Closes the active project without saving, so any unsaved changes in it are dropped.
            app.FileCloseEx(PjSaveType.pjDoNotSave);

            Exception? io = null;
            try { File.Copy(source, fullPath, overwrite: true); }
            catch (Exception x) { io = x; }
            // Reopened even when the copy failed, so the user gets the file back; io keeps the
            // copy's error over the open's.
            try { app.FileOpenEx(fullPath, ReadOnly: false, PoolOpen: PjPoolOpen.pjPromptPool); }
            catch (Exception x) { io ??= x; }
            if (placeholder != null)
                try { placeholder.Activate(); app.FileCloseEx(PjSaveType.pjDoNotSave); }
                catch (Exception x) { warnings.Add("an empty project was left open: " + x.Message); }

            if (io != null) throw new VerbException("connector-error", "restore failed: " + io.Message + " — the file is as it was, and the backup is at " + source);
        }
        catch (Exception ex) when (ex is not VerbException)
        {
            // Only errors other than VerbException are wrapped here; refusals raised above pass
            // through unchanged.
            throw new VerbException("connector-error", "restore failed: " + ex.Message + " — the backup is at " + source);
        }
        finally
        {
            // Put back on every path, refusals included; a failure here is ignored so it cannot
            // replace the restore's own outcome.
            try { app.DisplayAlerts = oldAlerts; } catch { }
        }

        session.RefreshSnapshot();
        session.LogMessage($"backup: restored \"{fullPath}\" from {source}.");
        return new FileRestoreResult
        {
            FullPath = fullPath,
            ReplacedCopy = replaced,
            Warnings = warnings.Count > 0 ? warnings : null
        };
    }
}
