using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR.Client;
using Belnotro.Protocol;

namespace Belnotro.Connector.Hub;

// Connector-side SignalR client for the belnotro host. Auto-reconnects, and
// after a close keeps retrying through its own reachability loop.
public sealed class HubClient : IAsyncDisposable
{
    private const string DefaultBaseUrl = "https://connector-hub.example";

    private readonly Func<Task<string?>>? _accessTokenProvider;

    // After a close, retries go through our own TCP-reachability loop.
    private HubConnection _connection;
    private static readonly TimeSpan ConnectRetry = TimeSpan.FromSeconds(5);
    private Uri _hubUri;
    private string _baseUrl;

    private int _connectLoopRunning; // 0/1, atomic: StartAsync can race from the loop's tail.

    public event Action<string>? Log;

    // Raw envelopes addressed to this connector.
    public event Action<JsonElement>? EnvelopeReceived;

    // Fired after StartAsync successfully links the hub, including when the
    // first connect happens later through the retry loop.
    public event Action? Ready;

    // Fired when the connection is refused with 401 or 403: the user has to
    // sign in.
    public event Action? AuthRequired;

    // Fired when the hub refuses the connection because this connector build
    // is too old to trust (426). Carries a user-facing line.
    public event Action<string>? UpdateRequired;

    // Fired when the hub refuses with 402: signed in, but not yet entitled
    // (awaiting admin approval, suspended, or plan expired). Fires once, as
    // StartAsync switches to slow re-checks.
    public event Action? NotEntitled;

    // Browser sessions currently connected, from the Presence frame.
    public event Action<int>? BrowsersChanged;

    public bool IsConnected => _connection.State == HubConnectionState.Connected;

    public string HubUrl { get; private set; } = "";

    // Stops the current connection and runs the connect loop again.
    public async Task RestartAsync()
    {
        try
        {
            await _connection.StopAsync();
        }
        catch (Exception ex)
        {
            Log?.Invoke("Hub stop during restart failed: " + ex.Message);
        }

        // Not awaited. Stopping may already have started the loop through Closed; the guard in
        // StartAsync then makes this call return at once, leaving a single loop.
        _ = StartAsync();
    }

    public HubClient(
        Func<Task<string?>>? accessTokenProvider = null,
        string? configuredBaseUrl = null,
        string host = "tray"
    )
    {
        _accessTokenProvider = accessTokenProvider;
        _host = host;
        // BuildConnection also sets _baseUrl, _hubUri and HubUrl, and the constructor relies on
        // that.
        _connection = BuildConnection(ResolveBaseUrl(configuredBaseUrl));
    }

    private readonly CancellationTokenSource _cts = new();
    private readonly string _host;
    private bool _reportedDisconnectedDrop;
    public static string ResolveBaseUrl(string? configuredBaseUrl) =>
        configuredBaseUrl?.TrimEnd('/') ?? DefaultBaseUrl;

    // No environment override is in effect; always false.
    public static bool HasEnvOverride => false;

    public async Task ApplyServerAsync(string? configuredBaseUrl)
    {
        var target = ResolveBaseUrl(configuredBaseUrl);
        // The target is unchanged (ordinal comparison), so the current connection stays.
        if (target == _baseUrl)
        {
            return;
        }

        var old = _connection;
        // The new connection is installed before the old one is stopped. The old connection's
        // Closed handler then sees it is no longer current and does not start a loop of its own.
        _connection = BuildConnection(target);
        try
        {
            await old.StopAsync();
        }
        catch (Exception ex)
        {
            Log?.Invoke("Hub stop during server switch failed: " + ex.Message);
        }

        _ = old.DisposeAsync();
        // A running loop reads _connection and _hubUri on each pass, so it picks up the new
        // target; otherwise this call starts a loop.
        _ = StartAsync();
    }

