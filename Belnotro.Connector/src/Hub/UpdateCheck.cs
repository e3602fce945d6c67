using System.Net.Http;
using System.Text.Json;

namespace Belnotro.Connector.Hub;

/// <summary>
/// Update check (5.d): asks the hub which connector version is current for this user's channel.
/// Failure is silent — update checks must never disturb the running connector.
/// </summary>
public static class UpdateCheck
{
    /// <summary>
    /// One shared client for every check. When the 15-second timeout fires it is a cancellation not
    /// caused by ct, so the bare catch below turns it into null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Integrity check on the hub response: the per-channel setup URL is only used as given when it
    /// is https AND either on the apiBase host or on blob storage under the /connector/ path.
    /// Anything failing this falls back to the channel's download page.
    /// </summary>
    public static bool Trusted(string setupUrl, string apiBaseUrl)
    {
        if (!Uri.TryCreate(setupUrl, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return false;
        if (Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var api) &&
            string.Equals(u.Host, api.Host, StringComparison.OrdinalIgnoreCase)) return true;
        // The leading dot makes this a real subdomain check: "xblob.core.windows.net" does not
        // match. Both the host and the /connector/ path prefix must hold.
        return u.Host.EndsWith(".blob.core.windows.net", StringComparison.OrdinalIgnoreCase) &&
               u.AbsolutePath.StartsWith("/connector/", StringComparison.OrdinalIgnoreCase);
    }

    public static async Task<UpdateInfo?> CheckAsync(string apiBaseUrl, string channel, CancellationToken ct = default)
    {
        try
        {
            // The trailing slash is trimmed so a base URL with or without "/" builds the same
            // "/download/{channel}.latest" path.
            using var resp = await Http.GetAsync(apiBaseUrl.TrimEnd('/') + "/download/" + channel + ".latest", ct);
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            var version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var setupUrl = root.TryGetProperty("setupUrl", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
            // The version must parse as System.Version: "2.3.1" passes, while "2.3.1-beta" or a
            // missing field gives null.
            if (version is null || setupUrl is null || !Version.TryParse(version, out var remote)) return null;
            // A setup URL that fails Trusted is replaced by "{apiBase}/download/{channel}". The
            // flag is true only when the remote version is strictly newer than the running one.
            return new UpdateInfo(version, Trusted(setupUrl, apiBaseUrl) ? setupUrl : $"{apiBaseUrl.TrimEnd('/')}/download/{channel}", remote > ConnectorVersion.Parsed);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }
}
