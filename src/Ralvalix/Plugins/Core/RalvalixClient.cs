/*
 * Talks to a subtitle web service over HTTP: it builds search queries, downloads subtitle links
 * that belong to the configured base address, and uploads audio files for sync, timing-fix and
 * transcription jobs. Each entry point that sends a request reads the API key fresh and first
 * checks a per-instance block. It then sends through SendAsync, which turns transport failures and
 * timeouts into RalvalixException with key values redacted. Failed answers go through Refusal, or
 * ProRefusal for upload endpoints; these map the status and JSON body to a message and may
 * remember the refusal, so later calls with the same key fail locally until its retry time. Upload
 * jobs either finish inside the upload response or return a job id that PollJobAsync polls until a
 * result, a refusal or the deadline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ralvalix.Plugins.Core
{
    /// <summary>
    /// HTTP client for the Ralvalix API:
    ///
    ///   GET  /search?id=&amp;season=&amp;episode=&amp;language=&amp;key=&amp;video=&amp;hash=&amp;source=all
    ///        → 200 JSON array of candidates; "no subtitles found" (404/400) is an empty result.
    ///   GET  /c/&lt;id&gt; and /translate links → the subtitle file.
    ///   POST /sync?key=&amp;url= (file upload) → JSON with the link to the synchronized subtitle.
    ///   POST /fix and /transcribe (file upload) → the result directly (200) or a job id (202)
    ///        polled at &lt;path&gt;/&lt;id&gt;.
    ///
    /// Refusals (401/402/403/429/503) become precise messages, and most of them block the key
    /// until their retry time. Exception messages never carry the key.
    /// </summary>
    public sealed class RalvalixClient
    {
        public const string DefaultBase = "https://sub.ralvalix.io";
        /// <summary>
        /// Upper bound on the length of the media file name sent as the video search hint; longer
        /// names are cut, not rejected.
        /// </summary>
        const int MaxFileNameLength = 300;

        /// <summary>
        /// Used for short calls, which rely on this client's own timeout.
        /// </summary>
        readonly HttpClient _http;
        /// <summary>
        /// Used only when SendAsync gets a long budget; falls back to the short client when none is
        /// passed.
        /// </summary>
        readonly HttpClient _longHttp;
        /// <summary>
        /// Called on every request rather than cached, so a key changed in the settings applies to
        /// the next call.
        /// </summary>
        readonly Func<string> _apiKey;
        readonly string _userAgent;
        readonly Uri _base;
        /// <summary>
        /// Injectable clock behind block expiry, retry times and job deadlines; defaults to UTC
        /// now.
        /// </summary>
        readonly Func<DateTimeOffset> _now;

        public RalvalixClient(HttpClient http, Func<string> apiKey, string userAgent,
            string baseUrl = DefaultBase, Func<DateTimeOffset> now = null, HttpClient longHttp = null)
        {
            _http = http;
            _longHttp = longHttp ?? http;
            _apiKey = apiKey;
            _userAgent = userAgent;
            // baseUrl must be absolute, because the Uri constructor throws on a relative string.
            _base = new Uri(baseUrl);
            _now = now ?? (() => DateTimeOffset.UtcNow);
        }

        public Uri BaseUri => _base;
        /// <summary>
        /// Waited before every poll, the first one included, so a job is never polled right after
        /// its upload.
        /// </summary>
        public TimeSpan PollDelay { get; set; } = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Default job budget when no wait is given; it covers the upload as well as the polling.
        /// </summary>
        public TimeSpan JobTimeout { get; set; } = TimeSpan.FromMinutes(45);

        /// <summary>
        /// The RALVALIX_BASE environment variable can point the client at another Ralvalix service
        /// without touching the settings. Only https, or plain http on a loopback address, is accepted.
        /// </summary>
        public static string BaseFromEnvironment()
        {
            string raw = Environment.GetEnvironmentVariable("RALVALIX_BASE");
            if (string.IsNullOrWhiteSpace(raw) || !Uri.TryCreate(raw.Trim(), UriKind.Absolute, out Uri uri))
            {
                return DefaultBase;
            }
            bool loopback = uri.IsLoopback;
            if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && loopback))
            {
                return DefaultBase;
            }
            return raw.Trim();
        }

        static string Redact(string text)
        {
            // Masks the value of key, api_key, tok or tk query parameters, ignoring case:
            // "?key=abc&x=1" becomes "?key=***&x=1". A null text becomes empty.
            return Regex.Replace(text ?? "", @"(?i)([?&](?:key|api_key|tok|tk)=)[^&#\s""]*", "$1***");
        }

        /// <summary>Builds the search URL, key included.</summary>
        public Uri BuildSearchUri(RalvalixRequest req, string key)
        {
            // The IMDb id wins over the TMDb id. Only when both are empty does the request's anime
            // id pair take the place of the id parameter.
            string id = string.IsNullOrEmpty(req.ImdbId) ? req.TmdbId : req.ImdbId;
            KeyValuePair<string, string>? animeId = string.IsNullOrEmpty(id)
                ? req.AnimeId
                : null;

            // Parameter order: id (or the anime pair), key, source, then the optional season,
            // episode, language, video and hash.
            var query = new List<KeyValuePair<string, string>>
            {
                animeId ?? new KeyValuePair<string, string>("id", id),
                new KeyValuePair<string, string>("key", key),
                new KeyValuePair<string, string>("source", "all"),
            };
            // When IsEpisode is true, Episode must have a value, and so must Season unless an
            // anime id is used; otherwise .Value throws. Anime ids send only the episode.
            if (req.IsEpisode)
            {
                if (animeId == null)
                {
                    query.Add(new KeyValuePair<string, string>(
                        "season", req.Season.Value.ToString(CultureInfo.InvariantCulture)));
                }
                query.Add(new KeyValuePair<string, string>(
                    "episode", req.Episode.Value.ToString(CultureInfo.InvariantCulture)));
            }
            string language = RalvalixLanguages.ToApi(req.TwoLetter, req.ThreeLetter);
            // A language that RalvalixLanguages cannot map comes back as null and is simply left
            // out of the query.
            if (language != null)
            {
                query.Add(new KeyValuePair<string, string>("language", language));
            }
            if (req.SendFileHints && !string.IsNullOrWhiteSpace(req.MediaPath))
            {
                // Backslashes are turned into slashes so Windows and Unix paths both split:
                // "D:\Movies\Film.mkv" gives "Film.mkv".
                string fileName = req.MediaPath.Replace('\\', '/').Split('/').Last().Trim();
                // Only the final filename is sent, capped at MaxFileNameLength characters.
                if (fileName.Length > MaxFileNameLength)
                {
                    fileName = fileName.Substring(0, MaxFileNameLength);
                }
                // The hash is computed only when a file name is sent; a null hash adds no
                // parameter.
                if (fileName.Length > 0)
                {
                    query.Add(new KeyValuePair<string, string>("video", fileName));
                    string hash = OpenSubtitlesHash.Compute(req.MediaPath);
                    if (hash != null)
                    {
                        query.Add(new KeyValuePair<string, string>("hash", hash));
                    }
                }
            }
            // Every key and value is percent-escaped, so spaces or ampersands in a file name
            // cannot break the query.
            string qs = string.Join("&", query.Select(p =>
                Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            return new Uri(_base, "/search?" + qs);
        }

        /// <summary>
        /// Guards the remembered block, since several calls may run at the same time on one
        /// instance.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// The last refusal that blocks further calls, and the key it applies to.
        /// </summary>
        RalvalixException _blocked;
        string _blockedKey;

        /// <summary>
        /// Rethrows the stored exception instance itself, so a blocked key fails without any
        /// network traffic.
        /// </summary>
        void ThrowIfBlocked(string key)
        {
            lock (_lock)
            {
                if (_blocked == null)
                {
                    return;
                }
                // A different key, or an expired block, clears it.
                if (_blockedKey != key || (_blocked.RetryAfter.HasValue && _blocked.RetryAfter.Value <= _now()))
                {
                    _blocked = null;
                    return;
                }
                throw _blocked;
            }
        }
        void Block(RalvalixException ex, string key)
        {
            lock (_lock)
            {
                _blocked = ex;
                _blockedKey = key;
            }
        }

        static string BareUrl(string url, string fallback)
        {
            return Regex.Replace(string.IsNullOrWhiteSpace(url) ? fallback : url, "^https?://", "");
        }

        /// <summary>One place turning a Ralvalix refusal into a precise message.</summary>
        RalvalixException Refusal(HttpStatusCode status, string body, string key, bool block = true)
        {
            // The default element stays unused unless hasJson is true. TryGetProperty on a
            // non-object element would throw, which is why Str and the reset_at reads check
            // hasJson first.
            JsonElement root = default(JsonElement);
            bool hasJson = false;
            try
            {
                root = JsonDocument.Parse(body).RootElement;
                hasJson = root.ValueKind == JsonValueKind.Object;
            }
            catch (JsonException)
            {
                /* plain text */
            }
            string Str(string name)
            {
                return hasJson && root.TryGetProperty(name, out JsonElement e)
                       && e.ValueKind == JsonValueKind.String ? (e.GetString() ?? "") : "";
            }
            string message = Str("message");
            // Lower-cased once, so the Contains checks below match whatever case the server used.
            string m = message.ToLowerInvariant();
            int code = (int)status;
            DateTimeOffset now = _now();
            RalvalixException result;
            if (code == 403)
            {
                // A reinstate link or a "key on hold" message both mean on hold. The link, when
                // present, is shown without its scheme.
                if (Str("reinstate").Length > 0 || m.Contains("key on hold"))
                {
                    result = new RalvalixException(RalvalixErrorKind.KeyOnHold,
                        "Ralvalix key on hold: verify your site at "
                        + BareUrl(Str("reinstate"), "sub.ralvalix.io/verify") + " (or contact support)",
                        now.AddMinutes(15));
                }
                else if (m.Contains("invalid api key"))
                {
                    result = new RalvalixException(RalvalixErrorKind.InvalidKey,
                        "Invalid Ralvalix API key. Check it in the plugin settings.", now.AddMinutes(10));
                }
                else
                {
                    result = new RalvalixException(RalvalixErrorKind.Other,
                        "Ralvalix refused the request: " + (message.Length > 0 ? message : "403"),
                        now.AddMinutes(10));
                }
            }
            else if (code == 401)
            {
                if (m.Contains("download link"))
                {
                    // An expired link says nothing about the key: no block.
                    return new RalvalixException(RalvalixErrorKind.LinkExpired,
                        "That download link expired. Search again.");
                }
                result = new RalvalixException(RalvalixErrorKind.NoKey,
                    "Ralvalix needs an API key. Get a free one at sub.ralvalix.io/redeem and enter it "
                    + "in the plugin settings.", now.AddMinutes(10));
            }
            else if (code == 402)
            {
                result = new RalvalixException(RalvalixErrorKind.OutOfCredit,
                    "Ralvalix Pro balance used up. Top up at " + BareUrl(Str("topup"), "sub.ralvalix.io/topup"),
                    now.AddMinutes(30));
            }
            else if (code == 429)
            {
                if (m.IndexOf("daily request limit", StringComparison.Ordinal) < 0)
                {
                    // Not the daily limit: the request just bounced. Never block the key.
                    return new RalvalixException(RalvalixErrorKind.Other,
                        "Ralvalix is busy for this key: " + (message.Length > 0 ? message : "429")
                        + ". Try again in a moment.");
                }
                // Example: with details "Over ..." and reset_at 45 s ahead, the block ends at
                // reset_at; with reset_at 5 minutes ahead, or no reset_at, it lasts 60 s.
                if (Str("details").StartsWith("Over ", StringComparison.Ordinal))
                {
                    // A short per-minute window: wait 60 s, or until reset_at if it lies within two minutes.
                    DateTimeOffset until = now.AddSeconds(60);
                    if (hasJson && root.TryGetProperty("reset_at", out JsonElement ra)
                        && ra.ValueKind == JsonValueKind.Number && ra.TryGetInt64(out long resetAt))
                    {
                        DateTimeOffset resetTime = DateTimeOffset.FromUnixTimeSeconds(resetAt);
                        if (resetTime > now && resetTime < now.AddMinutes(2))
                        {
                            until = resetTime;
                        }
                    }
                    result = new RalvalixException(RalvalixErrorKind.RateLimited,
                        "Ralvalix: too many requests at once (" + Str("details") + ")", until);
                }
                else
                {
                    // Daily limit: block until reset_at when it is plausible, else for 30 minutes.
                    DateTimeOffset until = now.AddMinutes(30);
                    string shown = "midnight UTC";
                    if (hasJson && root.TryGetProperty("reset_at", out JsonElement resetEl)
                        && resetEl.ValueKind == JsonValueKind.Number && resetEl.TryGetInt64(out long resetAt))
                    {
                        DateTimeOffset resetTime = DateTimeOffset.FromUnixTimeSeconds(resetAt);
                        shown = resetTime.UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
                        if (resetTime > now && resetTime < now.AddHours(25))
                        {
                            until = resetTime;
                        }
                    }
                    result = new RalvalixException(RalvalixErrorKind.RateLimited,
                        "Ralvalix daily limit reached, resets at " + shown + ". Upgrade at "
                        + BareUrl(Str("upgrade"), "sub.ralvalix.io/#plans"), until);
                }
            }
            else if (code == 503)
            {
                result = new RalvalixException(RalvalixErrorKind.Unavailable,
                    "Ralvalix is briefly unavailable. Try again in a moment.", now.AddMinutes(1));
            }
            else
            {
                return null; // not a documented refusal code: the caller composes a plainer message
            }
            // All results reaching this point carry a retry time, so a stored block lapses then,
            // or sooner if the key changes.
            if (block)
            {
                Block(result, key);
            }
            return result;
        }

        /// <summary>Short calls use the client's own timeout; long calls get their own budget.</summary>
        async Task<HttpResponseMessage> SendAsync(HttpRequestMessage msg, CancellationToken ct,
            TimeSpan? longTimeout = null)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                if (longTimeout != null)
                {
                    cts.CancelAfter(longTimeout.Value);
                }
                try
                {
                    return await (longTimeout != null ? _longHttp : _http)
                        .SendAsync(msg, cts.Token).ConfigureAwait(false);
                }
                catch (HttpRequestException e)
                {
                    throw new RalvalixException(RalvalixErrorKind.Other, "Could not reach Ralvalix: " + Redact(e.Message));
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new RalvalixException(RalvalixErrorKind.Other,
                        "Ralvalix did not answer in time. Try again in a moment.");
                }
            }
        }

        public async Task<IReadOnlyList<RalvalixRow>> SearchAsync(RalvalixRequest req, CancellationToken ct)
        {
            // An empty or whitespace-only key is refused before any block check or request.
            string key = (_apiKey() ?? "").Trim();
            if (key.Length == 0)
            {
                throw new RalvalixException(RalvalixErrorKind.NoKey,
                    "Set your Ralvalix API key in the plugin settings (free at sub.ralvalix.io/redeem).");
            }
            // Checked before the URL is built, so a blocked key neither hashes the media file nor
            // sends a request.
            ThrowIfBlocked(key);
            Uri url = BuildSearchUri(req, key);

            using (var msg = new HttpRequestMessage(HttpMethod.Get, url))
            {
                msg.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
                msg.Headers.TryAddWithoutValidation("Accept", "application/json");
                using (HttpResponseMessage res = await SendAsync(msg, ct).ConfigureAwait(false))
                {
                    // Read before the status check because both the empty-result test and Refusal
                    // need the body.
                    string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!res.IsSuccessStatusCode)
                    {
                        // 404/400 "no subtitles found" is a normal empty result, not an error.
                        if ((res.StatusCode == HttpStatusCode.NotFound || res.StatusCode == HttpStatusCode.BadRequest)
                            && body.IndexOf("no subtitles found", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return new RalvalixRow[0];
                        }
                        // Search refusals use Refusal's default block. Other codes give a message
                        // with only the status number.
                        throw Refusal(res.StatusCode, body, key)
                              ?? new RalvalixException(RalvalixErrorKind.Other,
                                     "Ralvalix answered " + ((int)res.StatusCode).ToString()
                                     + " to the search.");
                    }
                    return RalvalixRow.ParseList(body);
                }
            }
        }

        /// <summary>Only the exact /c/ shape on THIS configured service is downloadable.</summary>
        public bool IsDownloadLink(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return false;
            }
            return uri.Scheme == _base.Scheme
                   && string.Equals(uri.Host, _base.Host, StringComparison.OrdinalIgnoreCase)
                   && uri.Port == _base.Port
                   && uri.AbsolutePath.StartsWith("/c/", StringComparison.Ordinal);
        }

        public bool IsTranslateLink(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
            {
                return false;
            }
            // AbsolutePath leaves out the query, so "/translate?..." matches while "/translate/x"
            // does not.
            return uri.Scheme == _base.Scheme
                   && string.Equals(uri.Host, _base.Host, StringComparison.OrdinalIgnoreCase)
                   && uri.Port == _base.Port
                   && uri.AbsolutePath == "/translate";
        }

        /// <summary>
        /// Returns "" for a body that is not JSON, not an object, or has no string "message".
        /// </summary>
        static string MessageOf(string body)
        {
            try
            {
                JsonElement r = JsonDocument.Parse(body).RootElement;
                return r.ValueKind == JsonValueKind.Object && r.TryGetProperty("message", out JsonElement m)
                       && m.ValueKind == JsonValueKind.String ? (m.GetString() ?? "") : "";
            }
            catch (JsonException)
            {
                return "";
            }
        }

        /// <summary>403 "Requested feature is a paid feature": a Pro option demanded more than the key buys.</summary>
        static bool IsPaidFeature(HttpStatusCode status, string body)
        {
            return status == HttpStatusCode.Forbidden
                   && MessageOf(body).IndexOf("paid feature", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Same trimming as SearchAsync, but an empty result is allowed here; callers that need a
        /// key go through PaidKey.
        /// </summary>
        string Key() => (_apiKey() ?? "").Trim();

        /// <summary>
        /// Not async: an undecodable id throws at the call, not inside the returned task. The
        /// decoded URL is checked again by DownloadUrlAsync.
        /// </summary>
        public Task<RalvalixDownload> DownloadAsync(string id, CancellationToken ct)
        {
            string url = RalvalixIds.Decode(id);
            if (url == null)
            {
                throw new RalvalixException(RalvalixErrorKind.BadLink, "Not a Ralvalix subtitle link.");
            }
            return DownloadUrlAsync(url, ct);
        }

        /// <summary>
        /// Downloads a /c/ or /translate link on the configured service with the configured key.
        /// A 403 paid-feature refusal is retried once without the Pro options, but only when the
        /// link carried some.
        /// </summary>
        public async Task<RalvalixDownload> DownloadUrlAsync(string url, CancellationToken ct)
        {
            if (!IsDownloadLink(url) && !IsTranslateLink(url))
            {
                throw new RalvalixException(RalvalixErrorKind.BadLink, "Not a Ralvalix subtitle link.");
            }
            string key = Key();
            ThrowIfBlocked(key);
            string note = null;
            // At most two passes: only attempt 0 may strip the Pro options and retry, so a second
            // paid-feature refusal goes on to Refusal.
            for (int attempt = 0; ; attempt++)
            {
                using (var msg = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    msg.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
                    // Translations and dual subtitles can take long, so they get a longer budget.
                    HttpResponseMessage res = await SendAsync(msg, ct,
                        IsTranslateLink(url) || RalvalixLinks.Param(url, "dual") != null
                            ? TimeSpan.FromMinutes(3) : (TimeSpan?)null).ConfigureAwait(false);
                    using (res)
                    {
                        if (!res.IsSuccessStatusCode)
                        {
                            string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // Without a Pro option in the link, a retry would repeat the same
                            // request, so the refusal is thrown instead.
                            if (attempt == 0 && IsPaidFeature(res.StatusCode, body) && RalvalixLinks.HasPro(url))
                            {
                                note = "Pro options (sdh, clean, dual) need a Pro key; downloaded without them.";
                                url = RalvalixLinks.WithoutPro(url);
                                continue;
                            }
                            // A translate refusal must not block the key.
                            throw Refusal(res.StatusCode, body, key, block: !IsTranslateLink(url))
                                  ?? new RalvalixException(RalvalixErrorKind.Other,
                                         "Ralvalix answered " + ((int)res.StatusCode).ToString() + " to the download.");
                        }
                        byte[] content = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        // The format named in the link (?to= / ?format=) gives the file format; srt otherwise.
                        string format = (RalvalixLinks.Param(url, "to") ?? RalvalixLinks.Param(url, "format")
                                         ?? "srt").ToLowerInvariant();
                        // A named format that is empty or longer than five characters, webvtt
                        // aside, falls back to srt.
                        if (format.Length == 0 || (format.Length > 5 && format != "webvtt"))
                        {
                            format = "srt";
                        }
                        return new RalvalixDownload
                        {
                            Content = content,
                            Format = format == "webvtt" ? "vtt" : format,
                            Note = note,
                        };
                    }
                }
            }
        }

        static HttpContent FileContent(string path)
        {
            // Streamed, with the exact length.
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            return new StreamContent(stream)
            {
                Headers =
                {
                    ContentType = new MediaTypeHeaderValue("application/octet-stream"),
                    ContentLength = new FileInfo(path).Length,
                },
            };
        }

        Uri Endpoint(string path, IEnumerable<KeyValuePair<string, string>> query)
        {
            // Parameters whose value is null or empty are dropped, so an unset language or
            // translate never reaches the server. As in BuildSearchUri, the leading slash in path
            // replaces any base path.
            string qs = string.Join("&", query.Where(p => !string.IsNullOrEmpty(p.Value)).Select(p =>
                Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            return new Uri(_base, path + "?" + qs);
        }

        static KeyValuePair<string, string> P(string k, string v) => new KeyValuePair<string, string>(k, v);

        /// <summary>
        /// Shared key gate for the upload calls: refuses an empty key and a blocked one before any
        /// file is opened.
        /// </summary>
        string PaidKey()
        {
            string key = Key();
            if (key.Length == 0)
            {
                throw new RalvalixException(RalvalixErrorKind.NoKey,
                    "Set your Ralvalix API key in the plugin settings.");
            }
            ThrowIfBlocked(key);
            return key;
        }

        /// <summary>403 paid-feature → the Pro offer; everything else via Refusal.</summary>
        RalvalixException ProRefusal(HttpStatusCode status, string body, string key, string what)
        {
            // Any 403 whose message mentions "paid" becomes ProOnly and is never stored as a
            // block.
            if (IsPaidFeature(status, body)
                || (status == HttpStatusCode.Forbidden
                    && MessageOf(body).IndexOf("paid", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return new RalvalixException(RalvalixErrorKind.ProOnly,
                    what + " needs a Pro key (sub.ralvalix.io/#plans).");
            }
            // On these endpoints only a 403 invalid-key refusal blocks the key; 402, 429 or 503
            // answers still get Refusal's wording but leave later calls free.
            bool invalid = status == HttpStatusCode.Forbidden
                           && MessageOf(body).IndexOf("invalid api key", StringComparison.OrdinalIgnoreCase) >= 0;
            RalvalixException r = Refusal(status, body, key, block: invalid);
            // Example for a 500 with message "busy": "AI timing fix failed (500 busy)."
            return r ?? new RalvalixException(RalvalixErrorKind.Other,
                what + " failed (" + ((int)status).ToString()
                + (MessageOf(body).Length > 0 ? " " + MessageOf(body) : "") + ").");
        }

        /// <summary>Pro /sync: uploads the audio and returns the link to the synchronized subtitle.</summary>
        public async Task<string> SyncAsync(string link, string audioFile, CancellationToken ct)
        {
            string key = PaidKey();
            using (var msg = new HttpRequestMessage(HttpMethod.Post,
                Endpoint("/sync", new[] { P("key", key), P("url", link) })))
            {
                msg.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
                msg.Content = FileContent(audioFile);
                // Ten-minute budget, because the upload and the sync both happen within this
                // single request.
                using (HttpResponseMessage res = await SendAsync(msg, ct,
                    longTimeout: TimeSpan.FromMinutes(10)).ConfigureAwait(false))
                {
                    string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!res.IsSuccessStatusCode)
                    {
                        throw ProRefusal(res.StatusCode, body, key, "Ralvalix Synced");
                    }
                    string synced = null;
                    try
                    {
                        JsonElement r = JsonDocument.Parse(body).RootElement;
                        if (r.ValueKind == JsonValueKind.Object
                            && r.TryGetProperty("url", out JsonElement u) && u.ValueKind == JsonValueKind.String)
                        {
                            synced = u.GetString();
                        }
                    }
                    catch (JsonException)
                    {
                        // no link found
                    }
                    // The returned link must pass IsDownloadLink for this service, so
                    // DownloadUrlAsync will accept it; any other link counts as no link.
                    if (synced == null || !IsDownloadLink(synced))
                    {
                        throw new RalvalixException(RalvalixErrorKind.Other, "Ralvalix Synced gave no download link.");
                    }
                    return synced;
                }
            }
        }

        /// <summary>
        /// Pro /fix: uploads the audio together with the selected subtitle link and returns the
        /// subtitle with fixed timing. `format` is the output format; anything but vtt or ass means srt.
        /// </summary>
        public Task<RalvalixDownload> FixAsync(string link, string audioFile, string format,
            string language, CancellationToken ct)
        {
            // The comparison is exact: "VTT" or "txt" both become "srt". The same format is sent
            // to the server and stamped on the result.
            string fmt = format == "vtt" || format == "ass" ? format : "srt";
            return JobAsync("/fix",
                new[] { P("url", link), P("format", fmt), P("language", language) },
                audioFile, fmt, "AI timing fix", ct, null, null);
        }

        /// <summary>
        /// Pro /transcribe: uploads an audio clip and returns an srt transcription. `wait` bounds
        /// how long this call waits for the job; `onJobId` fires as soon as a 202 job id is read.
        /// </summary>
        public Task<RalvalixDownload> TranscribeAsync(string audioFile, string language, string translate,
            CancellationToken ct, Action<string> onJobId = null, TimeSpan? wait = null)
        {
            // A null translate or language is dropped from the query by Endpoint.
            return JobAsync("/transcribe",
                new[] { P("language", language), P("translate", translate), P("format", "srt") },
                audioFile, "srt", "Ralvalix Transcribe", ct, onJobId, wait);
        }

        async Task<RalvalixDownload> JobAsync(string path, IEnumerable<KeyValuePair<string, string>> query,
            string audioFile, string format, string what, CancellationToken ct,
            Action<string> onJobId, TimeSpan? wait)
        {
            string key = PaidKey();
            // The deadline starts before the upload, so upload time counts against wait or
            // JobTimeout.
            DateTimeOffset deadline = _now() + (wait ?? JobTimeout);
            string jobId;
            using (var msg = new HttpRequestMessage(HttpMethod.Post,
                Endpoint(path, new[] { P("key", key) }.Concat(query))))
            {
                msg.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
                msg.Content = FileContent(audioFile);
                // Long budget: the upload may be large and the work may finish inside this request.
                using (HttpResponseMessage res = await SendAsync(msg, ct,
                    longTimeout: TimeSpan.FromMinutes(15)).ConfigureAwait(false))
                {
                    // Item1 set means the file came back with 200; otherwise Item2 holds a
                    // validated job id. Refusals throw from JobResult.
                    var first = await JobResult(res, key, format, what).ConfigureAwait(false);
                    if (first.Item1 != null)
                    {
                        return first.Item1; // 200: finished inside the upload request
                    }
                    jobId = first.Item2;
                }
            }
            // The job id is handed over before polling begins.
            onJobId?.Invoke(jobId);
            return await PollJobAsync(path, jobId, key, format, what, deadline, ct).ConfigureAwait(false);
        }

        /// <summary>Resume a known transcription job: bounded polls only.</summary>
        public Task<RalvalixDownload> ResumeTranscribeAsync(string jobId, CancellationToken ct,
            TimeSpan? wait = null)
        {
            // Same id pattern that JobResult requires, since the id becomes part of the poll path.
            if (!Regex.IsMatch(jobId ?? "", @"^[A-Za-z0-9_-]{1,100}$"))
            {
                throw new RalvalixException(RalvalixErrorKind.Other, "Bad job id.");
            }
            // Not async: a bad id, an empty key or a block throws at the call. The deadline counts
            // from this call.
            return PollJobAsync("/transcribe", jobId, PaidKey(), "srt", "Ralvalix Transcribe",
                _now() + (wait ?? JobTimeout), ct);
        }

        async Task<RalvalixDownload> PollJobAsync(string path, string pollId, string key, string format,
            string what, DateTimeOffset deadline, CancellationToken ct)
        {
            while (true)
            {
                // The deadline is checked before each delay, so one poll may land after it. With a
                // 20 s budget and 15 s delay, polls run at about 15 s and 30 s, and the next check
                // throws.
                if (_now() > deadline)
                {
                    // The exception carries the job id, which ResumeTranscribeAsync accepts to
                    // keep waiting.
                    throw new RalvalixJobPendingException(
                        what + " is still running; gave up waiting (job " + pollId + ").", pollId);
                }
                // Cancelling the token ends the wait at once with a cancellation exception.
                await Task.Delay(PollDelay, ct).ConfigureAwait(false);
                using (var msg = new HttpRequestMessage(HttpMethod.Get,
                    Endpoint(path + "/" + pollId, new[] { P("key", key) })))
                {
                    msg.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
                    HttpResponseMessage res;
                    try
                    {
                        res = await SendAsync(msg, ct, longTimeout: TimeSpan.FromMinutes(2))
                            .ConfigureAwait(false);
                    }
                    catch (RalvalixException) when (!ct.IsCancellationRequested)
                    {
                        continue; // transient: retry until the deadline
                    }
                    using (res)
                    {
                        if ((int)res.StatusCode == 429 || (int)res.StatusCode >= 500)
                        {
                            continue; // busy/transient also within the same wall-clock budget
                        }
                        // A 202 during polling returns (null, id), so the loop keeps polling the
                        // same id. A 202 without a valid id, or any refusal other than 429/5xx,
                        // throws.
                        var result = await JobResult(res, key, format, what).ConfigureAwait(false);
                        if (result.Item1 != null)
                        {
                            return result.Item1;
                        }
                    }
                }
            }
        }

        /// <summary>(result, null) = 200; (null, jobId) = 202; throws on refusal.</summary>
        async Task<(RalvalixDownload, string)> JobResult(HttpResponseMessage res, string key, string format, string what)
        {
            // Checked before IsSuccessStatusCode because 202 also counts as success there.
            if (res.StatusCode == HttpStatusCode.Accepted) // 202: {"id":"<job id>"}
            {
                string accepted = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                string id = null;
                try
                {
                    JsonElement r = JsonDocument.Parse(accepted).RootElement;
                    if (r.ValueKind == JsonValueKind.Object && r.TryGetProperty("id", out JsonElement i)
                        && i.ValueKind == JsonValueKind.String)
                    {
                        id = i.GetString();
                    }
                }
                catch (JsonException)
                {
                    // fall through
                }
                if (id == null || !Regex.IsMatch(id, @"^[A-Za-z0-9_-]{1,100}$"))
                {
                    throw new RalvalixException(RalvalixErrorKind.Other, what + " gave no job id.");
                }
                return (null, id);
            }
            if (!res.IsSuccessStatusCode)
            {
                HttpStatusCode status = res.StatusCode;
                string body = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw ProRefusal(status, body, key, what);
            }
            // An empty 200 body is an error, not an empty subtitle. The format comes from the
            // caller, not from the response.
            byte[] content = await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            if (content.Length == 0)
            {
                throw new RalvalixException(RalvalixErrorKind.Other, what + " gave an empty file.");
            }
            return (new RalvalixDownload { Content = content, Format = format }, null);
        }
    }
}
