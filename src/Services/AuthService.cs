using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nuages.Services;

/// <summary>
/// The account: OAuth tokens from sign-in (kept through AppStorage), the optional web-session
/// token for the v2 API, and the signed-in profile. Builds every authenticated request.
/// </summary>
public class AuthService
{
    private const string ApiBase = "https://api.soundcloud.com";
    private const string ApiV2Base = "https://api-v2.soundcloud.com";
    private const string TokenUrl = "https://secure.soundcloud.com/oauth/token";
    internal const string ClientId = "nuages-desktop";

    private const string AccessKey = "auth_access_token";
    private const string RefreshKey = "auth_refresh_token";
    private const string ExpiresKey = "auth_expires_at";
    private const string WebTokenKey = "auth_web_token";

    private readonly HttpClient _http = SharedHttp.Default;
    private readonly DebugLogService _log;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private Task? _init;

    private string? _accessToken;
    private string? _refreshToken;
    private DateTimeOffset _expiresAt;
    private string? _webToken;
    private SoundCloudUser? _profile;
    private string? _plan;

    public AuthService(DebugLogService log)
    {
        _log = log;
    }

    public bool IsConnected => _accessToken != null;
    public long? UserId => _profile?.Id;
    public string? Username => _profile?.Username;
    public string? AvatarUrl => _profile?.AvatarUrl;
    public bool HasWebAuthToken => _webToken != null;

    /// <summary>The subscription the web token's profile shows: "Go+", "Go", or null (free).</summary>
    public string? PlanBadge => _plan;
    public bool IsGoPlus => _plan != null;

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
        using var req = await BuildApiRequestAsync($"{ApiBase}/me");
        using var resp = await _http.SendAsync(req);
        resp.EnsureSuccessStatusCode();
        _profile = await resp.Content.ReadFromJsonAsync<SoundCloudUser>();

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

    public static void HandleIncomingUrl(string url) => throw new NotImplementedException();
    public bool GoOverride => throw new NotImplementedException();
    public Task ConnectWithSoundCloudAsync(CancellationToken ct) => throw new NotImplementedException();
    public Task DisconnectAsync() => throw new NotImplementedException();
    public Task SetGoOverrideAsync(bool value) => throw new NotImplementedException();
    public Task SetWebAuthTokenAsync(string? token) => throw new NotImplementedException();
    public Task<bool> StartWebTokenListenerAsync(CancellationToken ct) => throw new NotImplementedException();

    private record TokenResponse(
        [property: JsonPropertyName("access_token")] string AccessToken,
        [property: JsonPropertyName("refresh_token")] string? RefreshToken,
        [property: JsonPropertyName("expires_in")] int ExpiresIn);

    private record WebProfile([property: JsonPropertyName("consumer_subscription")] Subscription? Subscription);
    private record Subscription([property: JsonPropertyName("product")] Product? Product);
    private record Product([property: JsonPropertyName("id")] string? Id);
}
