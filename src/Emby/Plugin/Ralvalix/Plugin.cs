using System;
using System.Collections.Generic;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace Emby.Plugin.Ralvalix
{
    /// <summary>
    /// Ralvalix Subs for Emby: wires Ralvalix.Plugins.Core to Emby's subtitle provider API.
    /// </summary>
    public class Plugin : BasePlugin<PluginConfiguration>, IHasWebPages
    {
        /// <summary>
        /// Emby creates the plugin once at load, so the constructor publishes the instance for the
        /// task and provider, which hold no reference to it.
        /// </summary>
        public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
            : base(applicationPaths, xmlSerializer)
        {
            // Until this runs, Instance is null; readers use null-conditional access and fall back
            // to defaults.
            Instance = this;
        }

        /// <summary>The loaded plugin, so components can read configuration and user agents.</summary>
        public static Plugin Instance { get; private set; }

        /// <summary>The user agent every Ralvalix call announces, built off this assembly's version.</summary>
        public static string UserAgent
        {
            get
            {
                // A null Version falls back to 0.0.0 so the user agent always has three numbers.
                var version = typeof(Plugin).Assembly.GetName().Version ?? new Version(0, 0, 0);
                // Build is -1 when the version has only two parts, so it is clamped to 0, e.g. 1.4
                // gives ralvalix-emby/1.4.0.
                return "ralvalix-emby/" + version.Major + "." + version.Minor + "."
                    + Math.Max(version.Build, 0);
            }
        }

        public override string Name => "Ralvalix Subs";

        public override string Description =>
            "Subtitles from Ralvalix Subs: the free sources on any key, more with a Pro key.";

        /// <summary>
        /// The plugin id must never change, or Emby treats it as a different plugin and loses saved
        /// settings.
        /// </summary>
        private static readonly Guid PluginId = Guid.Parse("f4e7e8bd-9f45-4cd9-8090-2eabb0fbde32");

        public override Guid Id => PluginId;

        public IEnumerable<PluginPageInfo> GetPages()
        {
            // Resource paths follow the namespace, so renaming the namespace without moving the
            // embedded files breaks both pages.
            yield return new PluginPageInfo
            {
                Name = "wyziesubs",
                DisplayName = "Ralvalix Subs",
                EmbeddedResourcePath = GetType().Namespace + ".Configuration.configPage.html"
            };
            yield return new PluginPageInfo
            {
                Name = "wyziesubsjs",
                EmbeddedResourcePath = GetType().Namespace + ".Configuration.configPage.js"
            };
        }
    }
}
