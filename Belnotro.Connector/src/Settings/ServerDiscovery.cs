using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnotro.Connector.Settings;

/// <summary>
/// Resolves the belnotro-managed cloud backend (the API's SignalR hub URL) from just the site address the
/// admin typed at install time. The site decides where its own connector hub lives through a published
/// discovery document, so installs always point at the right backend automatically.
/// </summary>
public static class ServerDiscovery
{
    /// <summary>
    /// A connector may only point at the official managed cloud or a self-hosted backend — never an
    /// arbitrary third-party domain. Self-hosters reach their own API over plain http on loopback
    /// (e.g. <c>http://localhost:5126</c>); anything else must be https on belnotro.ai or a subdomain.
    /// </summary>
    public static bool IsAllowedHost(string host)
        => host.Equals("belnotro.ai", StringComparison.OrdinalIgnoreCase)
        || host.EndsWith(".belnotro.ai", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <paramref name="input"/> is a site address — "app.belnotro.ai", "https://app.belnotro.ai", or a local dev
    /// site like "localhost:5128". Throws InvalidOperationException with a user-facing message on anything unusable.
    /// </summary>
    public static async Task<Result> ResolveAsync(string input, CancellationToken ct = default)
    {
        var origin = NormalizeSiteUrl(input);

        string? apiBaseUrl = null;
        // Paths are tried in order and the first one that yields an apiBaseUrl wins; the fallback
        // is only fetched when the well-known path gives nothing.
        foreach (var path in DiscoveryPaths)
        {
            apiBaseUrl = await TryFetchDiscoveryAsync(origin + path, ct);
            if (apiBaseUrl != null) break;
        }

        if (apiBaseUrl == null)
            throw new InvalidOperationException(
                new Uri(origin).Host + " doesn't publish a connector discovery document (is the site up to date?).");

        // The same scheme rule as the site address applies: https, or http only when the host is
        // loopback.
        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var apiUri)
            || (apiUri.Scheme != Uri.UriSchemeHttps && !(apiUri.Scheme == Uri.UriSchemeHttp && apiUri.IsLoopback)))
        {
            throw new InvalidOperationException("The site's discovery document names an invalid API address.");
        }
        apiBaseUrl = apiBaseUrl.TrimEnd('/');

        // A Result is returned only after the hub has answered; a probe failure throws.
        await ProbeHubAsync(apiBaseUrl, ct);
        return new Result(origin, apiBaseUrl);
    }

    /// <summary>Normalizes "app.belnotro.ai" / "https://app.belnotro.ai/" / "localhost:5128" to a bare origin URL (no path).</summary>
    public static string NormalizeSiteUrl(string input)
    {
        // The empty check runs after trimming, so input like "  /" counts as empty.
        var s = input.Trim().TrimEnd('/');
        if (s.Length == 0) throw new InvalidOperationException("Enter your belnotro site address (e.g. app.belnotro.ai).");

        // No scheme: assume https, except plain loopback hosts which are only ever http in dev.
        if (!s.Contains("://", StringComparison.Ordinal))
        {
            var hostPart = s.Split('/', 2)[0];
            var isLocal = hostPart.StartsWith("localhost", StringComparison.OrdinalIgnoreCase)
                       || hostPart.StartsWith("127.")
                       || hostPart.StartsWith("[::1]");
            s = (isLocal ? "http://" : "https://") + s;
        }

        if (!Uri.TryCreate(s, UriKind.Absolute, out var uri) || uri.HostNameType == UriHostNameType.Unknown)
            throw new InvalidOperationException($"'{input.Trim()}' is not a valid address.");
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new InvalidOperationException("Only https:// addresses are supported (http is fine for localhost).");
        if (!uri.IsLoopback && !IsAllowedHost(uri.Host))
            throw new InvalidOperationException($"'{uri.Host}' is not a belnotro.ai site — only *.belnotro.ai addresses are allowed.");

        return uri.GetLeftPart(UriPartial.Authority); // scheme + host + port, no path
    }

    private static readonly string[] DiscoveryPaths =
    [
        // RFC 8615 well-known URI (preferred):
        "/.well-known/belnotro-connector.json",
        // Fallback: a plain static file at the web root, for hosts (SPA-fallback / CDN-rewrite setups)
        // where a dot-directory like /.well-known/ can't be served as a normal static file.
        "/belnotro-connector.json",
    ];

    /// <summary>
    /// This client is shared by all calls. When the 8s timeout expires, it throws a cancellation
    /// that the caller's token did not request, so the catch filters below treat it as a failure,
    /// not a cancellation.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>The backend URL per the site's published discovery document, or null if unavailable.</summary>
    private static async Task<string?> TryFetchDiscoveryAsync(string url, CancellationToken ct)
    {
        try
        {
            using var resp = await Http.GetAsync(url, ct);
            // Only 200 counts; any other status moves on to the next path.
            if (resp.StatusCode != HttpStatusCode.OK) return null;
            if (resp.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) != true)
                return null; // SPA-fallback sites can 200 an HTML shell — reject it cleanly here instead of a confusing JSON parse failure.
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            // A missing or non-string apiBaseUrl returns null. A non-object root throws inside
            // TryGetProperty and lands in the catch below.
            return doc.RootElement.TryGetProperty("apiBaseUrl", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;                    // a genuine cancellation should propagate
        }
        catch
        {
            return null;              // absent/malformed/unreachable → caller tries the next path / reports
        }
    }

    /// <summary>
    /// Verifies that the presumed API base actually has a connector hub at /hubs/connector: its negotiate
    /// endpoint must answer with JSON, or with 401 when auth-gated. Anything else at that address is not our
    /// backend and the wizard would otherwise accept it and fail confusingly later.
    /// </summary>
    private static async Task ProbeHubAsync(string apiBaseUrl, CancellationToken ct)
    {
        HttpResponseMessage resp;
        try
        {
            // The POST has no body. Any transport error or timeout becomes a user-facing message.
            resp = await Http.PostAsync(apiBaseUrl + "/hubs/connector/negotiate?negotiateVersion=1", content: null, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Can't reach the belnotro backend at {apiBaseUrl}: {ex.Message}");
        }
        // The response is disposed on every exit, including the throw.
        using (resp)
        {
            if (resp.StatusCode == HttpStatusCode.Unauthorized) return; // auth-gated, but the hub is there

            // A 200 must also be JSON, so an HTML page served with 200 is not taken as the hub.
            if (resp.StatusCode == HttpStatusCode.OK
                && resp.Content.Headers.ContentType?.MediaType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
                return;

            throw new InvalidOperationException(
                $"No connector hub found at {apiBaseUrl} (HTTP {(int)resp.StatusCode}).");
        }
    }

    /// <param name="SiteUrl">The normalized site origin, e.g. "https://app.belnotro.ai".</param>
    /// <param name="ApiBaseUrl">The backend URL for hub connections, e.g. "https://api.belnotro.ai" (no path).</param>
    public sealed record Result(string SiteUrl, string ApiBaseUrl);
}
