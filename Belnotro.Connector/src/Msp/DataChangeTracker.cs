/*
 * Keeps a version counter that rises on each task, resource, assignment, undo/redo and baseline
 * event of the project application, and exposes it only while hooked. TryAttach detaches first,
 * then hooks twelve events through Hook, and each handler simply calls Bump. Bump increments the
 * counter and raises Changed unless a Quiet scope is open. Detach unhooks whichever handler fields
 * are set and clears them, and Version reads null until a later attach succeeds. The counter is
 * never reset, so values keep rising across detach and reattach.
 */
using System.Runtime.InteropServices;
using M = Microsoft.Office.Interop.MSProject;

namespace Belnotro.Connector.Msp;

/// <summary>
/// Version counter for the data cache: every data-changing event of the
/// project application bumps it.
/// </summary>
internal sealed class DataChangeTracker
{
    /// <summary>
    /// Read through Interlocked.Read, so a reader never sees a torn 64-bit value.
    /// </summary>
    private long _version;
    /// <summary>
    /// Set only after all twelve hooks succeed. It gates both Version and BumpExternal.
    /// </summary>
    private bool _attached;

    /// <summary>
    /// The object the handlers were added to, kept so Detach removes them from that same object.
    /// </summary>
    private M._EProjectApp2_Event? _source;
    /// <summary>
    /// Each handler delegate is stored because RemoveEventHandler needs the instance that was
    /// added. A null field means that event was never hooked.
    /// </summary>
    private M._EProjectApp2_ProjectBeforeTaskChangeEventHandler? _taskChange;
    private M._EProjectApp2_ProjectBeforeTaskDeleteEventHandler? _taskDelete;
    private M._EProjectApp2_ProjectTaskNewEventHandler? _taskNew;
    private M._EProjectApp2_ProjectBeforeResourceChangeEventHandler? _resourceChange;
    private M._EProjectApp2_ProjectBeforeResourceDeleteEventHandler? _resourceDelete;
    private M._EProjectApp2_ProjectResourceNewEventHandler? _resourceNew;
    private M._EProjectApp2_ProjectBeforeAssignmentChangeEventHandler? _assignmentChange;
    private M._EProjectApp2_ProjectBeforeAssignmentDeleteEventHandler? _assignmentDelete;
    private M._EProjectApp2_ProjectAssignmentNewEventHandler? _assignmentNew;
    private M._EProjectApp2_OnUndoOrRedoEventHandler? _undoRedo;
    private M._EProjectApp2_ProjectBeforeClearBaselineEventHandler? _baselineClear;
    private M._EProjectApp2_ProjectBeforeSaveBaselineEventHandler? _baselineSave;

    /// <summary>
    /// Null while detached, so callers can tell "not tracking" apart from a real version such as 0.
    /// </summary>
    public long? Version => _attached ? Interlocked.Read(ref _version) : null;
    public event Action? Changed;

    /// <summary>
    /// Bumps the version for changes observed outside the event handlers,
    /// while attached.
    /// </summary>
    public void BumpExternal()
    {
        // Bumps while detached are dropped, so nothing counts changes that no event tracking
        // stands behind.
        if (_attached)
        {
            Bump();
        }
    }

    // Nesting depth of Quiet scopes; while above zero, Bump does nothing.
    private int _quietDepth;

    /// <summary>Suppresses bumps until the returned scope is disposed;
    /// scopes nest.</summary>
    public IDisposable Quiet()
    {
        // The depth is raised before the scope is handed out. Each scope lowers it exactly once on
        // Dispose, so nested scopes stay quiet until the outermost one closes.
        Interlocked.Increment(ref _quietDepth);
        return new QuietScope(this);
    }

    private void Bump()
    {
        // Events that arrive while any Quiet scope is open are lost. Neither the version nor
        // Changed moves, and closing the scope does not make up for them.
        if (Volatile.Read(ref _quietDepth) > 0)
        {
            return;
        }

        // The increment comes before Changed, so a subscriber that reads Version sees the new
        // value.
        Interlocked.Increment(ref _version);
        Changed?.Invoke();
    }

