using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace Belnotro.Connector.Auth;

/// <summary>
/// Microsoft Entra ID (External ID) with PKCE, using the system browser via a loopback
/// redirect — the RFC 8252 native-app flow, not an embedded WebView. MSAL starts an
/// ephemeral localhost listener and uses the http://localhost redirect.
///
/// Tokens persist to %LOCALAPPDATA%\BelnotroConnector\msal.cache (protected via
/// MsalCacheHelper) with a refresh token (offline_access): the user signs in once and
/// the connector silently refreshes thereafter.
/// </summary>
public sealed class AuthService
{
    public const string ClientId = "YOUR_CLIENT_ID";
    public const string Authority = "https://vctorai.ciamlogin.com/YOUR_TENANT_ID/v2.0";
    // offline_access is a reserved scope — MSAL adds it automatically, so the refresh
    // token is still issued.
    public const string Scope = "api://YOUR_API_APP_ID/access_as_user";

    private static readonly string[] Scopes = [Scope];

    // HTML MSAL shows in its loopback tab — styled in the connector's own visual language
    // (dark, checkmark) instead of the default result page.
    private static string ResultPage(string heading, string body) =>
        "<html><head><meta name='color-scheme' content='dark'><title>belnotro</title></head>"
        + "<body style='margin:0;display:flex;align-items:center;justify-content:center;min-height:100vh;"
        + "background:#131313;color:#e5e5e5;font-family:Segoe UI,system-ui,sans-serif'>"
        + "<div style='text-align:center;max-width:32rem;padding:2rem'>"
        + "<svg width='56' height='56' viewBox='0 0 24 24' style='margin-bottom:14px'>"
        + "<rect x='0' y='0' width='24' height='24' rx='5.3' fill='#131313' stroke='#2e2e2e' stroke-width='0.5'/>"
        + "<path d='M5.5 6.5 12 18l6.5-11.5' fill='none' stroke='#fafafa' stroke-width='2.6'"
        + " stroke-linecap='round' stroke-linejoin='round'/></svg>"
        + "<h2 style='margin:0 0 8px;font-weight:600'>" + heading + "</h2>"
        + "<p style='margin:0;color:#a3a3a3;font-size:14px'>" + body + "</p>"
        + "</div></body></html>";

    /// <summary>
    /// Serialises client creation, silent restore, interactive sign-in and sign-out, so at most one
    /// of them creates the client or changes the account at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IPublicClientApplication? _pca;
    private IAccount? _account;

    // Sign-in is MANDATORY for any real API; only a localhost (dev) API bypasses it.
    private bool _required = true;

    public event Action? Changed;
    public event Action<string>? Log;

