/*
 * Turns a JSON subtitle listing into RalvalixRow objects. ParseList finds the array, either at the
 * root or under a "subtitles" property of a root object. It builds one row per object entry.
 * String fields are read through S, while the boolean flags, download count and match data get
 * their own type checks. The class holds no state between calls.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Ralvalix.Plugins.Core
{
    /// <summary>One row of the subtitle listing the search returns.</summary>
    public sealed class RalvalixRow
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public string Language { get; set; }
        public string Display { get; set; }
        public string Format { get; set; }
        public string Source { get; set; }
        public string Release { get; set; }
        public string FileName { get; set; }
        public bool HearingImpaired { get; set; }
        public bool Ai { get; set; }
        /// <summary>
        /// Nullable so a missing or unreadable count stays null instead of becoming zero, which
        /// ParseList never sets from absent data.
        /// </summary>
        public int? DownloadCount { get; set; }
        public double? Score { get; set; }
        /// <summary>
        /// Starts empty rather than null, so callers can enumerate or search Reasons on every
        /// parsed row without a null check.
        /// </summary>
        public List<string> Reasons { get; set; } = new List<string>();

        /// <summary>
        /// Yields a value only for a JSON string; a number, boolean or null there gives null, so
        /// "format": 5 reads as no format.
        /// </summary>
        private static string S(JsonElement e, string n)
        {
            if (e.TryGetProperty(n, out var p) && p.ValueKind == JsonValueKind.String)
                return p.GetString();
            return null;
        }

        /// <summary>
        /// Reads the listing, either a bare array or one inside a "subtitles" object. Input that is not
        /// valid JSON gives an empty list, and array entries that are not objects are skipped.
        /// </summary>
        public static IReadOnlyList<RalvalixRow> ParseList(string json)
        {
            var list = new List<RalvalixRow>();
            JsonDocument parsed;
            try
            {
                // Malformed text raises JsonException, which is caught so the caller gets an empty
                // list instead of an error.
                parsed = JsonDocument.Parse(json);
            }
            catch (JsonException)
            {
                return list;
            }
            // Disposed when the method returns; the rows keep copies of what they read.
            using var doc = parsed;
            JsonElement root = doc.RootElement;
            // A root object without "subtitles" keeps the object as root, and the array check
            // below then returns the empty list.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("subtitles", out var boxed))
                root = boxed;
            if (root.ValueKind != JsonValueKind.Array)
                return list;
            foreach (var el in root.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object)
                    continue;
                // Id alone also accepts non-strings through their raw JSON text, so {"id": 42}
                // gives "42". The flags count only a JSON true, so "true" as a string stays false.
                var r = new RalvalixRow
                {
                    Id = el.TryGetProperty("id", out var id)
                        ? (id.ValueKind == JsonValueKind.String ? id.GetString() : id.ToString()) : null,
                    Url = S(el, "url"),
                    Language = S(el, "language"),
                    Display = S(el, "display"),
                    Format = S(el, "format"),
                    Source = S(el, "source"),
                    Release = S(el, "release"),
                    FileName = S(el, "fileName"),
                    HearingImpaired = el.TryGetProperty("isHearingImpaired", out var h)
                        && h.ValueKind == JsonValueKind.True,
                    // An AI row is marked either by the "ai" flag or by its source.
                    Ai = (el.TryGetProperty("ai", out var ai) && ai.ValueKind == JsonValueKind.True)
                        || S(el, "source") == "ai",
                };
                // TryGetInt32 rejects 3.5 or 3000000000, leaving DownloadCount null instead of
                // throwing.
                if (el.TryGetProperty("downloadCount", out var d)
                    && d.ValueKind == JsonValueKind.Number && d.TryGetInt32(out var n))
                    r.DownloadCount = n;
                if (el.TryGetProperty("match", out var m) && m.ValueKind == JsonValueKind.Object)
                {
                    if (m.TryGetProperty("score", out var sc) && sc.ValueKind == JsonValueKind.Number)
                        r.Score = sc.GetDouble();
                    if (m.TryGetProperty("reasons", out var rs) && rs.ValueKind == JsonValueKind.Array)
                        foreach (var x in rs.EnumerateArray())
                            if (x.ValueKind == JsonValueKind.String) r.Reasons.Add(x.GetString());
                }
                list.Add(r);
            }
            return list;
        }
    }
}
