using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using MsTask = Microsoft.Office.Interop.MSProject.Task;
using MspProject = Microsoft.Office.Interop.MSProject.Project;

namespace Belnotro.Connector.Msp;

/// <summary>The connection to MS Project, discovered through the Running Object Table.</summary>
public sealed partial class MspSession : IDisposable
{
    // Diagnostic mode (`BELNOTRO_ATTACH_ONLY=1`): attach and hold, issue NOTHING else —
    // no event subscriptions, no snapshot, no selection timer.
    private static readonly bool AttachOnly =
        Environment.GetEnvironmentVariable("BELNOTRO_ATTACH_ONLY") == "1";

    private const string ProgId = "MSProject.Application";
    private const int PollIntervalMs = 5000;

    // Selection polling cadence used when the selection events are not subscribed.
    private const int SelectionPollIntervalMs = 500;
    /// <summary>
    /// Matched case-insensitively against the project's custom document property names.
    /// </summary>
    private const string FileIdProperty = "Belnotro.FileId"; // msoPropertyTypeString (4)

    // Selection change is event-driven: event → coalesce → read, one read after the
    // events quiet down, with attempts-based retry while the read is deferred.
    // The slow timer is the coarse WATCHDOG (safety net for any miss).
    private const int SelectionWatchdogIntervalMs = 15_000;
    private const int EventCoalesceMs = 300;
    private const int EventRetryMs = 125;
    private const int EventPollMaxRetries = 20;

    private int _eventPollRetries;
    private long _eventArmedTick;
    private long _lastEventLogTick;
    private bool _sinkThreadNoted;
    /// <summary>
    /// Set only by an event arm; it tells a deferred read after a real event apart from a duplicate
    /// event that finds nothing new.
    /// </summary>
    private bool _eventChangePending;

    // DataChanged is coalesced to the trailing edge so a save/import storm costs
    // one notification, not hundreds.
    private const int DataNotifyCoalesceMs = 2000;
    /// <summary>
    /// Forms timers tick on the UI thread, which is why arms coming from other threads are posted
    /// to _uiContext.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer;
    private readonly System.Windows.Forms.Timer _selectionTimer;
    private readonly System.Windows.Forms.Timer _eventPollTimer;
    private readonly System.Windows.Forms.Timer _dataNotifyTimer;
    private Microsoft.Office.Interop.MSProject.Application? _app;
    private _EProjectApp2_WindowSelectionChangeEventHandler? _selectionSink;
    private _EProjectApp2_WindowActivateEventHandler? _activateSink;
    private bool _disposed;
    private const int SelectionReadCap = 100;
    /// <summary>
    /// Limits the busy log to one line per busy stretch; cleared on the next good read and on
    /// Detach.
    /// </summary>
    private bool _reportedSnapshotBusy;

    private const int MsoPropertyTypeString = 4;

    /// <summary>
    /// The last HRESULT logged by NoteNoProjectHr; 0 after a successful ActiveProject read.
    /// </summary>
    private int _lastNoProjectHr;

    private static bool IsServerGone(COMException ex) => ComErrors.IsServerGone(ex);

    private static bool IsBusy(COMException ex) => ComErrors.IsBusy(ex);

    public bool IsModalDialogOpen() => _uiState.IsModalDialogOpen();

    public ConnectionState State { get; private set; }

    /// <summary>Present only in a scoped session: its reads are pinned to this open file's
    /// durable identity. Null in the normal session, where every read is the active one.
    /// </summary>
    internal string? ScopedFileId { get; set; }

    /// <summary>The scoped file id, else the active file's durable id, else null.</summary>
    public string? FileId => ScopedFileId ?? Snapshot.FileId;

    public object? App => _app;

    public object? Project
    {
        get
        {
            // A scoped file that is no longer open reads as null here instead of throwing.
            try { return ResolveProject(ScopedFileId); }
            catch (VerbException) { return null; }
        }
    }

    /// <summary>The typed connection, for the connector's own write-backs.</summary>
    internal Microsoft.Office.Interop.MSProject.Application? TypedApp => _app;

    /// <summary>True when the last selection read stopped at the advisory ceiling, i.e. the
    /// list may be a prefix, not every selected task.</summary>
    public bool SelectionTruncated { get; private set; }
    public event Action<ConnectionState>? StateChanged;
    public event Action<ProjectSnapshot>? SnapshotChanged;
    public event Action<IReadOnlyList<TaskSelection>, bool>? SelectionChanged;
    public event Action<string>? Log;
    /// <summary>The change counter (ChangeTracker). Null until a ChangeTracker is running
    /// on this session.</summary>
    public long? DataVersion => _changeTracker.Version;

    /// <summary>Scope a burst of connector write-backs so the data-change tracker ignores
    /// them.</summary>
    public IDisposable QuietDataEvents() => _changeTracker.Quiet();

    /// <summary>The native data changed since the last reported version.</summary>
    public event Action<long>? DataChanged;

