namespace Ralvalix.Plugins.Core;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

/// <summary>
/// What we are being asked for.
/// </summary>
public sealed class RalvalixRequest
{
    public string ImdbId { get; set; }

    public string TmdbId { get; set; }

    public int? Season { get; set; }

    public int? Episode { get; set; }

    public bool IsEpisode { get; set; }

    public string TwoLetter { get; set; }

    public string ThreeLetter { get; set; }

    public string MediaPath { get; set; }

    public bool? IsAutomated { get; set; }

    public bool PerfectOnly { get; set; }

    public IReadOnlyList<string> AudioLanguages { get; set; }

    /// <summary>An anime title's provider id as a key/value pair (anilist/anidb/mal/kitsu).</summary>
    public KeyValuePair<string, string>? AnimeId { get; set; }

    /// <summary>Of an item's provider ids, the first in the fixed anilist/anidb/mal/kitsu order whose value is a plain
    /// numeric id; «myanimelist» counts as «mal».</summary>
    public static KeyValuePair<string, string>? AnimeFrom(IEnumerable<KeyValuePair<string, string>> providerIds)
    {
        if (providerIds == null)
        {
            return null;
        }

        var valid = new Dictionary<string, string>();
        foreach (var kv in providerIds)
        {
            var key = (kv.Key ?? "").Trim().ToLowerInvariant();
            if (key == "myanimelist")
            {
                key = "mal";
            }
            var value = (kv.Value ?? "").Trim();
            // The value must be 1 to 9 digits and not all zeros, so "0" and "000" are dropped
            // while "007" is kept as written.
            if (Array.IndexOf(AnimeKeys, key) >= 0 && Regex.IsMatch(value, @"^[0-9]{1,9}$") && value.TrimStart('0').Length > 0)
            {
                // A later duplicate key, including "myanimelist" after "mal", overwrites the
                // earlier value.
                valid[key] = value;
            }
        }
        // The fixed key order decides the winner, not input order: with both anidb and kitsu
        // present, anidb is returned.
        foreach (var key in AnimeKeys)
        {
            if (valid.TryGetValue(key, out var value))
            {
                return new KeyValuePair<string, string>(key, value);
            }
        }
        return null;
    }

    private static readonly string[] AnimeKeys = { "anilist", "anidb", "mal", "kitsu" };

    /// <summary>
    /// An anime id alone is enough to count as an id, even with no IMDb or TMDb id.
    /// </summary>
    public bool HasId => !string.IsNullOrEmpty(ImdbId) || !string.IsNullOrEmpty(TmdbId) || AnimeId != null;

    public bool SendFileHints { get; set; } = true;
}

/// <summary>
/// The extras that apply to a subtitle download.
/// </summary>
public sealed class RalvalixOptions
{
    public static readonly RalvalixOptions None = new RalvalixOptions();

    public bool Plain { get; set; }

    public int MaxLines { get; set; }

    public double MinDuration { get; set; }

    public bool StripSdh { get; set; }

    public bool Clean { get; set; }

    public string DualLanguage { get; set; }

    public bool AiTranslate { get; set; }

    public bool OfferSynced { get; set; }

    public bool OfferFix { get; set; }

    /// <summary>The two-letter <c>dual</c> value, or null when absent/unsupported.</summary>
    public string Dual
    {
        get
        {
            var value = (DualLanguage ?? "").Trim().ToLowerInvariant();
            // Only exactly two letters pass, so a three-letter code such as "eng" gives null.
            return Regex.IsMatch(value, @"^[a-z]{2}$") ? value : null;
        }
    }

