using System.Globalization;
using System.Security.Cryptography;

namespace Nuages.Services;

public record HlsAssemblyResult(byte[] Data, string MimeType, bool IsDrm);

/// <summary>
/// Turns an HLS stream into one file: reads the m3u8 (following a master playlist to its first
/// variant) and joins its segments. AES-128 segments are decrypted; any other key method is DRM,
/// reported as IsDrm with no data.
/// </summary>
public static class HlsMediaAssembler
{
    public static async Task<HlsAssemblyResult?> AssembleAsync(HttpClient http, string m3u8Url, IProgress<double>? progress = null)
    {
        var baseUri = new Uri(m3u8Url);
        var lines = await ReadLinesAsync(http, baseUri);
        if (lines.FirstOrDefault(l => !l.StartsWith('#')) is { } variant && lines.Any(l => l.StartsWith("#EXT-X-STREAM-INF")))
        {
            baseUri = new Uri(baseUri, variant);
            lines = await ReadLinesAsync(http, baseUri);
        }

        var parts = new List<(Uri Url, byte[]? Key, byte[]? Iv)>();
        byte[]? key = null, iv = null;
        Uri? init = null;
        long sequence = 0, index = 0;
        foreach (var line in lines)
        {
            if (line.StartsWith("#EXT-X-MEDIA-SEQUENCE:"))
                sequence = long.Parse(line[22..], CultureInfo.InvariantCulture);
            else if (line.StartsWith("#EXT-X-MAP:") && Attr(line, "URI") is { } map)
                init = new Uri(baseUri, map);
            else if (line.StartsWith("#EXT-X-KEY:"))
            {
                var method = Attr(line, "METHOD");
                if (method is "NONE") { key = null; continue; }
                if (method is not "AES-128" || Attr(line, "KEYFORMAT") is { } f && f != "identity")
                    return new HlsAssemblyResult([], "", IsDrm: true);
                key = await http.GetByteArrayAsync(new Uri(baseUri, Attr(line, "URI")));
                iv = Attr(line, "IV") is { } hex ? Convert.FromHexString(hex[2..]) : null;
            }
            else if (!line.StartsWith('#'))
            {
                parts.Add((new Uri(baseUri, line), key, key is null ? null : iv ?? SequenceIv(sequence + index)));
                index++;
            }
        }
        if (parts.Count == 0) return null;

        using var data = new MemoryStream();
        if (init is not null)
            await data.WriteAsync(await http.GetByteArrayAsync(init));
        for (var i = 0; i < parts.Count; i++)
        {
            var bytes = await http.GetByteArrayAsync(parts[i].Url);
            if (parts[i].Key is { } k)
            {
                using var aes = Aes.Create();
                aes.Key = k;
                bytes = aes.DecryptCbc(bytes, parts[i].Iv!);
            }
            await data.WriteAsync(bytes);
            progress?.Report((i + 1) / (double)parts.Count);
        }
        return new HlsAssemblyResult(data.ToArray(), MimeOf(init ?? parts[0].Url), IsDrm: false);
    }

    private static async Task<List<string>> ReadLinesAsync(HttpClient http, Uri url) =>
        (await http.GetStringAsync(url)).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

    private static string? Attr(string line, string name)
    {
        var at = line.IndexOf(name + "=", StringComparison.Ordinal);
        if (at < 0) return null;
        var value = line[(at + name.Length + 1)..];
        return value.StartsWith('"') ? value[1..value.IndexOf('"', 1)] : value.Split(',')[0];
    }

    private static byte[] SequenceIv(long sequence)
    {
        var iv = new byte[16];
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(iv.AsSpan(8), sequence);
        return iv;
    }

    private static string MimeOf(Uri segment) => Path.GetExtension(segment.AbsolutePath).ToLowerInvariant() switch
    {
        ".mp3" => "audio/mpeg",
        ".aac" => "audio/aac",
        ".ts" => "video/mp2t",
        _ => "audio/mp4",
    };
}