    /// <summary>Announce a line in the shared log from outside the session — the
    /// connector's own diagnostics, so they land chronologically with the
    /// attach/detach/selection lines instead of on a parallel stream.</summary>
    internal void LogMessage(string message) => Log?.Invoke(message);

    /// <summary>Connector notices for the operator: key + text.</summary>
    public event Action<UserNotice>? Notice;
    internal void Notify(string key, string text) => Notice?.Invoke(new UserNotice(key, text));

    // This object is constructed on the UI thread.
    private readonly int _uiThreadId = Environment.CurrentManagedThreadId;
    // The UI thread's synchronization context, captured here: event callbacks that arrive
    // on another thread are posted onto it.
    private readonly System.Threading.SynchronizationContext? _uiContext
        = System.Threading.SynchronizationContext.Current;
    private readonly MspUiState _uiState = new();
    private readonly DataChangeTracker _changeTracker = new();

    /// <summary>The active file's top-level snapshot.</summary>
    public ProjectSnapshot Snapshot { get; private set; } = new();

    /// <summary>The selected tasks, in selection order.</summary>
    public IReadOnlyList<TaskSelection> Selection { get; private set; } = Array.Empty<TaskSelection>();

    // Stable UID→snapshot: an unchanged table yields the IDENTICAL element objects.
    private readonly Dictionary<int, TaskSelection> _selectionCache = new();

    // Per open path: the fingerprint token last read and the file id read with it.
    private readonly Dictionary<string, (string Fingerprint, string? FileId)> _identity =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every open window, distinct files only, in window order.</summary>
    public IReadOnlyList<ProjectSnapshot> OpenFiles { get; private set; } = Array.Empty<ProjectSnapshot>();

    // Paths already told the operator about backups — the note is once per file per
    // connector session, not once per 5 s poll.
    private readonly HashSet<string> _backupNoted = new(StringComparer.OrdinalIgnoreCase);

    // Shared-task verdicts keyed by path. Null = checked, none found.
    private readonly Dictionary<string, string?> _sharedUids =
        new(StringComparer.OrdinalIgnoreCase);

    public MspSession()
    {
        _timer = new System.Windows.Forms.Timer { Interval = PollIntervalMs };
        _timer.Tick += (_, _) => Tick();
        _selectionTimer = new System.Windows.Forms.Timer { Interval = SelectionPollIntervalMs };
        _selectionTimer.Tick += (_, _) => PollSelection();

        // Trailing edge: each change restarts the 2 s wait, so changes at 0, 1.5 and 3 s raise one
        // DataChanged at about 5 s.
        _dataNotifyTimer = new System.Windows.Forms.Timer { Interval = DataNotifyCoalesceMs };
        _dataNotifyTimer.Tick += (_, _) =>
        {
            // A Forms timer repeats; stopping it first makes each arm fire once.
            _dataNotifyTimer.Stop();
            if (!_disposed && _changeTracker.Version is { } v) DataChanged?.Invoke(v);
        };
        _changeTracker.Changed += () =>
        {
            if (_disposed) return;
            // The tracker can fire on a worker thread: arm the notification on the UI thread.
            if (Environment.CurrentManagedThreadId == _uiThreadId)
            {
                ArmDataNotify();
                return;
            }
            // With no captured context, a change raised off the UI thread arms nothing.
            _uiContext?.Post(_ => { if (!_disposed) ArmDataNotify(); }, null);
        };

        _eventPollTimer = new System.Windows.Forms.Timer { Interval = EventCoalesceMs };
        _eventPollTimer.Tick += (_, _) =>
        {
            // Stopped first so the timer acts as a one-shot; the branches below restart it only to
            // retry.
            _eventPollTimer.Stop();
            var outcome = PollSelection();
            // Changed: relayed, done. NoChange with nothing pending (a duplicate event):
            // just stop. Otherwise the read was deferred — keep retrying up to the limit.
            if (outcome == PollOutcome.Changed)
            {
                if (_eventPollRetries > 0)
                    Log?.Invoke($"selection: change relayed after {_eventPollRetries} retr{(_eventPollRetries == 1 ? "y" : "ies")}, {Environment.TickCount64 - _eventArmedTick}ms after the event.");
                _eventChangePending = false; _eventPollRetries = 0;
                return;
            }
            else if (outcome == PollOutcome.NoChange && !_eventChangePending)
            {
                _eventPollRetries = 0;
                return;
            }
            else if (_eventPollRetries++ is 0)
            {
                Log?.Invoke($"selection: event poll deferred ({outcome}); retrying.");
            }

            // The first read comes 300 ms after the last event, then up to 20 retries 125 ms
            // apart: 300 + 20 × 125 = 2,800 ms before a still-deferred change is dropped and left
            // to the watchdog.
            if (_eventPollRetries <= EventPollMaxRetries)
            {
                _eventPollTimer.Interval = EventRetryMs;
                _eventPollTimer.Start();
            }
            else
            {
                _eventPollRetries = 0;
                _eventChangePending = false;
            }
        };
    }

