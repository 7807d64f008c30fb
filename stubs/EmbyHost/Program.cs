// Stands in for Emby Server: starts the plugin as Emby does, then runs a subtitle search (and a
// pick) as Emby's subtitle dialog does, or the plugin's scheduled task once.
using System.Globalization;
using Emby.Plugin.Ralvalix;
using EmbyHost;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Subtitles;

const string Usage = "usage: EmbyHost <data folder> search <video file> <language> [Key=Value ...] [season=N episode=N] [perfect] [pick=N]\n"
                     + "       EmbyHost <data folder> transcribe <library folder>";

if (args.Length < 3 || (args[1] != "search" && args[1] != "transcribe") || (args[1] == "search" && args.Length < 4))
    return Fail(Usage);

var logs = new ConsoleLogManager();
var plugin = new Plugin(new HostPaths(args[0]), new XmlFileSerializer());
Console.WriteLine("settings: " + plugin.ConfigurationFilePath + (plugin.Configuration.ApiKey.Length == 0 ? " (no API key set)" : ""));

if (args[1] == "transcribe")
{
    if (!Directory.Exists(args[2]))
        return Fail("no such library folder: " + args[2]);
    await new TranscribeTask(new FolderLibrary(args[2], logs), logs)
        .Execute(CancellationToken.None, new ConsoleProgress());
    return 0;
}

// Name here is the video file's base name, but Emby passes the library item's name, which need not
// match the file name.
var request = new SubtitleSearchRequest
{
    MediaPath = Path.GetFullPath(args[2]),
    Name = Path.GetFileNameWithoutExtension(args[2]),
    Language = args[3],
    LanguageInfo = new LanguageInfo
    {
        TwoLetterISOLanguageName = CultureInfo.GetCultures(CultureTypes.NeutralCultures)
            .FirstOrDefault(c => c.ThreeLetterISOLanguageName == args[3])?.TwoLetterISOLanguageName
    },
    ContentType = VideoContentType.Movie,
};
var ids = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
int pick = 0;
foreach (var arg in args.Skip(4))
{
    var pair = arg.Split('=', 2);
    if (arg == "perfect")
        request.IsPerfectMatch = true;
    else if (pair.Length != 2 || pair[1].Length == 0)
        return Fail(Usage);
    else if (pair[0] == "pick" && int.TryParse(pair[1], out var n))
        pick = n;
    else if (pair[0] == "season" && int.TryParse(pair[1], out var season))
        request.ParentIndexNumber = season;
    else if (pair[0] == "episode" && int.TryParse(pair[1], out var episode))
        request.IndexNumber = episode;
    else
        ids[pair[0]] = pair[1];
}
// The content type here depends on whether an episode number was given, but Emby takes it from the
// item's own type, so an episode item counts as an episode even without a number.
if (request.IndexNumber != null)
{
    request.ContentType = VideoContentType.Episode;
    request.SeriesProviderIds = ids;
}
else
{
    request.ProviderIds = ids;
}

var provider = new RalvalixSubtitleProvider(logs);
var rows = (await provider.Search(request, CancellationToken.None)).ToList();
for (int i = 0; i < rows.Count; i++)
{
    var r = rows[i];
    Console.WriteLine(string.Join(" | ", i + 1, r.Name, r.Language, r.Format, r.Author, r.DownloadCount,
        r.CommunityRating, r.IsHashMatch, r.IsHearingImpaired, r.Id));
}
Console.WriteLine(rows.Count + " rows");
if (pick == 0)
    return 0;
if (pick < 1 || pick > rows.Count)
    return Fail("no row " + pick);
try
{
    var subtitle = await provider.GetSubtitles(rows[pick - 1].Id, CancellationToken.None);
    string target = Path.Combine(Path.GetDirectoryName(request.MediaPath),
        request.Name + "." + subtitle.Language + "." + subtitle.Format);
    using (var file = File.Create(target))
        await subtitle.Stream.CopyToAsync(file);
    Console.WriteLine("wrote " + target);
    return 0;
}
catch (InvalidOperationException e)
{
    return Fail("download failed: " + e.Message);
}

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 2;
}

sealed class ConsoleProgress : IProgress<double>
{
    public void Report(double value) => Console.WriteLine("progress: " + value.ToString("0", CultureInfo.InvariantCulture) + "%");
}