    // The operator's IANA time zone for the hub URL. TimeZoneInfo.Id may be
    // Windows-format, so it is mapped when needed; empty when unresolved.
    private static string ZoneQuery()
    {
        var zone = TimeZoneInfo.Local;
        string? iana;
        if (zone.HasIanaId)
        {
            iana = zone.Id;
        }
        else
        {
            // An unmapped Windows id leaves the zone parameter out.
            iana = TimeZoneInfo.TryConvertWindowsIdToIanaId(zone.Id, out var mapped)
                ? mapped
                : null;
        }

        // Example: America/New_York becomes "&zone=America%2FNew_York".
        return iana == null ? "" : "&zone=" + Uri.EscapeDataString(iana);
    }

    private HubConnection BuildConnection(string baseUrl)
    {
        // The query, zone included, is fixed when the connection is built. A later zone change
        // applies only after a rebuild.
        var url =
            $"{baseUrl}/hubs/connector?role=connector&machine={Uri.EscapeDataString(Environment.MachineName)}&version={ConnectorVersion.Current}&host={_host}{ZoneQuery()}";
        _baseUrl = baseUrl;
        _hubUri = new Uri(baseUrl);
        HubUrl = url;
        var connection = new HubConnectionBuilder()
            .WithUrl(
                url,
                options =>
                {
                    // Without a provider the hub is contacted with no token. A 401 or 403 refusal
                    // is then reported through AuthRequired.
                    if (_accessTokenProvider is not null)
                    {
                        options.AccessTokenProvider = _accessTokenProvider;
                    }
                }
            )
            .WithAutomaticReconnect()
            .Build();

        connection.On<JsonElement>(
            "Envelope",
            async envelope =>
            {
                Log?.Invoke($"Hub envelope: {envelope}");
                // The handler is read once, so the null check and the call see the same delegate.
                // With no subscriber, no payload is fetched.
                var handler = EnvelopeReceived;
                if (handler is not null)
                {
                    handler(await ResolvePayloadAsync(envelope));
                }
            }
        );

        connection.On<JsonElement>(
            "Presence",
            presence =>
            {
                // A missing browserCount counts as zero.
                var count = presence.TryGetProperty("browserCount", out var c) ? c.GetInt32() : 0;
                Log?.Invoke($"Hub presence: {count} browser session(s) online.");
                BrowsersChanged?.Invoke(count);
            }
        );

        connection.On(
            "Moving",
            () => Log?.Invoke("Hub: the API is moving to a new instance.")
        );

        connection.Reconnecting += error =>
        {
            Log?.Invoke(
                $"Hub connection lost, reconnecting... ({error?.Message ?? "no error"})"
            );
            return Task.CompletedTask;
        };
        connection.Reconnected += _ =>
        {
            Log?.Invoke("Hub reconnected.");
            // Ready fires again after an automatic reconnect, not only on the first link.
            Ready?.Invoke();
            return Task.CompletedTask;
        };
        // Closed fires once automatic reconnect gives up or the connection is stopped. The current
        // connection then falls back to the reachability loop.
        connection.Closed += error =>
        {
            // A replaced connection's own Closed firing late must not start a
            // second retry loop (the switch already owns the new one).
            if (!ReferenceEquals(connection, _connection))
            {
                return Task.CompletedTask;
            }

            Log?.Invoke(
                $"Hub connection closed ({error?.Message ?? "clean"}); watching for the backend to return..."
            );
            _ = StartAsync();
            return Task.CompletedTask;
        };

        Log?.Invoke("Hub target: " + url);
        return connection;
    }

