// Stand-ins for the host programs: the agent that loads the plugin, its device manager plugin and the
// SupportAssist client plugin. They hold what they are given and do no more than lets the plugin run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.ProxyApi.Contracts;

namespace Stubs
{
    /// <summary>
    /// Stands in for the agent: holds its plugins and an event table for one product registry path.
    /// </summary>
    public sealed class Agent : IAgent
    {
        private readonly List<object> plugins = new List<object>();
        private readonly Dictionary<string, EventHandler<EventManagerArgs>> events =
            new Dictionary<string, EventHandler<EventManagerArgs>>(StringComparer.OrdinalIgnoreCase);

        public Agent(string regPathAppProduct) => RegPathAppProduct = regPathAppProduct;

        public string RegPathAppProduct { get; }

        public void AddPlugin(object plugin)
        {
            lock (plugins)
            {
                plugins.Add(plugin);
            }
        }

        public object FindPluginByGuid(Guid id) =>
            Find(p => p.GetType().GetCustomAttribute<PluginAttribute>() is PluginAttribute a && new Guid(a.Id) == id);

        public object FindPluginByType(Type type) => Find(type.IsInstanceOfType);

        public void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
        {
            lock (events)
            {
                events.TryGetValue(eventId, out var handlers);
                events[eventId] = handlers + handler;
            }
        }

        public void UnregisterForEvent(string eventId, EventHandler<EventManagerArgs> handler)
        {
            lock (events)
            {
                events.TryGetValue(eventId, out var handlers);
                events[eventId] = handlers - handler;
            }
        }

        public void RaiseEvent(string eventId, object sender, EventManagerArgs args)
        {
            EventHandler<EventManagerArgs> handlers;
            lock (events)
            {
                events.TryGetValue(eventId, out handlers);
            }

            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [AGENT] Event {eventId} raised by {sender.GetType().Name}.");
            handlers?.Invoke(sender, args);
        }

        public void NotifyPluginStateChanged()
        {
            foreach (var plugin in Find<BaseAgentPlugin>())
            {
                var info = plugin.GetAgentPluginInfo();
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [AGENT] {info.PluginName}: {info.PluginState}");
            }
        }

        private object Find(Func<object, bool> match) => Find<object>().FirstOrDefault(match);

        private List<T> Find<T>()
        {
            lock (plugins)
            {
                return plugins.OfType<T>().ToList();
            }
        }
    }

    /// <summary>
    /// Stands in for the device manager plugin: registering only marks the device registered.
    /// </summary>
    public sealed class DeviceManager : IDeviceManager
    {
        private readonly IAgent agent;
        private readonly ILog log = new ConsoleLog("DEVMGR");

        public DeviceManager(IAgent agent) => this.agent = agent;

        public RemoteCertificateValidationCallback RemoteCertificateVerifier { get; set; }

        public string HostNameSalt { get; set; }

        public bool IsRegistered { get; private set; }

        public void InvokeDeviceRegistration()
        {
            log.Info("Registering the device.");
            IsRegistered = true;
            Evaluate();
        }

        public void TriggerFreshRegistration(string reason)
        {
            log.Info($"Fresh registration asked for by {reason}.");
            IsRegistered = false;
            Evaluate();
        }

        private void Evaluate() => (agent.FindPluginByType(typeof(IRegistrationEvaluator)) as IRegistrationEvaluator)?.EvaluateRegistrationStatus();
    }

    /// <summary>
    /// Stands in for the SupportAssist client plugin: answers the tenant id, proxy and condition it
    /// was given.
    /// </summary>
    [Plugin("{e94e0a47-afd9-411a-b95b-7e3c7e42dabb}", "SupportAssist Client")]
    public sealed class SupportAssistClient : IClientProxyApi, IFrameworkPluginConditionNotification
    {
        public string TenantId { get; set; }

        public Proxy Proxy { get; set; }

        public PluginCondition Condition { get; set; } = new PluginRunningCondition();

        public Task<string> GetTenantIdAsync() => Task.FromResult(TenantId);

        public Task<Proxy> GetProxyAsync() => Task.FromResult(Proxy);

        public Task<PluginCondition> CurrentConditionAsync() => Task.FromResult(Condition);
    }
}