    /// <summary>Begin watching for MS Project. Safe to call once the UI is up.</summary>
    public void Start()
    {
        Log?.Invoke("Session started - looking for a running MS Project instance...");
        _timer.Start();
        // Reads at once instead of waiting for the first 5 s tick.
        Tick();
    }

    /// <summary>
    /// Lazily attach if a running MS Project instance appears. Returns true when a working
    /// connection exists afterwards; the slow tick remains the safety net.
    /// </summary>
    public bool TryAttach()
    {
        if (State == ConnectionState.Connected) return true;
        // This attach subscribes no events and starts no selection timer. Tick attaches only while
        // Disconnected, so neither is added while this connection lasts.
        TryAttachCore(subscribeEvents: false, startSelectionTimer: false);
        return State == ConnectionState.Connected;
    }

    private void Tick()
    {
        if (_disposed) return;
        try
        {
            if (State == ConnectionState.Disconnected)
            {
                TryAttachCore(subscribeEvents: true, startSelectionTimer: true);
            }
            else if (!AttachOnly && !_uiState.IsBusyWithUser())
            {
                RefreshSnapshot();
            }
        }
        catch (COMException ex) when (IsServerGone(ex))
        {
            Detach("MS Project exited.");
        }
        catch (Exception ex)
        {
            Log?.Invoke("Tick failed: " + ex.Message);
        }
    }

    /// <summary>Attach directly to a typed instance obtained elsewhere (e.g. Launcher.Launch).
    /// Adds the same selection cadence the ROT-attach path (<see cref="TryAttachCore"/>) starts.</summary>
    public void AttachTo(object application)
    {
        AttachInstance(application, subscribeEvents: true, startSelectionTimer: true);
        Start();
    }

    private void TryAttachCore(bool subscribeEvents, bool startSelectionTimer)
    {
        object? instance;
        // A failed ROT lookup is tolerable — the slow tick retries — but it is logged
        // instead of swallowed silently.
        try { instance = NativeMethods.TryGetActiveObject(ProgId); }
        catch (Exception ex) { Log?.Invoke("Attach attempt failed: " + ex.Message); return; }
        if (instance is null) return;
        AttachInstance(instance, subscribeEvents, startSelectionTimer);
    }

    private void AttachInstance(object instance, bool subscribeEvents, bool startSelectionTimer)
    {
        _app = (Microsoft.Office.Interop.MSProject.Application)instance;
        // The state changes before the first snapshot read, so StateChanged is raised before
        // SnapshotChanged.
        SetState(ConnectionState.Connected);
        // Rebind the UI-busy state onto THIS instance.
        _uiState.Rebind();
        Log?.Invoke("Attached to MS Project.");
        // Returns before any COM call, so no snapshot, selection timer or change tracker starts.
        if (AttachOnly)
        {
            Log?.Invoke("ATTACH-ONLY diagnostic mode (BELNOTRO_ATTACH_ONLY=1): holding the " +
                "connection, issuing no COM calls.");
            return;
        }
        RefreshSnapshot();
        if (startSelectionTimer)
        {
            // Subscription is tried only when subscribeEvents is true. When it is not tried or
            // fails, selection is polled every 500 ms instead of the 15 s watchdog.
            _selectionTimer.Interval = subscribeEvents && TrySubscribeSelectionEvents()
                ? SelectionWatchdogIntervalMs
                : SelectionPollIntervalMs;
            _selectionTimer.Start();
        }
        if (subscribeEvents) _changeTracker.TryAttach(_app, Log);
    }

    private void OnWindowSelectionChange(
        Microsoft.Office.Interop.MSProject.Window window,
        Microsoft.Office.Interop.MSProject.Selection sel,
        object selType)
    {
        // Log lines are throttled to one per 2 s; every event still arms the poll.
        if (_disposed || _app is null) return;
        var armedTick = Environment.TickCount64;
        if (armedTick - _lastEventLogTick > 2000)
        {
            _lastEventLogTick = armedTick;
            Log?.Invoke("selection: change event received.");
        }
        // On the UI thread the poll is armed directly; from another thread the arm is
        // posted to the UI context.
        if (Environment.CurrentManagedThreadId == _uiThreadId) { ArmEventPoll(armedTick); return; }
        if (!_sinkThreadNoted)
        {
            _sinkThreadNoted = true;
            Log?.Invoke($"selection: change events arrive on RPC thread " +
                $"{Environment.CurrentManagedThreadId} (UI thread {_uiThreadId}) - " +
                $"{(_uiContext is not null ? "marshaling the poll arm onto the UI thread." : "NO sync context captured; event-armed polling unavailable, watchdog only.")}");
        }
        // The tick is taken when the post runs, so the logged latency counts from the UI-side arm,
        // not from the event.
        _uiContext?.Post(_ => { if (!_disposed) ArmEventPoll(Environment.TickCount64); }, null);
    }