    /// <summary>
    /// The query parameters for plain/maxlines/mindur/sdh/clean, each only when set and in range.
    /// </summary>
    public List<KeyValuePair<string, string>> DownloadParams()
    {
        var args = new List<KeyValuePair<string, string>>();
        if (Plain)
        {
            args.Add(new KeyValuePair<string, string>("plain", "1"));
        }
        // Out-of-range values, including the default 0, are left out rather than clamped.
        if (MaxLines >= 1 && MaxLines <= 3)
        {
            args.Add(new KeyValuePair<string, string>("maxlines", MaxLines.ToString(CultureInfo.InvariantCulture)));
        }
        if (MinDuration >= 0.2 && MinDuration <= 10)
        {
            // For example 1.23456 becomes "1.235" and 2.0 becomes "2"; the invariant culture keeps
            // the dot as separator.
            args.Add(new KeyValuePair<string, string>("mindur", MinDuration.ToString("0.###", CultureInfo.InvariantCulture)));
        }
        if (StripSdh)
        {
            args.Add(new KeyValuePair<string, string>("sdh", "strip"));
        }
        if (Clean)
        {
            args.Add(new KeyValuePair<string, string>("clean", "1"));
        }
        return args;
    }

    /// <summary>The query parameters that make a link a PRO link.</summary>
    public static readonly string[] ProParams = { "sdh", "clean", "dual" };
}

/// <summary>
/// Query-string helpers for subtitle links.
/// </summary>
public static class RalvalixLinks
{
    private static IEnumerable<string> Pairs(string query) => query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The name is compared unescaped and lower-cased, so "SDH" and "sd%68" both match "sdh".
    /// </summary>
    private static string Name(string pair) => Uri.UnescapeDataString(pair.Split('=')[0]).ToLowerInvariant();

    /// <summary>The link with the given parameters set, replacing any of the same name.</summary>
    public static string With(string url, IEnumerable<KeyValuePair<string, string>> add)
    {
        var extra = add.ToList();
        if (extra.Count == 0)
        {
            return url;
        }

        var uri = new Uri(url);
        // Existing pairs whose names match are dropped before the new ones are appended, so a
        // replaced parameter moves to the end of the query.
        var names = new HashSet<string>(extra.Select(p => p.Key.ToLowerInvariant()));
        var kept = Pairs(uri.Query).Where(p => !names.Contains(Name(p)));
        // The fragment is lost here, because GetLeftPart(Path) keeps only scheme, authority and
        // path.
        return uri.GetLeftPart(UriPartial.Path) + "?"
               + string.Join("&", kept.Concat(extra.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))));
    }

    /// <summary>The link with every PRO parameter removed.</summary>
    public static string WithoutPro(string url)
    {
        var uri = new Uri(url);
        var query = string.Join("&", Pairs(uri.Query).Where(p => Array.IndexOf(RalvalixOptions.ProParams, Name(p)) < 0));
        // The "?" is left off when nothing remains, so a link with only PRO parameters comes back
        // bare.
        return uri.GetLeftPart(UriPartial.Path) + (query.Length > 0 ? "?" + query : "");
    }

    public static bool HasPro(string url) => Pairs(new Uri(url).Query).Any(p => Array.IndexOf(RalvalixOptions.ProParams, Name(p)) >= 0);

    /// <summary>A query parameter's unescaped value, or null when absent.</summary>
    public static string Param(string url, string name)
    {
        foreach (var pair in Pairs(new Uri(url).Query))
        {
            var parts = pair.Split(new[] { '=' }, 2);
            // A pair without "=" is skipped; the first pair with a matching name wins.
            if (parts.Length == 2 && Uri.UnescapeDataString(parts[0]).Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return Uri.UnescapeDataString(parts[1]);
            }
        }
        return null;
    }
}

/// <summary>
/// Short, path-free keys for media paths, kept in memory.
/// </summary>
public static class RalvalixMediaPaths
{
    private static readonly ConcurrentDictionary<string, string> Paths = new ConcurrentDictionary<string, string>();

