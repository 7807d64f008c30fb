/*
 * Runs each plugin job end to end. A Plugin is built from HostPaths and XmlFileSerializer, then
 * RalvalixSubtitleProvider, TranscribeTask or RalvalixService runs against the shared
 * Harness.Server. Each test checks rows, downloaded text, ConsoleLogManager lines or the server's
 * Requests queue. Expected rows and texts follow from how ApiServer scores, filters and edits its
 * folder of subtitles, so a change on either side moves these asserts. Requests only grows across
 * tests, so counts are compared before and after a step. Settings are changed on the live config
 * between calls, so call order within a test matters.
 */
using Emby.Plugin.Ralvalix;
using EmbyHost;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Subtitles;
using MediaBrowser.Model.Plugins;
using Ralvalix.Plugins.Core;

namespace Ralvalix.Tests;

/// <summary>One test a job, through the plugin as Emby creates it, against the API stand-in.</summary>
public class JobTests
{
    [Fact]
    public void PluginLoadsItsSettingsFromTheXmlFile()
    {
        var paths = new HostPaths(Harness.Temp());
        var first = new Plugin(paths, new XmlFileSerializer());
        Assert.Same(first, Plugin.Instance);
        // A fresh data folder gives an empty key and file hints on. XmlSerializer writes the empty
        // ApiKey as the self-closing <ApiKey /> that the Replace below looks for; any other
        // default would leave the file unchanged, and the k1 assert would fail.
        Assert.Equal(("", true), (first.Configuration.ApiKey, first.Configuration.SendFileHints));
        File.WriteAllText(first.ConfigurationFilePath,
            File.ReadAllText(first.ConfigurationFilePath).Replace("<ApiKey />", "<ApiKey>k1</ApiKey>"));

        // A second Plugin on the same paths must read the edited file rather than keep the first
        // one's values.
        Assert.Equal("k1", new Plugin(paths, new XmlFileSerializer()).Configuration.ApiKey);
        Assert.Matches(@"^ralvalix-emby/\d+\.\d+\.\d+$", Plugin.UserAgent);
    }

    [Fact]
    public void SettingsPageResourcesExistAndHoldEverySetting()
    {
        var plugin = new Plugin(new HostPaths(Harness.Temp()), new XmlFileSerializer());
        string Read(PluginPageInfo page)
        {
            using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(page.EmbeddedResourcePath);
            Assert.NotNull(stream);
            return new StreamReader(stream).ReadToEnd();
        }
        var pages = plugin.GetPages().ToList();
        // Assumes GetPages lists the HTML page first and its script second. Because every
        // PluginConfiguration property is reflected over, a new setting fails here until the page
        // gains an element with that id.
        string html = Read(pages[0]), js = Read(pages[1]);

        Assert.Contains("data-controller=\"__plugin/" + pages[1].Name + "\"", html);
        foreach (var setting in typeof(PluginConfiguration).GetProperties())
            Assert.Contains("id=\"" + setting.Name + "\"", html);
        Assert.Contains("'" + plugin.Id + "'", js);
    }

    [Fact]
    public async Task MovieSearchRanksTheHashMatchFirstAndAPerfectMatchKeepsOnlyIt()
    {
        var (config, logs) = Harness.Plugin("free");
        var provider = new RalvalixSubtitleProvider(logs);
        var request = Harness.Movie(Harness.Video(Harness.Temp(), "The.Shawshank.Redemption.1994.DVDRip.mkv"));

        var rows = (await provider.Search(request, default)).ToList();
        // The order follows ApiServer's score. Every row gets 50, plus 40 when the sent hash
        // equals the release's .hash file and 10 when the video name contains the release. So the
        // DVDRip row, named like the video, is expected on top with a hash match.
        Assert.Equal(new[] { "The.Shawshank.Redemption.1994.DVDRip", "The.Shawshank.Redemption.1994.1080p.BluRay", "The.Shawshank.Redemption.1994.PAL" },
            rows.Select(r => r.Name));
        var top = rows[0];
        Assert.Equal(("eng", "srt", "Ralvalix (local)", true, true, 10f), (top.Language, top.Format, top.Author, top.IsHashMatch, top.IsHearingImpaired, top.CommunityRating));
        Assert.Equal("srt", rows[2].Format);

        // A perfect-match search must keep only that top row. With file hints off, the test
        // expects no row at all, since no hash or file name is sent to earn a match.
        request.IsPerfectMatch = true;
        Assert.Equal(new[] { top.Id }, (await provider.Search(request, default)).Select(r => r.Id));
        config.SendFileHints = false;
        Assert.Empty(await provider.Search(request, default));
    }

