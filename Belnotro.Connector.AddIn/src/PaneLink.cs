using System;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Belnotro.Protocol;

namespace Belnotro.Connector.AddIn;

/// <summary>Where this copy stands with sign-in, as the pane page is told it. The user is named
/// only while a token is in hand.</summary>
internal sealed record PaneSignIn(bool Required, bool SigningIn, string? AccessToken, string? User);

/// <summary>
/// The local bridge to the belnotro page in MS Project's task pane: an HTTP listener on loopback
/// (127.0.0.1, <see cref="Port"/>) that tells the page which server this copy is pointed at and
/// where it stands with sign-in, and takes its sign-in and sign-out requests.
/// <list type="bullet">
/// <item><c>GET /pane/state</c> → <c>{serverUrl, required, signingIn, signedIn, accessToken?, user?}</c></item>
/// <item><c>POST /pane/sign-in</c>, <c>POST /pane/sign-out</c> → 202</item>
/// </list>
/// A request from a page carries its Origin: only the configured server's own origin is answered.
/// </summary>
internal sealed class PaneLink : IDisposable
{
    public const int Port = 47321;

    private readonly Func<string> _serverUrl;
    private readonly Func<Task<PaneSignIn>> _signInState;
    private readonly Action _signIn;
    private readonly Action _signOut;
    private readonly Action<string> _log;
    private readonly CancellationTokenSource _cts = new();
    private HttpListener? _listener;

    public PaneLink(Func<string> serverUrl, Func<Task<PaneSignIn>> signInState, Action signIn, Action signOut, Action<string> log)
    {
        _serverUrl = serverUrl;
        _signInState = signInState;
        _signIn = signIn;
        _signOut = signOut;
        _log = log;
    }

    /// <summary>Starts listening. A port already taken is logged and the add-in goes on without
    /// the bridge.</summary>
    public void Start()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        try { listener.Start(); }
        catch (Exception ex)
        {
            _log($"pane link: could not listen on 127.0.0.1:{Port} ({ex.Message}).");
            try { listener.Close(); } catch { }
            return;
        }
        _listener = listener;
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        var listener = _listener!;
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex)
            {
                if (!_cts.IsCancellationRequested) _log("pane link: stopped (" + ex.Message + ").");
                return;
            }
            _ = Task.Run(() => AnswerAsync(context));
        }
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var origin = request.Headers["Origin"];
            if (origin != null)
            {
                if (!string.Equals(origin.TrimEnd('/'), OriginOf(_serverUrl()), StringComparison.OrdinalIgnoreCase))
                {
                    response.StatusCode = 403;
                    return;
                }
                response.AddHeader("Access-Control-Allow-Origin", origin);
                response.AddHeader("Vary", "Origin");
            }

            var path = request.Url?.AbsolutePath.TrimEnd('/') ?? "";
            switch (request.HttpMethod, path)
            {
                case ("OPTIONS", _):
                    response.AddHeader("Access-Control-Allow-Methods", "GET, POST");
                    response.AddHeader("Access-Control-Allow-Headers", "Content-Type");
                    if (request.Headers["Access-Control-Request-Private-Network"] == "true")
                        response.AddHeader("Access-Control-Allow-Private-Network", "true");
                    response.StatusCode = 204;
                    break;
                case ("GET", "/pane/state"):
                    var state = await _signInState();
                    await WriteJsonAsync(response, new
                    {
                        serverUrl = _serverUrl(),
                        required = state.Required,
                        signingIn = state.SigningIn,
                        signedIn = state.AccessToken != null,
                        accessToken = state.AccessToken,
                        user = state.User,
                    });
                    break;
                case ("POST", "/pane/sign-in"):
                    _signIn();
                    response.StatusCode = 202;
                    break;
                case ("POST", "/pane/sign-out"):
                    _signOut();
                    response.StatusCode = 202;
                    break;
                default:
                    response.StatusCode = 404;
                    break;
            }
        }
        catch (Exception ex)
        {
            _log("pane link: " + request.HttpMethod + " " + request.Url?.AbsolutePath + " failed: " + ex.Message);
            try { response.StatusCode = 500; } catch { }
        }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, VerbJson.Options);
        response.StatusCode = 200;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    /// <summary>scheme://host[:port] of a URL, as a browser sends it in Origin.</summary>
    private static string OriginOf(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Authority) : url.TrimEnd('/');

    public void Dispose()
    {
        _cts.Cancel();
        try { _listener?.Close(); } catch { }
        _listener = null;
    }
}
