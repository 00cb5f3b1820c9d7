using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Maui.Storage;

namespace Nuages.Services;

/// <summary>
/// The account: OAuth tokens from sign-in (kept through AppStorage), the optional web-session
/// token for the v2 API, and the signed-in profile. Builds every authenticated request.
/// </summary>
public partial class AuthService
{
    private const string ApiBase = "https://api.soundcloud.com";
    private const string ApiV2Base = "https://api-v2.soundcloud.com";
    private const string TokenUrl = "https://secure.soundcloud.com/oauth/token";
    private const string AuthorizeUrl = "https://secure.soundcloud.com/authorize";
    private const string RedirectUri = "nuages://callback";
    private const string WebTokenPrefix = "nuages://webtoken/";
    internal const string ClientId = "nuages-desktop";

    private const string AccessKey = "auth_access_token";
    private const string RefreshKey = "auth_refresh_token";
    private const string ExpiresKey = "auth_expires_at";
    private const string WebTokenKey = "auth_web_token";
    private const string GoOverrideKey = "go_override";

    // HandleIncomingUrl is static (the relay has no container), so it reaches the one instance here.
    private static AuthService? _instance;

    private readonly HttpClient _http = SharedHttp.Default;
    private readonly DebugLogService _log;
    private readonly IOAuthProvider _oauth;
    private TaskCompletionSource<bool>? _webTokenWait;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private Task? _init;

    private string? _accessToken;
    private string? _refreshToken;
    private DateTimeOffset _expiresAt;
    private string? _webToken;
    private SoundCloudUser? _profile;
    private string? _plan;

    public AuthService(DebugLogService log, IOAuthProvider oauth)
    {
        _log = log;
        _oauth = oauth;
        _instance = this;
    }

    /// <summary>
    /// An app path to open (a relayed playlist link). A singleton can't navigate, so the shell's
    /// NavMenu listens and does it. May fire off the UI thread.
    /// </summary>
    public event Action<string>? OpenPathRequested;

    public bool IsConnected => _accessToken != null;
    public long? UserId => _profile?.Id;
    public string? Username => _profile?.Username;
    public string? AvatarUrl => _profile?.AvatarUrl;
    public bool HasWebAuthToken => _webToken != null;

    /// <summary>
    /// The subscription the web token's profile shows: "Go+", "Go", or null (free). The debug
    /// override only changes what is shown, never what the server serves.
    /// </summary>
    public string? PlanBadge => _plan ?? (GoOverride ? "Go+" : null);
    public bool IsGoPlus => PlanBadge != null;
    public bool GoOverride { get; private set; } = Preferences.Default.Get(GoOverrideKey, false);

    public Task InitializeAsync() => _init ??= InitCoreAsync();

    private async Task InitCoreAsync()
    {
        _accessToken = await AppStorage.GetAsync(AccessKey);
        _refreshToken = await AppStorage.GetAsync(RefreshKey);
        _expiresAt = long.TryParse(await AppStorage.GetAsync(ExpiresKey), out var exp)
            ? DateTimeOffset.FromUnixTimeSeconds(exp)
            : DateTimeOffset.MaxValue;
        _webToken = await AppStorage.GetAsync(WebTokenKey);
        if (!IsConnected) return;
        try
        {
            await RefreshProfileAsync();
        }
        catch (Exception ex)
        {
            // Offline, or the server is down: stay signed in with what is stored.
            _log.Log($"Auth: profile not loaded — {ex.Message}", LogLevel.Warning, LogSource.App);
        }
    }

    /// <summary>Reloads /me, and the subscription through the web token when there is one.</summary>
    public async Task RefreshProfileAsync()
    {
        if (!IsConnected) return;
        _profile = JsonSerializer.Deserialize<SoundCloudUser>(await GetStringAsync($"{ApiBase}/me"));

        _plan = null;
        if (await TryBuildV2RequestAsync($"{ApiV2Base}/me") is not { } v2) return;
        using (v2)
        using (var v2Resp = await _http.SendAsync(v2))
        {
            if (!v2Resp.IsSuccessStatusCode) return;
            var me = await v2Resp.Content.ReadFromJsonAsync<WebProfile>();
            _plan = me?.Subscription?.Product?.Id switch
            {
                "high_tier" => "Go+",
                "mid_tier" => "Go",
                _ => null,
            };
        }
    }

