using System.Text.Json.Serialization;

namespace Nuages.Services;

// Wire models of the service's API (v1 and v2). The JSON names are also the on-disk format of the
// feed and likes caches, so a renamed field restores as missing.

public record TrackUser(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("username")] string? Username,
    [property: JsonPropertyName("avatar_url")] string? AvatarUrl);

public record TrackFormat(
    [property: JsonPropertyName("protocol")] string? Protocol,
    [property: JsonPropertyName("mime_type")] string? MimeType);

public record Transcoding(
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("preset")] string? Preset,
    [property: JsonPropertyName("snipped")] bool Snipped,
    [property: JsonPropertyName("quality")] string? Quality,
    [property: JsonPropertyName("format")] TrackFormat? Format);

public record TrackMedia(
    [property: JsonPropertyName("transcodings")] List<Transcoding>? Transcodings);

public record Track(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("title")] string? Title,
    [property: JsonPropertyName("user")] TrackUser? User,
    [property: JsonPropertyName("artwork_url")] string? ArtworkUrl,
    [property: JsonPropertyName("duration")] long Duration,
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("bpm")] double? Bpm,
    [property: JsonPropertyName("created_at")] string? CreatedAt,
    [property: JsonPropertyName("playback_count")] long? PlaybackCount,
    [property: JsonPropertyName("policy")] string? Policy,
    [property: JsonPropertyName("monetization_model")] string? MonetizationModel,
    [property: JsonPropertyName("media")] TrackMedia? Media,
    [property: JsonPropertyName("track_authorization")] string? TrackAuthorization)
{
    private IEnumerable<string> Protocols =>
        Media?.Transcodings?.Select(t => t.Format?.Protocol ?? "") ?? [];

    /// <summary>GO+ only: the free tier gets a 30-second snippet.</summary>
    [JsonIgnore]
    public bool IsGoExclusive => Policy == "SNIP" || MonetizationModel == "SUB_HIGH_TIER";

    /// <summary>Every stream is DRM-encrypted (CTR/CBC), so only a native DRM player can play it.</summary>
    [JsonIgnore]
    public bool IsFullDrm => Protocols.Any() && Protocols.All(p => p is "ctr-encrypted-hls" or "cbc-encrypted-hls");

    /// <summary>AES-128 HLS: decrypted by the player itself, so audio effects still work.</summary>
    [JsonIgnore]
    public bool IsSoftDrm => !IsFullDrm && Protocols.Contains("encrypted-hls");
}

public class Playlist
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    [JsonPropertyName("user")] public TrackUser? User { get; set; }
    [JsonPropertyName("artwork_url")] public string? ArtworkUrl { get; set; }
    [JsonPropertyName("tracks")] public List<Track>? Tracks { get; set; }
    [JsonPropertyName("track_count")] public int TrackCount { get; set; }
}

public record LikedItem(
    [property: JsonPropertyName("track")] Track? Track,
    [property: JsonPropertyName("created_at")] string LikedAt = "");

public class LikedItemCollection
{
    [JsonPropertyName("collection")] public List<LikedItem> Collection { get; set; } = [];
    [JsonPropertyName("next_href")] public string? NextHref { get; set; }
}

public class PlayHistoryItem
{
    [JsonPropertyName("track")] public Track? Track { get; set; }
    /// <summary>Unix milliseconds.</summary>
    [JsonPropertyName("played_at")] public long? PlayedAt { get; set; }
}

public class PlayHistoryCollection
{
    [JsonPropertyName("collection")] public List<PlayHistoryItem> Collection { get; set; } = [];
    [JsonPropertyName("next_href")] public string? NextHref { get; set; }
}

public class TrackCollection
{
    [JsonPropertyName("collection")] public List<Track> Collection { get; set; } = [];
    [JsonPropertyName("next_href")] public string? NextHref { get; set; }
}

public class PlaylistCollection
{
    [JsonPropertyName("collection")] public List<Playlist> Collection { get; set; } = [];
    [JsonPropertyName("next_href")] public string? NextHref { get; set; }
}

public class SoundCloudUser
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("username")] public string? Username { get; set; }
    [JsonPropertyName("full_name")] public string? FullName { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    [JsonPropertyName("followers_count")] public long? FollowersCount { get; set; }
    [JsonPropertyName("followings_count")] public long? FollowingsCount { get; set; }
    [JsonPropertyName("track_count")] public int? TrackCount { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
}

/// <summary>A resolved stream: the media URL and, for DRM streams, the protocol and license token.</summary>
public record StreamPlaybackInfo(string Url, string? Protocol = null, string? LicenseAuthToken = null);

/// <summary>The service refuses the stream (blocked in this country, removed…); the message is shown.</summary>
public class StreamUnavailableException(string message) : Exception(message);

public enum ImagesQuality { Auto, Small, Medium, Large }

public enum ImageContext { Thumbnail, Hero }

public enum AudioQuality { Auto, Standard, DataSaver, Aac160, Aac96, Opus64, Mp3_128 }

public enum RemoteCommandKind { Play, Pause, Seek, Next, Previous }

public record RemoteCommand(RemoteCommandKind Kind, double Position = 0);

public record MediaSessionMetadata(string? Title, string? Artist, string? ArtworkUrl, double Duration);