    /// <summary>
    /// Hooks every data-changing event of <paramref name="app"/> (the ones <see cref="Detach"/>
    /// releases) and starts counting from the current version. A refusal is logged and leaves the
    /// tracker detached, so Version stays null.
    /// </summary>
    public bool TryAttach(M.Application app, Action<string>? log)
    {
        // Detaching first clears any handlers from an earlier source, and leaves _attached false
        // while hooking is in progress.
        Detach();
        // The cast runs outside the try, so if it throws, the exception reaches the caller rather
        // than producing a false return.
        var source = (M._EProjectApp2_Event)app;
        try
        {
            // Hooks run in order. If, say, the fifth throws, the first four fields are set and the
            // rest are still null from Detach, which is what the catch relies on.
            _taskChange = Hook<M._EProjectApp2_ProjectBeforeTaskChangeEventHandler>(source, nameof(M._EProjectApp2_Event.ProjectBeforeTaskChange), OnTaskChange);
            _taskDelete = Hook<M._EProjectApp2_ProjectBeforeTaskDeleteEventHandler>(source, nameof(M._EProjectApp2_Event.ProjectBeforeTaskDelete), OnTaskDelete);
            _taskNew = Hook<M._EProjectApp2_ProjectTaskNewEventHandler>(source, nameof(M._EProjectApp2_Event.ProjectTaskNew), OnTaskNew);
            _resourceChange = Hook<M._EProjectApp2_ProjectBeforeResourceChangeEventHandler>(source, nameof(M._EProjectApp2_Event.ProjectBeforeResourceChange), OnResourceChange);
            _resourceDelete = Hook<M._EProjectApp2_ProjectBeforeResourceDeleteEventHandler>(source, nameof(M._EProjectApp2_Event.ProjectBeforeResourceDelete), OnResourceDelete);
            _resourceNew = Hook<M._EProjectApp2_ProjectResourceNewEventHandler>(source, nameof(M._EProjectApp2_Event.ProjectResourceNew), OnResourceNew);
            _assignmentChange = Hook<M._EProjectApp2_ProjectBeforeAssignmentChangeEventHandler>(source, nameof(M._EProjectApp2_Event.ProjectBeforeAssignmentChange), OnAssignmentChange);
            _assignmentDelete = Hook<M._EProjectApp2_ProjectBeforeAssignmentDeleteEventHandler>(source, nameof(M._EProjectApp2_Event.ProjectBeforeAssignmentDelete), OnAssignmentDelete);
            _assignmentNew = Hook<M._EProjectApp2_ProjectAssignmentNewEventHandler>(source, nameof(M._EProjectApp2_Event.ProjectAssignmentNew), OnAssignmentNew);
            _undoRedo = Hook<M._EProjectApp2_OnUndoOrRedoEventHandler>(source, nameof(M._EProjectApp2_Event.OnUndoOrRedo), OnUndoOrRedo);
            _baselineClear = Hook<M._EProjectApp2_ProjectBeforeClearBaselineEventHandler>(source, nameof(M._EProjectApp2_Event.ProjectBeforeClearBaseline), OnBaselineClear);
            _baselineSave = Hook<M._EProjectApp2_ProjectBeforeSaveBaselineEventHandler>(source, nameof(M._EProjectApp2_Event.ProjectBeforeSaveBaseline), OnBaselineSave);
        }
        catch (Exception ex)
        {
            // Whatever was hooked before the refusal is released again.
            _source = source;
            Detach();
            // The attach failure is reported only through this log line and the false return.
            log?.Invoke("Data-change tracking unavailable (" + ex.Message + "); acks carry no state version.");
            return false;
        }
        // Reached only when every hook succeeded, so a true return always means all twelve events
        // are counted.
        _source = source;
        _attached = true;
        return true;
    }

    /// <summary>
    /// Adds <paramref name="handler"/> to the application event <paramref name="name"/> and returns
    /// it. Where the runtime has no COM-aware event binding (Mono), the interface's own event is
    /// used, which is what that binding does for an object that is not a COM object.
    /// </summary>
    internal static T Hook<T>(M._EProjectApp2_Event source, string name, T handler) where T : Delegate
    {
        // The fallback runs only for NotImplementedException on a non-COM source. Any other
        // failure propagates to TryAttach's catch.
        try { new ComAwareEventInfo(typeof(M._EProjectApp2_Event), name).AddEventHandler(source, handler); }
        catch (NotImplementedException) when (!Marshal.IsComObject(source))
        {
            typeof(M._EProjectApp2_Event).GetEvent(name)!.AddEventHandler(source, handler);
        }
        // The same instance is returned so the caller can store it for removal.
        return handler;
    }