    /// <summary>A request with the sign-in access token, refreshed first when it has expired.</summary>
    public async Task<HttpRequestMessage> BuildApiRequestAsync(string url, HttpMethod? method = null)
    {
        if (_accessToken != null && DateTimeOffset.UtcNow >= _expiresAt - TimeSpan.FromMinutes(1))
            await RefreshTokensAsync();
        var req = new HttpRequestMessage(method ?? HttpMethod.Get, url);
        if (_accessToken != null)
            req.Headers.Authorization = new AuthenticationHeaderValue("OAuth", _accessToken);
        return req;
    }

    /// <summary>A GET with the access token; a failing status throws.</summary>
    internal async Task<string> GetStringAsync(string url)
    {
        using var req = await BuildApiRequestAsync(url);
        using var resp = await SharedHttp.Api.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync();
    }

    /// <summary>A null request means there is no web token.</summary>
    public Task<HttpRequestMessage?> TryBuildV2RequestAsync(string url)
    {
        if (_webToken == null) return Task.FromResult<HttpRequestMessage?>(null);
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("OAuth", _webToken);
        return Task.FromResult<HttpRequestMessage?>(req);
    }

    /// <summary>The web token when there is one, else the access token; null when signed out.</summary>
    public async Task<HttpRequestMessage?> TryBuildAnyV2RequestAsync(string url) =>
        await TryBuildV2RequestAsync(url) ?? (IsConnected ? await BuildApiRequestAsync(url) : null);

