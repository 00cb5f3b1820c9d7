/*
 * Formatting helpers for text, byte sizes, track lengths, counts and relative times. Both TimeAgo
 * overloads on strings and Unix milliseconds turn their input into a UTC DateTime and hand it to
 * the DateTime overload, so they share one scale. Bytes and Count format with the invariant
 * culture, so the decimal separator is always a dot.
 */
using System.Globalization;

namespace Nuages.Services;

/// <summary>Display formatting shared by the pages.</summary>
public static class Strings
{
    public static string Truncate(string? s, int max, string fallback = "")
    {
        if (string.IsNullOrEmpty(s)) return fallback;
        // Keeps max-1 characters, trims trailing spaces and adds the ellipsis, so the result never
        // exceeds max: "Hello world" with max 7 gives "Hello…". A longer s needs max of at least
        // 1.
        return s.Length <= max ? s : s[..(max - 1)].TrimEnd() + "…";
    }

    public static string Bytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        var i = 0;
        // Divides until under 1024 or at TB. 1536 gives "1.5 KB" and 15360 gives "15 KB", since
        // only values under 10 keep a decimal. Values under 1024 print as whole bytes.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{bytes} B" : v.ToString(v < 10 ? "0.#" : "0", CultureInfo.InvariantCulture) + " " + units[i];
    }

    /// <summary>m:ss, or h:mm:ss from one hour.</summary>
    public static string Duration(long ms)
    {
        var t = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        // Casting TotalHours keeps hours past 24 instead of rolling into days: 3,725,000 ms gives
        // 1:02:05 and 65,000 ms gives 1:05. Negative input is clamped to 0:00.
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:D2}:{t.Seconds:D2}" : $"{t.Minutes}:{t.Seconds:D2}";
    }

    /// <summary>1234 → 1.2K, 2500000 → 2.5M.</summary>
    public static string Count(long? n)
    {
        if (n is not long v) return "";
        return v switch
        {
            >= 1_000_000 => (v / 1_000_000d).ToString("0.#", CultureInfo.InvariantCulture) + "M",
            >= 1_000 => (v / 1_000d).ToString("0.#", CultureInfo.InvariantCulture) + "K",
            _ => v.ToString(CultureInfo.InvariantCulture),
        };
    }

    public static string TimeAgo(DateTime utc)
    {
        // Unspecified and Utc kinds are both taken as UTC. A future time gives a negative span and
        // reads "now".
        var d = DateTime.UtcNow - (utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc);
        if (d.TotalMinutes < 1) return "now";
        if (d.TotalHours < 1) return $"{(int)d.TotalMinutes}m";
        if (d.TotalDays < 1) return $"{(int)d.TotalHours}h";
        if (d.TotalDays < 30) return $"{(int)d.TotalDays}d";
        // Months are 30-day blocks and years are 365-day blocks: 200 days gives "6mo" and 400 days
        // gives "1y".
        if (d.TotalDays < 365) return $"{(int)(d.TotalDays / 30)}mo";
        return $"{(int)(d.TotalDays / 365)}y";
    }

    /// <summary>ISO or v1 ("2024/01/02 03:04:05 +0000") dates; empty when unreadable.</summary>
    public static string TimeAgo(string? iso, bool appendAgo = false)
    {
        if (string.IsNullOrEmpty(iso)) return "";
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            && !DateTimeOffset.TryParseExact(iso, "yyyy/MM/dd HH:mm:ss zzz", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out at))
            return "";
        var s = TimeAgo(at.UtcDateTime);
        // "now" takes no suffix, so it never reads "now ago".
        return appendAgo && s != "now" ? s + " ago" : s;
    }

    /// <summary>
    /// A missing timestamp gives null here, while the string overload gives an empty string.
    /// </summary>
    public static string? TimeAgoUnixMs(long? unixMs) =>
        unixMs is long ms ? TimeAgo(DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime) : null;
}