    /// <summary>Remembers the path and returns its 16-hex key (the first 8 bytes of its SHA-256).</summary>
    public static string Register(string path)
    {
        using (var sha = SHA256.Create())
        {
            // The key is 8 hashed bytes shown as 16 lowercase hex digits, which is the shape
            // RalvalixIds checks for.
            var key = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(path)).Take(8).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            // When the map grows past 20000 entries it is cleared wholesale, so older keys stop
            // resolving and Resolve returns null for them.
            if (Paths.Count > 20000)
            {
                Paths.Clear();
            }
            Paths[key] = path;
            return key;
        }
    }

    public static string Resolve(string key)
    {
        if (key == null || !Paths.TryGetValue(key, out var path))
        {
            return null;
        }
        return path;
    }
}

/// <summary>
/// One search row; <see cref="Id" /> is opaque and has to round-trip to the right subtitle.
/// </summary>
public sealed class RalvalixResult
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Format { get; set; } = "srt";

    public string TwoLetter { get; set; } = "";

    public string ThreeLetter { get; set; } = "";

    public string Language { get; set; } = "";

    public bool HearingImpaired { get; set; }

    public string Source { get; set; } = "";

    /// <summary>Ralvalix's <c>downloadCount</c>.</summary>
    public int? DownloadCount { get; set; }

    /// <summary>Ralvalix's <c>score</c> (0–100).</summary>
    public double? Score { get; set; }

    public bool HashMatch { get; set; }

    public RalvalixRowKind Kind { get; set; }

    public RalvalixRowId Ref { get; set; }

    /// <summary>The score on a 0–10 scale for subtitles (null without a score), 0 for other rows.</summary>
    public double? Rating
    {
        get
        {
            if (Kind == RalvalixRowKind.Subtitle)
            {
                if (!Score.HasValue)
                {
                    return null;
                }
                // For example a Score of 87 gives 8.7; anything above 100 is capped at 10.
                return Math.Round(Math.Min(10d, Score.Value / 10d), 1);
            }
            // Dual, synced, fix and AI rows always rate 0, never null.
            return 0d;
        }
    }
}

/// <summary>
/// A downloaded subtitle.
/// </summary>
public sealed class RalvalixDownload
{
    public string Note { get; set; }

    public string Language { get; set; }

    public bool HearingImpaired { get; set; }

    public byte[] Content { get; set; } = new byte[0];

    public string Format { get; set; } = "srt";
}

/// <summary>
/// The pieces carried by a row id: mode, media key, subtitle language and the row's own audio track.
/// </summary>
public sealed class RalvalixRowId
{
    public RalvalixIdMode Mode { get; set; }

    /// <summary>16-hex media key; null when unscoped.</summary>
    public string MediaKey { get; set; }

    public string Language { get; set; }

    public bool HearingImpaired { get; set; }

    public int AudioIndex { get; set; }

    public string AudioLanguage { get; set; }

    /// <summary>A copy with the given change applied.</summary>
    public RalvalixRowId With(Action<RalvalixRowId> change)
    {
        // This is a shallow copy; every member is a string, bool, int or enum, so nothing is
        // shared by reference.
        var copy = (RalvalixRowId)MemberwiseClone();
        change(copy);
        return copy;
    }

    public string Url { get; set; } = "";
}

/// <summary>
/// Opaque, path-free ids in three forms: «w1.» (bare URL), «w2.» (mode + media key + URL) and «w3.» (full scope + URL).
/// The URL is Base64URL-encoded without padding.
/// </summary>
public static class RalvalixIds
{
    private const string Prefix = "w1.";

    private const string Prefix2 = "w2.";

    private const string Prefix3 = "w3.";

