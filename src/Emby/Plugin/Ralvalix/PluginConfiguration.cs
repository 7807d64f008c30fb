using MediaBrowser.Model.Plugins;
using Ralvalix.Plugins.Core;

namespace Emby.Plugin.Ralvalix
{
    /// <summary>Persisted settings. Emby's configuration page renders these check marks.</summary>
    public class PluginConfiguration : BasePluginConfiguration
    {
        /// <summary>Empty means the free keyless tier; a Ralvalix Subs Pro key rides in this field.</summary>
        public string ApiKey { get; set; } = string.Empty;
        /// <summary>Strip tags and font styling, so every row loads on every player.</summary>
        public bool Plain { get; set; }
        /// <summary>
        /// No default is set, so this starts at 0 and is passed to the core options unchanged.
        /// </summary>
        public int MaxLines { get; set; }
        /// <summary>Minimum cue duration in seconds; 0 leaves timings alone.</summary>
        public double MinDuration { get; set; }
        /// <summary>Strip speaker labels and sound cues before serving.</summary>
        public bool StripSdh { get; set; }
        /// <summary>Mask swear words in downloaded subtitles.</summary>
        public bool MaskProfanity { get; set; }
        /// <summary>Second language rows.</summary>
        public string DualLanguage { get; set; } = string.Empty;
        /// <summary>Machine translate rows into the requested language (Pro key).</summary>
        public bool AiTranslate { get; set; }
        /// <summary>Offer the per-movie synced subtitle (Pro key).</summary>
        public bool OfferSynced { get; set; }
        /// <summary>Offer the per-movie fixed subtitle (Pro key).</summary>
        public bool OfferFix { get; set; }
        /// <summary>Send the release and codec hints so sync and fix choose well; off restores plain queries.</summary>
        public bool SendFileHints { get; set; } = true;
        /// <summary>The scheduled task generates subtitles with AI for items that lack one (Pro key).</summary>
        public bool TranscribeEnabled { get; set; }
        /// <summary>Audio languages that get generated, comma separated, e.g. en,fi.</summary>
        public string TranscribeLanguages { get; set; } = "en";
        /// <summary>At most this many items per run, so the key is never emptied in one task.</summary>
        public int TranscribeMaxItems { get; set; } = 5;
        /// <summary>Only these libraries, comma separated by name; empty means all.</summary>
        public string TranscribeLibraries { get; set; } = string.Empty;

        /// <summary>The core options these settings describe.</summary>
        public RalvalixOptions ToOptions() =>
            new RalvalixOptions
            {
                Plain = Plain,
                MaxLines = MaxLines,
                MinDuration = MinDuration,
                StripSdh = StripSdh,
                Clean = MaskProfanity,
                DualLanguage = DualLanguage,
                AiTranslate = AiTranslate,
                OfferSynced = OfferSynced,
                OfferFix = OfferFix
            };
    }
}
