/*
 * Takes one incoming envelope, looks its verb up in the catalog and passes the payload to the
 * registered handler, turning every refusal or exception into a failure ack. Before a handler
 * runs, Handle applies gates in a fixed order: unknown verb, read-only switch, open modal dialog,
 * addressed-file resolution and focus, attached app with an open project, then the file's write
 * block. While the handler runs, the session carries the envelope's FileId and
 * WriteSupport.Progress relays progress to the status bar and the caller; both are reset in
 * finally. CreateDefault builds a table covering every catalog verb, which the constructor checks.
 */
using System.Runtime.InteropServices;
using Belnotro.Connector.Msp;
using Belnotro.Connector.Msp.Verbs;
using Belnotro.Protocol;

namespace Belnotro.Connector.Dispatch;

/// <summary>Routes incoming verbs to their handler and enforces cross-cutting rules: catalog gate
/// (undeclared verb = refusal), 6.b read-only gate + modal-dialog busy pre-checks for Risk≥1 verb
/// handlers, and 6.c status-bar progress around every verb handler call.</summary>
internal sealed class VerbDispatcher
{
    private readonly Dictionary<string, IVerbHandler> _handlers;
    /// <summary>
    /// Called on each Handle, so flipping the switch affects the next verb without rebuilding the
    /// dispatcher.
    /// </summary>
    private readonly Func<bool> _readOnlyMode;
    /// <summary>
    /// Only used as text in the read-only refusal, naming where the user can switch it off.
    /// </summary>
    private readonly string _readOnlySwitch;

    public VerbDispatcher(Dictionary<string, IVerbHandler> handlers, Func<bool> readOnlyMode, string readOnlySwitch = "the connector's Read-only switch")
    {
        _handlers = handlers;
        _readOnlyMode = readOnlyMode;
        _readOnlySwitch = readOnlySwitch;
        // Extra handlers not in the catalog are accepted here, but a catalog verb with no entry
        // stops construction.
        var missing = VerbCatalog.All.Select(v => v.Name).Where(name => !handlers.ContainsKey(name)).ToList();
        if (missing.Count > 0)
            throw new InvalidOperationException("VerbDispatcher is missing handlers for catalog verbs: " + string.Join(", ", missing) +
                                                ". Register a real handler or NotImplementedHandler for each.");
    }

    public static VerbDispatcher CreateDefault(Func<bool> readOnlyMode, string readOnlySwitch = "the connector's Read-only switch")
    {
        // Ordinal comparison makes verb names case-sensitive; indent and outdent share one handler
        // type, built with false and true respectively.
        var handlers = new Dictionary<string, IVerbHandler>(StringComparer.Ordinal)
        {
            ["connector:ping"] = new PingHandler(readOnlyMode),
            ["project:summary"] = new ProjectSummaryHandler(),
            ["tasks:query"] = new TasksQueryHandler(),
            ["task:get"] = new TaskGetHandler(),
            ["resources:query"] = new ResourcesQueryHandler(),
            ["assignments:query"] = new AssignmentsQueryHandler(),
            ["calendars:list"] = new CalendarsListHandler(),
            ["fields:list"] = new FieldsListHandler(),
            ["links:query"] = new LinksQueryHandler(),
            ["file:link"] = new FileLinkHandler(),
            ["files:list"] = new FilesListHandler(),

            ["tasks:update"] = new TasksUpdateHandler(),
            ["tasks:create"] = new TasksCreateHandler(),
            ["tasks:delete"] = new TasksDeleteHandler(),
            ["tasks:indent"] = new TasksIndentHandler(false),
            ["tasks:outdent"] = new TasksIndentHandler(true),
            ["tasks:move"] = new TasksMoveHandler(),
            ["selection:get"] = new SelectionGetHandler(),
            ["links:add"] = new LinksAddHandler(),
            ["links:remove"] = new LinksRemoveHandler(),
            ["links:chain"] = new LinksChainHandler(),
            ["resources:create"] = new ResourcesCreateHandler(),
            ["resources:update"] = new ResourcesUpdateHandler(),
            ["resources:delete"] = new ResourcesDeleteHandler(),
            ["assignments:add"] = new AssignmentsAddHandler(),
            ["assignments:update"] = new AssignmentsUpdateHandler(),
            ["assignments:remove"] = new AssignmentsRemoveHandler(),
            ["fields:rename"] = new FieldsRenameHandler(),
            ["file:save"] = new FileSaveHandler(),
            ["file:backup"] = new FileBackupHandler(),
            ["file:backups"] = new FileBackupsHandler(),
            ["file:restore"] = new FileRestoreHandler(),
            ["project:options"] = new ProjectOptionsHandler(),
            ["project:info"] = new ProjectInfoHandler(),
            ["view:apply"] = new ViewApplyHandler(),
            ["project:update"] = new ProjectUpdateHandler(),
            ["file:export"] = new FileExportHandler(),
            ["calendars:update"] = new CalendarsUpdateHandler(),
            // Universal verbs:
            ["resources:level"] = new ResourcesLevelHandler(),
            ["baseline:save"] = new BaselineSaveHandler(),
            ["baseline:clear"] = new BaselineClearHandler(),
            ["project:move"] = new ProjectMoveHandler(),
            ["project:calculate"] = new ProjectCalculateHandler(),
            ["view:bars"] = new ViewBarsHandler(),
            ["view:text"] = new ViewTextHandler(),
            ["tasks:shift"] = new TasksShiftHandler(),
            ["view:outline"] = new ViewOutlineHandler(),
            // Further capabilities:
            ["tasks:sort"] = new TasksSortHandler(),
            ["wbs:renumber"] = new WbsRenumberHandler(),
            ["fields:define"] = new FieldsDefineHandler(),
            ["edit:undo"] = new EditUndoHandler(),
            ["view:goto"] = new ViewGotoHandler(),
            ["tasks:select"] = new TasksSelectHandler(),
            ["filter:set"] = new FilterSetHandler(),
            ["filter:clear"] = new FilterClearHandler(),
            ["timeline:get"] = new TimelineGetHandler(),
            ["views:list"] = new ViewsListHandler(),
            ["view:define"] = new ViewDefineHandler(),
            ["table:define"] = new TableDefineHandler(),
            ["filter:define"] = new FilterDefineHandler(),
        };
        // Added after the initializer because the lambda captures the dictionary itself: lookups
        // happen when a batch runs, so they also see the fallback handlers added below, and an
        // unknown name yields null.
        handlers["batch:run"] = new BatchRunHandler(name => handlers.GetValueOrDefault(name));
        // Any catalog verb not listed above gets a refusing handler, so the constructor's
        // completeness check passes.
        foreach (var v in VerbCatalog.All)
            if (!handlers.ContainsKey(v.Name)) handlers[v.Name] = new NotImplementedHandler();
        return new VerbDispatcher(handlers, readOnlyMode, readOnlySwitch);
    }

