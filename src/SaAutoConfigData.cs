/*
 * Holds the plugin's persisted settings, serialized as XML under the root SaAutoConfigData: an SA
 * proxy element and a registration id that starts as an empty string rather than null.
 */
using System.Diagnostics.CodeAnalysis;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.SupportAssist.Client.DomainModel;
using System.Xml.Serialization;

namespace Torritix.SaInsights.Agent.Plugin.AutoConfig
{
    [ExcludeFromCodeCoverage]
    [XmlRoot("SaAutoConfigData")]
    public sealed class SaAutoConfigData : IPluginData
    {
        [XmlElement("SAProxy")]
        public Proxy SAProxy { get; set; }

        [XmlElement("RegistrationId")]
        public string RegistrationId { get; set; } = string.Empty;
    }
}
