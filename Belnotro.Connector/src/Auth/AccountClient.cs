/*
 * Sends one GET to the account endpoint under the given base URL, optionally with a bearer token,
 * and turns the reply into a Result. The Result holds either an AccountInfo or, on failure, error
 * text. A non-success reply keeps its status code, while a transport or parse failure leaves the
 * status null. Every call shares one static client with a 10-second timeout.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Belnotro.Connector.Auth;

/// <summary>
/// Fetches the signed-in account from the belnotro API's /api/account/me. A token the API
/// rejects returns an error status; a valid one returns status + canRun.
/// </summary>
public static class AccountClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>accessToken null: local-dev bypass path — probes without a bearer.</summary>
    public static async Task<Result> FetchAsync(
        string apiBaseUrl, string? accessToken, CancellationToken ct = default)
    {
        try
        {
            // TrimEnd keeps a base ending in "/" from producing a double slash before "api".
            using var request = new HttpRequestMessage(HttpMethod.Get,
                apiBaseUrl.TrimEnd('/') + "/api/account/me");
            if (accessToken is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

            using var response = await Http.SendAsync(request, ct);
            // A rejected token, for example 401, returns Status Unauthorized and Error "HTTP 401"
            // with no account, so callers can tell rejection apart from a network failure.
            if (!response.IsSuccessStatusCode)
                return new Result(null, response.StatusCode, $"HTTP {(int)response.StatusCode}");

            // Malformed JSON throws here, and the general catch turns that into an error result
            // with a null status.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // A field that is missing or not a string reads as "", so Email, Name and Status are
            // never null.
            string S(string name) =>
                root.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
                    ? p.GetString()! : "";

            // CanRun is true only for a literal JSON true; a missing value, null or the string
            // "true" all give false.
            var account = new AccountInfo(
                Email: S("email"),
                Name: S("name"),
                Status: S("status"),
                CanRun: root.TryGetProperty("canRun", out var cr) && cr.ValueKind == JsonValueKind.True,
                Reason: root.TryGetProperty("reason", out var rs) && rs.ValueKind == JsonValueKind.String
                    ? rs.GetString() : null,
                // Absent → treat as accepted.
                TermsAccepted: !(root.TryGetProperty("termsAccepted", out var ta)
                    && ta.ValueKind == JsonValueKind.False));
            return new Result(account, response.StatusCode, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // A timeout surfaces as a cancellation not tied to ct, so it lands here as an error
            // result; only the caller's own cancellation propagates.
            return new Result(null, null, ex.Message);
        }
    }

    public sealed record Result(AccountInfo? Account, HttpStatusCode? Status, string? Error);
}
