namespace Nuages.Services;

public class TrackLikeService
{
    public event Action? StateChanged;
    public int PendingOpsCount => throw new NotImplementedException();
    public bool IsLiked(long trackId) => throw new NotImplementedException();
    public bool IsPlaylistLiked(long playlistId) => throw new NotImplementedException();
    public Task<bool> ToggleAsync(long trackId, bool wasLiked, string? title = null) => throw new NotImplementedException();
    public long GetDiskUsage() => throw new NotImplementedException();
    public void FlushDataCache() => throw new NotImplementedException();
}
