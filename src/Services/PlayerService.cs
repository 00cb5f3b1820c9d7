namespace Nuages.Services;

public class PlayerService
{
    public Track? CurrentTrack => throw new NotImplementedException();
    public bool IsPlaying => throw new NotImplementedException();
    public bool IsLiked => throw new NotImplementedException();
    public IReadOnlyList<Track> Queue => throw new NotImplementedException();
    public int QueueIndex => throw new NotImplementedException();
    public bool HasNext => throw new NotImplementedException();
    public bool HasPrevious => throw new NotImplementedException();
    public double Duration => throw new NotImplementedException();
    public double Position => throw new NotImplementedException();
    public bool AudioFxUnavailable => throw new NotImplementedException();
    public AudioQuality AudioQuality { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public bool SkipDrm { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
    public bool BackgroundPlaybackEnabled => throw new NotImplementedException();

    public event Action? StateChanged;
    public event Action<RemoteCommand>? RemoteCommandReceived;
    public event Action<double>? SeekRequested;

    public Task ToggleLikeAsync() => throw new NotImplementedException();
    public void RequestSeek(double seconds) => throw new NotImplementedException();
    public Task<StreamPlaybackInfo?> GetStreamUrlAsync(long trackId, bool hqRequested = false, bool downloadRequested = false,
        bool signalFailure = true, bool allowDrmFallback = false) => throw new NotImplementedException();
    public Task LoadTrackAsync(Track track, List<Track> queue, int index = 0) => throw new NotImplementedException();
    public Task LoadNextAsync() => throw new NotImplementedException();
    public Task LoadPreviousAsync() => throw new NotImplementedException();
    public Task PlayAtIndexAsync(int index) => throw new NotImplementedException();
    public bool AddToQueue(Track track) => throw new NotImplementedException();
    public void PlayNext(Track track) => throw new NotImplementedException();
    public void RemoveFromQueue(int index) => throw new NotImplementedException();
    public void MoveUp(int index) => throw new NotImplementedException();
    public void MoveDown(int index) => throw new NotImplementedException();
    public void ClearUpcoming() => throw new NotImplementedException();
    public void SetPlaybackState(bool playing) => throw new NotImplementedException();
    public void UpdatePosition(double position, double duration) => throw new NotImplementedException();
    public void SetVolume(double volume) => throw new NotImplementedException();
    public void SetBackgroundPlaybackEnabled(bool enabled) => throw new NotImplementedException();
}