    private async Task RefreshTokensAsync()
    {
        await _refreshGate.WaitAsync();
        try
        {
            if (DateTimeOffset.UtcNow < _expiresAt - TimeSpan.FromMinutes(1) || _refreshToken == null) return;
            await RequestTokensAsync(new()
            {
                ["grant_type"] = "refresh_token",
                ["client_id"] = ClientId,
                ["refresh_token"] = _refreshToken,
            });
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>Swaps a code or a refresh token for tokens, and keeps them.</summary>
    private async Task RequestTokensAsync(Dictionary<string, string> form)
    {
        using var resp = await _http.PostAsync(TokenUrl, new FormUrlEncodedContent(form));
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"token request refused (HTTP {(int)resp.StatusCode})");
        var tokens = await resp.Content.ReadFromJsonAsync<TokenResponse>()
                     ?? throw new HttpRequestException("empty token response");
        _accessToken = tokens.AccessToken;
        _refreshToken = tokens.RefreshToken ?? _refreshToken;
        _expiresAt = DateTimeOffset.UtcNow.AddSeconds(tokens.ExpiresIn > 0 ? tokens.ExpiresIn : 3600);
        await AppStorage.SetAsync(AccessKey, _accessToken);
        if (_refreshToken != null) await AppStorage.SetAsync(RefreshKey, _refreshToken);
        await AppStorage.SetAsync(ExpiresKey, _expiresAt.ToUnixTimeSeconds().ToString());
    }

    /// <summary>Sign-in: OAuth 2.1 with PKCE; the browser's callback comes back through IOAuthProvider.</summary>
    public async Task ConnectWithSoundCloudAsync(CancellationToken ct)
    {
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        var url = $"{AuthorizeUrl}?client_id={ClientId}&redirect_uri={Uri.EscapeDataString(RedirectUri)}" +
                  $"&response_type=code&code_challenge={challenge}&code_challenge_method=S256&state={state}";
        var (callback, _, _) = await _oauth.AuthenticateAsync(new Uri(SharedHttp.MapUrl(url)), ct);
        if (ct.IsCancellationRequested) throw new TaskCanceledException();

        var query = System.Web.HttpUtility.ParseQueryString(callback.Query);
        // A callback with another state was not started here (a forged or stale redirect).
        if (query["state"] != state) throw new InvalidOperationException("the sign-in answer did not match (state)");
        var code = query["code"] ?? throw new InvalidOperationException(query["error"] ?? "no authorization code");
        await RequestTokensAsync(new()
        {
            ["grant_type"] = "authorization_code",
            ["client_id"] = ClientId,
            ["redirect_uri"] = RedirectUri,
            ["code_verifier"] = verifier,
            ["code"] = code,
        });
        _log.Log("Auth: signed in", LogLevel.Info, LogSource.App);
        await RefreshProfileAsync();
    }

    public Task DisconnectAsync()
    {
        _accessToken = _refreshToken = _webToken = null;
        _profile = null;
        _plan = null;
        foreach (var key in new[] { AccessKey, RefreshKey, ExpiresKey, WebTokenKey })
            AppStorage.Remove(key);
        _log.Log("Auth: signed out", LogLevel.Info, LogSource.App);
        return Task.CompletedTask;
    }

    public Task SetGoOverrideAsync(bool value)
    {
        GoOverride = value;
        Preferences.Default.Set(GoOverrideKey, value);
        return Task.CompletedTask;
    }

    /// <summary>Passing null (or blank) removes the saved token.</summary>
    public async Task SetWebAuthTokenAsync(string? token)
    {
        _plan = null;
        if (string.IsNullOrWhiteSpace(token))
        {
            _webToken = null;
            AppStorage.Remove(WebTokenKey);
            return;
        }
        _webToken = token.Trim();
        await AppStorage.SetAsync(WebTokenKey, _webToken);
    }

    /// <summary>True once a relayed nuages://webtoken/ link has been saved; false when cancelled.</summary>
    public async Task<bool> StartWebTokenListenerAsync(CancellationToken ct)
    {
        var wait = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _webTokenWait = wait;
        using (ct.Register(() => wait.TrySetResult(false)))
            return await wait.Task;
    }

    /// <summary>The relay's nuages:// links other than the sign-in callback.</summary>
    public static void HandleIncomingUrl(string url)
    {
        if (_instance is not { } auth) return;
        if (url.StartsWith(WebTokenPrefix, StringComparison.OrdinalIgnoreCase))
            _ = auth.ReceiveWebTokenAsync(Uri.UnescapeDataString(url[WebTokenPrefix.Length..]));
        else if (SetsPathRegex().IsMatch(url))
            _ = auth.OpenPlaylistLinkAsync(url);
        else
            auth._log.Log($"Auth: ignored link {url}", LogLevel.Warning, LogSource.App);
    }

    [GeneratedRegex("/sets/([^/?]+)", RegexOptions.IgnoreCase)]
    private static partial Regex SetsPathRegex();

    private async Task ReceiveWebTokenAsync(string token)
    {
        await SetWebAuthTokenAsync(token);
        _log.Log("Auth: web token received", LogLevel.Info, LogSource.App);
        _webTokenWait?.TrySetResult(true);
    }

    /// <summary>A playlist link (…/sets/slug) is resolved to its id and opened in the library.</summary>
    private async Task OpenPlaylistLinkAsync(string url)
    {
        // A relayed nuages://host/path link names the same page as https://host/path.
        if (url.StartsWith("nuages://", StringComparison.OrdinalIgnoreCase)) url = "https://" + url[9..];
        try
        {
            var playlist = JsonSerializer.Deserialize<Playlist>(await GetStringAsync($"{ApiBase}/resolve?url={Uri.EscapeDataString(url)}"));
            if (playlist is { Id: > 0 }) OpenPathRequested?.Invoke($"/library?playlist={playlist.Id}");
        }
        catch (Exception ex)
        {
            _log.Log($"Auth: link {url} not resolved — {ex.Message}", LogLevel.Warning, LogSource.App);
        }
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private record TokenResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);

    private record WebProfile([property: JsonPropertyName("consumer_subscription")] Subscription? Subscription);
    private record Subscription([property: JsonPropertyName("product")] Product? Product);
    private record Product([property: JsonPropertyName("id")] string? Id);
}
