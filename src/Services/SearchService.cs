namespace Nuages.Services;

public class SearchService
{
    public List<Track> Results => throw new NotImplementedException();
    public IReadOnlyList<Playlist> PlaylistResults => throw new NotImplementedException();
    public bool HasMore => throw new NotImplementedException();
    public bool HasMorePlaylists => throw new NotImplementedException();
    public Task SearchAsync(string query, IEnumerable<Track> libraryCorpus) => throw new NotImplementedException();
    public Task SearchPlaylistsAsync(string query) => throw new NotImplementedException();
    public Task LoadMoreAsync() => throw new NotImplementedException();
    public Task LoadMorePlaylistsAsync() => throw new NotImplementedException();
}