    public void Detach()
    {
        // The source is captured and cleared first, so a second Detach call returns at the null
        // check without touching COM.
        var source = _source;
        _source = null;
        _attached = false; // Version reads null from here on

        if (source is null)
        {
            return;
        }

        // All removals share one try. If one throws, the rest are skipped, but the fields are
        // still cleared below.
        try
        {
            if (_taskChange is not null) new ComAwareEventInfo(typeof(M._EProjectApp2_Event), nameof(M._EProjectApp2_Event.ProjectBeforeTaskChange)).RemoveEventHandler(source, _taskChange);
            if (_taskDelete is not null) new ComAwareEventInfo(typeof(M._EProjectApp2_Event), nameof(M._EProjectApp2_Event.ProjectBeforeTaskDelete)).RemoveEventHandler(source, _taskDelete);
            if (_taskNew is not null) new ComAwareEventInfo(typeof(M._EProjectApp2_Event), nameof(M._EProjectApp2_Event.ProjectTaskNew)).RemoveEventHandler(source, _taskNew);
            if (_resourceChange is not null) new ComAwareEventInfo(typeof(M._EProjectApp2_Event), nameof(M._EProjectApp2_Event.ProjectBeforeResourceChange)).RemoveEventHandler(source, _resourceChange);
            if (_resourceDelete is not null) new ComAwareEventInfo(typeof(M._EProjectApp2_Event), nameof(M._EProjectApp2_Event.ProjectBeforeResourceDelete)).RemoveEventHandler(source, _resourceDelete);
            if (_resourceNew is not null) new ComAwareEventInfo(typeof(M._EProjectApp2_Event), nameof(M._EProjectApp2_Event.ProjectResourceNew)).RemoveEventHandler(source, _resourceNew);
            if (_assignmentChange is not null) new ComAwareEventInfo(typeof(M._EProjectApp2_Event), nameof(M._EProjectApp2_Event.ProjectBeforeAssignmentChange)).RemoveEventHandler(source, _assignmentChange);
            if (_assignmentDelete is not null) new ComAwareEventInfo(typeof(M._EProjectApp2_Event), nameof(M._EProjectApp2_Event.ProjectBeforeAssignmentDelete)).RemoveEventHandler(source, _assignmentDelete);
            if (_assignmentNew is not null) new ComAwareEventInfo(typeof(M._EProjectApp2_Event), nameof(M._EProjectApp2_Event.ProjectAssignmentNew)).RemoveEventHandler(source, _assignmentNew);
            if (_undoRedo is not null) new ComAwareEventInfo(typeof(M._EProjectApp2_Event), nameof(M._EProjectApp2_Event.OnUndoOrRedo)).RemoveEventHandler(source, _undoRedo);
            if (_baselineClear is not null) new ComAwareEventInfo(typeof(M._EProjectApp2_Event), nameof(M._EProjectApp2_Event.ProjectBeforeClearBaseline)).RemoveEventHandler(source, _baselineClear);
            if (_baselineSave is not null) new ComAwareEventInfo(typeof(M._EProjectApp2_Event), nameof(M._EProjectApp2_Event.ProjectBeforeSaveBaseline)).RemoveEventHandler(source, _baselineSave);
        }
        catch
        {
            // Best-effort: the COM object may already be gone.
        }

        // Clearing the fields keeps the null checks in Detach accurate for the next attach,
        // including a partial one.
        _taskChange = null; _taskDelete = null; _taskNew = null;
        _resourceChange = null; _resourceDelete = null; _resourceNew = null;
        _assignmentChange = null; _assignmentDelete = null; _assignmentNew = null;
        _undoRedo = null; _baselineClear = null; _baselineSave = null;
    }

    /// <summary>
    /// The arguments are ignored and cancel is left unchanged, so the change goes ahead and only
    /// the version moves.
    /// </summary>
    private void OnTaskChange(M.Task task, M.PjField field, object newValue, ref bool cancel) => Bump();

    private void OnTaskDelete(M.Task task, ref bool cancel) => Bump();

    private void OnTaskNew(M.Project project, int id) => Bump();

    private void OnResourceChange(M.Resource resource, M.PjField field, object newValue, ref bool cancel) => Bump();

    private void OnResourceDelete(M.Resource resource, ref bool cancel) => Bump();

    private void OnResourceNew(M.Project project, int id) => Bump();

    private void OnAssignmentChange(M.Assignment assignment, M.PjAssignmentField field, object newValue, ref bool cancel) => Bump();

    private void OnAssignmentDelete(M.Assignment assignment, ref bool cancel) => Bump();

    private void OnAssignmentNew(M.Project project, int id) => Bump();

    /// <summary>
    /// Undo and redo count as one change each, whatever they reverse.
    /// </summary>
    private void OnUndoOrRedo(string label, string guid, bool undo) => Bump();

    private void OnBaselineClear(M.Project project, bool interim, M.PjBaselines baseline, M.PjSaveBaselineTo interimCopy, bool allTasks, M.EventInfo info) => Bump();

    /// <summary>
    /// Saving a baseline counts as a change, as clearing one does.
    /// </summary>
    private void OnBaselineSave(M.Project project, bool interim, M.PjBaselines baseline, M.PjSaveBaselineFrom interimCopy, M.PjSaveBaselineTo interimInto, bool allTasks, bool rollupToSummaryTasks, bool rollupFromSubtasks, M.EventInfo info) => Bump();

    /// <summary>
    /// Captures the tracker so Dispose can decrement its quiet depth.
    /// </summary>
    private sealed class QuietScope(DataChangeTracker tracker) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent: a second call finds _done already 1 and skips the
            // decrement, so the depth never drops below the number of scopes still open.
            if (Interlocked.Exchange(ref _done, 1) == 0)
            {
                Interlocked.Decrement(ref tracker._quietDepth);
            }
        }
    }
}
