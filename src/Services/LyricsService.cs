namespace Nuages.Services;

public record LyricLine(double TimeSeconds, string Text);

public record LyricsResult(bool Found, bool Instrumental, bool IsSynced, List<LyricLine> Lines, string? PlainText, double ReferenceDuration);

public record LyricsSearchHit(Track? Track, string Title, string Artist, string? Snippet = null);

public record LrcLibMatch(string Title, string Artist, double Duration, bool HasSynced);

public class LyricsService
{
    public Task<LyricsResult?> GetLyricsAsync(Track track, double durationSeconds) => throw new NotImplementedException();
    public IEnumerable<LyricsSearchHit> SearchLocal(string query) => throw new NotImplementedException();
    public Task<IEnumerable<LyricsSearchHit>> SearchGlobalAsync(string query, CancellationToken ct) => throw new NotImplementedException();
    public Task<IEnumerable<LrcLibMatch>> SearchLrcLibAsync(string query, CancellationToken ct) => throw new NotImplementedException();
    public LyricsResult ApplyMatch(Track track, LrcLibMatch match) => throw new NotImplementedException();
    public long GetDiskUsage() => throw new NotImplementedException();
    public void FlushDataCache() => throw new NotImplementedException();
}