    [Fact]
    public async Task SearchWithoutAnIdSendsNothingAndARefusalGivesNoRowsAndAWarning()
    {
        var (config, logs) = Harness.Plugin("wrong");
        var provider = new RalvalixSubtitleProvider(logs);
        var request = Harness.Movie(Harness.Video(Harness.Temp(), "a.mkv"), imdb: "");
        int before = Harness.Server.Requests.Count;

        // The empty imdb id must stop the search before any request, as the unchanged count shows.
        // The second search reaches the server, which answers a key it does not accept with 403
        // "Invalid API key". The plugin must turn that into no rows and a warning, not an
        // exception.
        Assert.Empty(await provider.Search(request, default));
        Assert.Equal(before, Harness.Server.Requests.Count);
        Assert.Empty(await provider.Search(Harness.Movie(request.MediaPath), default));
        Assert.Contains("Warn: Ralvalix search skipped: Invalid Ralvalix API key. Check it in the plugin settings.", logs.Lines);
    }

    [Theory]
    [InlineData("Imdb", "tt0903747", 1, 2, "Breaking.Bad.S01E02.720p")]
    [InlineData("AniList", "21", null, 1, "One.Piece.E001")]
    public async Task EpisodeSearchFindsTheEpisodeBySeriesOrAnimeId(string key, string id, int? season, int episode, string expected)
    {
        var (_, logs) = Harness.Plugin("free");
        var request = Harness.Movie(Harness.Video(Harness.Temp(), "episode.mkv"));
        request.ContentType = VideoContentType.Episode;
        // Clearing ProviderIds leaves only the series or anime id. For series ids, ApiServer
        // matches releases against S0*{season}E0*{episode} not followed by a digit; for anime ids,
        // against E0*{episode} alone. So AniList episode 1 finds One.Piece.E001 without a season.
        request.ProviderIds.Clear();
        request.SeriesProviderIds[key] = id;
        request.ParentIndexNumber = season;
        request.IndexNumber = episode;

        var rows = await new RalvalixSubtitleProvider(logs).Search(request, default);
        Assert.Equal(new[] { expected }, rows.Select(r => r.Name));
    }

    [Fact]
    public async Task DownloadAppliesTheOptionsAndDropsProOnesOnAFreeKeyWithANote()
    {
        var (config, logs) = Harness.Plugin("free");
        (config.Plain, config.MaxLines, config.MinDuration, config.StripSdh) = (true, 1, 1, true);
        var provider = new RalvalixSubtitleProvider(logs);
        var rows = await provider.Search(Harness.Movie(Harness.Video(Harness.Temp(), "a.mkv")), default);

        string id = rows.First(r => r.Name.EndsWith("BluRay")).Id;
        var subtitle = await provider.GetSubtitles(id, default);
        string text = await Harness.Text(subtitle);
        Assert.Equal(("eng", "srt", false), (subtitle.Language, subtitle.Format, subtitle.IsHearingImpaired));
        // Each expected line shows one option at work. maxlines=1 leaves a three-line cue with
        // only "First line of three." before the blank line. mindur=1 moves the end of a
        // sub-second cue at 4 s to 00:00:05,000.
        Assert.Contains("\nThe rain came down hard that night.\n", text);
        Assert.Contains("00:00:04,000 --> 00:00:05,000\nHello.", text);
        Assert.Contains("First line of three.\n\n", text);
        Assert.Contains("Warn: Ralvalix: Pro options (sdh, clean, dual) need a Pro key; downloaded without them.", logs.Lines);

        // A link that names its format as webvtt gives a vtt file.
        var webvtt = RalvalixIds.DecodeFull(id).With(x => x.Url = x.Url.Replace("format=srt", "format=webvtt"));
        Assert.Equal("vtt", (await provider.GetSubtitles(RalvalixIds.Encode(webvtt), default)).Format);
    }

    /// <summary>
    /// Shared setup for the Pro-row tests: turns on dual, synced, fix and AI rows, then returns the
    /// provider, its search rows and the log for the given key.
    /// </summary>
    static async Task<(RalvalixSubtitleProvider, List<MediaBrowser.Model.Providers.RemoteSubtitleInfo>, ConsoleLogManager)> ProRows(string key)
    {
        var (config, logs) = Harness.Plugin(key);
        // No hints, so the copy of the DVDRip's video does not rank that release first.
        (config.DualLanguage, config.OfferSynced, config.OfferFix, config.AiTranslate, config.SendFileHints) = ("fi", true, true, true, false);
        var provider = new RalvalixSubtitleProvider(logs);
        var rows = await provider.Search(Harness.Movie(Harness.Video(Harness.Temp(), "film.mkv")), default);
        return (provider, rows.ToList(), logs);
    }

    [Theory]
    [InlineData("[+ FI] The.Shawshank.Redemption.1994.1080p.BluRay", "The rain came down hard that night.</i>\nSade satoi")]
    [InlineData("The.Shawshank.Redemption.1994.1080p.BluRay (Synced to your file)", "The rain came down hard that night.")]
    [InlineData("The.Shawshank.Redemption.1994.1080p.BluRay (AI timing fix)", "The rain came down hard that night.")]
    [InlineData("English (AI translation)", "[en] Sade satoi")]
    public async Task ProRowsAppearAndDownloadOnAProKey(string row, string expected)
    {
        var (provider, rows, logs) = await ProRows("pro");

        var subtitle = await provider.GetSubtitles(rows.Single(r => r.Name == row).Id, default);
        // The dual row must hold the Finnish line after the English cue's lines, with tags kept as
        // the </i> shows. Synced and fix rows must give the original text, since ApiServer's /sync
        // returns the same link and /fix serves it unedited. The AI row carries /translate's "[en]
        // " prefix on the Finnish source.
        Assert.Contains(expected, await Harness.Text(subtitle));
        // A Pro key must produce no warning, so any fallback or dropped option fails here.
        Assert.DoesNotContain(logs.Lines, l => l.StartsWith("Warn"));
    }

