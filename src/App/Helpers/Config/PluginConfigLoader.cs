/*
 * Loads the plugin's settings by reading PluginConfig.xml from the front office's configs
 * directory and deserializing its text with FromXml as a PluginConfig.
 */
using System.IO;

using Plugin.AutoClosing.App.Extensions;
using Plugin.AutoClosing.App.Models.Config;

namespace Plugin.AutoClosing.App.Helpers.Config
{
    public class PluginConfigLoader
    {
        /// <summary>
        /// Reads PluginConfig.xml from the configs directory.
        /// </summary>
        public IPluginConfig Load()
        {
            var fileName = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "PluginConfig.xml");
            // If the file is missing, ReadAllText throws and no defaults are used.
            return File.ReadAllText(fileName).FromXml<PluginConfig>();
        }
    }
}