    /// <summary>
    /// The encoding is Base64URL: "=" padding is dropped, "+" becomes "-" and "/" becomes "_", so
    /// the id stays URL-safe and keeps "." free as the separator.
    /// </summary>
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string Unb64(string b)
    {
        var s = b.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of 4; for example 10 characters get 2 "=" added.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        try
        {
            // An invalid UTF-8 sequence does not throw here; it decodes with replacement
            // characters.
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static string ModeCode(RalvalixIdMode m) => m == RalvalixIdMode.Fix ? "f" : m == RalvalixIdMode.Sync ? "s" : "d";

    /// <summary>The bare form.</summary>
    public static string Encode(string url) => Prefix + B64(url);

    public static string Encode(string url, RalvalixIdMode mode, string mediaKey)
        => mode == RalvalixIdMode.None ? Encode(url) : Prefix2 + ModeCode(mode) + "." + mediaKey + "." + B64(url);

    /// <summary>The scoped («w3.») form: mode.mediaKey.lang.hi.audioIndex.audioLang.url, «-» for an empty or invalid field.</summary>
    public static string Encode(RalvalixRowId r)
        => Prefix3 + ModeCode(r.Mode) + "." + OrDash(r.MediaKey, @"^[0-9a-f]{16}$") + "." + OrDash(r.Language, @"^[a-z]{2,3}$") + "." + (r.HearingImpaired ? "1" : "0") + "."
           + Math.Max(0, Math.Min(99, r.AudioIndex)).ToString(CultureInfo.InvariantCulture) + "." + OrDash(r.AudioLanguage, @"^[a-z]{2}$") + "." + B64(r.Url);

    // «-» fills a field that is empty or doesn't have the shape Decode accepts.
    private static string OrDash(string v, string pattern) => v != null && Regex.IsMatch(v, pattern) ? v : "-";

    public static string Decode(string id) => DecodeFull(id)?.Url;

    /// <summary>
    /// Accepts all three forms; null on anything that isn't one of ours.
    /// </summary>
    public static RalvalixRowId DecodeFull(string id)
    {
        if (id == null)
        {
            return null;
        }

        if (id.StartsWith(Prefix, StringComparison.Ordinal))
        {
            var url = Unb64(id.Substring(Prefix.Length));
            return url == null ? null : new RalvalixRowId { Url = url };
        }

        if (id.StartsWith(Prefix2, StringComparison.Ordinal))
        {
            // Only three parts may appear, which is safe because B64 output never contains ".".
            var p = id.Substring(Prefix2.Length).Split('.');
            if (p.Length != 3 || (p[0] != "s" && p[0] != "f") || !Regex.IsMatch(p[1], @"^[0-9a-f]{16}$"))
            {
                return null;
            }

            var url = Unb64(p[2]);
            return url == null ? null : new RalvalixRowId { Url = url, Mode = p[0] == "s" ? RalvalixIdMode.Sync : RalvalixIdMode.Fix, MediaKey = p[1] };
        }

        if (!id.StartsWith(Prefix3, StringComparison.Ordinal))
        {
            return null;
        }

        var p3 = id.Substring(Prefix3.Length).Split('.');
        // Each field is checked with the same pattern Encode's OrDash uses, so any encoded id decodes
        // again.
        if (p3.Length != 7 || (p3[0] != "d" && p3[0] != "s" && p3[0] != "f")
            || !Regex.IsMatch(p3[1], @"^(-|[0-9a-f]{16})$") || !Regex.IsMatch(p3[2], @"^(-|[a-z]{2,3})$")
            || (p3[3] != "0" && p3[3] != "1") || !Regex.IsMatch(p3[4], @"^[0-9]{1,2}$") || !Regex.IsMatch(p3[5], @"^(-|[a-z]{2})$"))
        {
            return null;
        }

        var url3 = Unb64(p3[6]);
        var mode = p3[0] == "s" ? RalvalixIdMode.Sync : p3[0] == "f" ? RalvalixIdMode.Fix : RalvalixIdMode.None;
        // A sync or fix id must carry a media key; "-" there is accepted only for mode d.
        if (url3 == null || (mode != RalvalixIdMode.None && p3[1] == "-"))
        {
            return null;
        }

        return new RalvalixRowId
        {
            Url = url3,
            Mode = mode,
            MediaKey = p3[1] == "-" ? null : p3[1],
            Language = p3[2] == "-" ? null : p3[2],
            HearingImpaired = p3[3] == "1",
            AudioIndex = int.Parse(p3[4], CultureInfo.InvariantCulture),
            AudioLanguage = p3[5] == "-" ? null : p3[5],
        };
    }
}