    /// <summary>Points auth at the API being driven. Localhost → dev bypass; anything else
    /// → sign-in required, no bypass.</summary>
    public void ConfigureFor(string apiBaseUrl)
    {
        var host = Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var u) ? u.Host : "";
        // An unparsable URL gives an empty host, which keeps sign-in required.
        _required = !(host is "localhost" or "127.0.0.1" or "::1");
        if (!_required) Log?.Invoke("Local API: connecting without sign-in (dev bypass).");
    }

    public string? SignedInUser => _account?.Username;
    public bool IsSignedIn => _account is not null;
    /// <summary>MSAL's stable account identifier (homeAccountId) — persisted in settings
    /// so a later launch can restore the session headlessly.</summary>
    public string? AccountId => _account?.HomeAccountId?.Identifier;
    public bool Required => _required;

    private async Task<IPublicClientApplication> PcaAsync()
    {
        // Built once and reused, so the persistent cache is registered with the token cache only
        // once.
        if (_pca is not null) return _pca;
        var pca = PublicClientApplicationBuilder.Create(ClientId)
            .WithExperimentalFeatures(true)
            // CIAM authority via OIDC discovery.
            .WithOidcAuthority(Authority)
            // Loopback redirect for the system-browser flow.
            .WithRedirectUri("http://localhost")
            .WithClientName("belnotro connector")
            .Build();

        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelnotroConnector");
        var props = new StorageCreationPropertiesBuilder("msal.cache", dir).Build();
        var helper = await MsalCacheHelper.CreateAsync(props);
        // Binding the token cache to the file makes accounts from an earlier launch visible to
        // GetAccountsAsync.
        helper.RegisterCache(pca.UserTokenCache);
        return _pca = pca;
    }

    /// <summary>Silent token acquisition at launch — no UI. True when signed in.</summary>
    public async Task<bool> TrySilentSignInAsync(string? savedAccountId = null)
    {
        // In the dev bypass no client or cache file is created at all.
        if (!_required) return false; // dev bypass — nothing to restore
        await _gate.WaitAsync();
        try
        {
            var pca = await PcaAsync();
            var accounts = (await pca.GetAccountsAsync()).ToList();
            // Prefers the saved account; with no match or no saved id, falls back to the first
            // cached account.
            var account = accounts.FirstOrDefault(a => a.HomeAccountId?.Identifier == savedAccountId)
                          ?? accounts.FirstOrDefault();
            if (account is null) return false;

            // The account is set only after a token is actually obtained, so a cached account
            // whose refresh fails never counts as signed in.
            var result = await pca.AcquireTokenSilent(Scopes, account).ExecuteAsync();
            SetAccount(result.Account);
            return true;
        }
        catch (MsalUiRequiredException)
        {
            // The current account is left unchanged; the caller decides whether to prompt.
            return false; // needs interactive sign-in
        }
        catch (Exception ex)
        {
            Log?.Invoke("Silent sign-in failed: " + Causes(ex));
            return false;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Interactive sign-in in the default browser (loopback redirect).
    /// </summary>
    public async Task<bool> SignInAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var pca = await PcaAsync();
            // MSAL fills {0} and {1} in the error page with the error code and its description.
            var result = await pca.AcquireTokenInteractive(Scopes)
                .WithUseEmbeddedWebView(false) // system browser
                // Styled result pages:
                .WithSystemWebViewOptions(new SystemWebViewOptions
                {
                    HtmlMessageSuccess = ResultPage(
                        "Signed in to belnotro.",
                        "You can close this tab and return to the connector."),
                    HtmlMessageError = ResultPage(
                        "Sign-in failed.",
                        "{0}: {1} — close this tab and try again from the connector's tray menu."),
                })
                .ExecuteAsync(ct);
            SetAccount(result.Account);
            Log?.Invoke($"Signed in as {result.Account.Username}.");
            return true;
        }
        catch (MsalClientException ex) when (ex.ErrorCode == "authentication_canceled")
        {
            // A cancelled browser sign-in is logged as a cancellation, not as a failure with an
            // exception chain.
            Log?.Invoke("Sign-in cancelled.");
            return false;
        }
        catch (Exception ex)
        {
            Log?.Invoke("Sign-in failed: " + Causes(ex));
            return false;
        }
        finally { _gate.Release(); }
    }

    // The useful error text is often on an InnerException — surface the whole chain so
    // failures are diagnosable.
    private static string Causes(Exception ex)
    {
        // Example: "A <- HttpRequestException: B <- SocketException: C".
        var msg = ex.Message.Trim();
        for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
            msg += $" <- {inner.GetType().Name}: {inner.Message.Trim()}";
        return msg;
    }

    public async Task SignOutAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Removing every account also clears the persisted cache, so the next launch's silent
            // restore finds nothing.
            if (_pca is not null)
                foreach (var account in await _pca.GetAccountsAsync())
                    await _pca.RemoveAsync(account);
            SetAccount(null);
            Log?.Invoke("Signed out.");
        }
        finally { _gate.Release(); }
    }

    /// <summary>Bearer for API calls; silently refreshes. Null when not signed in.</summary>
    public async Task<string?> GetAccessTokenAsync()
    {
        // Null in both the bypass and the signed-out case; the account probe then goes out without
        // a bearer.
        if (!_required || _account is null) return null;
        try
        {
            var pca = await PcaAsync();
            // Returns the cached access token while it is valid, otherwise redeems the refresh
            // token.
            var result = await pca.AcquireTokenSilent(Scopes, _account).ExecuteAsync();
            return result.AccessToken;
        }
        catch (MsalUiRequiredException)
        {
            Log?.Invoke("Session expired - sign in again from the tray menu.");
            // Clearing the account raises Changed so listeners see the signed-out state; any other
            // exception reaches the caller.
            SetAccount(null);
            return null;
        }
    }

    /// <summary>
    /// Changed fires on every call, even when the account is unchanged.
    /// </summary>
    private void SetAccount(IAccount? account)
    {
        _account = account;
        Changed?.Invoke();
    }
}