    [Theory]
    [InlineData("(Synced to your file)", "Ralvalix Synced failed, so the unsynced subtitle was used: Ralvalix Synced needs a Pro key")]
    [InlineData("(AI timing fix)", "AI timing fix failed, so the unsynced subtitle was used: AI timing fix needs a Pro key")]
    public async Task SyncedAndFixRowsFallBackToTheUnsyncedSubtitleOnAFreeKey(string row, string note)
    {
        var (provider, rows, logs) = await ProRows("free");

        // On a free key, ApiServer answers /sync and /fix with 403. The test expects the plain
        // subtitle back, with a warning worded by the plugin.
        var subtitle = await provider.GetSubtitles(rows.First(r => r.Name.EndsWith(row)).Id, default);
        Assert.Contains("The rain came down hard that night.", await Harness.Text(subtitle));
        Assert.Contains(logs.Lines, l => l.StartsWith("Warn: Ralvalix: " + note));
    }

    [Fact]
    public async Task TranscribeTaskWritesSidecarsWithinItsLimitsAndOnlyOnce()
    {
        var (config, logs) = Harness.Plugin("pro");
        string library = Directory.CreateDirectory(Path.Combine(Harness.Temp(), "Movies")).FullName;
        string a = Harness.Video(library, "A.mkv"), b = Harness.Video(library, "B.mkv");
        Harness.Video(library, "C.mkv");
        File.WriteAllText(Path.Combine(library, "C.eng.srt"), "");
        var task = new TranscribeTask(new FolderLibrary(library, logs), logs);
        string[] Sidecars() => Directory.GetFiles(library, "*.ralvalix-ai.srt").Select(Path.GetFileName).ToArray();
        int before = Harness.Server.Requests.Count;

        // Neither run may send a request: the first uses defaults, and the second names a library
        // that is not the folder's. FolderLibrary names its collection after the folder, Movies,
        // so "movies" below is expected to match despite case.
        await task.Execute(default, new Progress<double>());
        (config.TranscribeEnabled, config.TranscribeMaxItems, config.TranscribeLibraries) = (true, 1, "Shows");
        await task.Execute(default, new Progress<double>());
        Assert.Equal(before, Harness.Server.Requests.Count);

        config.TranscribeLibraries = "movies";
        await task.Execute(default, new Progress<double>());
        // With one item allowed, only A, first in ordinal order, is transcribed. ApiServer's
        // /transcribe reports "unknown" for a missing language and names the translate target.
        // "refreshed A" shows the item was refreshed after the sidecar was written.
        Assert.Equal(new[] { "A.en.ralvalix-ai.srt" }, Sidecars());
        Assert.Contains("of unknown audio into en", File.ReadAllText(Path.Combine(library, "A.en.ralvalix-ai.srt")));
        Assert.Contains("Info: refreshed A", logs.Lines);
        config.TranscribeMaxItems = 5;
        await task.Execute(default, new Progress<double>());
        Assert.Equal(new[] { "A.en.ralvalix-ai.srt", "B.en.ralvalix-ai.srt" }, Sidecars().Order());
        var ledger = new RalvalixTranscribeLedger(Path.Combine(Plugin.Instance.DataFolderPath, "transcribe-ledger.txt"));
        // The ledger must mark both videos done, and the next run must send nothing.
        Assert.Equal(("done", "done"), (ledger.Get(a), ledger.Get(b)));

        before = Harness.Server.Requests.Count;
        await task.Execute(default, new Progress<double>());
        Assert.Equal(before, Harness.Server.Requests.Count);
    }

    [Fact]
    public async Task TranscribeToSidecarWritesTheSidecarOnceThenReturnsNull()
    {
        var service = new RalvalixService(new RalvalixClient(new HttpClient(), () => "pro", "test", Harness.Server.BaseUrl),
            extractAudio: (path, track, ct) => RalvalixAudio.ExtractAsync("ffmpeg", path, ct, track));
        string video = Harness.Video(Harness.Temp(), "film.mkv");

        // An empty upload gets 400 from ApiServer, so the extracted audio must be non-empty. "of
        // en audio into fi" shows the source went as language and the target as translate.
        string written = await service.TranscribeToSidecarAsync(video, "fi", "en", default);
        Assert.Equal(RalvalixService.SidecarPath(video, "fi"), written);
        Assert.Contains("of en audio into fi", File.ReadAllText(written));
        // The sidecar now exists, so a second call is expected to return null instead of
        // transcribing again.
        Assert.Null(await service.TranscribeToSidecarAsync(video, "fi", "en", default));
    }
}
