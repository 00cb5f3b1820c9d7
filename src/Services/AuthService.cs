namespace Nuages.Services;

public class AuthService
{
    public static void HandleIncomingUrl(string url) => throw new NotImplementedException();
    public Task InitializeAsync() => throw new NotImplementedException();
    public bool IsConnected => throw new NotImplementedException();
    public long? UserId => throw new NotImplementedException();
    public string? Username => throw new NotImplementedException();
    public string? AvatarUrl => throw new NotImplementedException();
    public bool IsGoPlus => throw new NotImplementedException();
    public string? PlanBadge => throw new NotImplementedException();
    public bool HasWebAuthToken => throw new NotImplementedException();
    public bool GoOverride => throw new NotImplementedException();
    public Task ConnectWithSoundCloudAsync(CancellationToken ct) => throw new NotImplementedException();
    public Task DisconnectAsync() => throw new NotImplementedException();
    public Task RefreshProfileAsync() => throw new NotImplementedException();
    public Task SetGoOverrideAsync(bool value) => throw new NotImplementedException();
    public Task SetWebAuthTokenAsync(string? token) => throw new NotImplementedException();
    public Task<bool> StartWebTokenListenerAsync(CancellationToken ct) => throw new NotImplementedException();
    public Task<HttpRequestMessage> BuildApiRequestAsync(string url, HttpMethod? method = null) => throw new NotImplementedException();
    public Task<HttpRequestMessage?> TryBuildV2RequestAsync(string url) => throw new NotImplementedException();
    public Task<HttpRequestMessage?> TryBuildAnyV2RequestAsync(string url) => throw new NotImplementedException();
}
