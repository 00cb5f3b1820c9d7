namespace Nuages.Services;

public class BpmService
{
    public int Count => throw new NotImplementedException();
    public int? GetBpm(long trackId) => throw new NotImplementedException();
    public bool HasBpm(long trackId) => throw new NotImplementedException();
    public Task SetBpmAsync(long trackId, int bpm) => throw new NotImplementedException();
    public Task ClearAllAsync() => throw new NotImplementedException();
}
