using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ralvalix.Plugins.Core
{
    // Search, sync and AI transcribe for one player. The host hands over its options, a way to extract
    // audio with ffmpeg, and an optional audio probe that only feeds the fix-sync rows.
    /// <summary>
    /// Searches, downloads and transcribes subtitles on behalf of a media server.
    /// </summary>
    public sealed class RalvalixService
    {
        private readonly RalvalixClient _client;
        private readonly Func<RalvalixOptions> _options;
        private readonly Func<string, int, CancellationToken, Task<string>> _extractAudio;
        private readonly Func<string, CancellationToken, Task<IReadOnlyList<string>>> _probeAudio;

        public RalvalixService(RalvalixClient client, Func<RalvalixOptions> options = null,
                            Func<string, int, CancellationToken, Task<string>> extractAudio = null,
                            Func<string, CancellationToken, Task<IReadOnlyList<string>>> probeAudio = null)
        {
            _client = client;
            // Every dependency gets a default, so the service works without options, ffmpeg or a
            // probe; only the audio features fail, or offer nothing.
            _options = options ?? (() => RalvalixOptions.None);
            _extractAudio = extractAudio ?? ((_, __, ___) => throw new RalvalixException(
                RalvalixErrorKind.Other, "No ffmpeg on this server.", null));
            // With no probe, the fix-sync step finds no matching track and offers no timing-fix
            // row.
            _probeAudio = probeAudio ?? ((_, __) => Task.FromResult<IReadOnlyList<string>>(new string[0]));
        }

        public RalvalixClient Client => _client;

        /// <summary>
        /// How many of the best rows get an extra dual-language or synced-to-file copy.
        /// </summary>
        public const int ExtraRows = 3;

        /// <summary>How long a transcribe job is waited for before it is left pending for a later run.</summary>
        public TimeSpan TranscribeWait { get; set; } = TimeSpan.FromMinutes(55);

        /// <summary>Search one title. Empty when there is nothing to search with.</summary>
        public async Task<IReadOnlyList<RalvalixResult>> SearchAsync(RalvalixRequest req, CancellationToken ct)
        {
            if (!req.HasId)
                return new RalvalixResult[0];
            // An episode needs its number, and its season too when it is looked up by IMDb or TMDb id.
            if (req.IsEpisode && (req.Episode == null || (!(string.IsNullOrEmpty(req.ImdbId)
                && string.IsNullOrEmpty(req.TmdbId)) && req.Season == null)))
                return new RalvalixResult[0];

            var opts = _options();
            var rows = await _client.SearchAsync(req, ct).ConfigureAwait(false);
            var dl = opts.DownloadParams();
            // Direct downloads only, and text formats only: a picker row the player can't show is worse
            // than a missing one.
            var results = new List<RalvalixResult>();
            foreach (var r in rows)
            {
                // AI rows are dropped here but are still reached later through the full row list
                // for the translation offer.
                if (r.Ai || !_client.IsDownloadLink(r.Url))
                    continue;
                // A row without a format is taken as srt.
                string fmtIn = (r.Format ?? "srt").ToLowerInvariant();
                if (!TextFormats.Contains(fmtIn))
                    continue;
                string rowLanguage = (r.Language ?? "").Trim();
                if (rowLanguage.Length == 0)
                    continue;

                // Text formats outside this set, which here leaves only "sub", are downloaded with
                // to=srt so the player gets srt.
                bool natural = fmtIn == "srt" || fmtIn == "ass" || fmtIn == "ssa"
                    || fmtIn == "vtt" || fmtIn == "webvtt";
                var dlParams = natural ? (IEnumerable<KeyValuePair<string, string>>)dl
                             : dl.Concat(new[] { new KeyValuePair<string, string>("to", "srt") });
                bool sdh = r.HearingImpaired && !opts.StripSdh;
                string threeOut = RalvalixLanguages.ToThree(rowLanguage);
                var id = new RalvalixRowId
                {
                    Url = RalvalixLinks.With(r.Url, dlParams),
                    Language = threeOut,
                    HearingImpaired = sdh,
                };
                results.Add(new RalvalixResult
                {
                    Id = RalvalixIds.Encode(id),
                    Ref = id,
                    Name = r.Release ?? r.FileName ?? r.Display ?? rowLanguage,
                    Format = !natural ? "srt" : fmtIn == "webvtt" ? "vtt" : fmtIn,
                    TwoLetter = rowLanguage.Length == 2 ? rowLanguage.ToLowerInvariant() : "",
                    ThreeLetter = threeOut,
                    Language = r.Display ?? rowLanguage,
                    HearingImpaired = sdh,
                    DownloadCount = r.DownloadCount,
                    Score = r.Score,
                    HashMatch = r.Reasons.Any(x => x.StartsWith("hash", StringComparison.OrdinalIgnoreCase)),
                    Source = r.Source ?? "",
                });
            }

            // Order by score, keeping the server's order where scores are equal or missing.
            var sorted = results.Select((r, i) => new { r, i })
                .OrderByDescending(x => x.r.Score ?? double.NegativeInfinity).ThenBy(x => x.i)
                .Select(x => x.r).ToList();
            // A perfect-only search gets hash matches alone, with no dual, synced, fix or AI rows.
            if (req.PerfectOnly)
                return sorted.Where(r => r.HashMatch).ToList();

            // The extra rows go after the regular ones, each named so the player list says what the
            // row is: a dual-language subtitle, a sync to your file, or a timing fix.
            var extra = new List<RalvalixResult>();
            string dual = opts.Dual;
            if (dual != null)
            {
                // The best rows not already in the second language get a copy that adds it.
                foreach (var r in sorted.Where(r => Family(r.TwoLetter, r.ThreeLetter) != dual).Take(ExtraRows))
                    extra.Add(Copy(r, RalvalixRowKind.Dual,
                        r.Ref.With(x => x.Url = RalvalixLinks.With(x.Url, new[] { new KeyValuePair<string, string>("dual", dual) })),
                        $"[+ {dual.ToUpperInvariant()}] " + r.Name, r.Format));
            }

            // Synced and fix-sync rows need the video's audio, so they are offered only to searches
            // that are not known to be automated and only when the video's path is known.
            bool person = req.IsAutomated == false;
            // A null IsAutomated still passes here, while the AI offer below needs false or a
            // non-empty result.
            if (req.IsAutomated != true
                && (opts.OfferSynced || opts.OfferFix) && !string.IsNullOrWhiteSpace(req.MediaPath))
            {
                // Only a key goes into the row id; the path stays in a registry in this process,
                // so after a restart the key resolves to nothing and the download falls back.
                string mediaKey = RalvalixMediaPaths.Register(req.MediaPath);
                if (opts.OfferSynced)
                    foreach (var r in sorted.Take(ExtraRows))
                        extra.Add(Copy(r, RalvalixRowKind.Synced,
                            r.Ref.With(x => { x.Mode = RalvalixIdMode.Sync; x.MediaKey = mediaKey; }),
                            r.Name + " (Synced to your file)", r.Format));
                if (opts.OfferFix)
                {
                    // Fixing a subtitle's timing needs an audio track spoken in the subtitle's language:
                    // the first row whose language has such a track gets a timing fix row.
                    var languages = req.AudioLanguages
                        ?? await _probeAudio(req.MediaPath, ct).ConfigureAwait(false);
                    foreach (var r in sorted)
                    {
                        string lang = Family(r.TwoLetter, r.ThreeLetter);
                        // The index is the position within the audio-language list, which is later
                        // passed to audio extraction as the track to read.
                        int idx = languages.ToList().FindIndex(t => t != null && t == lang);
                        if (idx < 0)
                            continue;
                        extra.Add(Copy(r, RalvalixRowKind.Fix,
                            r.Ref.With(x =>
                            {
                                x.Mode = RalvalixIdMode.Fix;
                                x.MediaKey = mediaKey;
                                x.AudioIndex = idx;
                                x.AudioLanguage = lang;
                            }),
                            r.Name + " (AI timing fix)", r.Format == "vtt" || r.Format == "ass" ? r.Format : "srt"));
                        // At most one timing-fix row is offered per search.
                        break;
                    }
                }
            }

            // An AI translation is offered to a person searching, or to a search of unknown origin
            // that already found other rows.
            if (opts.AiTranslate && (person || (req.IsAutomated == null && sorted.Count > 0)))
            {
                var ai = PickAiRow(rows, RalvalixLanguages.ToApi(req.TwoLetter, req.ThreeLetter));
                if (ai != null)
                {
                    // When the request language has no API code, the AI row's own language is
                    // used, cut to its base, so "pt-br" becomes "pt".
                    string twoAi = RalvalixLanguages.ToApi(req.TwoLetter, req.ThreeLetter)
                        ?? (ai.Language ?? "").Split('-')[0];
                    string threeAi = RalvalixLanguages.ToThree(twoAi);
                    var id = new RalvalixRowId { Url = ai.Url, Language = threeAi };
                    extra.Add(new RalvalixResult
                    {
                        Id = RalvalixIds.Encode(id),
                        Ref = id,
                        Name = (ai.Display ?? ai.Language) + " (AI translation)",
                        Format = "srt",
                        TwoLetter = (req.TwoLetter ?? "").ToLowerInvariant(),
                        ThreeLetter = threeAi,
                        Language = ai.Display ?? ai.Language ?? "",
                        Source = "ai",
                        Kind = RalvalixRowKind.Ai,
                    });
                }
            }

            // Extra rows are appended after all regular rows, so they never outrank a real match.
            sorted.AddRange(extra);
            return sorted;
        }

        /// <summary>A row's language as the API code, falling back to its three letter code.</summary>
        private static string Family(string two, string three)
            => two.Length == 2 ? two : RalvalixLanguages.ToApi(null, three) ?? three;

        private static RalvalixResult Copy(RalvalixResult r, RalvalixRowKind kind, RalvalixRowId id, string name, string format)
            => new RalvalixResult
            {
                Id = RalvalixIds.Encode(id),
                Ref = id,
                Name = name,
                Format = format,
                TwoLetter = r.TwoLetter,
                ThreeLetter = r.ThreeLetter,
                Language = r.Language,
                HearingImpaired = r.HearingImpaired,
                DownloadCount = r.DownloadCount,
                Score = r.Score,
                Source = r.Source,
                Kind = kind,
            };

        /// <summary>
        /// The best AI translated row for a language. Some codes stand for regional variants and are
        /// looked for under those names, in order; otherwise any row of the same base language is taken.
        /// </summary>
        private RalvalixRow PickAiRow(IEnumerable<RalvalixRow> rows, string lang)
        {
            if (lang == null)
                return null;
            var ai = rows.Where(r => r.Ai && _client.IsTranslateLink(r.Url)
                    && !string.IsNullOrEmpty(r.Language))
                .ToList();
            // A regional code is tried under its variant names in order; "ze" tries "zh-cn" and
            // then "zh".
            string[] asked = AiTargets.TryGetValue(lang, out var t) ? t : new[] { lang };
            foreach (var code in asked)
            {
                var row = ai.FirstOrDefault(r =>
                    string.Equals(r.Language, code, StringComparison.OrdinalIgnoreCase));
                if (row != null)
                    return row;
            }
            // No exact match: any row of the same base language will do.
            string family = asked[0].Split('-')[0];
            // Falling back to base language, "pb" can pick any "pt" row once "pt-br" is missing.
            return ai.FirstOrDefault(r =>
                r.Language.Split('-')[0].Equals(family, StringComparison.OrdinalIgnoreCase));
        }

        private static readonly string[] TextFormats = { "srt", "vtt", "webvtt", "ass", "ssa", "sub" };
        private static readonly Dictionary<string, string[]> AiTargets =
            new Dictionary<string, string[]>
            {
                { "pb", new[] { "pt-br" } },
                { "zt", new[] { "zh-tw" } },
                { "ze", new[] { "zh-cn", "zh" } },
            };

        /// <summary>Turn a picked row id into subtitle bytes.</summary>
        public async Task<RalvalixDownload> DownloadAsync(string id, CancellationToken ct)
        {
            var d = RalvalixIds.DecodeFull(id);
            if (d == null)
                throw new RalvalixException(RalvalixErrorKind.BadLink, "Not a Ralvalix subtitle link.", null);
            var dl = await FetchAsync(d, ct).ConfigureAwait(false);
            // The id's language wins; the link's language or lang parameter is read only when the
            // id has none.
            dl.Language = d.Language ?? LanguageFromLink(d.Url);
            dl.HearingImpaired = d.HearingImpaired;
            return dl;
        }

        /// <summary>
        /// The language named in a row's link, for a row whose id does not carry one.
        /// </summary>
        private static string LanguageFromLink(string url)
        {
            string l = RalvalixLinks.Param(url, "language") ?? RalvalixLinks.Param(url, "lang");
            return string.IsNullOrEmpty(l) ? null : RalvalixLanguages.ToThree(l);
        }

        private async Task<RalvalixDownload> FetchAsync(RalvalixRowId d, CancellationToken ct)
        {
            // Plain rows bypass the fallback below, so their failures go straight to the caller.
            if (d.Mode == RalvalixIdMode.None)
                return await _client.DownloadUrlAsync(d.Url, ct).ConfigureAwait(false);

            // Only the service's own download links are synced or fixed.
            if (!_client.IsDownloadLink(d.Url))
                throw new RalvalixException(RalvalixErrorKind.BadLink, "Not a Ralvalix subtitle link.", null);

            string what = d.Mode == RalvalixIdMode.Sync ? "Ralvalix Synced" : "AI timing fix";
            string audio = null;
            try
            {
                var file = RalvalixMediaPaths.Resolve(d.MediaKey)
                    ?? throw new RalvalixException(RalvalixErrorKind.Other,
                        "the video for this row is not known any more (server restarted?). Search again.", null);
                if (d.Mode == RalvalixIdMode.Fix && d.AudioLanguage == null)
                    throw new RalvalixException(RalvalixErrorKind.Other,
                        "this row does not say which audio track speaks the subtitle's language. Search again.", null);

                // Sync always uses the first audio track; only fix picks the track matching the
                // subtitle's language.
                audio = await _extractAudio(file, d.Mode == RalvalixIdMode.Fix ? d.AudioIndex : 0, ct)
                    .ConfigureAwait(false);
                if (d.Mode == RalvalixIdMode.Sync)
                {
                    var linked = await _client.SyncAsync(d.Url, audio, ct).ConfigureAwait(false);
                    return await _client.DownloadUrlAsync(linked, ct).ConfigureAwait(false);
                }

                string fmt = (RalvalixLinks.Param(d.Url, "format") ?? "srt").ToLowerInvariant();
                return await _client.FixAsync(d.Url, audio, fmt, d.AudioLanguage, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when ((!(ex is OperationCanceledException) || !ct.IsCancellationRequested)
                && (ex is RalvalixException || ex is IOException || ex is UnauthorizedAccessException
                    || ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException
                    || ex is OperationCanceledException))
            {
                // Unsynced is a subtitle with the wrong timing; no subtitle at all is just a missed one.
                var fallback = await _client.DownloadUrlAsync(d.Url, ct).ConfigureAwait(false);
                fallback.Note = what + " failed, so the unsynced subtitle was used: " + ex.Message
                    + (fallback.Note != null ? " " + fallback.Note : "");
                return fallback;
            }
            finally
            {
                // Runs on success, fallback and failure alike, and is given null when extraction
                // never finished.
                RalvalixAudio.TryDelete(audio);
            }
        }

        /// <summary>
        /// Where an AI transcribed subtitle lands: next to the video, named for the video and its
        /// language, with the ".ralvalix-ai.srt" ending.
        /// </summary>
        public static string SidecarPath(string mediaPath, string language)
        {
            var dir = Path.GetDirectoryName(mediaPath) ?? "";
            return Path.Combine(dir, Path.GetFileNameWithoutExtension(mediaPath) + "." + language + ".ralvalix-ai.srt");
        }

        /// <summary>
        /// The language a missing subtitle is transcribed in: the film's own audio language when that one
        /// is missing, the first missing language otherwise.
        /// </summary>
        public static string PickLanguage(IList<string> missing, string audioLanguage)
            => audioLanguage == null || !missing.Contains(audioLanguage) ? missing[0] : audioLanguage;
        /// <summary>
        /// Returns null when a sidecar already exists, and the target path otherwise.
        /// </summary>
        public async Task<string> TranscribeToSidecarAsync(string mediaPath, string language,
            string audioLanguage, CancellationToken ct)
        {
            string target = SidecarPath(mediaPath, language);
            // A sidecar that is already there is kept.
            if (File.Exists(target))
                return null;

            string audio = await _extractAudio(mediaPath, 0, ct).ConfigureAwait(false);
            try
            {
                // In the film's own language no translation is asked for.
                bool source = audioLanguage != null && audioLanguage == language;
                var dl = await _client.TranscribeAsync(audio, audioLanguage, source ? null : language, ct)
                    .ConfigureAwait(false);
                return WriteSidecar(target, dl.Content);
            }
            finally
            {
                RalvalixAudio.TryDelete(audio);
            }
        }

        /// <summary>
        /// Writes the subtitle over the sidecar and returns its path. It goes through a part file and an
        /// explicit delete, because File.Move will not replace an existing target, and a reader must
        /// never see half a subtitle.
        /// </summary>
        private static string WriteSidecar(string target, byte[] content)
        {
            string part = target + ".part";
            File.WriteAllBytes(part, content);
            if (File.Exists(target))
                File.Delete(target);
            File.Move(part, target);
            return target;
        }

        /// <summary>Whether the place can hold a file, probed only when a job is about to start.</summary>
        private static bool CanWrite(string target)
        {
            string part = target + ".part";
            try
            {
                // The probe uses the same part-file name that WriteSidecar writes to, so a
                // leftover part file gets overwritten.
                File.WriteAllBytes(part, new byte[0]);
                File.Delete(part);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Whether the error says the server has no usable ffmpeg.</summary>
        private static bool NoFfmpeg(RalvalixException e)
            => e.Message.StartsWith("No ffmpeg", StringComparison.Ordinal)
            || e.Message.StartsWith("Could not start ffmpeg", StringComparison.Ordinal);

        /// <summary>
        /// Transcribes films that miss subtitles, up to a number of jobs. The host finds the candidates
        /// and handles written files; this decides which missing language a file is sent for, records
        /// each file's state in the ledger, stops the run on errors that would repeat for every title,
        /// and resumes a job that was still running instead of sending the audio again.
        /// </summary>
        public async Task<int> RunTranscribeAsync(IEnumerable<RalvalixTranscribeCandidate> candidates,
            int maxJobs, RalvalixTranscribeLedger ledger,
            Func<RalvalixTranscribeCandidate, string, CancellationToken, Task> written,
            Action<string> log, CancellationToken ct)
        {
            int jobs = 0;
            foreach (var c in candidates)
            {
                if (jobs >= maxJobs)
                    break;
                ct.ThrowIfCancellationRequested();
                // A candidate with no missing languages or no path neither counts as a job nor
                // changes the ledger.
                if (c.Languages.Count == 0 || string.IsNullOrEmpty(c.Path))
                    continue;

                var state = ledger.Get(c.Path);
                // A file that is done, failed or started is not sent again.
                if (!(state == null || state.StartsWith("pending:", StringComparison.Ordinal)))
                    continue;
                // A pending job keeps the language it was sent for.
                string lang = PickLanguage(c.Languages, c.AudioLanguage);
                if (state != null)
                {
                    var fields = state.Split(':');
                    // The stored language overrides a fresh pick, so the sidecar name matches what
                    // the job was asked for.
                    if (fields.Length == 3)
                        lang = fields[2];
                }
                // Checked before anything is sent, so a sidecar that cannot be written costs nothing.
                string target = SidecarPath(c.Path, lang);
                if (!CanWrite(target))
                {
                    log($"Ralvalix: cannot write {target}, so {c.Name} was skipped (nothing sent).");
                    continue;
                }

                // The slot is counted before any work, so a file that fails or stays pending still
                // uses up one of maxJobs.
                jobs++;
                string audio = null;
                try
                {
                    // The client hands the job id back through this, so the job can be resumed later.
                    Action<string> remember = jobId => ledger.Set(c.Path, "pending:" + jobId + ":" + lang);
                    RalvalixDownload dl;
                    if (state != null)
                    {
                        // The job id is the second field of "pending:{jobId}:{lang}".
                        dl = await _client.ResumeTranscribeAsync(state.Split(':')[1], ct, TranscribeWait)
                            .ConfigureAwait(false);
                    }
                    else
                    {
                        try
                        {
                            audio = await _extractAudio(c.Path, 0, ct).ConfigureAwait(false);
                        }
                        catch (RalvalixException ex) when (!NoFfmpeg(ex))
                        {
                            ledger.Set(c.Path, "failed");
                            log($"Ralvalix: no audio read from {c.Name}: {ex.Message}");
                            continue;
                        }
                        // Marked before the upload, so a crash during it leaves "started" and the
                        // file is not submitted again.
                        ledger.Set(c.Path, "started");
                        // In the film's own language no translation is asked for.
                        bool source = c.AudioLanguage != null && c.AudioLanguage == lang;
                        dl = await _client.TranscribeAsync(audio, c.AudioLanguage, source ? null : lang,
                            ct, remember, TranscribeWait).ConfigureAwait(false);
                    }
                    string sidecar = WriteSidecar(target, dl.Content);
                    ledger.Set(c.Path, "done");
                    log("Ralvalix: wrote " + sidecar);
                    // The callback runs after "done" is saved; if it throws, the file stays done
                    // and is not transcribed again.
                    await written(c, sidecar, ct).ConfigureAwait(false);
                }
                catch (RalvalixJobPendingException pending)
                {
                    // Overwrites "started" with the job id, so the next run resumes the job
                    // instead of uploading again.
                    ledger.Set(c.Path, "pending:" + pending.JobId + ":" + lang);
                    log($"Ralvalix: {c.Name} is still being transcribed; the next run collects it.");
                }
                catch (RalvalixException ex) when (ex.Kind == RalvalixErrorKind.NoKey
                    || ex.Kind == RalvalixErrorKind.InvalidKey || ex.Kind == RalvalixErrorKind.KeyOnHold
                    || ex.Kind == RalvalixErrorKind.OutOfCredit || ex.Kind == RalvalixErrorKind.RateLimited
                    || ex.Kind == RalvalixErrorKind.ProOnly || NoFfmpeg(ex))
                {
                    // Key, credit, rate, plan or ffmpeg: none of these change from one title to the next,
                    // so this run stops instead of hitting the same error for every remaining title.
                    if (ledger.Get(c.Path) == "started")
                        ledger.Remove(c.Path);
                    log("Ralvalix: stopped generating subtitles: " + ex.Message);
                    return jobs;
                }
                catch (Exception ex) when (ex is RalvalixException || ex is IOException
                    || ex is UnauthorizedAccessException)
                {
                    // One file that cannot be subtitled must not stop the whole run; it is recorded as
                    // failed, and the rest of the library still gets its turn.
                    ledger.Set(c.Path, "failed");
                    log($"Ralvalix: no subtitle for {c.Name} (not sent again): {ex.Message}");
                }
                finally
                {
                    RalvalixAudio.TryDelete(audio);
                }
            }
            return jobs;
        }
    }

    /// <summary>One film a transcribe run could send audio for, with the subtitle languages it misses.</summary>
    public sealed class RalvalixTranscribeCandidate
    {
        public string Path { get; set; } = "";
        public string Name { get; set; } = "";
        public List<string> Languages { get; set; } = new List<string>();
        public string AudioLanguage { get; set; }
    }

}
