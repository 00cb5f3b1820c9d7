// Stand-in for the remote servers the app talks to: the service's API v1 (api.soundcloud.com) and v2
// (api-v2.soundcloud.com), its sign-in host (secure.soundcloud.com), LRCLIB (lrclib.net) and the update feed
// (updates.invalid). Routes are /{host}/{real path}; media and images are served under /media and /img.
// State lives in memory, seeded from data.json; the tests start it in-process through StandInServer.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Nuages.StandIn;

static class Entry
{
    static async Task Main(string[] args)
    {
        if (!args.Any(a => a.StartsWith("--urls"))) args = [.. args, "--urls", "http://127.0.0.1:5080"];
        var s = await StandInServer.LaunchAsync(args, console: true);
        Console.WriteLine($"stand-in listening on {s.BaseUrl}");
        await s.App.WaitForShutdownAsync();
    }
}

public sealed record SeedUser(long Id, string Username, string FullName, string City, string Description);
public sealed record SeedTrack(long Id, long User, string Title, string? Media, string Genre, string Created, long Plays,
    int Seconds = 0, double? Bpm = null, bool Art = true, string[]? Hls = null, string Policy = "ALLOW", bool Drm = false);
public sealed record SeedPlaylist(long Id, long User, string Title, string Created, long[] Tracks);
public sealed record SeedLyrics(long Track, string? Album, bool Instrumental, string? Plain, string? Synced);
sealed record SeedLikes(JsonElement[][] Tracks, JsonElement[][] Playlists);
sealed record Seed(long Me, Dictionary<string, int> Media, SeedUser[] Users, Dictionary<string, long[]> Followings,
    SeedTrack[] Tracks, SeedPlaylist[] Playlists, Dictionary<string, SeedLikes> Likes, long[][] History, SeedLyrics[] Lyrics);

