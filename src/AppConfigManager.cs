/*
 * Keeps one shared AppConfig for the process, stored as XML under the local data folder. Config
 * loads it lazily on first read. Save writes whatever Config holds at that moment, so changes made
 * to the returned object are what get written.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace DWGExporter
{
    internal static class AppConfigManager
    {
        private static AppConfig _config;

        /// <summary>
        /// Calling Load directly returns a fresh copy and never replaces this cached instance.
        /// </summary>
        public static AppConfig Config => _config ??= Load();

        /// <summary>
        /// Reads the config file. A missing or unreadable file gives the defaults.
        /// </summary>
        public static AppConfig Load()
        {
            try
            {
                using var stream = File.OpenRead(LocalDataPaths.ConfigFile);
                return (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(stream);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
            {
                return new AppConfig();
            }
        }

        public static void Save()
        {
            // File.Create needs the folder to exist, and it truncates an existing file before the
            // new XML is written.
            Directory.CreateDirectory(LocalDataPaths.Root);
            using var stream = File.Create(LocalDataPaths.ConfigFile);
            new XmlSerializer(typeof(AppConfig)).Serialize(stream, Config);
        }
    }
}
