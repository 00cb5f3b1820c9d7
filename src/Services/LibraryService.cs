namespace Nuages.Services;

public class LibraryService
{
    public List<Playlist> Playlists => throw new NotImplementedException();
    public bool IsLoaded => throw new NotImplementedException();
    public event Action? StateChanged;
    public Task LoadAsync() => throw new NotImplementedException();
    public IReadOnlyList<long>? GetCachedTrackIds(long playlistId) => throw new NotImplementedException();
    public Task<Playlist?> GetPlaylistAsync(long playlistId, bool forceRefresh = false) => throw new NotImplementedException();
    public Task ToggleLikeAsync(long playlistId, bool wasLiked) => throw new NotImplementedException();
    public Task<bool> AddTrackToPlaylistAsync(long playlistId, long trackId, string? playlistTitle) => throw new NotImplementedException();
    public Task<bool> RemoveTrackFromPlaylistAsync(long playlistId, long trackId, string? playlistTitle) => throw new NotImplementedException();
    public long GetDiskUsage() => throw new NotImplementedException();
    public void FlushDataCache() => throw new NotImplementedException();
}
