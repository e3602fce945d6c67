/*
 * Runs the add-in end to end. Each test starts the hub program as a child dotnet process on a free
 * loopback port, writes the connector settings file to point at it, and loads Connect into a
 * StandInApp. It then calls the ribbon callbacks on one dedicated STA thread. Every HTTP call to
 * the hub waits through Until, which pumps that thread, so the add-in's marshalled work can answer
 * while the test waits. Assertions read the ribbon getters, the hub's relay record, the project's
 * tasks and the part of the connector log written after a mark taken at the start. The remaining
 * tests call PaneLink, ServerDiscovery, UpdateCheck and PayloadRef directly.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Belnotro.Connector;
using Belnotro.Connector.AddIn;
using Belnotro.Connector.Hub;
using Belnotro.Connector.Settings;
using Belnotro.Protocol;
using Belnotro.Stubs.MsProject;
using Extensibility;
using Xunit;
using WinForms = System.Windows.Forms;

namespace Belnotro.Tests;

/// <summary>
/// The add-in's own jobs, run as a user runs them: the hub stand-in as a process on a free loopback port, the
/// add-in's entry class loaded into the MS Project stand-in with the connector's settings pointing at that hub,
/// and the ribbon's callbacks called on this thread, which pumps the messages the add-in marshals onto it.
/// </summary>
public class AddInJobTests
{
    // The connector's settings and log live under LocalApplicationData, $XDG_DATA_HOME under Mono: a folder of
    // this run's own, set before the add-in reads its paths.
    static AddInJobTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME",
        Path.Combine(Path.GetTempPath(), "belnotro-addin-tests-" + Process.GetCurrentProcess().Id));

    /// <summary>
    /// Shared by every test. Calls made through Wait are cut off first by Until's 30 s limit, so
    /// this timeout only governs calls awaited directly, as in the pane test.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(90) };

    // Mono's WindowsFormsSynchronizationContext posts to the thread that made the process's first control, so
    // every add-in of these tests lives on one thread, kept for the whole run, that pumps while it waits.
    private static readonly BlockingCollection<Action> UiJobs = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        // Jobs run one at a time in the order they were added, so tests that use OnUiThread never
        // overlap, even when xUnit runs classes in parallel.
        var jobs = new BlockingCollection<Action>();
        // Marked as a background thread so its endless consuming loop does not keep the test host
        // alive after the run.
        var thread = new Thread(() => { foreach (var job in jobs.GetConsumingEnumerable()) job(); }) { IsBackground = true };
        // Windows Forms controls and the message pump expect a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return jobs;
    }

    /// <summary>
    /// Queues the test onto the UI thread and blocks the calling xUnit thread until it ends, so
    /// xUnit sees the test's own outcome.
    /// </summary>
    private static void OnUiThread(Action test)
    {
        var done = new TaskCompletionSource<bool>();
        UiJobs.Add(() =>
        {
            // The exception is stored rather than thrown, because a throw would end the shared
            // thread's loop and stall every later test.
            try { test(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        });
        // GetAwaiter().GetResult() rethrows the stored exception itself rather than an
        // AggregateException, so assertion failures read as usual.
        done.Task.GetAwaiter().GetResult();
    }

    [Fact]
    public void Ribbon_shows_the_link_and_the_update_offer_and_read_only_stops_writes() => OnUiThread(() =>
    {
        // The hub reports 9.9.9 as the latest version, so the connector sees a newer build than
        // its own.
        using var hub = new Hub("--latest-version", "9.9.9");
        // The log length is taken before the add-in starts, so LogSince returns only the lines
        // this test causes.
        var mark = LogLength();
        using var addIn = new AddIn(hub);
        var c = addIn.Connect;
        // Read before anything is pumped, so the negotiate result, which arrives as a marshalled
        // callback, cannot have been applied yet.
        Assert.Equal("Connecting…", c.Status_GetLabel(null!));
        // Both conditions are needed: the status and the update button come from the same reply,
        // but the test waits until each shows it.
        Until(() => c.Status_GetLabel(null!) == "Connected as Local user" && c.Update_GetVisible(null!));
        Assert.StartsWith($"belnotro connector {ConnectorVersion.Current}. Version 9.9.9 is published", c.Status_GetSupertip(null!));
        Assert.Equal("Update available", c.Update_GetLabel(null!));
        // The loopback server turns sign-in off by the code's own rule: neither button is offered.
        Assert.False(c.SignIn_GetVisible(null!) || c.SignOut_GetVisible(null!));

        // Each button only has to log its attempt: the update button names the download address,
        // and the log and site openers log a failure in this environment.
        c.Update_OnAction(null!);
        c.Status_OnAction(null!);
        c.OpenBelnotro_OnAction(null!);
        var log = LogSince(mark);
        Assert.Contains($"update: opening {hub.Url}/download/addin", log);
        Assert.Contains("open log failed", log);
        Assert.Contains("open belnotro failed", log);

        const string create = """{"undoLabel":"Add","items":[{"name":"Dig"},{"name":"Pour"}]}""";
        // While read-only is pressed, a writing verb gets a read-only error whose message names
        // the button, a reading verb such as project:summary still succeeds, and no task is
        // written.
        c.ReadOnly_OnAction(null!, true);
        Assert.True(c.ReadOnly_GetPressed(null!));
        var refused = hub.Ack("tasks:create", create).GetProperty("error");
        Assert.Equal("read-only", refused.GetProperty("code").GetString());
        Assert.Contains("the Read-only button on the belnotro tab", refused.GetProperty("message").GetString());
        Assert.True(hub.Ack("project:summary").GetProperty("ok").GetBoolean());
        Assert.Equal(0, addIn.App.ActiveProject.Tasks.Count);

        // Releasing the button lets the same payload through, and both items are created.
        c.ReadOnly_OnAction(null!, false);
        Assert.Equal(2, hub.Ack("tasks:create", create).GetProperty("result").GetProperty("succeeded").GetInt32());
        Assert.Equal(2, addIn.App.ActiveProject.Tasks.Count);
    });

    /// <summary>Each refusal at negotiate, and what the status says: StatusText's order puts an update first and
    /// terms before the account's status; 401/403 stop the link and ask for sign-in in the log.</summary>
    [Theory]
    [InlineData("--refuse 426", "Update required")]
    [InlineData("--account-status pending", "Awaiting approval")]
    [InlineData("--account-status suspended", "Account suspended")]
    [InlineData("--account-status canceled", "Plan ended")]
    [InlineData("--terms-accepted false", "Accept terms")]
    [InlineData("--account-status suspended --terms-accepted false", "Accept terms")]
    [InlineData("--refuse 401", "Connecting…")]
    [InlineData("--refuse 403", "Connecting…")]
    public void A_refused_link_names_its_reason(string options, string status) => OnUiThread(() =>
    {
        // Each option word becomes its own argument on the hub's command line, for example
        // "--account-status" and "suspended".
        using var hub = new Hub(options.Split(' '));
        var mark = LogLength();
        using var addIn = new AddIn(hub);
        var c = addIn.Connect;
        // Matches only the 401 and 403 cases; "--refuse 426" starts with "--refuse 42".
        if (options.StartsWith("--refuse 40"))
        {
            Until(() => LogSince(mark).Contains("hub: sign in required"));
            // Once the link has stopped, the hub answers a verb with 503 because no connector is
            // attached.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, hub.Post("verbs/connector:ping", "{}").Code);
        }
        else Until(() => c.Status_GetLabel(null!) == status);
        Assert.Equal(status, c.Status_GetLabel(null!));
        // The update button must read "Update required" in the 426 case and must not show that
        // label in any other case.
        Assert.Equal(options.Contains("426"), c.Update_GetVisible(null!) && c.Update_GetLabel(null!) == "Update required");
    });

    [Fact]
    public void Browsers_outside_edits_and_large_payloads_reach_the_hub() => OnUiThread(() =>
    {
        using var hub = new Hub();
        var mark = LogLength();
        // The prepare step runs before OnConnection, so the project already holds Dig when the
        // connector first reports it; this is why 601 tasks are counted later.
        using var addIn = new AddIn(hub, app => app.ActiveProject.Tasks.Add("Dig"));
        // Waits for the connector's first file:info relay before anything else is asked of it.
        Until(() => hub.Relays().GetProperty("fileInfo").ValueKind == JsonValueKind.Object);

        // A browser arriving makes the connector send file:info again.
        var sent = hub.Relays().GetProperty("fileInfo").GetProperty("requestId").GetString();
        Assert.Equal(HttpStatusCode.OK, hub.Post("presence/1", "").Code);
        // A new requestId shows that a second file:info went out rather than the first one being
        // seen again.
        Until(() => hub.Relays().GetProperty("fileInfo").GetProperty("requestId").GetString() != sent);

        // A rename made by hand in the project, outside any verb: state:changed, and the acks' stateVersion moves.
        var before = hub.Ack("connector:ping").GetProperty("stateVersion").GetInt64();
        // Tasks are 1-based, so this renames Dig, the project's only task, directly and not
        // through a verb.
        addIn.App.ActiveProject.Tasks.get_Item(1).Name = "Trench";
        // Assigned inside the wait condition so the relayed version can be compared with a later
        // ack.
        long changed = 0;
        Until(() => hub.Relays().GetProperty("stateChanged") is { ValueKind: JsonValueKind.Object } relay
                    && (changed = relay.GetProperty("payload").GetProperty("stateVersion").GetInt64()) > before);
        // The ack's stateVersion must equal the version carried by the state:changed relay, not
        // just exceed the earlier one.
        Assert.Equal(changed, hub.Ack("connector:ping").GetProperty("stateVersion").GetInt64());

        // Over the inline limit both ways: the hub sends the payload by reference, the ack comes back through the PUT.
        var items = string.Join(",", Enumerable.Range(1, 600).Select(i => $$"""{"name":"Task {{i}}: a name long enough to carry this payload past the inline limit"}"""));
        var ack = hub.Ack("tasks:create", $$"""{"undoLabel":"Bulk","items":[{{items}}]}""");
        Assert.Equal(600, ack.GetProperty("result").GetProperty("succeeded").GetInt32());
        // 601 counts the prepared Dig plus the 600 created tasks.
        Assert.Equal(601, addIn.App.ActiveProject.Tasks.Count);
        var log = LogSince(mark);
        Assert.Contains("Payload fetched by reference", log);
        Assert.Contains("Payload sent by reference", log);
    });

    [Fact]
    public async Task The_servers_pane_page_gets_its_address_and_sign_in_state_and_asks_for_sign_in_and_out()
    {
        const string server = "http://127.0.0.1:5213";
        var asked = new List<string>();
        // The sign-in provider reports a signed-in user Ann, and the sign-in and sign-out
        // callbacks only record that they were called, in order.
        using var pane = new PaneLink(() => server, () => Task.FromResult(new PaneSignIn(true, false, "token", "Ann")),
            () => asked.Add("sign-in"), () => asked.Add("sign-out"), _ => { });
        pane.Start();
        var url = $"http://127.0.0.1:{PaneLink.Port}/pane/";

        // Every request carries an Origin header, because PaneLink answers according to it. POSTs
        // are sent with an empty body.
        async Task<HttpResponseMessage> Send(HttpMethod method, string path, string origin)
        {
            var request = new HttpRequestMessage(method, url + path) { Content = method == HttpMethod.Post ? new StringContent("") : null };
            request.Headers.Add("Origin", origin);
            return await Http.SendAsync(request);
        }

        var state = await Send(HttpMethod.Get, "state", server);
        using var body = JsonDocument.Parse(await state.Content.ReadAsStringAsync());
        Assert.Equal(server, body.RootElement.GetProperty("serverUrl").GetString());
        Assert.True(body.RootElement.GetProperty("signedIn").GetBoolean());
        Assert.Equal("Ann", body.RootElement.GetProperty("user").GetString());
        // A request from any origin other than the configured server is rejected with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Send(HttpMethod.Get, "state", "http://127.0.0.1:9")).StatusCode);
        // Sign-in and sign-out are answered with 202 Accepted, and each runs its callback once, in
        // the order asked.
        Assert.Equal(HttpStatusCode.Accepted, (await Send(HttpMethod.Post, "sign-in", server)).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await Send(HttpMethod.Post, "sign-out", server)).StatusCode);
        Assert.Equal(new[] { "sign-in", "sign-out" }, asked);
    }

    [Fact]
    public async Task Server_discovery_resolves_the_hub_stand_in_to_its_api_base()
    {
        using var hub = new Hub();
        // Discovery is given only host:port without a scheme, and must resolve both the site and
        // the API base to the hub's own URL.
        var result = await ServerDiscovery.ResolveAsync(hub.Url.Substring("http://".Length));
        Assert.Equal(hub.Url, result.SiteUrl);
        Assert.Equal(hub.Url, result.ApiBaseUrl);
    }

    /// <summary>
    /// Expected true: https on the API's host, or https on a blob store host under the connector
    /// container. Expected false: plain http, another container, or a host that only ends in the
    /// same characters without a dot boundary.
    /// </summary>
    [Theory]
    [InlineData("https://app.belnotro.ai/setup.msi", "https://app.belnotro.ai", true)]
    [InlineData("http://app.belnotro.ai/setup.msi", "http://app.belnotro.ai", false)]
    [InlineData("https://store.blob.core.windows.net/connector/setup.msi", "https://app.belnotro.ai", true)]
    [InlineData("https://store.blob.core.windows.net/other/setup.msi", "https://app.belnotro.ai", false)]
    [InlineData("https://xblob.core.windows.net/connector/setup.msi", "https://app.belnotro.ai", false)]
    public void Update_setup_urls_are_trusted_only_over_https_on_the_server_or_its_blob_store(string setupUrl, string api, bool trusted)
        => Assert.Equal(trusted, UpdateCheck.Trusted(setupUrl, api));

    [Fact]
    public void A_payload_reference_holds_only_for_its_own_bytes_until_it_expires()
    {
        var bytes = Encoding.UTF8.GetBytes("""{"items":[1,2,3]}""");
        // The reference records the bytes' size and hash and an expiry one hour ahead.
        var reference = PayloadRef.For(bytes, "api/connector/payloads/x", TimeSpan.FromHours(1));
        var wire = JsonSerializer.Serialize(reference, VerbJson.Options);
        // The wire form must carry exactly these four property names, in this order, under
        // VerbJson.Options.
        Assert.Equal(new[] { "url", "size", "sha256", "expiresAt" }, JsonDocument.Parse(wire).RootElement.EnumerateObject().Select(p => p.Name));
        // After a round trip through JSON, the deserialized reference must still match the
        // original bytes.
        Assert.True(JsonSerializer.Deserialize<PayloadRef>(wire, VerbJson.Options)!.Matches(bytes));

        var altered = (byte[])bytes.Clone();
        // Flipping one bit of byte 3 keeps the length but changes the hash, so the reference must
        // not match.
        altered[3] ^= 1;
        Assert.False(reference.Matches(altered));
        // A 5-byte prefix differs in size, so it must not match.
        Assert.False(reference.Matches(bytes.Take(5).ToArray()));
        // The with-copy differs only in its expiry, which is now past, so even the right bytes
        // must not match.
        Assert.False((reference with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1) }).Matches(bytes));
    }

    /// <summary>
    /// The path the connector logs to; LogLength and LogSince read it by byte offset.
    /// </summary>
    private static string LogFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelnotroConnector", "addin.log");

    /// <summary>
    /// Returns 0 when no log exists yet, so a later LogSince reads the whole file once it appears.
    /// </summary>
    private static long LogLength() => File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;

    private static string LogSince(long mark)
    {
        if (!File.Exists(LogFile)) return "";
        // Shares read, write and delete access, so opening the file does not block the add-in
        // while it keeps appending.
        using var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // The mark is clamped to the current length, so a shorter file gives empty text rather
        // than a read past its end.
        stream.Position = Math.Min(mark, stream.Length);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>Pumps this thread's messages (the add-in's marshalled callbacks and timers) until done, at most 30 s.</summary>
    private static void Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            // The timeout message includes about the last 3000 bytes of the log. The excerpt may
            // start mid-line.
            if (DateTime.UtcNow > end) throw new TimeoutException("waited 30 s; the add-in's log ends:\n" + LogSince(Math.Max(0, LogLength() - 3000)));
            // DoEvents runs the add-in's posted callbacks and timers, and the 20 ms sleep keeps
            // the loop from spinning.
            WinForms.Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Blocking on Result straight away would stop the pump. A verb sent over HTTP is answered by
    /// add-in code marshalled onto this thread, so the ack would never come.
    /// </summary>
    private static T Wait<T>(Task<T> task)
    {
        Until(() => task.IsCompleted);
        // The task has already completed here, so Result returns at once; a failed task throws an
        // AggregateException.
        return task.Result;
    }

    /// <summary>The entry class loaded as MS Project loads it, into the stand-in with a new project.</summary>
    private sealed class AddIn : IDisposable
    {
        /// <summary>
        /// Captured before the add-in starts, so Dispose can put this thread back into the context
        /// it had before the add-in ran, ready for the next test.
        /// </summary>
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;
        /// <summary>
        /// The custom array passed by reference to both OnConnection and OnBeginShutdown; it stays
        /// empty.
        /// </summary>
        private Array _custom = Array.Empty<object>();

        public AddIn(Hub hub, Action<StandInApp>? prepare = null)
        {
            // The settings file is written before OnConnection, holding only apiBaseUrl, so the
            // add-in links to this test's hub.
            Directory.CreateDirectory(Path.GetDirectoryName(ConnectorSettings.FilePath)!);
            File.WriteAllText(ConnectorSettings.FilePath, $$"""{"apiBaseUrl":"{{hub.Url}}"}""");
            // A new project is opened first, so the add-in starts with an active project.
            App.NewProject();
            prepare?.Invoke(App);
            // Startup mode is used, with the StandInApp as the application object.
            Connect.OnConnection(App, ext_ConnectMode.ext_cm_Startup, null!, ref _custom);
        }

        /// <summary>
        /// Property initializers run before the constructor body, so App and Connect already exist
        /// when the body uses them.
        /// </summary>
        public StandInApp App { get; } = new();

        public Connect Connect { get; } = new();

        public void Dispose()
        {
            // Shuts the add-in down before the thread's context is restored.
            Connect.OnBeginShutdown(ref _custom);
            SynchronizationContext.SetSynchronizationContext(_context);
        }
    }

    /// <summary>The hub stand-in (built with the solution) as a process on a free loopback port; killed on dispose.</summary>
    private sealed class Hub : IDisposable
    {
        private readonly Process _process;

        public Hub(params string[] options)
        {
            // Port 0 lets the OS choose a free port. The listener is stopped at once so the hub
            // process can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Climbs from the test binaries' folder until the folder holding Belnotro.sln is
            // found.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Belnotro.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
            // Prefers the Debug build over the Release build; First throws if neither Hub.dll
            // exists.
            var dll = new[] { "Debug", "Release" }.Select(c => Path.Combine(root, "stubs", "Hub", "bin", c, "net10.0", "Hub.dll")).First(File.Exists);
            // --urls binds the hub to the chosen loopback URL, and the test's options follow it.
            _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} {string.Join(" ", options)}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            })!;
            // Both output streams are redirected and read into empty handlers, so they are drained
            // continuously.
            _process.OutputDataReceived += (_, _) => { };
            _process.ErrorDataReceived += (_, _) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Polls /relays until the hub answers. The filter rethrows the last error once 30 s
            // have passed or the process has exited, so a hub that fails to start fails the test.
            var end = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try { Relays(); return; }
                catch (Exception) when (DateTime.UtcNow < end && !_process.HasExited) { Thread.Sleep(100); }
            }
        }

        public string Url { get; }

        /// <summary>
        /// The hub's record of the last messages relayed per kind, such as fileInfo and
        /// stateChanged.
        /// </summary>
        public JsonElement Relays() => JsonDocument.Parse(Wait(Http.GetStringAsync(Url + "/relays"))).RootElement;

        /// <summary>POSTs to the hub, pumping this thread meanwhile so the add-in can answer.</summary>
        public (HttpStatusCode Code, string Body) Post(string path, string body)
        {
            // Both the request and the body read go through Wait, so the add-in can answer while
            // the request is in flight.
            var response = Wait(Http.PostAsync(Url + "/" + path, new StringContent(body)));
            return (response.StatusCode, Wait(response.Content.ReadAsStringAsync()));
        }

        /// <summary>Sends one verb through the hub and returns its ack.</summary>
        public JsonElement Ack(string verb, string payload = "{}")
        {
            var (code, body) = Post("verbs/" + verb, payload);
            // On failure, the message shows the verb, the numeric status and the body the hub
            // returned.
            Assert.True(code == HttpStatusCode.OK, $"{verb}: {(int)code} {body}");
            return JsonDocument.Parse(body).RootElement;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored and the handle is still released.
            try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
