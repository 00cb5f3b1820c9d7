namespace Nuages.Services;

/// <summary>
/// The process-wide HTTP clients. When NUAGES_REMOTE is set (for example http://127.0.0.1:5080),
/// a request for one of the remote hosts the app talks to goes to {NUAGES_REMOTE}/{host}{path}.
/// </summary>
public static class SharedHttp
{
    private static readonly string[] RemoteHosts =
    [
        "api.soundcloud.com", "api-v2.soundcloud.com", "secure.soundcloud.com", "lrclib.net", "updates.invalid",
    ];

    public static HttpClient Default { get; } = new(new RemoteHandler()) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>API calls: same mapping, its own connection pool.</summary>
    public static HttpClient Api { get; } = new(new RemoteHandler()) { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The URL a request for <paramref name="url"/> really goes to.</summary>
    public static string MapUrl(string url)
    {
        var remote = Environment.GetEnvironmentVariable("NUAGES_REMOTE");
        if (string.IsNullOrEmpty(remote) || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !RemoteHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
            return url;
        return $"{remote.TrimEnd('/')}/{uri.Host}{uri.PathAndQuery}";
    }

    private sealed class RemoteHandler() : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.RequestUri is { } uri)
                request.RequestUri = new Uri(MapUrl(uri.AbsoluteUri));
            return base.SendAsync(request, ct);
        }
    }
}
