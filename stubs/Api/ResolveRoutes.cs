// Stand-in for the API's v1 GET /resolve?url=<public link>: a link to a playlist (…/sets/<slug>) answers that
// playlist. The slug is the title in lower case, each run of other characters made one '-'.
using System.Text.RegularExpressions;

namespace Nuages.StandIn;

public sealed partial class StandInServer
{
    void MapResolve(RouteGroupBuilder v1) => v1.MapGet("/resolve", (HttpContext c) =>
    {
        var m = Regex.Match(c.Request.Query["url"].ToString(), "/sets/([^/?#]+)");
        var id = m.Success ? _playlists.FirstOrDefault(p => Slug(p.Value.Title) == m.Groups[1].Value.ToLowerInvariant()).Key : 0;
        return id != 0 ? Json(PlaylistJson(c, id, true)) : NotFound();
    });

    static string Slug(string title) => Regex.Replace(title.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
}
