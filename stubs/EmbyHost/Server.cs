// Stands in for Emby Server: the folders, settings serializer, log and one-folder library that
// Emby hands the plugin.
using System.Globalization;
using System.Xml.Serialization;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Library;
using MediaBrowser.Model.Logging;
using MediaBrowser.Model.Serialization;
using Ralvalix.Plugins.Core;

namespace EmbyHost;

/// <summary>The server's folders, under one data folder.</summary>
public sealed class HostPaths : IApplicationPaths
{
    public HostPaths(string dataFolder)
    {
        PluginsPath = Path.Combine(Path.GetFullPath(dataFolder), "plugins");
        PluginConfigurationsPath = Path.Combine(PluginsPath, "configurations");
    }

    public string PluginsPath { get; }

    public string PluginConfigurationsPath { get; }
}

public sealed class XmlFileSerializer : IXmlSerializer
{
    public object DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return new XmlSerializer(type).Deserialize(stream);
    }

    public void SerializeToFile(object obj, string file)
    {
        using var stream = File.Create(file);
        new XmlSerializer(obj.GetType()).Serialize(stream, obj);
    }
}

/// <summary>Log lines on the console, kept in Lines too.</summary>
public sealed class ConsoleLogManager : ILogManager, ILogger
{
    public List<string> Lines { get; } = new List<string>();

    public ILogger GetLogger(string name) => this;

    public void Info(string message, params object[] paramList) => Write("Info", message, paramList);

    public void Warn(string message, params object[] paramList) => Write("Warn", message, paramList);

    public void Debug(string message, params object[] paramList) => Write("Debug", message, paramList);

    void Write(string level, string message, object[] paramList)
    {
        string line = level + ": " + string.Format(CultureInfo.InvariantCulture, message, paramList);
        lock (Lines)
            Lines.Add(line);
        Console.WriteLine(line);
    }
}

/// <summary>A video file of the library, as a movie named after its file.</summary>
public sealed class VideoItem : BaseItem
{
    readonly ILogger _logger;

    public VideoItem(string path, ILogger logger)
    {
        Path = path;
        Name = System.IO.Path.GetFileNameWithoutExtension(path);
        _logger = logger;
    }

    /// <summary>
    /// RefreshMetadata here only writes a log line. In Emby, a refresh reruns the item's metadata
    /// scan, and that scan is how a new subtitle file beside the video gets noticed.
    /// </summary>
    public override Task RefreshMetadata(CancellationToken cancellationToken)
    {
        _logger.Info("refreshed {0}", Name);
        return Task.CompletedTask;
    }
}

/// <summary>One library: the video files of a folder.</summary>
public sealed class FolderLibrary : ILibraryManager
{
    static readonly string[] Videos = { ".mkv", ".mp4", ".avi", ".m4v" };
    static readonly string[] Subtitles = { ".srt", ".vtt", ".ass", ".ssa", ".sub" };
    readonly string _folder;
    readonly ILogger _logger;

    public FolderLibrary(string folder, ILogger logger)
    {
        _folder = Path.GetFullPath(folder);
        _logger = logger;
    }

    /// <summary>
    /// Of the query, only HasNoSubtitleTrackWithLanguages is read, and it is judged by subtitle
    /// files beside the video. Emby also applies the query's other filters and checks the item's
    /// known subtitle streams, embedded ones included. GetCollectionFolders gives the same one
    /// folder for every item.
    /// </summary>
    public List<BaseItem> GetItemList(InternalItemsQuery query) =>
        Directory.GetFiles(_folder, "*", SearchOption.AllDirectories)
            .Where(f => Videos.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .OrderBy(f => f, StringComparer.Ordinal)
            .Where(f => (query.HasNoSubtitleTrackWithLanguages ?? Array.Empty<string>()).All(l => !HasSubtitle(f, l)))
            .Select(f => (BaseItem)new VideoItem(f, _logger))
            .ToList();

    public List<BaseItem> GetCollectionFolders(BaseItem item) =>
        new List<BaseItem> { new BaseItem { Name = Path.GetFileName(_folder), Path = _folder } };

    /// <summary>Whether a subtitle file beside the video names the language, three- or two-letter.</summary>
    static bool HasSubtitle(string video, string three)
    {
        string stem = Path.GetFileNameWithoutExtension(video) + ".";
        var codes = new[] { three, RalvalixLanguages.ToApi(null, three) };
        return Directory.GetFiles(Path.GetDirectoryName(video))
            .Select(Path.GetFileName)
            .Where(f => f.StartsWith(stem, StringComparison.Ordinal) && Subtitles.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Any(f => f.Substring(stem.Length).Split('.').Any(p => codes.Contains(p, StringComparer.OrdinalIgnoreCase)));
    }
}