    /// <summary>Restart the coalesced data-change notification.</summary>
    private void ArmDataNotify()
    {
        _dataNotifyTimer.Stop();
        _dataNotifyTimer.Start();
    }

    /// <summary>Arm the coalesced event poll — UI thread only. The retry reset and the arm
    /// travel together.</summary>
    private void ArmEventPoll(long armedTick)
    {
        // Every event restarts the wait and resets the interval from the 125 ms retry back to 300
        // ms, so a burst of events gives one read 300 ms after the last.
        _eventChangePending = true;
        _eventPollRetries = 0;
        _eventArmedTick = armedTick;
        _eventPollTimer.Stop();
        _eventPollTimer.Interval = EventCoalesceMs;
        _eventPollTimer.Start();
    }

    private void UnsubscribeSelectionEvents()
    {
        // Stopped even when there are no sinks, so no pending poll runs after unsubscribing.
        _eventPollTimer.Stop();
        if (_selectionSink is null) return;
        try
        {
            if (_app is not null)
                new System.Runtime.InteropServices.ComAwareEventInfo(
                        typeof(Microsoft.Office.Interop.MSProject._EProjectApp2_Event), "WindowSelectionChange")
                    .RemoveEventHandler(_app, _selectionSink);
            if (_activateSink is not null && _app is not null)
                new System.Runtime.InteropServices.ComAwareEventInfo(
                        typeof(Microsoft.Office.Interop.MSProject._EProjectApp2_Event), "WindowActivate")
                    .RemoveEventHandler(_app, _activateSink);
        }
        catch
        {
            /* object already released */
        }
        _selectionSink = null;
        _activateSink = null;
    }

    /// <summary><c>Application.WindowActivate</c> signals a window/file change; refresh at
    /// once instead of waiting up to the slow tick.</summary>
    private void OnWindowActivate(Microsoft.Office.Interop.MSProject.Window activated)
    {
        if (_disposed || _app is null) return;
        // Off the COM callback thread before any COM call.
        _uiContext?.Post(_ =>
        {
            // Rechecked here because a detach or dispose may run before the post does.
            if (_disposed || _app is null || AttachOnly || _uiState.IsBusyWithUser()) return;
            try { RefreshSnapshot(); }
            catch (Exception ex)
            {
                Log?.Invoke("Window events: the read after a window change failed (" +
                    ex.Message + "); the slow tick reads it.");
            }
        }, null);
    }

    /// <summary>Re-read the selection into <see cref="Selection"/> without raising
    /// <see cref="SelectionChanged"/>.</summary>
    public void RefreshSelectionNow()
    {
        if (_disposed || _app is null) return;
        if (!AttachOnly && _uiState.IsBusyWithUser()) return;
        try
        {
            // Through the same cached read-back as PollSelection.
            var (tasks, truncated) = ReadSelection(_app);
            // Selection moves here without an event, so the next poll compares against this list
            // and raises nothing for this change.
            Selection = tasks; SelectionTruncated = truncated;
        }
        catch { /* contended — the poll path stays authoritative */ }
    }

    /// <summary>
    /// Reads the selection and publishes it when it changed.
    /// </summary>
    private PollOutcome PollSelection()
    {
        // Attach-only reports NoChange, not GateHeld, so no retry loop starts.
        if (_disposed || _app is null || AttachOnly) return PollOutcome.NoChange;
        // Skipped while MS Project is busy with the user — retried next poll.
        if (_uiState.IsBusyWithUser()) return PollOutcome.GateHeld;
        List<TaskSelection> tasks;
        bool truncated;
        try { (tasks, truncated) = ReadSelection(_app); }
        catch (COMException ex) when (IsServerGone(ex) || IsBusy(ex))
        { return PollOutcome.Busy; /* busy/gone — the tick owns teardown */ }
        catch { return PollOutcome.Busy; }

        if (truncated == SelectionTruncated && tasks.SequenceEqual(Selection))
            return PollOutcome.NoChange;

        Selection = tasks;
        SelectionTruncated = truncated;
        if (tasks.Count == 1) Log?.Invoke($"Selection: {tasks[0]}");
        else if (tasks.Count > 1) Log?.Invoke($"Selection: {tasks.Count} task(s), {tasks[0]} … {tasks[^1]}");
        else if (truncated) Log?.Invoke("Selection: bulk (whole column / select-all) - not relayed.");
        SelectionChanged?.Invoke(tasks, truncated);
        return PollOutcome.Changed;
    }

