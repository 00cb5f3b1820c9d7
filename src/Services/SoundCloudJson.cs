using System.Text.Json;

namespace Nuages.Services;

public static class SoundCloudJson
{
    /// <summary>
    /// A page of tracks: an object with collection/next_href (linked partitioning), or a bare array
    /// (calls without linked_partitioning). A null or empty next link marks the last page.
    /// </summary>
    public static (List<Track> Tracks, string? NextHref) ParseTrackPage(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Array)
            return (root.Deserialize<List<Track>>() ?? [], null);
        var page = root.Deserialize<TrackCollection>();
        var next = page?.NextHref;
        return (page?.Collection ?? [], string.IsNullOrEmpty(next) ? null : next);
    }
}
