// Stands in for Emby Server's plugin SDK: the subtitle provider, library and scheduled task types
// that the plugin uses, and no more. The server (here stubs/EmbyHost) implements the interfaces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MediaBrowser.Controller.Entities;
using MediaBrowser.Controller.Providers;
using MediaBrowser.Model.Entities;
using MediaBrowser.Model.Providers;

namespace MediaBrowser.Controller.Providers
{
    public enum VideoContentType
    {
        Episode,
        Movie
    }
}

namespace MediaBrowser.Controller.Subtitles
{
    public class LanguageInfo
    {
        public string TwoLetterISOLanguageName { get; set; }
    }

    /// <summary>What the subtitle dialog asks a provider for.</summary>
    public class SubtitleSearchRequest
    {
        public LanguageInfo LanguageInfo { get; set; }

        /// <summary>Three-letter language code.</summary>
        public string Language { get; set; }

        public string MediaPath { get; set; }

        public string Name { get; set; }

        public bool IsPerfectMatch { get; set; }

        public VideoContentType ContentType { get; set; }

        public Dictionary<string, string> ProviderIds { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Dictionary<string, string> SeriesProviderIds { get; set; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public int? ParentIndexNumber { get; set; }

        public int? IndexNumber { get; set; }
    }

    public class SubtitleResponse
    {
        public string Language { get; set; }

        public string Format { get; set; }

        public bool IsHearingImpaired { get; set; }

        public Stream Stream { get; set; }
    }

    public interface ISubtitleProvider
    {
        string Name { get; }

        IEnumerable<VideoContentType> SupportedMediaTypes { get; }

        Task<IEnumerable<RemoteSubtitleInfo>> Search(SubtitleSearchRequest request, CancellationToken cancellationToken);

        Task<SubtitleResponse> GetSubtitles(string id, CancellationToken cancellationToken);
    }
}

namespace MediaBrowser.Model.Providers
{
    /// <summary>One row of the subtitle dialog.</summary>
    public class RemoteSubtitleInfo
    {
        public string Id { get; set; }

        public string ProviderName { get; set; }

        public string Name { get; set; }

        public string Format { get; set; }

        public string ThreeLetterISOLanguageName { get; set; }

        public string Language { get; set; }

        public string Author { get; set; }

        public int? DownloadCount { get; set; }

        public float? CommunityRating { get; set; }

        public bool? IsHashMatch { get; set; }

        public bool IsHearingImpaired { get; set; }
    }
}

namespace MediaBrowser.Model.Entities
{
    /// <summary>
    /// This stub has only Audio; Emby's enum also has Video and Subtitle among other stream kinds.
    /// </summary>
    public enum MediaStreamType
    {
        Audio
    }

    public class MediaStream
    {
        public MediaStreamType Type { get; set; }

        public string Language { get; set; }
    }
}

namespace MediaBrowser.Controller.Entities
{
    /// <summary>A library item; the server derives its own kinds from it.</summary>
    public class BaseItem
    {
        public string Name { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// Returns an empty list in this stub, so no item has an audio track; in Emby the item's
        /// audio, video and subtitle streams come from the media info the server stored for it.
        /// </summary>
        public virtual List<MediaStream> GetMediaStreams() => new List<MediaStream>();

        /// <summary>Re-reads the item and the files beside it into the server's database.</summary>
        public virtual Task RefreshMetadata(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public class InternalItemsQuery
    {
        public string[] IncludeItemTypes { get; set; }

        public bool? IsVirtualItem { get; set; }

        public bool Recursive { get; set; }

        /// <summary>Items that have no subtitle in any of these three-letter languages.</summary>
        public string[] HasNoSubtitleTrackWithLanguages { get; set; }
    }
}

namespace MediaBrowser.Controller.Library
{
    public interface ILibraryManager
    {
        List<BaseItem> GetItemList(InternalItemsQuery query);

        /// <summary>The libraries the item belongs to.</summary>
        List<BaseItem> GetCollectionFolders(BaseItem item);
    }
}

namespace MediaBrowser.Model.Tasks
{
    public class TaskTriggerInfo
    {
        public string Type { get; set; }

        public long? IntervalTicks { get; set; }
    }

    public interface IScheduledTask
    {
        string Name { get; }

        string Key { get; }

        string Description { get; }

        string Category { get; }

        IEnumerable<TaskTriggerInfo> GetDefaultTriggers();

        Task Execute(CancellationToken cancellationToken, IProgress<double> progress);
    }
}