    public async Task StartAsync()
    {
        // Only one loop runs at a time. A second caller returns at once without waiting for the
        // link.
        if (Interlocked.Exchange(ref _connectLoopRunning, 1) == 1)
        {
            return;
        }

        try
        {
            // Both notices are announced once per loop run, not on every pass.
            var announcedWaiting = false;
            var announcedNotEntitled = false;
            while (!_cts.IsCancellationRequested)
            {
                var retryAfter = ConnectRetry;
                if (!await IsHubReachableAsync())
                {
                    if (!announcedWaiting)
                    {
                        Log?.Invoke(
                            $"Hub not reachable at {_hubUri.Host}:{_hubUri.Port} (backend not running?); waiting..."
                        );
                        announcedWaiting = true;
                    }
                }
                else
                {
                    // Refusals are tested in order. Version (426) ends the loop, and sign-in
                    // (401/403) ends it too. Entitlement (402) moves it to the five-minute
                    // cadence. Anything else retries after five seconds.
                    try
                    {
                        // Success ends the loop; from here automatic reconnect and the Closed
                        // handler take over.
                        await _connection.StartAsync(_cts.Token);
                        Log?.Invoke("Connected to belnotro hub.");
                        Ready?.Invoke();
                        return;
                    }
                    catch (OperationCanceledException) when (_cts.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception versionEx) when (IsVersionRefusal(versionEx))
                    {
                        var message =
                            "This connector ("
                            + ConnectorVersion.Current
                            + ") is older than the belnotro server accepts - update it.";
                        Log?.Invoke(message);
                        UpdateRequired?.Invoke(message);
                        // Retrying a version refusal just re-fetches the notice.
                        return;
                    }
                    catch (Exception authEx) when (IsAuthRefusal(authEx))
                    {
                        Log?.Invoke(
                            "The belnotro server requires sign-in - use 'Sign in...' from the tray menu."
                        );
                        AuthRequired?.Invoke();
                        // The loop ends here. Nothing retries until StartAsync or RestartAsync is
                        // called again.
                        return;
                    }
                    catch (Exception gateEx) when (IsEntitlementRefusal(gateEx))
                    {
                        // NotEntitled and its log line fire once per loop run, not on every
                        // five-minute re-check.
                        if (!announcedNotEntitled)
                        {
                            Log?.Invoke(
                                "The belnotro server refused the connection: this account may not run yet (awaiting approval, suspended, or its plan has ended). Checking again every few minutes."
                            );
                            announcedNotEntitled = true;
                            NotEntitled?.Invoke();
                        }

                        // Re-check on the slower entitlement cadence.
                        retryAfter = EntitlementRetry;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure gets re-checked against backend
                        // reachability too.
                        Log?.Invoke("Hub connect failed (" + ex.Message + "); retrying...");
                        // This makes the next unreachable check log its notice again.
                        announcedWaiting = false;
                    }
                }

                try
                {
                    await Task.Delay(retryAfter, _cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
        finally
        {
            // The flag is cleared on every exit, cancellation included, so a later StartAsync can
            // run a new loop.
            Interlocked.Exchange(ref _connectLoopRunning, 0);
        }
    }

    // 401 is "no token at all"; 403 is "token present but refused".
    private static bool IsAuthRefusal(Exception ex)
    {
        if (ex is HttpRequestException req)
        {
            return req.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                || req.Message.Contains("401")
                || req.Message.Contains("403");
        }

        // Walks the InnerException chain. The first HttpRequestException decides, and nothing
        // under it is examined.
        return ex.InnerException is not null && IsAuthRefusal(ex.InnerException);
    }

    // 402 (Payment Required) = signed in but not entitled: awaiting approval,
    // suspended, or plan expired. Not an error to retry - a state to sit in.
    private static bool IsEntitlementRefusal(Exception ex)
    {
        if (ex is HttpRequestException req)
        {
            return req.StatusCode == HttpStatusCode.PaymentRequired || req.Message.Contains("402");
        }

        return ex.InnerException is not null && IsEntitlementRefusal(ex.InnerException);
    }

    private static readonly TimeSpan EntitlementRetry = TimeSpan.FromMinutes(5);

    // 426 (Upgrade Required) = this connector build is below the host's
    // minimum. Terminal for this process - retrying just re-fetches the notice.
    private static bool IsVersionRefusal(Exception ex)
    {
        if (ex is HttpRequestException req)
        {
            return req.StatusCode == HttpStatusCode.UpgradeRequired || req.Message.Contains("426");
        }

        return ex.InnerException is not null && IsVersionRefusal(ex.InnerException);
    }

    // Socket-connect precheck before each attempt: negotiate exceptions from a
    // down TCP endpoint are noisy.
    private async Task<bool> IsHubReachableAsync()
    {
        // Each check costs a DNS lookup and a TCP connect, bounded at 3 seconds.
        using var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        using var args = new SocketAsyncEventArgs
        {
            RemoteEndPoint = new DnsEndPoint(_hubUri.Host, _hubUri.Port),
        };
        var tcs = new TaskCompletionSource<SocketError>(
            TaskCreationOptions.RunContinuationsAsynchronously
        );
        args.Completed += (_, e) => tcs.TrySetResult(e.SocketError);

        try
        {
            // False means the connect finished synchronously and Completed will not fire, so the
            // result is taken here.
            if (!socket.ConnectAsync(args))
            {
                tcs.TrySetResult(args.SocketError);
            }

            // On cancellation Task.Delay ends canceled instead of throwing. WhenAny then returns
            // it, and the hub reads as unreachable.
            if (await Task.WhenAny(tcs.Task, Task.Delay(3000, _cts.Token)) != tcs.Task)
            {
                // The pending connect is cancelled before the socket and args are disposed.
                Socket.CancelConnectAsync(args);
                return false;
            }

            return tcs.Task.Result == SocketError.Success;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    public Task SendFileInfoAsync(
        Msp.ProjectSnapshot snapshot,
        IReadOnlyList<Msp.ProjectSnapshot> open
    ) =>
        RelayAsync(
            "file:info",
            new
            {
                projectName = snapshot.ProjectName,
                fullName = snapshot.FullName,
                taskCount = snapshot.TaskCount,
                fileId = snapshot.FileId,
                fingerprint = snapshot.Fingerprint,
                open = open.Select(f => f.ToOpenFileInfo()).ToList(),
            },
            fileId: snapshot.FileId
        );

    public Task SendAckAsync(string type, string requestId, object payload) =>
        RelayAsync(type, payload, requestId);

    // HubConnection's token provider covers SignalR HTTP only; the payload
    // calls carry their own bearer.
    private async Task<HttpRequestMessage> PayloadRequestAsync(HttpMethod method, string url)
    {
        var absolute = Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri
            : new Uri(_baseUrl + "/" + url.TrimStart('/'));
        // Scheme, host and port must match the hub's, case-insensitively, so the bearer token
        // below only goes to the hub's origin.
        if (!IsSameOrigin(absolute, new Uri(_baseUrl)))
        {
            throw new InvalidOperationException(
                $"payload url {url} is not on the hub host {_hubUri.Host}");
        }

        var request = new HttpRequestMessage(method, absolute);
        string? token;
        // With no provider, or a null token, the request is sent without Authorization.
        if (_accessTokenProvider is not null && (token = await _accessTokenProvider()) is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return request;
    }

    // Payload URLs live on the hub's own scheme, host and port.
    private static bool IsSameOrigin(Uri candidate, Uri hub) =>
        Uri.Compare(
            candidate,
            hub,
            UriComponents.SchemeAndServer,
            UriFormat.Unescaped,
            StringComparison.OrdinalIgnoreCase
        ) == 0;

    // "Large payloads by reference": an inbound envelope may name its payload
    // in a side channel instead of inline. Swap it back before any dispatch,
    // so the verb layer never sees references.
    private async Task<JsonElement> ResolvePayloadAsync(JsonElement envelope)
    {
        if (envelope.ValueKind != JsonValueKind.Object
            || !envelope.TryGetProperty("payloadRef", out var reference)
            || reference.ValueKind != JsonValueKind.Object)
        {
            return envelope;
        }

        if (JsonNode.Parse(envelope.GetRawText()) is not JsonObject node)
        {
            return envelope;
        }

        // The reference is removed and payload nulled before the fetch. A failed fetch therefore
        // still dispatches the envelope, with a null payload and no reference.
        node.Remove("payloadRef");
        node["payload"] = null;
        try
        {
            var r = JsonSerializer.Deserialize<PayloadRef>(reference, VerbJson.Options)
                ?? throw new InvalidOperationException("payloadRef has no url");
            if (r.Url.Length == 0)
            {
                throw new InvalidOperationException("payloadRef has no url");
            }

            using var request = await PayloadRequestAsync(HttpMethod.Get, r.Url);
            using var response = await Payloads.SendAsync(request, _cts.Token);
            response.EnsureSuccessStatusCode();
            var payloadBytes = await response.Content.ReadAsByteArrayAsync(_cts.Token);
            // Bytes that fail the reference's check are rejected before parsing.
            if (!r.Matches(payloadBytes))
            {
                throw new InvalidOperationException(
                    $"payload {r.Url}: {payloadBytes.Length} bytes, hash does not match the reference");
            }
            node["payload"] = JsonNode.Parse(payloadBytes);
            Log?.Invoke($"Payload fetched by reference: {payloadBytes.Length:N0} bytes for {node["type"]}.");
        }
        catch (Exception ex)
        {
            // Failures are logged, not thrown, so the envelope still reaches EnvelopeReceived.
            Log?.Invoke($"Payload fetch failed for {node["type"]}: {ex.Message}");
        }

        return JsonSerializer.SerializeToElement(node, VerbJson.Options);
    }

    /// <summary>
    /// Shared by both directions; the two-minute timeout bounds each fetch and each PUT.
    /// </summary>
    private static readonly HttpClient Payloads = new() { Timeout = TimeSpan.FromMinutes(2) };

    // fileId rides on responses the same as on requests.
    public async Task RelayAsync(
        string type,
        object? payload,
        string? requestId = null,
        string? fileId = null
    )
    {
        if (!IsConnected)
        {
            // One drop notice is logged per disconnected stretch. It re-arms on the next call made
            // while connected.
            if (!_reportedDisconnectedDrop)
            {
                _reportedDisconnectedDrop = true;
                Log?.Invoke(
                    $"Relay '{type}' dropped - hub not connected (suppressing further drop logs until it reconnects)."
                );
            }

            return;
        }

        _reportedDisconnectedDrop = false;
        // Responses reuse the caller's requestId; otherwise a fresh 32-hex-digit id is used.
        var id = requestId ?? Guid.NewGuid().ToString("N");

        // "Large payloads by reference": over the size threshold the payload
        // travels in a PUT to the host's side channel and the envelope carries
        // a pointer. Any failure falls back to inline.
        object? inlinePayload = payload;
        PayloadRef? reference = null;
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, VerbJson.Options);
            // The size is counted in UTF-8 JSON bytes: 32768 bytes stays inline, 32769 goes by
            // reference.
            if (bytes.Length > 32768)
            {
                // The URL is relative, so it resolves against the hub's base URL; id abc gives
                // "api/connector/payloads/abc-out".
                var url = "api/connector/payloads/" + id + "-out";
                using var request = await PayloadRequestAsync(HttpMethod.Put, url);
                request.Content = new ByteArrayContent(bytes)
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/json") },
                };
                using var response = await Payloads.SendAsync(request, _cts.Token);
                response.EnsureSuccessStatusCode();
                // The reference is built only after the PUT succeeded, and it carries the relative
                // URL.
                reference = PayloadRef.For(bytes, url, TimeSpan.FromHours(6));
                inlinePayload = null;
                Log?.Invoke($"Payload sent by reference: {bytes.Length:N0} bytes for '{type}'.");
            }
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            Log?.Invoke($"Payload post failed for '{type}' ({ex.Message}); sending inline.");
            // After a failed post the envelope carries the full payload inline and no reference.
            inlinePayload = payload;
            reference = null;
        }

        try
        {
            // At most one of payload and payloadRef is non-null.
            await _connection.InvokeAsync(
                "Relay",
                new
                {
                    v = 1,
                    type,
                    requestId = id,
                    fileId,
                    payload = inlinePayload,
                    payloadRef = reference,
                },
                _cts.Token
            );
        }
        catch (OperationCanceledException)
        {
            // Shutdown.
        }
        catch (Exception ex)
        {
            Log?.Invoke("Relay '" + type + "' failed: " + ex.Message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first, so the connect loop and in-flight calls stop before the connection is
        // disposed.
        _cts.Cancel();
        _cts.Dispose();
        await _connection.DisposeAsync();
    }
}
