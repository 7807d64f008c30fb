// Stands in for Emby Server's plugin SDK: the configuration, serialization, logging and plugin
// base types that the plugin uses, and no more.
using System;
using System.IO;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace MediaBrowser.Common.Configuration
{
    /// <summary>The server's folders.</summary>
    public interface IApplicationPaths
    {
        /// <summary>Where plugins keep their own data.</summary>
        string PluginsPath { get; }

        /// <summary>Where plugin settings files are saved.</summary>
        string PluginConfigurationsPath { get; }
    }
}

namespace MediaBrowser.Model.Serialization
{
    /// <summary>Reads and writes objects as XML files.</summary>
    public interface IXmlSerializer
    {
        object DeserializeFromFile(Type type, string file);

        void SerializeToFile(object obj, string file);
    }
}

namespace MediaBrowser.Model.Logging
{
    public interface ILogManager
    {
        ILogger GetLogger(string name);
    }

    public interface ILogger
    {
        void Info(string message, params object[] paramList);

        void Warn(string message, params object[] paramList);

        void Debug(string message, params object[] paramList);
    }
}

namespace MediaBrowser.Model.Plugins
{
    public class BasePluginConfiguration
    {
    }

    public class PluginPageInfo
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string EmbeddedResourcePath { get; set; }
    }

    /// <summary>A plugin with pages in the server's dashboard.</summary>
    public interface IHasWebPages
    {
        System.Collections.Generic.IEnumerable<PluginPageInfo> GetPages();
    }
}

namespace MediaBrowser.Common.Plugins
{
    /// <summary>
    /// A plugin with settings of type T, kept in an XML file named after the plugin's assembly.
    /// </summary>
    public abstract class BasePlugin<T> where T : BasePluginConfiguration, new()
    {
        private readonly IApplicationPaths _paths;
        private readonly IXmlSerializer _serializer;
        private T _configuration;

        protected BasePlugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        {
            _paths = applicationPaths;
            _serializer = xmlSerializer;
        }

        public abstract string Name { get; }

        public virtual string Description => string.Empty;

        public abstract Guid Id { get; }

        private string AssemblyName => GetType().Assembly.GetName().Name;

        public string ConfigurationFilePath =>
            Path.Combine(_paths.PluginConfigurationsPath, AssemblyName + ".xml");

        /// <summary>The plugin's own data folder, created on first use.</summary>
        public string DataFolderPath =>
            Directory.CreateDirectory(Path.Combine(_paths.PluginsPath, AssemblyName)).FullName;

        /// <summary>Read from the settings file on first use; defaults are saved there when there is none.</summary>
        public T Configuration
        {
            get
            {
                if (_configuration == null)
                {
                    var file = ConfigurationFilePath;
                    if (File.Exists(file))
                    {
                        _configuration = (T)_serializer.DeserializeFromFile(typeof(T), file);
                    }
                    else
                    {
                        _configuration = new T();
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        _serializer.SerializeToFile(_configuration, file);
                    }
                }
                return _configuration;
            }
        }
    }
}
