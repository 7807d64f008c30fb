/*
 * Exercises the plugin's core rules through fake HTTP answers and temporary files, with no network
 * use. Every client is built on an Answers handler that records each request in Calls and returns
 * a canned response, so the tests can count the calls a refusal, block or resume makes. The
 * transcription tests share the Transcriber helper, which swaps audio extraction for a counting
 * stub and shortens the poll and wait times. The remaining tests feed fixed inputs to the pure
 * helpers for row ids, language codes, anime ids, link parameters, row lists, the file hash, the
 * ledger and the ffmpeg report parser.
 */
using Ralvalix.Plugins.Core;
using static Ralvalix.Tests.Answers;

namespace Ralvalix.Tests;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    const string Base = "https://api.test";
    /// <summary>
    /// A fixed clock at 1000 seconds makes every expected retry time below a plain offset from it.
    /// </summary>
    static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1000);
    static readonly RalvalixRequest Movie = new() { ImdbId = "tt1", TwoLetter = "en" };

    [Theory]
    [InlineData(403, "{\"message\":\"Invalid API key\"}", RalvalixErrorKind.InvalidKey, 1600L, true)]
    [InlineData(403, "{\"message\":\"Key on hold\"}", RalvalixErrorKind.KeyOnHold, 1900L, true)]
    [InlineData(401, "{\"message\":\"API key required\"}", RalvalixErrorKind.NoKey, 1600L, true)]
    [InlineData(401, "{\"message\":\"Download link expired\"}", RalvalixErrorKind.LinkExpired, null, false)]
    [InlineData(402, "{}", RalvalixErrorKind.OutOfCredit, 2800L, true)]
    [InlineData(429, "{\"message\":\"Too many at once\"}", RalvalixErrorKind.Other, null, false)]
    [InlineData(429, "{\"message\":\"Daily request limit\",\"details\":\"Over 5 a minute\",\"reset_at\":1090}", RalvalixErrorKind.RateLimited, 1090L, true)]
    [InlineData(429, "{\"message\":\"Daily request limit\",\"details\":\"Over 5 a minute\",\"reset_at\":1200}", RalvalixErrorKind.RateLimited, 1060L, true)]
    [InlineData(429, "{\"message\":\"Daily request limit reached\",\"reset_at\":50000}", RalvalixErrorKind.RateLimited, 50000L, true)]
    [InlineData(429, "{\"message\":\"Daily request limit reached\",\"reset_at\":999000}", RalvalixErrorKind.RateLimited, 2800L, true)]
    [InlineData(503, "busy", RalvalixErrorKind.Unavailable, 1060L, true)]
    public async Task RefusalsSayWhyAndBlockTheKeyUntilTheirRetryTime(int status, string body, RalvalixErrorKind kind, long? retryAt, bool blocks)
    {
        string key = "a";
        // Every request gets the same canned refusal, so any second call reaching the handler
        // shows up in Calls.
        var http = new Answers(_ => Json(status, body));
        // The key is read through a closure on each request, so changing it below makes the next
        // call use the new key.
        var client = new RalvalixClient(new HttpClient(http), () => key, "ua", Base, () => Now);

        var refusal = await Assert.ThrowsAsync<RalvalixException>(() => client.SearchAsync(Movie, default));
        // Each retry time is derived from Now (1000): an invalid or missing key gives 1600, a key
        // on hold 1900 and no credit 2800. A per-minute limit keeps reset_at 1090 but caps 1200 at
        // 1060, and a daily limit keeps 50000 but caps 999000 at 2800. An expired link and a 429
        // without the daily message carry no retry time.
        Assert.Equal((kind, retryAt), (refusal.Kind, refusal.RetryAfter?.ToUnixTimeSeconds()));
        await Assert.ThrowsAsync<RalvalixException>(() => client.SearchAsync(Movie, default));
        // A blocking refusal stops the second call before it is sent, so only one request reaches
        // the handler.
        Assert.Equal(blocks ? 1 : 2, http.Calls.Count);
        key = "b";
        await Assert.ThrowsAsync<RalvalixException>(() => client.SearchAsync(Movie, default));
        // The block belongs to key "a" alone: key "b" is sent even while "a" is blocked.
        Assert.Equal(blocks ? 2 : 3, http.Calls.Count);
        Assert.DoesNotContain("key=a", refusal.Message);
    }

    [Fact]
    public async Task ServiceSearchKeepsDirectTextRowsAndSkipsWhatItCannotSearch()
    {
        // Of these five rows, only the first two should survive: srt as is and sub converted. A
        // pdf row, a row from another host and an ai translate row are dropped.
        string rows = "[{\"url\":\"" + Base + "/c/1?format=srt\",\"language\":\"en\",\"format\":\"srt\"},"
            + "{\"url\":\"" + Base + "/c/2?format=sub\",\"language\":\"en\",\"format\":\"sub\"},"
            + "{\"url\":\"" + Base + "/c/3\",\"language\":\"en\",\"format\":\"pdf\"},"
            + "{\"url\":\"https://elsewhere.test/c/4\",\"language\":\"en\",\"format\":\"srt\"},"
            + "{\"url\":\"" + Base + "/translate?lang=en\",\"language\":\"en\",\"ai\":true}]";
        var http = new Answers(r => r.RequestUri.Query.Contains("tt404") ? Json(404, "{\"message\":\"No subtitles found\"}") : Json(200, rows));
        var service = new RalvalixService(new RalvalixClient(new HttpClient(http), () => "k", "ua", Base));

        var results = await service.SearchAsync(Movie, default);
        // The sub row comes back with to=srt added to its link.
        Assert.Equal(new[] { Base + "/c/1?format=srt", Base + "/c/2?format=sub&to=srt" }, results.Select(r => RalvalixIds.Decode(r.Id)));
        Assert.Equal(("srt", "eng"), (results[1].Format, results[1].ThreeLetter));
        // A 404 "No subtitles found" yields an empty list instead of an exception.
        Assert.Empty(await service.SearchAsync(new RalvalixRequest { ImdbId = "tt404" }, default));
        http.Calls.Clear();
        // An episode request that has an episode number but no season sends no request at all.
        Assert.Empty(await service.SearchAsync(new RalvalixRequest { ImdbId = "tt1", IsEpisode = true, Episode = 2 }, default));
        Assert.Empty(http.Calls);
    }

    /// <summary>
    /// Returns the counter as a closure so a test reads the live count after the runs. The 300 ms
    /// wait over 10 ms polls lets a job stay pending within one run.
    /// </summary>
    static (RalvalixService, Answers, Func<int>) Transcriber(string key, Func<HttpRequestMessage, HttpResponseMessage> answer,
        Func<string, string> extract = null)
    {
        var http = new Answers(answer);
        int extracted = 0;
        var client = new RalvalixClient(new HttpClient(http), () => key, "ua", Base) { PollDelay = TimeSpan.FromMilliseconds(10) };
        var service = new RalvalixService(client, null, (path, track, ct) =>
        {
            extracted++;
            string audio = Path.GetTempFileName();
            // The stub writes the extract result, or "audio", to a temp file. A throwing extract
            // makes extraction fail for that path.
            File.WriteAllText(audio, extract?.Invoke(path) ?? "audio");
            return Task.FromResult(audio);
        })
        { TranscribeWait = TimeSpan.FromMilliseconds(300) };
        return (service, http, () => extracted);
    }

    static RalvalixTranscribeCandidate[] Candidates(string folder, params string[] names) =>
        names.Select(n => new RalvalixTranscribeCandidate { Path = Path.Combine(folder, n), Name = n, Languages = { "en" } }).ToArray();

    /// <summary>
    /// A no-op write callback, so the tests check only the ledger and sidecar files.
    /// </summary>
    static readonly Func<RalvalixTranscribeCandidate, string, CancellationToken, Task> Written = (c, f, ct) => Task.CompletedTask;
    const string Srt = "1\n00:00:00,000 --> 00:00:01,000\nHi\n";

    [Fact]
    public async Task PendingTranscribeJobIsResumedByIdOnTheNextRun()
    {
        string folder = Harness.Temp();
        bool finished = false;
        var (service, http, extracted) = Transcriber("k",
            r => r.Method == HttpMethod.Get && finished ? Json(200, Srt) : Json(202, "{\"id\":\"job1\"}"));
        var ledger = new RalvalixTranscribeLedger(Path.Combine(folder, "ledger.txt"));
        var film = Candidates(folder, "A.mkv");

        await service.RunTranscribeAsync(film, 5, ledger, Written, _ => { }, default);
        // The ledger entry keeps the job id and language so a later run can resume the job.
        Assert.Equal("pending:job1:en", ledger.Get(film[0].Path));
        finished = true;
        http.Calls.Clear();
        await service.RunTranscribeAsync(film, 5, ledger, Written, _ => { }, default);
        // The resumed run finishes the job without extracting the audio again, so the count stays
        // at 1.
        Assert.Equal(("done", 1), (ledger.Get(film[0].Path), extracted()));
        // Every request on the second run is a poll of job1, with no new upload.
        Assert.All(http.Calls, c => Assert.StartsWith("GET /transcribe/job1?", c));
        Assert.Equal(Srt, File.ReadAllText(RalvalixService.SidecarPath(film[0].Path, "en")));
    }

    [Theory]
    [InlineData("")]
    [InlineData("k")]
    public async Task KeyAndPlanRefusalsStopTheRunWithoutMarkingAnyFile(string key)
    {
        string folder = Harness.Temp();
        // A paid-feature refusal ends the run whether the key is empty or set. Extraction runs
        // once, so the refusal comes after the first file's audio is ready.
        var (service, _, extracted) = Transcriber(key, _ => Json(403, "{\"message\":\"Requested feature is a paid feature\"}"));
        var ledger = new RalvalixTranscribeLedger(Path.Combine(folder, "ledger.txt"));
        var films = Candidates(folder, "A.mkv", "B.mkv");

        Assert.Equal(1, await service.RunTranscribeAsync(films, 5, ledger, Written, _ => { }, default));
        // Neither file gets a ledger entry, and the second file is never tried.
        Assert.Equal((1, null, null), (extracted(), ledger.Get(films[0].Path), ledger.Get(films[1].Path)));
    }

    [Fact]
    public async Task OneBadFileIsMarkedFailedAndTheRunGoesOn()
    {
        string folder = Harness.Temp();
        var (service, _, _) = Transcriber("k", _ => Json(200, Srt),
            path => path.EndsWith("A.mkv") ? throw new RalvalixException(RalvalixErrorKind.Other, "ffmpeg could not read the audio: x") : "audio");
        var ledger = new RalvalixTranscribeLedger(Path.Combine(folder, "ledger.txt"));
        var films = Candidates(folder, "A.mkv", "B.mkv");

        await service.RunTranscribeAsync(films, 5, ledger, Written, _ => { }, default);
        Assert.Equal(("failed", "done"), (ledger.Get(films[0].Path), ledger.Get(films[1].Path)));
    }

    [Fact]
    public void RowIdsRoundTripInAllThreeFormsAndRejectMalformedOnes()
    {
        const string url = Base + "/c/1?format=srt&key=k";
        // A bare URL round-trips, including its key parameter.
        Assert.Equal(url, RalvalixIds.Decode(RalvalixIds.Encode(url)));
        var scoped = RalvalixIds.DecodeFull(RalvalixIds.Encode(url, RalvalixIdMode.Sync, "0123456789abcdef"));
        Assert.Equal((url, RalvalixIdMode.Sync, "0123456789abcdef"), (scoped.Url, scoped.Mode, scoped.MediaKey));
        var full = new RalvalixRowId
        {
            Url = url, Mode = RalvalixIdMode.Fix, MediaKey = "0123456789abcdef", Language = "eng",
            HearingImpaired = true, AudioIndex = 2, AudioLanguage = "en",
        };
        // The full form keeps every field, from mode and media key to language, hearing-impaired
        // flag and audio track.
        Assert.Equivalent(full, RalvalixIds.DecodeFull(RalvalixIds.Encode(full)));

        // Each malformed string decodes to null rather than throwing. The cases range from null
        // and an unknown prefix to a short media key, a long language code and a missing payload.
        foreach (var bad in new[] { null, "x1.aGk", "w1.%%%", "w2.d.0123456789abcdef.aGk", "w2.s.0123.aGk",
                     "w3.s.-.eng.0.0.-.aGk", "w3.d.-.eng.2.0.-.aGk", "w3.d.-.english.0.0.-.aGk", "w3.d.-.eng.0.0.-" })
            Assert.Null(RalvalixIds.DecodeFull(bad));
    }

    [Fact]
    public void LanguageCodesMapTheApiSpecialCases()
    {
        // The second argument decides, so ("pt", "pob") gives pb. Three-letter codes map to two
        // and case is ignored. An unknown code gives null even when the first argument is valid.
        Assert.Equal(new[] { "pb", "pb", "zt", "de", "fr", "zh", "fi", "en", null },
            new[] { (null, "pob"), ("pt", "pob"), (null, "zht"), (null, "ger"), (null, "fre"), (null, "zho"), (null, "fin"), (null, "EN"), ("eng", "qqq") }
                .Select(p => RalvalixLanguages.ToApi(p.Item1, p.Item2)));
        // Unknown two-letter codes pass through lowercased, so QQ becomes qq.
        Assert.Equal(new[] { "pob", "chi", "spa", "heb", "fin", "qq" },
            new[] { "pb", "ze", "ea", "iw", "fi", "QQ" }.Select(RalvalixLanguages.ToThree));
    }

    [Fact]
    public void AnimeIdIsTakenInFixedOrderFromPlainNumbers()
    {
        // Builds pairs by splitting each "name=value" at '='.
        static KeyValuePair<string, string>? From(params string[] pairs) =>
            RalvalixRequest.AnimeFrom(pairs.Select(p => new KeyValuePair<string, string>(p.Split('=')[0], p.Split('=')[1])));

        // AniDB wins over Kitsu although Kitsu comes first, and the returned name is lowercased.
        Assert.Equal(new KeyValuePair<string, string>("anidb", "7"), From("Kitsu=5", "AniDB=7"));
        // Leading zeros are kept in the returned value.
        Assert.Equal(new KeyValuePair<string, string>("mal", "007"), From("MyAnimeList=007"));
        // An all-zero id, a non-digit, a non-anime provider, a ten-digit number and a blank value
        // are all rejected.
        Assert.Null(From("AniList=000", "mal=12a", "Tvdb=5", "anidb=1234567890", "kitsu= "));
        Assert.Null(RalvalixRequest.AnimeFrom(null));
    }

    [Fact]
    public void LinkParametersAreSetRemovedAndRead()
    {
        const string link = Base + "/c/1?key=k&plain=1&sdh=strip";
        // The existing plain=1 is removed without regard to case, and PLAIN=0 is appended at the
        // end.
        Assert.Equal(Base + "/c/1?key=k&sdh=strip&PLAIN=0",
            RalvalixLinks.With(link, new[] { new KeyValuePair<string, string>("PLAIN", "0") }));
        // Dual, clean and sdh options are stripped, while key and plain stay.
        Assert.Equal(Base + "/c/1?key=k&plain=1", RalvalixLinks.WithoutPro(link + "&dual=fi&Clean=1"));
        // Removing the only parameter drops the '?' as well.
        Assert.Equal(Base + "/c/1", RalvalixLinks.WithoutPro(Base + "/c/1?sdh=strip"));
        // Names match without regard to case and values are URL-decoded. A flag with no '=' reads
        // as null.
        Assert.Equal(("a b", null), (RalvalixLinks.Param(link + "&Name=a%20b", "name"), RalvalixLinks.Param(link + "&flag", "flag")));
    }

    [Fact]
    public void RowListIsReadBareOrBoxedAndBadJsonIsEmpty()
    {
        var rows = RalvalixRow.ParseList("[5,{\"id\":42,\"url\":\"u\",\"source\":\"ai\",\"downloadCount\":1.5,"
            + "\"isHearingImpaired\":\"yes\",\"match\":{\"score\":80,\"reasons\":[\"hash\",3]}}]");
        var row = Assert.Single(rows);
        // The non-object 5 is skipped and the numeric id becomes "42". Source "ai" sets Ai, while
        // a fractional count and the string "yes" fall back to null and false. The non-string
        // reason 3 is dropped.
        Assert.Equivalent(new { Id = "42", Url = "u", Ai = true, DownloadCount = (int?)null, HearingImpaired = false, Score = (double?)80, Reasons = new[] { "hash" } }, row);
        Assert.Equal("a", Assert.Single(RalvalixRow.ParseList("{\"subtitles\":[{\"id\":\"a\"}]}")).Id);
        Assert.Empty(RalvalixRow.ParseList("{oops"));
        // A "subtitles" value that is not an array gives an empty list, as bad JSON does.
        Assert.Empty(RalvalixRow.ParseList("{\"subtitles\":{}}"));
    }

    [Fact]
    public void OpenSubtitlesHashSumsSizeAndEdgeWordsAndSkipsSmallFiles()
    {
        string file = Path.Combine(Harness.Temp(), "f.bin");
        var bytes = new byte[131072];
        (bytes[0], bytes[131064], bytes[70001]) = (1, 2, 5);
        File.WriteAllBytes(file, bytes);
        Assert.Equal("0000000000020503", OpenSubtitlesHash.Compute(file));
        // A file one byte short of two 64 KiB blocks gets no hash.
        File.WriteAllBytes(file, new byte[131071]);
        Assert.Null(OpenSubtitlesHash.Compute(file));
    }

    [Fact]
    public void LedgerSurvivesAReloadWithATabInAPath()
    {
        // The ledger file sits in a data subfolder that the test never creates.
        string file = Path.Combine(Harness.Temp(), "data", "ledger.txt");
        var ledger = new RalvalixTranscribeLedger(file);
        ledger.Set("/m/a\tb.mkv", "pending:j:en");
        ledger.Set("/m/c.mkv", "done");
        ledger.Remove("/m/c.mkv");

        var again = new RalvalixTranscribeLedger(file);
        // After a reload, the tab-containing path reads back intact and the removed entry stays
        // gone.
        Assert.Equal(("pending:j:en", null), (again.Get("/m/a\tb.mkv"), again.Get("/m/c.mkv")));
    }

    [Fact]
    public void AudioLanguagesAreReadInTrackOrderFromAnFfmpegReport()
    {
        const string report = "  Stream #0:0: Video: h264\n  Stream #0:1(eng): Audio: aac\n  Stream #0:2[0x1101](fin): Audio: ac3\n"
            + "  Stream #0:3: Audio: mp3\n  Stream #0:4(ger)[0x2]: Audio: aac\n  Stream #0:5(spa): Subtitle: srt\n";
        // Only audio streams count, in order, with the language read before or after the bracketed
        // id. A missing tag gives null, and the codes come back as two letters.
        Assert.Equal(new[] { "en", "fi", null, "de" }, RalvalixAudio.ParseAudioLanguages(report));
    }
}