    private (List<TaskSelection> Tasks, bool Truncated) ReadSelection(Microsoft.Office.Interop.MSProject.Application app)
    {
        Microsoft.Office.Interop.MSProject.Tasks? tasks;
        // A non-busy error here means there is no readable selection and gives an empty,
        // non-truncated list. Busy and server-gone codes propagate to PollSelection.
        try { tasks = app.ActiveSelection?.Tasks; }
        catch (COMException ex) when (!IsServerGone(ex) && !IsBusy(ex))
        { return (new List<TaskSelection>(), false); }

        var result = new List<TaskSelection>();
        if (tasks is null) return (result, false);
        int count;
        try { count = tasks.Count; }
        catch (COMException ex) when (!IsServerGone(ex) && !IsBusy(ex))
        { return (result, false); }
        // Over the cap the list comes back empty and flagged truncated: 101 selected tasks give
        // ([], true), while 100 are read in full.
        if (count > SelectionReadCap) return (result, true); // bulk selection: not relayed

        foreach (MsTask? mspTask in tasks)
        {
            if (mspTask is null) continue;
            var uid = mspTask.UniqueID;
            // A cached entry is reused for its UID until the active project changes or the session
            // detaches, so ID and Name stay as first read.
            if (_selectionCache.TryGetValue(uid, out var cached)) result.Add(cached);
            else
            {
                var fresh = new TaskSelection(uid, mspTask.ID, mspTask.Name);
                _selectionCache[uid] = fresh;
                result.Add(fresh);
            }
        }
        return (result, false);
    }

    internal void RefreshSnapshot()
    {
        if (_app is null) return;

        List<ProjectSnapshot> files;
        try { files = ReadOpenFiles(_app); }
        catch (COMException ex) when (IsServerGone(ex))
        { Detach("MS Project exited."); return; }
        catch (COMException ex) when (IsBusy(ex))
        {
            if (!_reportedSnapshotBusy)
            {
                _reportedSnapshotBusy = true;
                Log?.Invoke($"Snapshot read busy (0x{ex.HResult:X8}) - keeping last known state; suppressing repeats until it recovers.");
            }
            return;
        }
        catch (Exception ex)
        { Log?.Invoke("Snapshot read failed: " + ex.Message); return; }
        if (_reportedSnapshotBusy) { _reportedSnapshotBusy = false; Log?.Invoke("Snapshot reads recovered."); }

        // A task count that moved between reads counts as an external data change.
        var previousCounts = OpenFiles.Where(f=>f.FullName!=null).ToDictionary(f => f.FullName!, f => f.TaskCount, StringComparer.OrdinalIgnoreCase);
        if (files.Any(f => f.FullName != null
                           && previousCounts.TryGetValue(f.FullName, out var before)
                           && before != f.TaskCount))
            _changeTracker.BumpExternal();

        var active = files.FirstOrDefault(f => f.Active) ?? new ProjectSnapshot();
        if (active != Snapshot)
        {
            // UniqueIDs are unique only within one project, so cached selections from the previous
            // active file must not be reused.
            _selectionCache.Clear();
            Snapshot = active;
            Log?.Invoke($"Active project: {active}");
            // The note appears once per path per session: _backupNoted is never cleared, not even
            // across a detach and re-attach.
            if (active.FullName is { Length: > 0 } path
                && active.FileId is not null  // only a file with an id gets the note
                && _backupNoted.Add(path))
            {
                Log?.Invoke("belnotro keeps a copy of this file from before its first change each day, " +
                    "and one from each hour, under %LOCALAPPDATA%\\BelnotroConnector\\backups. Keep your own backup too.");
            }
            SnapshotChanged?.Invoke(active);
        }
        if (!files.SequenceEqual(OpenFiles))
        {
            OpenFiles = files;
            if (files.Count > 1)
                Log?.Invoke("Open files: " + string.Join("; ", files.Select(f => f.ToString())));
            OpenFilesChanged?.Invoke(files);
        }
    }

    /// <summary>Every distinct open project file.</summary>
    public event Action<IReadOnlyList<ProjectSnapshot>>? OpenFilesChanged;

    /// <summary>
    /// Re-announce the current open-file set.
    /// </summary>
    public void AnnounceOpenFiles() => OpenFilesChanged?.Invoke(OpenFiles);

    /// <summary>Force an immediate read (used right after an MS Project-side action).</summary>
    public void RefreshOpenFilesNow() => RefreshSnapshot();

    private List<ProjectSnapshot> ReadOpenFiles(Microsoft.Office.Interop.MSProject.Application app)
    {
        string? activePath;
        // When this read fails with a non-busy code, the list comes back empty and the caller
        // clears Snapshot and OpenFiles. The identity and shared-task caches are not pruned on
        // that path.
        try { activePath = app.ActiveProject?.FullName; }
        catch (COMException ex) when (!IsServerGone(ex) && !IsBusy(ex))
        // ActiveProject can throw with no project open.
        { NoteNoProjectHr(ex, "ReadOpenFiles"); return new(); }
        // Reset so the same HRESULT is logged again in a later no-project episode.
        _lastNoProjectHr = 0;

        var result = new List<ProjectSnapshot>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Touch Projects once, then index.
        var projects = app.Projects;
        var openCount = projects.Count;
        for (int i = 1; i <= openCount; i++)
        {
            var project = projects[i];
            var snap = SnapshotOf(project, activePath);
            result.Add(snap);
            if (snap.FullName is not null) seen.Add(snap.FullName);
        }

        // Entries for paths no longer open are dropped. ToList copies the keys so the dictionary
        // can change during the loop.
        foreach (var gone in _identity.Keys.Where(k => !seen.Contains(k)).ToList())
            _identity.Remove(gone);
        foreach (var gone in _sharedUids.Keys.Where(k => !seen.Contains(k)).ToList())
            _sharedUids.Remove(gone);
        return result;
    }

