/*
 * Checks the app's low-level helpers without a server: AES-CTR encryption applied in chunks
 * against decryption through a seekable stream, authenticated blob encryption, parsing of track
 * pages, and loading of JSON cache files.
 */
using System.Security.Cryptography;
using System.Text;
using Nuages.Services;

namespace Nuages.Tests;

public class InfrastructureTests
{
    [Fact]
    public void AesCtrChunksAtRunningOffsetsDecryptAsOneStream()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var iv = AesCtr.NewIv();
        // With bytes 8 to 15 set to 0xFF the counter carries on the first increment. The 10,000
        // bytes cover 625 blocks, so the carry is hit early.
        iv[8..].AsSpan().Fill(0xFF); // the low counter word carries into the high one
        var plain = RandomNumberGenerator.GetBytes(10_000);
        var enc = (byte[])plain.Clone();
        // 37-byte chunks start in the middle of blocks, and the offset argument puts each one at
        // its place in the keystream. 270 chunks cover 9,990 bytes, and the last one is 10 bytes.
        using (var ctr = new AesCtr(key, iv))
            for (int done = 0, chunk = 37; done < enc.Length; done += chunk)
                ctr.Apply(enc, done, Math.Min(chunk, enc.Length - done), done);
        Assert.NotEqual(plain, enc);

        using var stream = new AesCtrStream(new MemoryStream(enc), key, iv, leaveOpen: false);
        // 4,001 is 250 blocks plus one byte, so the stream has to start decrypting partway into a
        // block.
        stream.Position = 4_001;
        var tail = new byte[enc.Length - 4_001];
        stream.ReadExactly(tail);
        Assert.Equal(plain[4_001..], tail);
    }

    [Fact]
    public void SecureBlobRefusesTamperedDataAndWrongKey()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var blob = SecureBlob.Encrypt(Encoding.UTF8.GetBytes("index"), key);
        Assert.Equal("index", Encoding.UTF8.GetString(SecureBlob.Decrypt(blob, key)!));
        // A wrong key and a flipped last byte are each reported as null, not as garbage.
        Assert.Null(SecureBlob.Decrypt(blob, RandomNumberGenerator.GetBytes(32)));
        blob[^1] ^= 1;
        Assert.Null(SecureBlob.Decrypt(blob, key));
    }

    [Fact]
    public void TrackPagesParseFromObjectsAndArraysAndEndOnAnEmptyLink()
    {
        const string track = """{"id":7,"title":"T","duration":1000,"policy":"SNIP","media":{"transcodings":[{"format":{"protocol":"ctr-encrypted-hls"}}]}}""";
        var (tracks, next) = SoundCloudJson.ParseTrackPage($$"""{"collection":[{{track}}],"next_href":"https://api.soundcloud.com/x?cursor=2"}""");
        Assert.Equal(7, tracks.Single().Id);
        // The SNIP policy marks the track GO+ exclusive, and the ctr-encrypted-hls protocol marks
        // it full DRM rather than soft DRM.
        Assert.True(tracks[0].IsGoExclusive && tracks[0].IsFullDrm && !tracks[0].IsSoftDrm);
        Assert.Equal("https://api.soundcloud.com/x?cursor=2", next);
        // An empty next_href parses as null, which ends paging.
        Assert.Null(SoundCloudJson.ParseTrackPage($$"""{"collection":[{{track}}],"next_href":""}""").NextHref);
        Assert.Single(SoundCloudJson.ParseTrackPage($"[{track}]").Tracks);
    }

    [Fact]
    public void JsonDiskTreatsMissingAndCorruptFilesAsNoCache()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "c.json");
        Exception? error = null;
        // A missing file returns null without calling the error callback. Corrupt JSON also
        // returns null, but passes the exception to the callback.
        Assert.Null(JsonDisk.TryLoad<List<Track>>(path, ex => error = ex));
        Assert.Null(error);
        File.WriteAllText(path, "{not json");
        Assert.Null(JsonDisk.TryLoad<List<Track>>(path, ex => error = ex));
        Assert.NotNull(error);
    }
}
