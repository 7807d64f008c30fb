/*
 * Finds movies and episodes that lack a subtitle in each configured language and passes them to
 * RalvalixService.RunTranscribeAsync for AI generation. Execute returns at once when the settings
 * are missing or transcription is off. Otherwise it queries the library once per two-letter
 * language and merges the hits by file path, so a video missing several languages becomes one
 * candidate. A ledger file in the plugin data folder filters out paths already handled, except
 * those marked pending, and the remaining list is capped. The per-candidate callback reports
 * progress and refreshes the item's metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Tasks;
using Ralvalix.Plugins.Core;

namespace Emby.Plugin.Ralvalix
{
    /// <summary>
    /// The Emby twin of the sibling scheduled task: generate subtitles with Ralvalix AI for
    /// media that has no subtitle in the configured languages, sidecar name.lang.ralvalix-ai.srt,
    /// beside the video where Emby then picks it up. Off until switched on in settings.
    /// </summary>
    public class TranscribeTask : IScheduledTask
    {
        private readonly ILibraryManager _library;
        private readonly ILogger _logger;
        private readonly RalvalixService _service;

        public TranscribeTask(ILibraryManager library, ILogManager logManager)
        {
            _library = library;
            _logger = logManager.GetLogger("RalvalixSubs");
            // Uses the provider's factory, so the same key, options and ffmpeg lookup apply here.
            _service = RalvalixSubtitleProvider.CreateService();
        }

        public string Name => "Ralvalix: generate missing subtitles with AI";
        public string Key => "RalvalixTranscribe";
        public string Description =>
            "Ralvalix Transcribe (Pro key) writes name.lang.ralvalix-ai.srt next to videos that have "
            + "no subtitle in the languages set in the Ralvalix Subs settings. 1,100 requests per "
            + "started minute of audio. Does nothing until switched on there.";
        public string Category => "Ralvalix Subs";

        /// <summary>Daily, and switched off until someone turns it on.</summary>
        public IEnumerable<TaskTriggerInfo> GetDefaultTriggers() =>
            new[]
            {
                new TaskTriggerInfo
                {
                    // Only a daily interval trigger; whether anything is generated is decided by
                    // TranscribeEnabled inside Execute.
                    Type = "IntervalTrigger",
                    IntervalTicks = TimeSpan.FromHours(24).Ticks
                }
            };

        public async Task Execute(CancellationToken cancellationToken, IProgress<double> progress)
        {
            var config = Plugin.Instance?.Configuration;
            if (config == null || !config.TranscribeEnabled)
            {
                _logger.Info("Ralvalix: generating subtitles is off in the plugin settings");
                return;
            }

            // Splits on commas, semicolons or spaces and keeps only two-letter codes, e.g. "en,
            // fi;eng" gives en and fi and drops eng.
            var wanted = (config.TranscribeLanguages ?? "")
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim().ToLowerInvariant())
                .Where(l => l.Length == 2)
                .ToList();

            // Library names are compared ignoring case; an empty set means no library filter.
            var libraries = new HashSet<string>(
                (config.TranscribeLibraries ?? "").Split(new[] { ',' })
                .Select(s => s.Trim())
                .Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);

            // Clamps the per-run limit to 1..500, e.g. 0 becomes 1 and 900 becomes 500.
            var cap = Math.Max(1, Math.Min(500, config.TranscribeMaxItems));
            // Keyed by path, so the same file found by several language queries becomes one entry.
            var byPath = new Dictionary<string, KeyValuePair<BaseItem, RalvalixTranscribeCandidate>>(StringComparer.Ordinal);
            foreach (var lang in wanted)
            {
                // The library is queried with the three-letter code, while lang stays two-letter
                // for sidecar names and the candidate's language list.
                var items = _library.GetItemList(new InternalItemsQuery
                {
                    IncludeItemTypes = new[] { "Movie", "Episode" },
                    IsVirtualItem = false,
                    Recursive = true,
                    HasNoSubtitleTrackWithLanguages = new[] { RalvalixLanguages.ToThree(lang) }
                });
                foreach (var item in items)
                {
                    // Skips items with no path, and items whose sidecar for this language already
                    // exists.
                    if (string.IsNullOrEmpty(item.Path)
                        || File.Exists(RalvalixService.SidecarPath(item.Path, lang)))
                    {
                        continue;
                    }
                    KeyValuePair<BaseItem, RalvalixTranscribeCandidate> entry;
                    // The file-existence and library checks run only while the path is not yet in
                    // byPath; later languages for a stored path are simply appended.
                    if (!byPath.TryGetValue(item.Path, out entry))
                    {
                        if (!File.Exists(item.Path))
                        {
                            continue;
                        }
                        if (libraries.Count > 0
                            && !_library.GetCollectionFolders(item).Any(f => libraries.Contains(f.Name)))
                        {
                            continue;
                        }
                        entry = new KeyValuePair<BaseItem, RalvalixTranscribeCandidate>(
                            item, new RalvalixTranscribeCandidate { Path = item.Path, Name = item.Name });
                        byPath[item.Path] = entry;
                    }
                    entry.Value.Languages.Add(lang);
                }
            }

            // Plugin.Instance is non-null here, because config came from it and was checked above.
            var ledger = new RalvalixTranscribeLedger(
                Path.Combine(Plugin.Instance.DataFolderPath, "transcribe-ledger.txt"));
            var work = byPath.Values
                .Where(e =>
                {
                    // A null state means the path has never been recorded, and states beginning
                    // with "pending:" are retried; any other state is skipped. Filtering happens
                    // before Take, so skipped paths do not count against the cap.
                    var state = ledger.Get(e.Value.Path);
                    return state == null || state.StartsWith("pending:", StringComparison.Ordinal);
                })
                .Take(cap)
                .ToList();

            foreach (var entry in work)
            {
                // Only the capped work list is probed; the language comes from the item's first
                // audio stream, if there is one.
                entry.Value.AudioLanguage = RalvalixLanguages.ToApi(null, entry.Key.GetMediaStreams()
                    .FirstOrDefault(s => s.Type == MediaStreamType.Audio)?.Language);
            }

            // Incremented in the callback, giving progress of 100 × done / count, e.g. 2 of 5 done
            // reports 40; Math.Max keeps an empty list from dividing by zero.
            var done = 0;
            await _service.RunTranscribeAsync(
                work.Select(e => e.Value),
                cap,
                ledger,
                async (candidate, file, ct) =>
                {
                    // The BaseItem is found again through the candidate's path in byPath.
                    progress.Report(100.0 * ++done / Math.Max(1, work.Count));
                    // The new sidecar reaches Emby's database through a metadata refresh.
                    await byPath[candidate.Path].Key.RefreshMetadata(ct).ConfigureAwait(false);
                },
                m => _logger.Info("{0}", m),
                cancellationToken).ConfigureAwait(false);
        }
    }
}