    /// <summary>6.c: <paramref name="progress"/> is called from the handler thread; null swallows
    /// the progress reports.</summary>
    public VerbAck Handle(MspSession session, ConnectorEnvelope envelope, out string ackType, Action<VerbProgress>? progress = null)
    {
        var type = envelope.Type ?? "";
        var descriptor = VerbCatalog.ByName(type);
        // Example: an envelope typed "tasks:frobnicate" that the catalog lacks is answered as
        // "tasks:frobnicate:ack" with code unknown-verb; a null type gives ":ack".
        ackType = descriptor?.AckType ?? type + ":ack";   // keep the wire contract: every verb shape gets its ack

        if (descriptor is null || !_handlers.TryGetValue(descriptor.Name, out var handler))
            return VerbAck.Fail("unknown-verb", $"Unknown verb '{type}'.");

        // 6.b: pre-checks for Risk≥1 verb handlers.
        if (descriptor.Risk != Risk.Read && _readOnlyMode())
            return VerbAck.Fail("read-only", $"Read-only is on ({_readOnlySwitch}) — switch it off and ask again.");
        // Checked after the read-only gate, so the read-only refusal wins when both apply; read
        // verbs skip both checks and run even with a dialog open.
        if (descriptor.Risk != Risk.Read && session.IsModalDialogOpen())
            return VerbAck.Fail("busy", "MS Project has a dialog open — close it and ask again.");

        // File addressing — resolve the targeted file first (a busy/absent app takes its normal
        // refusal path). Project-writing verbs and window verbs need it to be the focused file.
        Microsoft.Office.Interop.MSProject.Project? addressed = null;
        // Only envelopes naming a file go through resolution; without one, the session's current
        // project is used further down.
        if (envelope.FileId is not null)
        {
            // Resolution failures keep their own VerbException code; busy COM errors become a
            // retryable busy ack.
            try { addressed = session.ResolveProject(envelope.FileId); }
            catch (VerbException vex) { return VerbAck.Fail(vex.Code, vex.Message); }
            catch (COMException ex) when (ComErrors.IsBusy(ex)) { return VerbAck.Fail("busy", "MS Project is busy (starting up, loading a file, or in a dialog); retry shortly."); }
            // A null result after a successful call is treated as the app not being attached.
            if (addressed is null) return VerbAck.Fail("no-project", "MS Project is not running (connector not attached).");
            // Writes, and window verbs even when they only read, are refused unless the addressed
            // file is the active one; a read verb whose descriptor has Window false runs on a
            // background file.
            if ((descriptor.Risk != Risk.Read || descriptor.Window) && !session.IsActive(addressed))
            {
                // The name read goes through Safe with a fallback, and a null result is also
                // replaced, so the refusal message can always be built.
                var name = ProjectDataReader.Safe(() => addressed.Name, "that file") ?? "that file";
                return VerbAck.Fail("not-active", $"Focus \"{name}\" in MS Project — belnotro only changes the focused file.");
            }
        }

        // Without an addressed file, every verb except ping and files:list needs an attached app with an open project.
        if (descriptor.Name == "connector:ping" || descriptor.Name == "files:list") { /* work without an open project */ }
        else if (envelope.FileId is null && session.TypedApp is null)   // FileId handled (and checked) by ResolveProject above
            return VerbAck.Fail("no-project", "MS Project is not running (connector not attached).");
        else try
        {
            // Only reached without a FileId and with an app attached; TryGetProject can throw a
            // busy COM error, which the catch turns into a busy ack rather than a connector-error.
            if (envelope.FileId is null && session.TryGetProject() is null) return VerbAck.Fail("no-project", "No project is open in MS Project.");
        }
        catch (COMException ex) when (ComErrors.IsBusy(ex))
        {
            return VerbAck.Fail("busy", "MS Project is busy (starting up, loading a file, or in a dialog); retry shortly.");
        }

        // 7.c: a file the session reports as write-blocked is observe-only — checked before the verb runs.
        if (descriptor.Risk != Risk.Read)
        {
            string? writeBlock;
            // addressed is null when no FileId was given, so the lookup falls back to the current
            // project; only the first tuple item, the block description, is used.
            try { writeBlock = session.WriteBlockOf(addressed ?? session.TryGetProject())?.Item1; }
            catch (COMException ex) when (ComErrors.IsBusy(ex))
            {
                return VerbAck.Fail("busy", "MS Project is busy (starting up, loading a file, or in a dialog); retry shortly.");
            }
            // A blocked file is refused with the same read-only code as the switch, the
            // description embedded in the message.
            if (writeBlock is not null)
                return VerbAck.Fail("read-only", $"This file has {writeBlock}: belnotro reads it but does not change it.");
        }

        // 6.c: status-bar sentence while the verb runs; ping stays silent.
        var status = descriptor.Name == "connector:ping" ? null : session.TypedApp;
        // Setting StatusBar is a COM write; if it throws, status is nulled so neither the progress
        // callback nor the finally block touches the status bar again.
        try { if (status is not null) status.StatusBar = descriptor.Risk == Risk.Read ? "belnotro is reading the schedule…" : "belnotro is applying a change…"; }
        catch { status = null; }

        // Per-operation progress refreshes the status bar and is forwarded to the caller.
        WriteSupport.Progress = p =>
        {
            // Status-bar errors are swallowed so a failing update never aborts the verb; a report
            // with Total 0 changes no text. Example: Done 3, Total 12 shows "… 3 of 12".
            try { if (status is not null && p.Total > 0) status.StatusBar = $"belnotro is applying a change… {p.Done} of {p.Total}"; } catch { }
            // Forwarded even when the status bar is unavailable.
            progress?.Invoke(p);
        };

        // The envelope's FileId is pinned on the session for the duration of the verb.
        var dataVersionBefore = session.DataVersion;
        // Set just before the try and cleared in finally, so handlers see the envelope's file for
        // exactly this call.
        session.ScopedFileId = envelope.FileId;
        try
        {
            // Cached export data and task rows are dropped before any data-changing verb runs.
            if (descriptor.ChangesData) { MspdiExport.InvalidateCache(); TasksQueryHandler.InvalidateCache(); }
            if (descriptor.Risk != Risk.Read)
            {
                // Writes get a longer COM retry budget while MS Project is busy.
                using var retry = ComMessageFilter.RetryScope(10_000);
                // The retry scope is disposed when this branch returns, so only the write handler
                // call runs under the 10_000 budget.
                return handler.Execute(session, envelope.Payload);
            }
            return handler.Execute(session, envelope.Payload);
        }
        catch (COMException ex) when (ComErrors.IsServerGone(ex))
        {
            // Catch filters are tried in order, so a disconnected server detaches the session and
            // acks msp-gone instead of being classed as busy.
            session.Detach("MS Project exited.");
            return VerbAck.Fail("msp-gone", "MS Project exited or the COM server disconnected.");
        }
        catch (COMException ex) when (ComErrors.IsBusy(ex))
        {
            return VerbAck.Fail("busy", "MS Project is busy (modal dialog or mid-gesture); retry shortly.");
        }
        catch (VerbException vex)
        {
            // Handlers signal chosen failure codes by throwing VerbException; its code and message
            // pass through unchanged.
            return VerbAck.Fail(vex.Code, vex.Message);
        }
        catch (Exception ex)
        {
            // Any other exception becomes connector-error carrying only its message, so a handler
            // crash is still answered with an ack.
            return VerbAck.Fail("connector-error", ex.Message);
        }
        finally
        {
            // Cleared so later work on this thread does not report into this verb's caller or
            // status bar.
            WriteSupport.Progress = null;
            session.ScopedFileId = null;
            // Example: a verb with ChangesData false that starts at data version 5 and ends at 6
            // is logged, but its ack is returned unchanged.
            if (!descriptor.ChangesData && dataVersionBefore is { } beforeVersion &&
                session.DataVersion is { } afterVersion && afterVersion != beforeVersion)
                session.LogMessage($"grounding: '{descriptor.Name}' is declared data-neutral but the data version moved during it (a user edit may have landed mid-verb; if this repeats for this verb, its ChangesData declaration is wrong).");
            // Clears the status text last; skipped for ping and when the first status-bar write
            // failed.
            try { if (status is not null) status.StatusBar = ""; } catch { }
        }
    }
}
