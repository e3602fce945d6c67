using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Belnotro.Connector.Auth;
using Belnotro.Connector.Dispatch;
using Belnotro.Connector.Hub;
using Belnotro.Connector.Msp;
using Belnotro.Connector.Settings;
using Belnotro.Protocol;

namespace Belnotro.Connector.AddIn;

/// <summary>
/// The whole connector inside a live Microsoft Project: signs in, holds the
/// link, and runs the verb set in-process through <see cref="MspSession"/>.
/// </summary>
internal sealed class AddInHost : IDisposable
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelnotroConnector", "addin.log");

    private static readonly object LogLock = new();

    private readonly Control _ui;
    private readonly ConnectorSettings _settings;
    private readonly AuthService _auth;
    private readonly HubClient _hub;
    private readonly MspSession _session;
    private readonly VerbDispatcher _dispatcher;

    /// <summary>
    /// The dispatcher reads this through the lambda on every verb, so a toggle applies to the next
    /// verb without rebuilding the dispatcher.
    /// </summary>
    private volatile bool _readOnly;
    private bool _connected;
    private string? _linkedAccount;
    private string? _accountStatus;
    private bool _notEntitled;
    private bool _termsPending;
    private bool _signingIn;
    private readonly PaneLink _pane;
    private UpdateInfo? _update;
    private string? _updateRequired;
    private readonly System.Threading.Timer _updateTimer;
    private bool _disposed;

    /// Fired on the UI thread whenever the connection or account changes.
    public event Action? Changed;

    /// Project is about to restore the file from disk. Fired on the UI
    /// thread, before the restore.
    public event Action? FileRestoring;

    /// The file was restored successfully.
    public event Action? FileRestored;

    public AddInHost(Microsoft.Office.Interop.MSProject.Application app)
    {
        LogStatic("add-in: connecting to MS Project (in-process).");

        // This class is constructed on Project's main thread (inside the
        // COM-visible add-in object), not a WinForms UI thread. Install the
        // WindowsFormsSynchronizationContext explicitly BEFORE creating the
        // marshalling Control.
        if (SynchronizationContext.Current is not WindowsFormsSynchronizationContext)
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

        // Control we marshal onto, so callbacks run on the thread Project uses.
        _ui = new Control();
        // Reading Handle creates the window now, on this thread. Until it exists, InvokeRequired
        // returns false and BeginInvoke throws, so OnUi would run hub callbacks inline on whatever
        // thread raised them.
        _ = _ui.Handle;

        _settings = ConnectorSettings.Load();
        Environment.SetEnvironmentVariable("BELNOTRO_PROJECTDATA_MODE", "com");

        _auth = new AuthService();
        _auth.Log += Log;
        _auth.Changed += () => OnUi(Notify);
        _auth.ConfigureFor(HubClient.ResolveBaseUrl(_settings.ApiBaseUrl));

        _hub = new HubClient(_auth.GetAccessTokenAsync, _settings.ApiBaseUrl, "addin");
        _hub.Log += Log;

        _pane = new PaneLink(
            () => HubClient.ResolveBaseUrl(_settings.ApiBaseUrl),
            PaneSignInAsync,
            () => OnUi(SignIn),
            () => OnUi(SignOut),
            Log);
        _pane.Start();

        _session = new MspSession();
        _session.Log += Log;
        _session.OpenFilesChanged += files => _hub.SendFileInfoAsync(_session.Snapshot, files);
        _session.DataChanged += version => _hub.RelayAsync("state:changed", new { stateVersion = version }, null, _session.FileId);

        // User notices go to the add-in's log.
        _session.Notice += notice => Log($"notice: {notice.Text}");

        _dispatcher = VerbDispatcher.CreateDefault(
            () => _readOnly,
            "the Read-only button on the belnotro tab of MS Project's ribbon");
        // Envelopes are marshalled so verbs touch Project only on its own thread.
        _hub.EnvelopeReceived += envelope => OnUi(() => HandleEnvelope(envelope));
        _hub.Ready += () => OnUi(() =>
        {
            // A successful link means neither refusal still holds, so both flags are cleared here.
            _connected = true;
            _updateRequired = null;
            _notEntitled = false;
            ResendProjectState();
            Notify();
            RefreshLinkedAccountAsync();
            CheckForUpdateAsync();
        });

        // A browser arriving after this add-in's own Ready gets nothing
        // unless its arrival triggers the push, so it does. Only worth doing
        // when there is something to push.
        _hub.BrowsersChanged += count =>
        {
            if (count > 0) OnUi(ResendProjectState);
        };
        _hub.AuthRequired += () => OnUi(() =>
        {
            _connected = false;
            _linkedAccount = null;
            Log("hub: sign in required — use Sign in on the belnotro tab.");
            Notify();
        });
        _hub.NotEntitled += () => OnUi(() =>
        {
            _connected = false;
            _notEntitled = true;
            Notify();
            RefreshLinkedAccountAsync();
        });
        _hub.UpdateRequired += reason => OnUi(() =>
        {
            _connected = false;
            _updateRequired = reason;
            Notify();
            CheckForUpdateAsync();
        });

        // Picks up a publish while Project is running; there is no external
        // launch later to trigger it.
        _updateTimer = new System.Threading.Timer(_ => _ = CheckForUpdateAsync(),
            null, TimeSpan.FromHours(6), TimeSpan.FromHours(6));

        // Attached before StartAsync, so the open-file list is already filled when the hub's Ready
        // pushes project state. StartAsync is not awaited, so the constructor returns before
        // sign-in finishes.
        _session.AttachTo(app);
        _ = StartAsync();
    }

    /// While true, every verb that writes to the schedule is refused. Reads
    /// keep working. UI button, in-add-in state only — never persisted.
    public bool ReadOnly
    {
        get => _readOnly;
        set
        {
            // Repeated sets with the same value neither log nor notify.
            if (_readOnly == value) return;
            _readOnly = value;
            Log(value
                ? "Read-only mode ON - mutating verbs will be refused."
                : "Read-only mode off.");
            Notify();
        }
    }

    /// Sign in is offered only while nobody is signed in and no sign-in is
    /// already in flight.
    public bool CanSignIn => _auth.Required && !_auth.IsSignedIn && !_signingIn;
    public bool CanSignOut => _auth.Required && _auth.IsSignedIn;

    // Named, the button says whose account it is about to drop.
    public string SignOutLabel =>
        _auth.SignedInUser is { } who ? $"Sign out ({who})" : "Sign out";
    public bool Connected => _connected;
    public bool SignedInOrNotRequired => !_auth.Required || _auth.IsSignedIn;

    public string StatusText
    {
        get
        {
            // Highest first: a copy whose link is refused until it updates
            // will be refused again — talk about that, not about a connection.
            if (_updateRequired != null) return "Update required";
            if (_auth.Required && !_auth.IsSignedIn) return _signingIn ? "Signing in…" : "Not signed in";
            if (_notEntitled && _termsPending) return "Accept terms";
            if (_notEntitled)
            {
                return _accountStatus switch
                {
                    "pending" => "Awaiting approval",
                    "suspended" => "Account suspended",
                    "canceled" => "Plan ended",
                    _ => "Account inactive",
                };
            }
            if (!_connected) return "Connecting…";
            return _linkedAccount == null ? "Connected" : $"Connected as {_linkedAccount}";
        }
    }

    public void OpenLog()
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + LogPath + "\"") { UseShellExecute = true }); }
        catch (Exception ex) { Log("open log failed: " + ex.Message); }
    }

    public void SignIn() => SignInAsync();
    public void SignOut() => SignOutAsync();

    public void OpenBelnotro()
    {
        // The page to send the operator to is the configured server's.
        var server = HubClient.ResolveBaseUrl(_settings.ApiBaseUrl);
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(server) { UseShellExecute = true }); }
        catch (Exception ex) { Log("open belnotro failed: " + ex.Message); }
    }

    public void Update()
    {
        // The published installer's page, else the server's download page.
        var setupUrl = _update?.SetupUrl
                       ?? HubClient.ResolveBaseUrl(_settings.ApiBaseUrl) + "/download/addin";
        Log($"update: opening {setupUrl} - close Project, then run the downloaded installer.");
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setupUrl) { UseShellExecute = true }); }
        catch (Exception ex) { Log("open installer failed: " + ex.Message); }
    }

    /// The version and the standing update notice on the tab, as one
    /// SuperTip.
    public string StatusSupertip
    {
        get
        {
            var offered = _update == null
                ? "The update check has not had an answer yet."
                : _update.Available
                    ? $"Version {_update.Latest} is published: click Update to fetch it."
                    : "This is the latest published build.";
            return $"belnotro connector {ConnectorVersion.Current}. {offered} Whether this copy of Project is connected to belnotro, and as whom. Click to open the connector log.";
        }
    }

    // Turned away: the update button is up unconditionally, not only when a
    // newer version is available.
    public bool UpdateVisible => _updateRequired != null || _update?.Available == true;
    public string UpdateLabel => _updateRequired == null ? "Update available" : "Update required";

    private async Task StartAsync()
    {
        try
        {
            // The short-circuit skips silent sign-in entirely when no sign-in is required. In that
            // case the log line below is not written either.
            var signedIn = _auth.Required && await _auth.TrySilentSignInAsync(_settings.AccountId);
            if (!signedIn && _auth.Required)
                Log("Not signed in - use Sign in on the belnotro tab to link this copy of Project to your belnotro account.");
            // The hub is started whether or not sign-in succeeded. Any failure lands in the catch,
            // and Notify still runs.
            await _hub.StartAsync();
        }
        catch (Exception ex) { Log("add-in: start failed: " + ex.Message); }
        OnUi(Notify);

        _ = CheckForUpdateAsync();
    }

    /// Holds the latest offer where the ribbon can read it, and logs each
    /// newly published version once.
    private async Task CheckForUpdateAsync()
    {
        if (_disposed) return;
        var info = await Belnotro.Connector.Hub.UpdateCheck
            .CheckAsync(HubClient.ResolveBaseUrl(_settings.ApiBaseUrl), "addin");
        // With no answer, the previous offer stays in place.
        if (info == null) return;
        // Logged only when the published version changes. For example, 2.4 after 2.3 logs once,
        // and 2.4 again stays quiet.
        if (info.Available && _update?.Latest != info.Latest)
            Log($"Update available: {info.Latest} is published (this is {ConnectorVersion.Current}).");
        _update = info;
        OnUi(Notify);
    }

    /// Where this copy stands with sign-in, for the page that asks. The user
    /// is named only while a token is in hand.
    private async Task<PaneSignIn> PaneSignInAsync()
    {
        // A lapsed token leaves the user unnamed even while Required and signed in.
        var token = await _auth.GetAccessTokenAsync();
        return new PaneSignIn(
            _auth.Required,
            _signingIn,
            token,
            token == null ? null : _auth.SignedInUser);
    }

    private async Task SignInAsync()
    {
        // The flag is set before the first await, so a second click on the same thread returns
        // here.
        if (_signingIn) return;
        _signingIn = true;
        // Notify runs directly because SignIn reaches here through OnUi. The tab shows "Signing
        // in…" and hides Sign in.
        Notify();
        try
        {
            if (await _auth.SignInAsync())
            {
                // Persist the now-known account id so the next Project
                // session signs in silently without a browser.
                _settings.AccountId = _auth.AccountId;
                _settings.Save();
                // The restart opens a new connection under the new account's token.
                await _hub.RestartAsync();
            }
        }
        catch (Exception ex) { Log("sign-in failed: " + ex.Message); }
        finally
        {
            _signingIn = false;
            // This goes through OnUi because the continuation's thread is not guaranteed.
            OnUi(Notify);
        }
    }

    private async Task SignOutAsync()
    {
        try
        {
            await _auth.SignOutAsync();
            _settings.AccountId = null; // Stop the silent-sign-in hint.
            _settings.Save();
            // The tab should stop claiming who this link is for while there
            // is no link.
            _linkedAccount = null;
            await _hub.RestartAsync();
        }
        catch (Exception ex) { Log("sign-out failed: " + ex.Message); }
        OnUi(Notify);
    }

    private async Task RefreshLinkedAccountAsync()
    {
        try
        {
            var token = await _auth.GetAccessTokenAsync();
            // When sign-in is not required, a null token still goes on to the account lookup.
            if (_auth.Required && token is null)
            {
                // Signed out, or the refresh token lapsed: say nothing about
                // the account rather than invent one.
                return;
            }
            var result = await AccountClient.FetchAsync(
                HubClient.ResolveBaseUrl(_settings.ApiBaseUrl), token);
            var info = result.Account;
            if (info == null)
            {
                if (result.Error != null)
                    Log($"Account lookup failed ({result.Error}).");
                return;
            }

            // The email stands in when the name is blank.
            var display = string.IsNullOrWhiteSpace(info.Name) ? info.Email : info.Name;
            // Logs only when something changed, since every Ready and NotEntitled repeats the
            // lookup.
            if (_linkedAccount != display || _accountStatus != info.Status
                || _termsPending != !info.TermsAccepted)
            {
                Log($"Linked to {info.Display}.");
                if (!info.TermsAccepted)
                    Log("The terms of use at belnotro.ai are waiting to be accepted (sign in there, Account page) - belnotro refuses everything until then.");
                else if (!info.CanRun)
                    Log($"No active plan{(info.Reason is { } why ? " (" + why + ")" : "")} - belnotro will refuse runs until the account is active.");
            }
            // The refusal of an inactive account is read off the account
            // itself.
            _linkedAccount = display;
            _accountStatus = info.Status;
            _termsPending = !info.TermsAccepted;
            OnUi(Notify);
        }
        catch (Exception ex) { Log("Account lookup failed: " + ex.Message); }
    }

    private void HandleEnvelope(JsonElement raw)
    {
        if (_disposed) return;

        ConnectorEnvelope? envelope;
        try { envelope = VerbJson.Deserialize<ConnectorEnvelope>(raw); }
        catch (JsonException ex)
        {
            Log($"envelope: unparsable ({ex.Message}) - dropped.");
            return;
        }

        if (envelope?.Type == null || envelope.RequestId == null)
        {
            Log("envelope: missing type/requestId - dropped.");
            return;
        }

        // TickCount64 is in milliseconds and unaffected by clock changes, so the difference below
        // is the elapsed time.
        var stopwatch = Environment.TickCount64;
        string ackName;
        VerbAck ack;
        var requestId = envelope.RequestId;
        // The restore events bracket the dispatch. FileRestored fires only when the ack is Ok, and
        // handler exceptions are swallowed so they cannot stop the restore or its ack.
        var restore = envelope.Type == "file:restore";
        try
        {
            if (restore)
                try { FileRestoring?.Invoke(); } catch { }
            ack = _dispatcher.Handle(_session, envelope, out ackName,
                p => _ = _hub.RelayAsync("progress", p, requestId, envelope.FileId));
            if (restore && ack.Ok)
                try { FileRestored?.Invoke(); } catch { }
        }
        catch (Exception ex)
        {
            Log($"{envelope.Type} threw {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
            // Every exception becomes a failed ack, so the requester always gets an answer. For a
            // "file:restore" envelope the ack name is "file:restore:ack".
            ack = VerbAck.Fail("connector-error", ex.GetType().Name + ": " + ex.Message);
            ackName = envelope.Type + ":ack";
        }
        // Stamp the host's current data version on the ack.
        try { ack = ack with { StateVersion = _session.DataVersion }; }
        catch { /* host context gone */ }
        Log($"{envelope.Type} -> {ackName} ({Environment.TickCount64 - stopwatch}ms)" +
            (ack.Ok ? "" : $" {ack.Error?.Code}: {ack.Error?.Message}"));
        _ = _hub.SendAckAsync(ackName, envelope.RequestId, VerbJson.ToElement(ack));
    }

    private void ResendProjectState()
    {
        // With no files open there is nothing to push.
        if (_disposed || _session.OpenFiles.Count == 0) return;
        _ = _hub.SendFileInfoAsync(_session.Snapshot, _session.OpenFiles);
    }

    /// Runs <paramref name="action"/> on the UI thread (after disposal this is a
    /// no-op, so a late hub callback cannot touch disposed state), and never
    /// lets an exception escape — this runs on UI/event paths that Project drives.
    /// A cross-thread WinForms exception escaping here propagates into COM/Project
    /// and hard-crashes the host, which is exactly what this guards against.
    private void OnUi(Action action)
    {
        if (_disposed) return;
        try
        {
            // BeginInvoke queues without waiting. On the UI thread the action runs inline and
            // synchronously.
            if (_ui.InvokeRequired)
                _ui.BeginInvoke(action);
            else
                action();
        }
        catch (Exception ex) { Log("ui marshal failed: " + ex.Message); }
    }

    private void Notify() => Changed?.Invoke();

    private void Log(string message) => LogStatic(message);

    internal static void LogStatic(string message)
    {
        try
        {
            // The lock serializes writes from UI, timer and hub threads within this process.
            lock (LogLock)
            {
                // The directory is recreated on every write, so a deleted log folder is restored
                // rather than failing silently.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never break the add-in */ }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set before anything else, so OnUi, HandleEnvelope and CheckForUpdateAsync turn callbacks
        // arriving during teardown into no-ops.
        _disposed = true;
        Log("add-in: disconnecting.");
        // Stop the hub on its own thread and only wait for that, with a bound:
        // this runs on Project's main (COM) thread, and a slow close must
        // never hang Project.
        try
        {
            // Task.Run keeps the hub's close off this thread's WindowsFormsSynchronizationContext.
            // Otherwise its continuations would queue to the very thread that Wait below is
            // blocking, and the close could never finish.
            var stop = Task.Run(async () => await _hub.DisposeAsync());
            // After 3 s teardown carries on while the hub may still be closing.
            if (!stop.Wait(TimeSpan.FromSeconds(3))) Log("hub stop: still closing after 3 s — not waiting for it.");
        }
        catch (Exception ex) { Log("hub stop failed: " + ex.Message); }
        _pane.Dispose();
        try { _session.Dispose(); }
        catch (Exception ex) { Log("session dispose failed: " + ex.Message); }
        try { _updateTimer.Dispose(); } catch { }
        try { _ui.Dispose(); } catch { }

        // The collect, finalize, collect sequence lets finalizers release Project's COM objects
        // now rather than at some later collection. The second pass reclaims what the finalizers
        // freed.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
    }
}
