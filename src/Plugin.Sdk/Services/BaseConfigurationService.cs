/*
 * Loads and saves a typed config as XML in the host's config folder and caches it in IAppCache,
 * keyed by the full path of ConfigFileName. Get falls back from ConfigFileName to
 * BaseConfigFileName to GetDefaultConfig. Save writes ConfigFileName and replaces the cached
 * value.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using LazyCache;
using Resto.Front.Api;
using Serilog;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// A config kept as XML in the plug-in's config folder: ConfigFileName, else BaseConfigFileName, else the default.
    /// </summary>
    public abstract class BaseConfigurationService<T> where T : class
    {
        private readonly IPluginIntegrationService _integrationService;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;
        private readonly XmlSerializer _serializer = new XmlSerializer(typeof(T));

        protected BaseConfigurationService(IPluginIntegrationService integrationService, IAppCache appCache, ILogger logger)
        {
            _integrationService = integrationService;
            _appCache = appCache;
            _logger = logger;
        }

        protected abstract string BaseConfigFileName { get; }

        protected abstract string ConfigFileName { get; }

        protected abstract T GetDefaultConfig();

        public T Get()
        {
            // The key is always ConfigFileName's path, even when the value came from the base file
            // or the default. A fallback result therefore stays cached, and a config file written
            // later is not read while the entry lives.
            return _appCache.GetOrAdd(GetPath(ConfigFileName), () => Read(ConfigFileName) ?? Read(BaseConfigFileName) ?? GetDefaultConfig());
        }

        public void Save(T config)
        {
            var path = GetPath(ConfigFileName);
            using (var stream = File.Create(path))
            {
                _serializer.Serialize(stream, config);
            }

            _appCache.Add(path, config);
        }

        private T Read(string fileName)
        {
            try
            {
                var path = GetPath(fileName);
                // A missing file gives null without logging. An unreadable or invalid file is
                // logged and also gives null, so Get moves to the next source: a config.xml
                // holding "not xml" falls through to the base file.
                if (!File.Exists(path))
                {
                    return null;
                }

                using (var stream = File.OpenRead(path))
                {
                    return (T)_serializer.Deserialize(stream);
                }
            }
            catch (Exception e)
            {
                _logger?.Error(e, e.Message);
                return null;
            }
        }

        private string GetPath(string fileName)
        {
            return Path.Combine(_integrationService.GetConfigsDirectoryPath(), fileName);
        }
    }
}
