using Nuages.Services;

namespace Nuages;

/// <summary>
/// Loopback HTTP server: serves downloaded tracks by decrypting their AES-CTR blobs on the fly,
/// and relays remote streams, with Range and the CORS header the web audio graph needs.
/// </summary>
public sealed class AudioServer : IAudioServer
{
    public void Register(long trackId, string filePath, byte[] iv, string mime) => throw new NotImplementedException();
    public void Unregister(long trackId) => throw new NotImplementedException();
    public string? GetUrl(long trackId) => throw new NotImplementedException();
    public string? RegisterStreamProxy(long trackId, string url, bool ctrDecrypt) => throw new NotImplementedException();
    public void Dispose() { }
}
