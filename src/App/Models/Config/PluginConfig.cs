/*
 * Data types for the XML plugin config: the IPluginConfig contract with its PluginConfig
 * implementation, and V1 and V2 version types, each carrying only a VersionType string.
 */
using System;
using System.Xml.Serialization;
using Plugin.AutoClosing.App.Models.Enums;
using Resto.Front.Api.UI;

namespace Plugin.AutoClosing.App.Models.Config
{
    public interface IPluginConfig
    {
        bool? IsEnabled { get; set; }
        ClosedTypes ClosedTypes { get; set; }
        Version Versions { get; set; }
    }

    /// <summary>
    /// XmlInclude names V1 and V2 as the known derived types for XmlSerializer.
    /// </summary>
    [XmlInclude(typeof(V1))]
    [XmlInclude(typeof(V2))]
    public interface IVersion
    {
        string VersionType { get; set; }
    }

    public class PluginConfig : IPluginConfig
    {
        public bool? IsEnabled { get; set; }
        public ClosedTypes ClosedTypes { get; set; }
        public Version Versions { get; set; }
    }

    public class ClosedTypes
    {
    }

    /// <summary>
    /// This config Version shadows System.Version, which is why PluginContextModule aliases it.
    /// </summary>
    public class Version
    {
    }

    public class V1 : IVersion
    {
        public string VersionType { get; set; }
    }

    public class V2 : IVersion
    {
        public string VersionType { get; set; }
    }
}
