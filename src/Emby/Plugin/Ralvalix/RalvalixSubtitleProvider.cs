/*
 * Connects Emby's subtitle search and download to RalvalixService. Search turns Emby's request
 * into a RalvalixRequest through BuildRequest and maps each service result to a
 * RemoteSubtitleInfo. Emby later passes that result's Id back to GetSubtitles, which downloads it.
 * The HTTP clients are static, so every service built by CreateService shares them, including the
 * one TranscribeTask builds. Settings reach the service through delegates that read the live
 * configuration on each call, so a changed key or option applies without rebuilding anything.
 * Ralvalix failures are logged; search then returns no results, while download rethrows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Providers;
using Ralvalix.Plugins.Core;

namespace Emby.Plugin.Ralvalix
{
    /// <summary>
    /// searches and downloads Ralvalix subtitles for Emby. Search returns a compact
    /// id; Emby hands that id back to GetSubtitles, which fetches it.
    /// </summary>
    public class RalvalixSubtitleProvider : ISubtitleProvider
    {
        /// <summary>
        /// Static so every service from CreateService reuses one connection pool; the 30 second
        /// limit applies to each request made through it.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // Uploads and the fixer outlast every quick fetch, so they get their own client,
        // bounded by a generous per call timeout instead of the 30 second one above.
        private static readonly HttpClient LongHttp = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly RalvalixService _service;
        private readonly ILogger _logger;
        /// <summary>
        /// Called on every search rather than read once, so toggling the setting takes effect on
        /// the next query.
        /// </summary>
        private readonly Func<bool> _sendHints;

        /// <summary>
        /// Plugin.Instance can be null before the plugin is loaded, in which case file hints
        /// default to on.
        /// </summary>
        public RalvalixSubtitleProvider(ILogManager logManager)
            : this(CreateService(), logManager.GetLogger("RalvalixSubs"),
                () => Plugin.Instance?.Configuration.SendFileHints ?? true)
        {
        }

        // Injectable for tests, the client is what talks to the network.
        internal RalvalixSubtitleProvider(RalvalixService service, ILogger logger,
            Func<bool> sendHints)
        {
            _service = service;
            _logger = logger;
            _sendHints = sendHints;
        }

        /// <summary>
        /// Every argument is a shared client or a delegate, so the services built for the provider
        /// and for TranscribeTask read the same live key and options. With no plugin instance the
        /// key is null and the options fall back to RalvalixOptions.None.
        /// </summary>
        internal static RalvalixService CreateService() =>
            new RalvalixService(
                new RalvalixClient(Http, () => Plugin.Instance?.Configuration.ApiKey,
                    Plugin.UserAgent, RalvalixClient.BaseFromEnvironment(),
                    null, LongHttp),
                () => Plugin.Instance?.Configuration.ToOptions() ?? RalvalixOptions.None,
                (path, track, ct) => RalvalixAudio.ExtractAsync(FfmpegPath(), path, ct, track),
                (path, ct) => RalvalixAudio.ProbeAudioLanguagesAsync(FfmpegPath(), path, ct));

        /// <summary>
        /// ffmpeg Emby runs with.
        /// RALVALIX_FFMPEG wins, then the binaries in the application's base directory or
        /// its sibling bin folder, then the container's /opt/emby-server/bin,
        /// then whatever the PATH offers.
        /// </summary>
        internal static string FfmpegPath()
        {
            // A variable pointing at a file that does not exist is ignored, and the lookup falls
            // through to the candidates.
            var env = Environment.GetEnvironmentVariable("RALVALIX_FFMPEG");
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(env))
            {
                return env;
            }
            var here = AppContext.BaseDirectory;
            // Tried in order, Windows name first; the first existing file is returned through
            // GetFullPath, which resolves the ".." segments.
            foreach (var candidate in new[]
            {
                Path.Combine(here, "ffmpeg.exe"),
                Path.Combine(here, "ffmpeg"),
                Path.Combine(here, "..", "bin", "emby-ffmpeg"),
                Path.Combine(here, "..", "bin", "ffmpeg"),
                "/opt/emby-server/bin/emby-ffmpeg",
                "/opt/emby-server/bin/ffmpeg"
            })
            {
                if (File.Exists(candidate))
                {
                    return Path.GetFullPath(candidate);
                }
            }
            // Bare name, left for the process launcher to resolve through PATH when no candidate
            // exists.
            return "ffmpeg";
        }

        public string Name => "Ralvalix Subs";

        public IEnumerable<VideoContentType> SupportedMediaTypes =>
            new[] { VideoContentType.Episode, VideoContentType.Movie };

        public async Task<IEnumerable<RemoteSubtitleInfo>> Search(
            SubtitleSearchRequest request, CancellationToken cancellationToken)
        {
            var query = BuildRequest(request);
            // An item with no usable id is answered with an empty list and no network call.
            if (query == null)
            {
                return Array.Empty<RemoteSubtitleInfo>();
            }
            try
            {
                var results = await _service.SearchAsync(query, cancellationToken).ConfigureAwait(false);
                // ToList runs the mapping here, so Emby receives a finished list. Both language
                // fields carry the three-letter code, and Author adds the source in brackets when
                // one is set, e.g. source "abc" gives "Ralvalix (abc)".
                return results.Select(r => new RemoteSubtitleInfo
                {
                    Id = r.Id,
                    ProviderName = Name,
                    Name = r.Name,
                    Format = r.Format,
                    ThreeLetterISOLanguageName = r.ThreeLetter,
                    Language = r.ThreeLetter,
                    Author = r.Source.Length > 0 ? "Ralvalix (" + r.Source + ")" : "Ralvalix",
                    DownloadCount = r.DownloadCount,
                    // only a true confirmation counts, never a guess
                    IsHashMatch = r.HashMatch ? (bool?)true : null,
                    IsHearingImpaired = r.HearingImpaired,
                    CommunityRating = r.Rating.HasValue ? (float?)r.Rating.Value : null
                }).ToList();
            }
            catch (RalvalixException e)
            {
                // Only RalvalixException is caught; it is logged as a warning and the search ends
                // with no results instead of throwing into Emby.
                _logger.Warn("Ralvalix search skipped: {0}", e.Message);
                return Array.Empty<RemoteSubtitleInfo>();
            }
        }

        public async Task<SubtitleResponse> GetSubtitles(string id, CancellationToken cancellationToken)
        {
            try
            {
                var file = await _service.DownloadAsync(id, cancellationToken).ConfigureAwait(false);
                // A note is only logged; the file is still returned.
                if (file.Note != null)
                {
                    _logger.Warn("Ralvalix: {0}", file.Note);
                }
                // A missing language becomes "und", and the content bytes are wrapped in a
                // MemoryStream for Emby to read.
                return new SubtitleResponse
                {
                    Language = file.Language ?? "und",
                    IsHearingImpaired = file.HearingImpaired,
                    Format = file.Format,
                    Stream = new MemoryStream(file.Content)
                };
            }
            catch (RalvalixException e)
            {
                _logger.Warn("Ralvalix download failed: {0}", e.Message);
                // Unlike search, a failed download is rethrown, with the Ralvalix error kept as
                // InnerException, so Emby sees the download fail.
                throw new InvalidOperationException(e.Message, e);
            }
        }

        /// <summary>
        /// Key match ignores case, so "IMDB" matches "Imdb". A missing key gives the default pair
        /// whose Value is null, blank values give null and others are trimmed, e.g. {"IMDB": " x1
        /// "} with key "Imdb" gives "x1".
        /// </summary>
        private static string Id(IDictionary<string, string> ids, string key)
        {
            if (ids == null)
            {
                return null;
            }
            var match = ids.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
            return string.IsNullOrWhiteSpace(match.Value) ? null : match.Value.Trim();
        }

        private RalvalixRequest BuildRequest(SubtitleSearchRequest request)
        {
            // Emby's Language is the three-letter code; the two-letter code is taken from
            // LanguageInfo when it is present.
            var query = new RalvalixRequest
            {
                TwoLetter = request.LanguageInfo?.TwoLetterISOLanguageName,
                ThreeLetter = request.Language,
                MediaPath = request.MediaPath,
                SendFileHints = _sendHints(),
                PerfectOnly = request.IsPerfectMatch
            };
            // Episodes are searched by the series' ids plus season (ParentIndexNumber) and episode
            // (IndexNumber), not by the episode's own ids.
            if (request.ContentType == VideoContentType.Episode)
            {
                query.IsEpisode = true;
                query.ImdbId = Id(request.SeriesProviderIds, "Imdb");
                query.TmdbId = Id(request.SeriesProviderIds, "Tmdb");
                query.Season = request.ParentIndexNumber;
                query.Episode = request.IndexNumber;
                query.AnimeId = RalvalixRequest.AnimeFrom(request.SeriesProviderIds);
            }
            else
            {
                query.ImdbId = Id(request.ProviderIds, "Imdb");
                query.TmdbId = Id(request.ProviderIds, "Tmdb");
                query.AnimeId = RalvalixRequest.AnimeFrom(request.ProviderIds);
            }
            // Without an IMDb, TMDB or anime id the query is dropped, and Search returns empty.
            if (!query.HasId)
            {
                _logger.Debug("Ralvalix: no IMDb, TMDB or anime id for {0}, nothing to search", request.Name);
                return null;
            }
            return query;
        }
    }
}
