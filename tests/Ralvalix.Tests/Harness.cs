using System.Diagnostics;
using Emby.Plugin.Ralvalix;
using EmbyHost;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Controller.Subtitles;
using Ralvalix.Plugins.Core;
using RalvalixServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralvalix.Tests;

/// <summary>
/// The API stand-in on a free port with the sample subtitles, a video made by ffmpeg, and the
/// plugin created in a fresh data folder as Emby creates it.
/// </summary>
public static class Harness
{
    static readonly Lazy<(ApiServer Server, string Video)> Shared = new(() =>
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs")))
            root = Path.GetDirectoryName(root);
        string data = Temp();
        foreach (var file in Directory.GetFiles(Path.Combine(root, "stubs/RalvalixServer/data"), "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(data, Path.GetRelativePath(Path.Combine(root, "stubs/RalvalixServer/data"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        string video = Path.Combine(Temp(), "tone.mkv");
        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            "-v error -f lavfi -i testsrc=size=160x120:rate=10 -f lavfi -i sine=frequency=440 -t 8 "
            + "-metadata:s:a:0 language=eng -c:v mpeg4 -c:a aac -shortest " + video));
        ffmpeg.WaitForExit();
        // The DVDRip release was made for this video.
        File.WriteAllText(Path.Combine(data, "tt0111161", "The.Shawshank.Redemption.1994.DVDRip.hash"), OpenSubtitlesHash.Compute(video));
        var server = new ApiServer(0, data, new[] { "free" });
        server.AddProKey("pro");
        server.Start();
        Environment.SetEnvironmentVariable("RALVALIX_BASE", server.BaseUrl);
        return (server, video);
    });

    public static ApiServer Server => Shared.Value.Server;

    public static string Temp() => Directory.CreateTempSubdirectory("ralvalix-").FullName;

    /// <summary>A copy of the test video under that name in the folder.</summary>
    public static string Video(string folder, string name)
    {
        string path = Path.Combine(folder, name);
        File.Copy(Shared.Value.Video, path);
        return path;
    }

    /// <summary>The plugin, loaded in a fresh data folder with that key, and its log.</summary>
    public static (PluginConfiguration Config, ConsoleLogManager Logs) Plugin(string key)
    {
        _ = Server;
        var plugin = new Plugin(new HostPaths(Temp()), new XmlFileSerializer());
        plugin.Configuration.ApiKey = key;
        return (plugin.Configuration, new ConsoleLogManager());
    }

    public static SubtitleSearchRequest Movie(string video, string imdb = "tt0111161") => new()
    {
        Language = "eng",
        LanguageInfo = new LanguageInfo { TwoLetterISOLanguageName = "en" },
        MediaPath = video,
        Name = Path.GetFileNameWithoutExtension(video),
        ContentType = VideoContentType.Movie,
        ProviderIds = { ["Imdb"] = imdb },
    };

    public static async Task<string> Text(SubtitleResponse response) => await new StreamReader(response.Stream).ReadToEndAsync();
}

/// <summary>An HTTP handler the test owns: answers each request with the function given, and keeps the calls.</summary>
public sealed class Answers : HttpMessageHandler
{
    readonly Func<HttpRequestMessage, HttpResponseMessage> _answer;

    public Answers(Func<HttpRequestMessage, HttpResponseMessage> answer) => _answer = answer;

    public List<string> Calls { get; } = new();

    public static HttpResponseMessage Json(int status, string body) =>
        new((System.Net.HttpStatusCode)status) { Content = new StringContent(body) };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Calls.Add(request.Method + " " + request.RequestUri.PathAndQuery);
        return Task.FromResult(_answer(request));
    }
}
