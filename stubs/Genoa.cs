// Stand-in for the maker's common plugin library (Torritix.Genoa.*): only the members that the
// plugin calls, written from its callers.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Xml.Serialization;
using RestSharp;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.SupportAssist.Client.Plugin.ProxyApi.Contracts;

namespace Torritix.Genoa.Agent.Interfaces
{
    public interface IDeviceManager
    {
        RemoteCertificateValidationCallback RemoteCertificateVerifier { get; set; }

        string HostNameSalt { get; set; }

        bool IsRegistered { get; }

        void InvokeDeviceRegistration();

        void TriggerFreshRegistration(string reason);
    }
}

namespace Torritix.Genoa.Agent.Interfaces.DataModels
{
    /// <summary>
    /// The tenancy service's answer to a registration.
    /// </summary>
    public class AutoConfigResponse
    {
        public string Name { get; set; }

        public string ApiKey { get; set; }

        public string InsightsBaseUri { get; set; }

        public string RegistrationGatewayProxyUri { get; set; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common
{
    public static class PluginLookup
    {
        public static class SaAutoConfig
        {
            public static readonly Guid Guid = new Guid("{C91D7A0C-F946-46E9-86AB-A4DCFB751FA9}");
        }
    }

    public static class CertificatePinningHashes
    {
        /// <summary>
        /// The pinned hashes can't be had: the verifier accepts a certificate only when the
        /// ordinary chain check passed.
        /// </summary>
        public static RemoteCertificateValidationCallback CreateCertificateVerifier() =>
            (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
    }

    public static class SaltHashes
    {
        /// <summary>
        /// A placeholder: the maker's salt can't be had.
        /// </summary>
        public const string HostNameSalt = "stand-in host name salt";
    }

    /// <summary>
    /// Hands notifications on for the inventory, which here is the log.
    /// </summary>
    public sealed class InventoryNotifier
    {
        private readonly string pluginId;
        private readonly Func<ILog> log;

        public InventoryNotifier(IAgent agent, AgentPluginInfo pluginInfo, string pluginId, Func<ILog> log)
        {
            this.pluginId = pluginId;
            this.log = log;
        }

        public void NotifyInventoryPlugin(InventoryNotification notification) =>
            log()?.Info($"Inventory {pluginId}: {notification.type} {notification.NotificationPayload?.PluginName}: {notification.NotificationPayload?.PluginState}");
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.DataModels
{
    public enum InventoryNotificationType
    {
        UpdatePluginStatus,
    }

    public class InventoryNotification
    {
        public InventoryNotificationType type { get; set; }

        public AgentPluginInfo NotificationPayload { get; set; }
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Interfaces
{
    public interface IRegistrationEvaluator
    {
        void EvaluateRegistrationStatus();
    }

    public interface IRestSAProxyUpdater
    {
        void ReConfigureSAProxy();
    }
}

namespace Torritix.Genoa.Agent.Plugin.Common.Utilities
{
    public interface IPluginData
    {
    }

    public interface IPluginDataUtility
    {
        void SaveData(string name, object value);

        T LoadData<T>(string name);
    }

    /// <summary>
    /// The plugin cache: TData as XML and the named values, kept in the registry under the agent's
    /// product key, read when the utility is made and written at once.
    /// </summary>
    public abstract class BasePluginDataUtility<TData> : IPluginDataUtility
        where TData : class, IPluginData, new()
    {
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(TData));
        private readonly IRegistryWrapper registry = RegistryWrapper.LocalMachine;
        private readonly ILog log;
        private readonly string cachePath;
        private readonly TData data;

        protected BasePluginDataUtility(IAgent agent, ILog log)
        {
            this.log = log;
            cachePath = Path.Combine(agent.RegPathAppProduct, "PluginCache", PluginCacheIdentifier);
            string xml = registry.GetRegKeyString(cachePath, typeof(TData).Name, string.Empty);
            data = string.IsNullOrEmpty(xml) ? new TData() : (TData)Serializer.Deserialize(new StringReader(xml));
        }

        protected abstract string PluginCacheIdentifier { get; }

        public void SaveData(string name, object value) => registry.SetRegKeyString(cachePath, name, Convert.ToString(value));

        public T LoadData<T>(string name)
        {
            string value = registry.GetRegKeyString(cachePath, name, null);
            return value == null ? default : (T)Convert.ChangeType(value, typeof(T));
        }

        public TResult ReadPluginData<TResult>(Func<TData, TResult> read)
        {
            lock (data)
            {
                return read(data);
            }
        }

        public void UpdatePluginData(Action<TData> update)
        {
            lock (data)
            {
                update(data);
            }
        }

        public bool SecureSavePluginCache()
        {
            try
            {
                var xml = new StringWriter();
                lock (data)
                {
                    Serializer.Serialize(xml, data);
                }

                registry.SetRegKeyString(cachePath, typeof(TData).Name, xml.ToString());
                return true;
            }
            catch (Exception ex)
            {
                log?.Error($"{nameof(SecureSavePluginCache)}: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Points a shared RestClient at the SupportAssist client's proxy, or sends directly when it
    /// has none.
    /// </summary>
    public sealed class RestSAProxyUpdater : IRestSAProxyUpdater
    {
        private static readonly Guid SupportAssistClientId = new Guid("{e94e0a47-afd9-411a-b95b-7e3c7e42dabb}");
        private readonly IAgent agent;
        private readonly Func<ILog> log;
        private readonly RestClient restClient;

        public RestSAProxyUpdater(IAgent agent, Func<ILog> log, RestClient restClient)
        {
            this.agent = agent;
            this.log = log;
            this.restClient = restClient;
        }

        public void ReConfigureSAProxy()
        {
            var client = agent.FindPluginByGuid(SupportAssistClientId) as IClientProxyApi;
            string address = client?.GetProxyAsync().GetAwaiter().GetResult()?.ProxyAddress;
            restClient.Proxy = string.IsNullOrEmpty(address) ? new WebProxy() : new WebProxy(address);
            log()?.Trace($"{nameof(ReConfigureSAProxy)}: Proxy {(string.IsNullOrEmpty(address) ? "none" : address)}.");
        }
    }
}