    private ProjectSnapshot SnapshotOf(Microsoft.Office.Interop.MSProject.Project project, string? activePath)
    {
        var tasks = project.Tasks?.Count;
        var fullName = project.FullName;
        // The fingerprint is computed first because IdentityOf keys its cache on it.
        var structural = ComputeFingerprint(project, tasks);
        var writeBlock = WriteBlockOf(project);
        return new ProjectSnapshot
        {
            ProjectName = project.Name,
            FullName = fullName,
            TaskCount = tasks,
            FileId = IdentityOf(project, fullName, structural),
            Fingerprint = structural,
            Active = string.Equals(fullName, activePath, StringComparison.OrdinalIgnoreCase),
            ReadOnlyReason = writeBlock?.Reason,
            ReadOnlyIssue = writeBlock is { HasIssue: true },
        };
    }

  /// <summary>
  /// The write-refusal reason read from the project itself: inserted subprojects.
  /// Null when there is none (or it cannot be read); busy codes rethrow.
  /// </summary>
  internal static string? WriteBlock(Microsoft.Office.Interop.MSProject.Project? project)
  {
      if (project is null) return null;
      // Any non-busy failure returns null, which reports no block.
      try
      {
          var subprojects = project.Subprojects;
          return subprojects is not null && subprojects.Count > 0 ? "inserted projects" : null;
      }
      catch (COMException ex) when (ComErrors.IsBusy(ex)) { throw; }
      catch { return null; }
  }

  /// <summary>
  /// <see cref="WriteBlock"/>, else the memoized shared-task verdict for the file's path
  /// (true = an issue to report).
  /// </summary>
  internal (string? Reason, bool HasIssue)? WriteBlockOf(Microsoft.Office.Interop.MSProject.Project? project)
  {
      if (project is null) return null;
      var reason = MspSession.WriteBlock(project);
      // A subproject block is a reason with no issue; only a shared-task verdict is flagged as an
      // issue.
      if (reason is not null) return (reason, false);
      try
      {
          var path = project.FullName;

          // The verdict, including null for none found, is kept per path until that path is no
          // longer open, so detection and its log line run once per file.
          if (_sharedUids.TryGetValue(path, out var cached))
              return cached is null ? null : (cached, true);

          // A file with no tasks has nothing to detect.
          if ((project.Tasks?.Count ?? 0) is 0) return null;
          var verdict = SharedUids.Of(project);
          _sharedUids[path] = verdict;
          if (verdict is not null)
              Log?.Invoke($"\"{project.Name}\" has {verdict}: belnotro reads it but does not change it.");
          return verdict is null ? null : (verdict, true);
      }
      catch (COMException ex) when (ComErrors.IsBusy(ex)) { throw; }
      catch { return null; }
  }

    private string? IdentityOf(MspProject project, string fullName, string? fingerprint)
    {
        var token = $"{fullName}|{fingerprint}";
        // The token joins path and fingerprint, so the property is re-read only when the file on
        // disk or its task count changes. With a null fingerprint the token is "path|", and the
        // first id read stays cached until the entry is removed.
        if (_identity.TryGetValue(fullName, out var entry) && entry.Fingerprint == token)
            return entry.FileId;

        using var retry = ComMessageFilter.RetryScope(10_000);
        var id = ReadDocumentProperty(project, FileIdProperty, Log);
        _identity[fullName] = (token, id);
        return id;
    }

    /// <summary>Resolve one open project by its file id. A null id means the active
    /// project.</summary>
    internal MspProject? ResolveProject(string? fileId)
    {
        // A null id resolves to the active project, which is null when none is open.
        if (fileId is null) return TryGetProject();
        if (_app is null) return null;

        var projects = _app.Projects;
        for (int count = projects.Count, index = 1; index <= count; index++)
        {
            var project = projects[index];
            var fullName = project.FullName;
            // A cached id is used even if the fingerprint has moved; only an unseen path reads the
            // property.
            var id = _identity.TryGetValue(fullName, out var entry)
                ? entry.FileId
                : IdentityOf(project, fullName, ComputeFingerprint(project, project.Tasks?.Count));
            if (string.Equals(id, fileId, StringComparison.OrdinalIgnoreCase))
                return project;
        }
        // Throws instead of returning null, so callers can tell an id with no open file apart from
        // having no instance (null).
        throw new VerbException("file-not-open",
            "No file open in MS Project carries id " + fileId
            + " — open it there, or pick another project.");
    }