public sealed partial class StandInServer
{
    const string V1 = "api.soundcloud.com", V2 = "api-v2.soundcloud.com";
    static readonly JsonSerializerOptions Opts = new() { PropertyNamingPolicy = null, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly Dictionary<string, byte[]> Files = LoadFiles();
    static readonly Seed Data = JsonSerializer.Deserialize<Seed>(Files["data.json"], new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    // One request at a time touches the state (media and images read only immutable bytes and skip it).
    readonly SemaphoreSlim _gate = new(1, 1);
    readonly string _secret = Hex(16);
    /// <summary>
    /// Tokens live only in this in-memory dictionary, so restarting the process invalidates every
    /// token the app holds, whereas the real service's tokens outlive any one server process.
    /// </summary>
    readonly Dictionary<string, (char Kind, DateTime Expires)> _tokens = []; // Kind: a=access, r=refresh, w=web
    readonly Dictionary<string, (string Challenge, string Redirect, string? Client, DateTime Expires)> _codes = [];
    Dictionary<long, HashSet<long>> _follows = [];
    Dictionary<long, List<(long Id, string At)>> _trackLikes = [], _playlistLikes = []; // newest first
    Dictionary<long, (long User, string Title, string Created, List<long> Tracks)> _playlists = [];
    List<(long Track, long At)> _history = []; // newest first, one entry a track
    bool _goPlus;
    (string Version, byte[] Zip) _update;

    public WebApplication App { get; private set; } = null!;
    public string BaseUrl { get; private set; } = "";
    public long MeId => Data.Me;
    public IReadOnlyList<SeedUser> Users => Data.Users;
    public IReadOnlyList<SeedTrack> Tracks { get; } = Data.Tracks.Select(t => t.Seconds > 0 ? t : t with { Seconds = Data.Media[t.Media!] }).ToArray();
    public IReadOnlyList<SeedPlaylist> Playlists => Data.Playlists;
    public IReadOnlyList<SeedLyrics> Lyrics => Data.Lyrics;
    Dictionary<long, SeedTrack> T => _t ??= Tracks.ToDictionary(t => t.Id);
    Dictionary<long, SeedTrack>? _t;
    Dictionary<long, SeedUser> U { get; } = Data.Users.ToDictionary(u => u.Id);

    StandInServer() => ResetState();

    public static Task<StandInServer> StartAsync(string url = "http://127.0.0.1:0") => LaunchAsync(["--urls", url], false);

    internal static async Task<StandInServer> LaunchAsync(string[] args, bool console)
    {
        var s = new StandInServer();
        var b = WebApplication.CreateSlimBuilder(args);
        b.Logging.ClearProviders();
        if (console) b.Logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Warning);
        s.App = b.Build();
        s.Map(s.App);
        await s.App.StartAsync();
        s.BaseUrl = s.App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return s;
    }

    public async Task StopAsync() { await App.StopAsync(); await App.DisposeAsync(); }

    /// <summary>Reseeds likes, playlists, followings, history, the subscription and the feed; tokens stay valid.</summary>
    public void Reset() => Locked(ResetState);

    public (string Access, string Refresh) IssueTokens(TimeSpan? lifetime = null) => Locked(() => NewTokens(lifetime ?? TimeSpan.FromHours(1)));

    public string IssueWebToken() => Locked(NewWebToken);

    public void GrantGoPlus(bool on = true) => Locked(() => _goPlus = on);

    /// <summary>While set, the sign-in page waits for the user: it shows and redirects nowhere.</summary>
    public bool SignInPending { get; set; }

    /// <summary>A slow server: every request but media and images waits until the returned action runs, then all are
    /// answered in the order they came.</summary>
    public Action Hold() { _gate.Wait(); return () => _gate.Release(); }

    public void PublishUpdate(string version, byte[] zipPayload) => Locked(() => _update = (version, zipPayload));

    void Locked(Action a) => Locked(() => { a(); return 0; });
    TR Locked<TR>(Func<TR> f) { _gate.Wait(); try { return f(); } finally { _gate.Release(); } }

    void ResetState()
    {
        _follows = Data.Users.ToDictionary(u => u.Id, u => Data.Followings.GetValueOrDefault(u.Id.ToString(), []).ToHashSet());
        List<(long, string)> Pairs(JsonElement[][]? l) => (l ?? []).Select(p => (p[0].GetInt64(), p[1].GetString()!)).ToList();
        _trackLikes = Data.Users.ToDictionary(u => u.Id, u => Pairs(Data.Likes.GetValueOrDefault(u.Id.ToString())?.Tracks));
        _playlistLikes = Data.Users.ToDictionary(u => u.Id, u => Pairs(Data.Likes.GetValueOrDefault(u.Id.ToString())?.Playlists));
        _playlists = Data.Playlists.ToDictionary(p => p.Id, p => (p.User, p.Title, p.Created, p.Tracks.ToList()));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _history = Data.History.Select(h => (h[0], now - h[1] * 60_000)).ToList();
        _goPlus = false;
        _update = ("0.0.4", Zip("0.0.4"));
    }

    (string, string) NewTokens(TimeSpan life)
    {
        string a = "at-" + Hex(16), r = "rt-" + Hex(16);
        _tokens[a] = ('a', DateTime.UtcNow + life);
        _tokens[r] = ('r', DateTime.UtcNow.AddDays(30));
        return (a, r);
    }

    string NewWebToken() { var w = "2-" + Hex(12); _tokens[w] = ('w', DateTime.UtcNow.AddDays(30)); return w; }

    void Map(WebApplication app)
    {
        app.Use(async (c, next) =>
        {
            c.Response.Headers.AccessControlAllowOrigin = "*";
            c.Response.Headers.AccessControlExposeHeaders = "Content-Length, Content-Range, Accept-Ranges";
            if (HttpMethods.IsOptions(c.Request.Method))
            {
                c.Response.Headers.AccessControlAllowHeaders = "*";
                c.Response.Headers.AccessControlAllowMethods = "GET, POST, PUT, DELETE, OPTIONS";
                c.Response.StatusCode = 204;
                return;
            }
            if (c.Request.Path.StartsWithSegments("/media") || c.Request.Path.StartsWithSegments("/img")) { await next(); return; }
            await _gate.WaitAsync();
            try { await next(); } finally { _gate.Release(); }
        });
        MapAuth(app);
        MapApi(app);
        MapMedia(app);
        MapLyrics(app);
        var up = app.MapGroup("/updates.invalid");
        up.MapGet("/latest.json", (HttpContext c) => Json(new
        {
            version = _update.Version,
            assets = new Dictionary<string, string> { ["linux-x64"] = $"{Base(c)}/updates.invalid/download/{_update.Version}/Nuages-{_update.Version}-linux-x64.zip" },
        }));
        up.MapGet("/download/{version}/{file}", (string version) =>
            version == _update.Version ? Results.File(_update.Zip, "application/zip", enableRangeProcessing: true) : NotFound());
    }

    // ---- sign-in ----
    void MapAuth(WebApplication app)
    {
        var g = app.MapGroup("/secure.soundcloud.com");
        g.MapGet("/authorize", (HttpContext c) =>
        {
            var q = c.Request.Query;
            string redirect = q["redirect_uri"].ToString(), state = q["state"].ToString(), challenge = q["code_challenge"].ToString();
            if (redirect == "") return Results.BadRequest("redirect_uri missing");
            if (SignInPending) return Results.Text("Sign in to allow Nuages access.");
            var sep = redirect.Contains('?') ? "&" : "?";
            if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || challenge == "")
                return Results.Redirect($"{redirect}{sep}error=invalid_request&state={Uri.EscapeDataString(state)}");
            // A code is issued as soon as the request is well formed, with no login or consent
            // page. The real sign-in host first has the user log in and allow the app; here only
            // SignInPending holds that step back.
            var code = Hex(12);
            _codes[code] = (challenge, redirect, q["client_id"].FirstOrDefault(), DateTime.UtcNow.AddMinutes(10));
            return Results.Redirect($"{redirect}{sep}code={code}&state={Uri.EscapeDataString(state)}");
        });
        g.MapPost("/oauth/token", async (HttpContext c) =>
        {
            if (!c.Request.HasFormContentType) return Grant(null);
            var f = await c.Request.ReadFormAsync();
            switch (f["grant_type"].ToString())
            {
                case "authorization_code":
                    var code = f["code"].ToString();
                    if (!_codes.Remove(code, out var k) || k.Expires < DateTime.UtcNow || k.Redirect != f["redirect_uri"]
                        || (k.Client != null && k.Client != f["client_id"])) return Grant(null);
                    var hash = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString())))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    return Grant(hash == k.Challenge ? NewTokens(TimeSpan.FromHours(1)) : null);
                case "refresh_token":
                    var rt = f["refresh_token"].ToString();
                    // Refresh tokens rotate: the used one stops working.
                    return Grant(_tokens.TryGetValue(rt, out var t) && t.Kind == 'r' && t.Expires > DateTime.UtcNow && _tokens.Remove(rt)
                        ? NewTokens(TimeSpan.FromHours(1)) : null);
                default: return Grant(null);
            }
        });
        g.MapGet("/web-session", () => Json(new { oauth_token = NewWebToken() }));
    }

    static IResult Grant((string A, string R)? t) => t is { } p
        ? Json(new { access_token = p.A, token_type = "bearer", expires_in = 3600, refresh_token = p.R, scope = "" })
        : Json(new { error = "invalid_grant" }, 400);

    bool Authed(HttpContext c, bool webOk)
    {
        var h = c.Request.Headers.Authorization.ToString();
        var sp = h.IndexOf(' ');
        if (sp < 0 || !(h[..sp].Equals("OAuth", StringComparison.OrdinalIgnoreCase) || h[..sp].Equals("Bearer", StringComparison.OrdinalIgnoreCase)))
            return false;
        return _tokens.TryGetValue(h[(sp + 1)..].Trim(), out var t) && t.Expires > DateTime.UtcNow && (t.Kind == 'a' || webOk && t.Kind == 'w');
    }

    RouteGroupBuilder Api(WebApplication app, string host, bool webOk) => app.MapGroup("/" + host).AddEndpointFilter(async (ctx, next) =>
        Authed(ctx.HttpContext, webOk) ? await next(ctx) : Json(new { code = 401, message = "invalid or expired token" }, 401));

    // ---- API v1 and v2 ----
    void MapApi(WebApplication app)
    {
        RouteGroupBuilder v1 = Api(app, V1, false), v2 = Api(app, V2, true);
        MapResolve(v1);
        foreach (var g in new[] { v1, v2 })
        {
            g.MapGet("/me", (HttpContext c) =>
            {
                var u = UserJson(c, MeId);
                if (c.Request.Path.StartsWithSegments("/" + V2))
                    u["consumer_subscription"] = new { product = new { id = _goPlus ? "high_tier" : "free" } };
                return Json(u);
            });
            g.MapGet("/users/{id:long}", (HttpContext c, long id) => U.ContainsKey(id) ? Json(UserJson(c, id)) : NotFound());
            g.MapGet("/users/{id:long}/tracks", (HttpContext c, long id) =>
                U.ContainsKey(id) ? Page(c, Access(c, Newest(Tracks.Where(t => t.User == id))), t => TrackJson(c, t)) : NotFound());
            g.MapGet("/tracks/{id:long}", (HttpContext c, long id) => T.TryGetValue(id, out var t) ? Json(TrackJson(c, t)) : NotFound());
            g.MapGet("/me/followings/{id:long}", (HttpContext c, long id) => _follows[MeId].Contains(id) ? Json(UserJson(c, id)) : NotFound());
        }

        v1.MapGet("/users/{id:long}/playlists", (HttpContext c, long id) => UserPlaylists(c, id));
        v2.MapGet("/users/{id:long}/playlists_without_albums", (HttpContext c, long id) => UserPlaylists(c, id));
        v1.MapGet("/me/playlists", (HttpContext c) => UserPlaylists(c, MeId));

        v1.MapGet("/me/followings/tracks", (HttpContext c) =>
            Page(c, Access(c, Newest(Tracks.Where(t => _follows[MeId].Contains(t.User)))), t => TrackJson(c, t), maxPage: 8));
        v1.MapPut("/me/followings/{id:long}", (HttpContext c, long id) =>
        {
            if (!U.ContainsKey(id)) return NotFound();
            _follows[MeId].Add(id);
            return Json(UserJson(c, id));
        });
        v1.MapDelete("/me/followings/{id:long}", (HttpContext c, long id) =>
            _follows[MeId].Remove(id) ? Json(UserJson(c, id)) : NotFound());

        v1.MapGet("/tracks/{id:long}/related", (HttpContext c, long id) =>
        {
            if (!T.TryGetValue(id, out var s)) return NotFound();
            // Related tracks come from a fixed score rather than the real service's
            // recommendations. Same genre adds 2 and same uploader adds 1, with ties broken by
            // play count. For example, a same-genre track by another user scores 2 and ranks above
            // a same-uploader track in another genre, which scores 1.
            var rel = Access(c, Tracks.Where(t => t.Id != id && t.Policy != "BLOCK"))
                .OrderByDescending(t => (t.Genre == s.Genre ? 2 : 0) + (t.User == s.User ? 1 : 0)).ThenByDescending(t => t.Plays);
            return Json(rel.Take(Math.Clamp(Int(c.Request.Query["limit"], 10), 1, 200)).Select(t => TrackJson(c, t)).ToList());
        });
        v1.MapGet("/tracks", (HttpContext c) =>
        {
            var q = c.Request.Query;
            // Search here is a case-insensitive substring test on the trimmed query against title,
            // username and full name, with results newest first. The real search ranks results by
            // relevance, so the same query can return other tracks in another order there.
            IEnumerable<SeedTrack> ts = Newest(Tracks.Where(t => Match(q["q"], t.Title, U[t.User].Username, U[t.User].FullName)));
            if (q["ids"].ToString() is { Length: > 0 } ids)
                ts = ids.Split(',').Select(i => long.TryParse(i, out var n) && T.TryGetValue(n, out var t) ? t : null).OfType<SeedTrack>();
            return Page(c, Access(c, ts), t => TrackJson(c, t));
        });
        v1.MapGet("/playlists", (HttpContext c) => Page(c,
            _playlists.Where(p => Match(c.Request.Query["q"], p.Value.Title, U[p.Value.User].Username, U[p.Value.User].FullName))
                .OrderByDescending(p => p.Value.Created).Select(p => p.Key), p => PlaylistJson(c, p, ShowTracks(c))));
        v1.MapGet("/playlists/{id:long}", (HttpContext c, long id) => _playlists.ContainsKey(id) ? Json(PlaylistJson(c, id, true)) : NotFound());
        v1.MapPut("/playlists/{id:long}", async (HttpContext c, long id) =>
        {
            if (!_playlists.TryGetValue(id, out var p)) return NotFound();
            if (p.User != MeId) return Json(new { code = 403, message = "not the owner's playlist" }, 403);
            JsonNode? body;
            try { body = (await JsonNode.ParseAsync(c.Request.Body))?["playlist"]; } catch (JsonException) { return Results.BadRequest(); }
            if (body?["tracks"] is JsonArray arr)
            {
                var ids = arr.Select(n => n?["id"]?.GetValue<long>() ?? 0).ToList();
                if (ids.Any(i => !T.ContainsKey(i))) return Json(new { code = 422, message = "unknown track id" }, 422);
                p.Tracks = ids;
            }
            if (body?["title"]?.GetValue<string>() is { Length: > 0 } title) p.Title = title;
            _playlists[id] = p;
            return Json(PlaylistJson(c, id, true));
        });

        v1.MapGet("/me/likes/tracks", (HttpContext c) => Page(c, Access(c, _trackLikes[MeId].Select(l => T[l.Id])), t => TrackJson(c, t), maxPage: 5));
        v1.MapGet("/me/likes/playlists", (HttpContext c) =>
            Page(c, _playlistLikes[MeId].Select(l => l.Id).Where(_playlists.ContainsKey), p => PlaylistJson(c, p, ShowTracks(c))));
        v1.MapPost("/likes/tracks/{id:long}", (HttpContext c, long id) => T.TryGetValue(id, out var t)
            ? Like(_trackLikes[MeId], id, TrackJson(c, t)) : NotFound());
        v1.MapDelete("/likes/tracks/{id:long}", (long id) => _trackLikes[MeId].RemoveAll(l => l.Id == id) > 0 ? Json(new { status = "200 - OK" }) : NotFound());
        v1.MapPost("/likes/playlists/{id:long}", (HttpContext c, long id) => _playlists.ContainsKey(id)
            ? Like(_playlistLikes[MeId], id, PlaylistJson(c, id, false)) : NotFound());
        v1.MapDelete("/likes/playlists/{id:long}", (long id) => _playlistLikes[MeId].RemoveAll(l => l.Id == id) > 0 ? Json(new { status = "200 - OK" }) : NotFound());

        v2.MapGet("/users/{id:long}/likes", (HttpContext c, long id) =>
        {
            if (!U.ContainsKey(id)) return NotFound();
            var items = _trackLikes[id].Select(l => (l.At, Item: (object)new { created_at = l.At, kind = "like", track = TrackJson(c, T[l.Id]) }))
                .Concat(_playlistLikes[id].Where(l => _playlists.ContainsKey(l.Id))
                    .Select(l => (l.At, Item: (object)new { created_at = l.At, kind = "like", playlist = PlaylistJson(c, l.Id, false) })))
                .OrderByDescending(x => x.At, StringComparer.Ordinal);
            return Page(c, items, x => x.Item, maxPage: 5);
        });
        v2.MapGet("/me/play-history/tracks", (HttpContext c) => Page(c, _history, h => new { played_at = h.At, track = TrackJson(c, T[h.Track]) }, maxPage: 5));
        // Stream resolution: the transcoding URL answers with the media URL, and the play goes into the history.
        v2.MapGet("/media/{urn}/{preset}/{kind}/{proto}", (HttpContext c, string urn, string preset, string kind, string proto) =>
        {
            if (!long.TryParse(urn.Split(':')[^1], out var id) || !T.TryGetValue(id, out var t)) return NotFound();
            if (c.Request.Query["track_authorization"] != TrackAuth(id)) return Json(new { code = 401, message = "bad track_authorization" }, 401);
            bool preview = IsPreview(t);
            if (kind == "stream" && preview) return Json(new { code = 403, message = "subscription required" }, 403);
            bool offered = t.Policy != "BLOCK" && (kind == "preview") == preview && (t.Drm
                ? proto == "ctr-encrypted-hls"
                : proto == "progressive" ? preset == "mp3_128" : proto == "hls" && !preview && (t.Hls ?? []).Contains(preset));
            if (!offered) return NotFound();
            _history.RemoveAll(h => h.Track == id);
            _history.Insert(0, (id, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
            string b = Base(c);
            if (t.Drm) return Json(new { url = $"{b}/media/{id}/drm/playlist.m3u8", licenseAuthToken = "lic-" + TrackAuth(id + 1_000_000) });
            return Json(new { url = proto == "hls" ? $"{b}/media/{id}/{preset}/playlist.m3u8" : preview ? $"{b}/media/{id}/preview.mp3" : $"{b}/media/{id}.mp3" });
        });
    }

    IResult UserPlaylists(HttpContext c, long id) => U.ContainsKey(id)
        ? Page(c, _playlists.Where(p => p.Value.User == id).OrderByDescending(p => p.Value.Created).Select(p => p.Key), p => PlaylistJson(c, p, ShowTracks(c)))
        : NotFound();

    static IResult Like(List<(long Id, string At)> likes, long id, object json)
    {
        if (!likes.Any(l => l.Id == id)) likes.Insert(0, (id, DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")));
        return Json(json);
    }

    static bool ShowTracks(HttpContext c) => c.Request.Query["show_tracks"] != "false";
    static IEnumerable<SeedTrack> Newest(IEnumerable<SeedTrack> ts) => ts.OrderByDescending(t => t.Created, StringComparer.Ordinal);

    static bool Match(string? q, params string[] fields) =>
        string.IsNullOrWhiteSpace(q) || fields.Any(f => f.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase));

    bool IsPreview(SeedTrack t) => t.Policy == "SNIP" && !_goPlus;
    string AccessOf(SeedTrack t) => t.Policy == "BLOCK" ? "blocked" : IsPreview(t) ? "preview" : "playable";

    /// <summary>The v1 `access` filter (playable, preview, blocked); all tracks when absent.</summary>
    IEnumerable<SeedTrack> Access(HttpContext c, IEnumerable<SeedTrack> ts)
    {
        var a = c.Request.Query["access"].ToString();
        return a == "" ? ts : ts.Where(t => a.Split(',').Contains(AccessOf(t)));
    }

    /// <summary>Offset paging: `linked_partitioning` (always on v2) gives {collection, next_href}, else a bare array.
    /// Like the real server, a route may give fewer than asked for (maxPage).</summary>
    static IResult Page<TI>(HttpContext c, IEnumerable<TI> items, Func<TI, object> map, int maxPage = 200)
    {
        var q = c.Request.Query;
        int limit = Math.Clamp(Int(q["limit"], 50), 1, maxPage), offset = Math.Max(0, Int(q["offset"], 0));
        var all = items.ToList();
        var page = all.Skip(offset).Take(limit).Select(map).ToList();
        if (!c.Request.Path.StartsWithSegments("/" + V2) && q["linked_partitioning"].ToString() is not ("true" or "1")) return Json(page);
        string? next = null;
        if (offset + limit < all.Count)
        {
            var qs = q.Where(kv => kv.Key != "offset").SelectMany(kv => kv.Value.Select(v => KeyValuePair.Create(kv.Key, v)))
                .Append(KeyValuePair.Create("offset", (string?)(offset + limit).ToString()));
            next = "https://" + c.Request.Path.Value!.TrimStart('/') + QueryString.Create(qs);
        }
        return Json(new { collection = page, next_href = next });
    }

    // ---- JSON shapes ----
    static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    object MiniUser(HttpContext c, long id) => new { id, kind = "user", username = U[id].Username, avatar_url = $"{Base(c)}/img/avatars-{id}-large.jpg" };

    Dictionary<string, object?> UserJson(HttpContext c, long id)
    {
        var u = U[id];
        return new()
        {
            ["id"] = id, ["kind"] = "user", ["username"] = u.Username, ["full_name"] = u.FullName,
            ["avatar_url"] = $"{Base(c)}/img/avatars-{id}-large.jpg", ["city"] = u.City, ["description"] = u.Description,
            ["followers_count"] = _follows.Count(f => f.Value.Contains(id)), ["followings_count"] = _follows[id].Count,
            ["track_count"] = Tracks.Count(t => t.User == id), ["playlist_count"] = _playlists.Count(p => p.Value.User == id),
            ["public_favorites_count"] = _trackLikes[id].Count,
        };
    }

    object TrackJson(HttpContext c, SeedTrack t)
    {
        bool preview = IsPreview(t);
        return new
        {
            id = t.Id, kind = "track", urn = $"soundcloud:tracks:{t.Id}", title = t.Title, user = MiniUser(c, t.User),
            artwork_url = t.Art ? $"{Base(c)}/img/artworks-{t.Id}-large.jpg" : null,
            duration = t.Seconds * 1000L, full_duration = t.Seconds * 1000L, genre = t.Genre, created_at = t.Created,
            playback_count = t.Plays, likes_count = _trackLikes.Values.Count(l => l.Any(x => x.Id == t.Id)), bpm = t.Bpm,
            access = AccessOf(t), policy = t.Policy, monetization_model = t.Policy == "SNIP" ? "SUB_HIGH_TIER" : "NOT_APPLICABLE",
            streamable = t.Policy != "BLOCK", user_favorite = _trackLikes[MeId].Any(l => l.Id == t.Id),
            track_authorization = t.Policy == "BLOCK" ? null : TrackAuth(t.Id),
            media = new { transcodings = Transcodings(t, preview) },
        };
    }

    static List<object> Transcodings(SeedTrack t, bool preview)
    {
        var l = new List<object>();
        if (t.Policy == "BLOCK") return l;
        object Tc(string preset, string proto, string mime, string quality = "sq") => new
        {
            url = $"https://{V2}/media/soundcloud:tracks:{t.Id}/{preset}/{(preview ? "preview" : "stream")}/{proto}",
            preset, duration = (preview ? 30 : t.Seconds) * 1000L, snipped = preview, quality,
            format = new { protocol = proto, mime_type = mime },
        };
        const string aac = "audio/mp4; codecs=\"mp4a.40.2\"";
        if (t.Drm) return [Tc("aac_160", "ctr-encrypted-hls", aac, "hq")];
        l.Add(Tc("mp3_128", "progressive", "audio/mpeg"));
        if (!preview)
            foreach (var p in t.Hls ?? [])
                l.Add(p switch
                {
                    "mp3_128" => Tc(p, "hls", "audio/mpeg"),
                    "opus_64" => Tc(p, "hls", "audio/ogg; codecs=\"opus\""),
                    _ => Tc(p, "hls", aac, p == "aac_160" ? "hq" : "sq"),
                });
        return l;
    }

    object PlaylistJson(HttpContext c, long id, bool withTracks)
    {
        var p = _playlists[id];
        return new
        {
            id, kind = "playlist", urn = $"soundcloud:playlists:{id}", title = p.Title, user = MiniUser(c, p.User),
            artwork_url = p.User == MeId ? null : $"{Base(c)}/img/artworks-{id}-large.jpg", created_at = p.Created,
            track_count = p.Tracks.Count, duration = p.Tracks.Sum(t => T[t].Seconds * 1000L), set_type = "", is_album = false,
            likes_count = _playlistLikes.Values.Count(l => l.Any(x => x.Id == id)),
            tracks = withTracks ? p.Tracks.Select(t => TrackJson(c, T[t])).ToList() : [],
        };
    }

    // ---- media and images (no auth, like the real CDN) ----
    void MapMedia(WebApplication app)
    {
        app.MapGet("/media/{id:long}.mp3", (long id) => Mp3(id) is { } b ? Audio(b, "audio/mpeg") : NotFound());
        app.MapGet("/media/{id:long}/preview.mp3", (long id) =>
            Mp3(id) is { } b ? Audio(b[..(int)(b.LongLength * 30 / T[id].Seconds)], "audio/mpeg") : NotFound());
        app.MapGet("/media/{id:long}/{preset}/{file}", (HttpContext c, long id, string preset, string file) =>
        {
            if (!T.TryGetValue(id, out var t)) return NotFound();
            string prefix = $"{Base(c)}/media/{id}/{preset}/";
            if (preset == "drm" && t.Drm)
            {
                int n = (int)Math.Ceiling(t.Seconds / 10.0);
                if (file == "playlist.m3u8")
                    return M3u8(prefix, n, t.Seconds, "m4s",
                        $"#EXT-X-MAP:URI=\"{prefix}init.mp4\"\n#EXT-X-KEY:METHOD=SAMPLE-AES-CTR,URI=\"data:text/plain;base64,{Convert.ToBase64String(Encoding.ASCII.GetBytes(TrackAuth(id)))}\",KEYFORMAT=\"urn:uuid:edef8ba9-79d6-4ace-a3c8-27dcd51d21ed\",KEYFORMATVERSIONS=\"1\"\n");
                // Encrypted media nothing here can play: any bytes do, the same ones on every request.
                var m = Regex.Match(file, @"^(init\.mp4|seg(\d+)\.m4s)$");
                if (!m.Success) return NotFound();
                var buf = new byte[m.Groups[2].Success ? 16384 : 768];
                new Random((int)id * 1000 + (m.Groups[2].Success ? int.Parse(m.Groups[2].Value) + 1 : 0)).NextBytes(buf);
                return Audio(buf, "audio/mp4");
            }
            if (!(t.Hls ?? []).Contains(preset) || Mp3(id) is not { } mp3) return NotFound();
            if (preset == "mp3_128")
            {
                // MP3 segments are ten-second byte slices of the CBR file: joined, they give the file back.
                int n = (int)Math.Ceiling(t.Seconds / 10.0);
                if (file == "playlist.m3u8") return M3u8(prefix, n, t.Seconds, "mp3", "");
                var m = Regex.Match(file, @"^seg(\d+)\.mp3$");
                int i = m.Success ? int.Parse(m.Groups[1].Value) : n;
                if (i >= n) return NotFound();
                long from = mp3.LongLength * i * 10 / t.Seconds, to = Math.Min(mp3.LongLength, mp3.LongLength * (i + 1) * 10 / t.Seconds);
                return Audio(mp3[(int)from..(int)to], "audio/mpeg");
            }
            // AAC and Opus renditions made by media/make.sh; their playlists name segments relative to themselves.
            if (!Files.TryGetValue($"{t.Media}/{preset}/{file}", out var bytes)) return NotFound();
            if (file.EndsWith(".m3u8"))
            {
                var text = Regex.Replace(Encoding.UTF8.GetString(bytes), @"^(?!#)(\S+)$", prefix + "$1", RegexOptions.Multiline);
                text = Regex.Replace(text, "URI=\"(?!http)([^\"]+)\"", $"URI=\"{prefix}$1\"");
                return Results.Text(text, "application/vnd.apple.mpegurl");
            }
            return Audio(bytes, file.EndsWith(".ogg") ? "audio/ogg" : "audio/mp4");
        });
        app.MapGet("/img/{name}", (string name) =>
        {
            var m = Regex.Match(name, @"^(artworks|avatars)-(\d+)-[\w]+\.jpg$");
            // Every artwork and avatar is one of three bundled images, picked by the id modulo 3
            // (id 7 gives b.jpg), and the size part of the name is ignored. The real image host
            // returns each track's or user's own picture at the size the name asks for.
            return m.Success ? Results.File(Files[$"{"abc"[(int)(long.Parse(m.Groups[2].Value) % 3)]}.jpg"], "image/jpeg") : NotFound();
        });
    }

    byte[]? Mp3(long id) => T.TryGetValue(id, out var t) && t.Media != null ? Files[t.Media + ".mp3"] : null;
    static IResult Audio(byte[] b, string type) => Results.File(b, type, enableRangeProcessing: true);

    static IResult M3u8(string prefix, int n, int seconds, string ext, string head)
    {
        var sb = new StringBuilder($"#EXTM3U\n#EXT-X-VERSION:6\n#EXT-X-TARGETDURATION:10\n#EXT-X-MEDIA-SEQUENCE:0\n#EXT-X-PLAYLIST-TYPE:VOD\n{head}");
        for (int i = 0; i < n; i++) sb.Append($"#EXTINF:{Math.Min(10, seconds - i * 10)}.0,\n{prefix}seg{i}.{ext}\n");
        return Results.Text(sb.Append("#EXT-X-ENDLIST\n").ToString(), "application/vnd.apple.mpegurl");
    }

    // ---- LRCLIB ----
    void MapLyrics(WebApplication app)
    {
        var g = app.MapGroup("/lrclib.net/api");
        g.MapGet("/get", (HttpContext c) =>
        {
            var q = c.Request.Query;
            string name = q["track_name"].ToString().Trim(), artist = q["artist_name"].ToString().Trim();
            if (name == "" || artist == "") return Json(new { code = 400, name = "BadRequest", message = "track_name and artist_name are required" }, 400);
            double? dur = double.TryParse(q["duration"], System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
            var hit = Lyrics.FirstOrDefault(l => T[l.Track].Title.Equals(name, StringComparison.OrdinalIgnoreCase)
                && U[T[l.Track].User].Username.Equals(artist, StringComparison.OrdinalIgnoreCase)
                && (dur is null || Math.Abs(T[l.Track].Seconds - dur.Value) <= 2));
            return hit is null ? Json(new { code = 404, name = "TrackNotFound", message = "Failed to find specified track" }, 404) : Json(LrcJson(hit));
        });
        g.MapGet("/search", (HttpContext c) =>
        {
            var q = c.Request.Query;
            if (q["q"].Count == 0 && q["track_name"].Count == 0) return Json(new { code = 400, name = "BadRequest", message = "q or track_name is required" }, 400);
            // Free text also matches the words, which is what a search for a remembered line needs.
            var hits = Lyrics.Select(LrcJson).Where(l => (q["q"].Count == 0 || Match(q["q"], l.trackName, l.artistName, l.albumName, l.plainLyrics ?? ""))
                && (q["track_name"].Count == 0 || Match(q["track_name"], l.trackName))
                && (q["artist_name"].Count == 0 || Match(q["artist_name"], l.artistName)));
            return Json(hits.Take(20).ToList());
        });
    }

    record Lrc(long id, string trackName, string artistName, string albumName, double duration, bool instrumental, string? plainLyrics, string? syncedLyrics);

    Lrc LrcJson(SeedLyrics l)
    {
        var t = T[l.Track];
        var plain = l.Instrumental ? null : l.Plain ?? (l.Synced is null ? null : Regex.Replace(l.Synced, @"^\[[\d:.]+\]\s?", "", RegexOptions.Multiline));
        return new(l.Track, t.Title, U[t.User].Username, l.Album ?? "", t.Seconds, l.Instrumental, plain, l.Instrumental ? null : l.Synced);
    }

    // ---- helpers ----
    string TrackAuth(long id) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_secret + id)))[..32].ToLowerInvariant();
    static string Hex(int n) => Convert.ToHexString(RandomNumberGenerator.GetBytes(n)).ToLowerInvariant();
    static int Int(string? s, int d) => int.TryParse(s, out var n) ? n : d;
    static IResult Json(object o, int status = 200) => Results.Json(o, Opts, statusCode: status);
    static IResult NotFound() => Json(new { code = 404, message = "not found" }, 404);

    static byte[] Zip(string version)
    {
        using var ms = new MemoryStream();
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create))
        using (var w = new StreamWriter(z.CreateEntry($"Nuages-{version}/VERSION").Open())) w.Write(version);
        return ms.ToArray();
    }

    static Dictionary<string, byte[]> LoadFiles()
    {
        var asm = typeof(StandInServer).Assembly;
        return asm.GetManifestResourceNames().ToDictionary(n => n.Replace('\\', '/'), n =>
        {
            using var s = asm.GetManifestResourceStream(n)!;
            using var ms = new MemoryStream();
            s.CopyTo(ms);
            return ms.ToArray();
        });
    }
}