    /// <summary>The first open project whose FullName or Name matches.</summary>
    internal MspProject? FindOpenProject(string fullNameOrName)
    {
        if (_app is null) return null;
        var projects = _app.Projects;
        for (int count = projects.Count, index = 1; index <= count; index++)
        {
            var project = projects[index];
            if (string.Equals(project.FullName, fullNameOrName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(project.Name, fullNameOrName, StringComparison.OrdinalIgnoreCase))
                return project;
        }
        return null;
    }

    /// <summary>True for Project's never-saved title (no path part).</summary>
    internal static bool IsNeverSaved(string? fullName)
        => string.IsNullOrEmpty(fullName) || fullName.IndexOfAny(['\\', '/']) < 0;

    /// <summary>Whether <paramref name="project"/> is this instance's active project right
    /// now (COM reads only — callers must be on the COM thread).</summary>
    internal bool IsActive(Microsoft.Office.Interop.MSProject.Project project)
    {
        try { return string.Equals(project.FullName, _app?.ActiveProject?.FullName, StringComparison.OrdinalIgnoreCase); }
        catch (COMException ex) when (!IsServerGone(ex) && !IsBusy(ex)) { return false; }
    }

    private static string? ComputeFingerprint(
        Microsoft.Office.Interop.MSProject.Project project, int? taskCount)
    {
        string path;
        try { path = project.FullName; }
        catch (COMException ex) when (!IsServerGone(ex) && !IsBusy(ex)) { return null; }
        // A file that is not on disk, such as one never saved, gives no fingerprint.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        var info = new FileInfo(path);
        var save = "";
        try { if (project.LastSaveDate is DateTime dt) save = dt.Ticks.ToString(); }
        catch { /* save date unreadable */ }
        // Unreadable parts fall back: an empty save field and -1 for an unknown task count, e.g.
        // "v1:20480:<write ticks>::-1".
        return $"v1:{info.Length}:{info.LastWriteTimeUtc.Ticks}:{save}:{taskCount.GetValueOrDefault(-1)}";
    }

    /// <summary>
    /// The active project of the attached instance, or null when none is open. Busy codes
    /// rethrow so callers can classify the outcome instead of reading it as "no project".
    /// </summary>
    internal MspProject? TryGetProject()
    {
        if (_app is null) return null;
        try { return _app.ActiveProject; }
        catch (COMException ex) when (ComErrors.IsBusy(ex)) { throw; }
        catch (COMException ex) when (!IsServerGone(ex))
        {
            // Logged once per distinct HRESULT.
            NoteNoProjectHr(ex, "TryGetProject");
            return null;
        }
    }

    private void NoteNoProjectHr(COMException ex, string where)
    {
        // One log line per distinct HRESULT; a repeat of the last code is silent.
        if (ex.HResult == _lastNoProjectHr) return;
        _lastNoProjectHr = ex.HResult;
        LogMessage($"{where}: ActiveProject threw 0x{ex.HResult:X8} ({ex.Message}) — treated as \"no project open\". "
                 + "If a file WAS open, this HRESULT is the misclassified culprit.");
    }

    /// <summary>Resolves the session's project; throws a classified VerbException when no
    /// project is open so callers can retry in a moment.</summary>
    internal MspProject RequireProject() =>
        ResolveProject(ScopedFileId) ?? throw new VerbException("no-project", "No project is open in MS Project (or it is still loading) — retry in a moment.");

    /// <summary>
    /// Gives the project a durable file id: returns the existing one (true), or mints,
    /// writes and verifies a new one (false) and marks the project dirty so it is saved.
    /// </summary>
    public (string, bool)? LinkFile(MspProject? project)
    {
        if (project is null) return null;
        var fileId = ReadDocumentProperty(project, FileIdProperty, Log);
        if (fileId is not null)
        {
            if (OpenFiles.All(f => f.FileId != fileId))
            {
                // An id that no open-file snapshot carries means the cached identity is stale;
                // dropping it makes the refresh re-read the property.
                _identity.Remove(project.FullName);
                RefreshSnapshot();
            }
            return (fileId, true);
        }
        fileId = Guid.NewGuid().ToString();
        WriteDocumentProperty(project, FileIdProperty, fileId);
        var readBack = ReadDocumentProperty(project, FileIdProperty, Log);
        // The id is returned even when the read-back differs; only the log line records the
        // mismatch.
        Log?.Invoke(readBack == fileId
            ? $"Minted file id {fileId} for \"{project.Name}\" (verified; persists on save)."
            : "File id write did NOT verify (read back: " + (readBack ?? "null") + ").");
        EnsureDirtyAfterPropertyWrite(project);
        // The on-disk fingerprint does not move until the file is saved, so the cached identity
        // must be dropped for the refresh below to read the new id.
        _identity.Remove(project.FullName);
        RefreshSnapshot();
        return (fileId, false);
    }

    /// <summary>A property write alone may leave the project reporting itself saved; clear
    /// the flag so a normal save persists it.</summary>
    private void EnsureDirtyAfterPropertyWrite(MspProject project)
    {
        try
        {
            dynamic target = project;
            // Only a project that reports itself saved is touched; a project that is already dirty
            // needs nothing.
            if ((bool)target.Saved)
            {
                target.Saved = false;
                Log?.Invoke((bool)target.Saved
                    ? "Project STILL reports itself saved - Ctrl+S may no-op; make any edit before saving the file."
                    : "Marked the project dirty so the property write survives a normal save.");
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke("Dirty-flag check failed (" + ex.Message + ") - if MS Project thinks there is nothing to save, the Belnotro properties will not persist.");
        }
    }

    /// <summary>
    /// Reads one custom document property's <c>Value</c> as a string, or null when it is
    /// absent, blank or unreadable. Server-gone and busy codes rethrow.
    /// </summary>
    private static string? ReadDocumentProperty(
        Microsoft.Office.Interop.MSProject.Project project, string name, Action<string>? log = null)
    {
        try
        {
            dynamic? item = FindDocumentProperty(project, name);
            dynamic? value = item?.Value?.ToString();
            // A blank or whitespace value counts as absent, the same as a missing property.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (COMException ex) when (IsServerGone(ex) || IsBusy(ex)) { throw; }
        catch (Exception ex)
        {
            if (log is not null)
                log($"Property '{name}' read failed (0x{ex.HResult:X8} {ex.Message}) - treating as absent.");
            return null;
        }
    }

    /// <summary>
    /// Writes or updates one custom document property as a string
    /// (<c>msoPropertyTypeString</c> = 4).
    /// </summary>
    private static void WriteDocumentProperty(
        Microsoft.Office.Interop.MSProject.Project project, string name, string value)
    {
        dynamic props = project.CustomDocumentProperties;
        dynamic? existing = FindDocumentProperty(project, name);
        // An existing property is updated in place; otherwise a new string property is added that
        // is not linked to content.
        if (existing != null) existing.Value = value;
        else props.Add(name, false, MsoPropertyTypeString, value);
    }

    private static object? FindDocumentProperty(
        Microsoft.Office.Interop.MSProject.Project project, string name)
    {
        dynamic props = project.CustomDocumentProperties;
        // The collection is 1-based and names match case-insensitively, so "belnotro.fileid" finds
        // the same property.
        for (int count = (int)props.Count, index = 1; index <= count; index++)
        {
            var prop = props.Item(index);
            if (string.Equals((string)prop.Name, name, StringComparison.OrdinalIgnoreCase))
                return prop;
        }
        return null;
    }

    /// <summary>
    /// Drops the connection and clears all session state.
    /// Called automatically when MS Project exits, or on shutdown.
    /// </summary>
    public void Detach(string reason)
    {
        // Timers and sinks stop before the instance is released, so no tick or callback reaches a
        // released object.
        _selectionTimer.Stop();
        _selectionTimer.Interval = SelectionPollIntervalMs; // re-attach starts on the backstop until events re-subscribe
        UnsubscribeSelectionEvents();
        _dataNotifyTimer.Stop();
        _changeTracker.Detach();
        ReleaseApp();
        _identity.Clear();
        _reportedSnapshotBusy = false;
        _selectionCache.Clear();
        Snapshot = new ProjectSnapshot();
        OpenFiles = Array.Empty<ProjectSnapshot>();
        SetState(ConnectionState.Disconnected);
        Log?.Invoke(reason + " Waiting for a new instance...");
        // Raised even when the snapshot was already empty, so listeners always see the reset.
        SnapshotChanged?.Invoke(Snapshot);
        OpenFilesChanged?.Invoke(OpenFiles);
        // Selection listeners hear of the reset only when there was something to clear.
        if (Selection.Count > 0 || SelectionTruncated)
        {
            Selection = Array.Empty<TaskSelection>();
            SelectionTruncated = false;
            SelectionChanged?.Invoke(Selection, false);
        }
    }

    private void SetState(ConnectionState state)
    {
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }

    private void ReleaseApp()
    {
        if (_app is null) return;
        // FinalReleaseComObject drops every reference the runtime wrapper holds, and App hands out
        // this same wrapper, so no holder of it can call through it afterwards.
        try { Marshal.FinalReleaseComObject(_app); } catch { /* best effort */ }
        _app = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so callbacks and posts already in flight see the session as disposed.
        _disposed = true;
        _timer.Stop();
        _timer.Dispose();
        _selectionTimer.Stop();
        _selectionTimer.Dispose();
        // Unsubscribing needs _app, so it runs before ReleaseApp. Unlike Detach, Dispose raises no
        // events and leaves State unchanged.
        UnsubscribeSelectionEvents();
        _eventPollTimer.Dispose();
        _dataNotifyTimer.Stop();
        _dataNotifyTimer.Dispose();
        _changeTracker.Detach();
        ReleaseApp();
    }

    /// <summary>
    /// Only Changed, or NoChange with no event pending, ends an event poll; every other outcome is
    /// retried.
    /// </summary>
    private enum PollOutcome
    {
        Changed,
        NoChange,
        GateHeld,
        Busy,
    }
}
