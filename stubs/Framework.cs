// Stand-in for the maker's agent framework (Torritix.Client.Framework): only the members that the
// plugin calls, written from its callers.
using System;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;
using RestSharp;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;

namespace Torritix.Client.Framework.Interfaces
{
    public interface IAgent
    {
        string RegPathAppProduct { get; }

        void RegisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);

        void UnregisterForEvent(string eventId, EventHandler<EventManagerArgs> handler);

        void RaiseEvent(string eventId, object sender, EventManagerArgs args);

        object FindPluginByGuid(Guid id);

        object FindPluginByType(Type type);

        void NotifyPluginStateChanged();
    }

    public interface ILog
    {
        void Trace(string message);

        void Debug(string message);

        void Info(string message);

        void Info(string format, params object[] args);

        void Warning(string message);

        void Error(string message);
    }

    public interface IRegistryWrapper
    {
        string GetRegKeyString(string path, string name, string defaultValue);

        void SetRegKeyString(string path, string name, string value);

        void DeleteValue(string path, string name, bool throwOnMissing);
    }

    public interface IFrameworkPluginConditionNotification
    {
        Task<PluginCondition> CurrentConditionAsync();
    }
}

namespace Torritix.Client.Framework.Interfaces.AgentEvents
{
    public class EventManagerArgs : EventArgs
    {
        public static new readonly EventManagerArgs Empty = new EventManagerArgs();
    }

    public enum PowerBroadcastStatusChange
    {
        Suspend,
        Resume,
    }

    public class PowerBroadcastEventArgs : EventManagerArgs
    {
        public PowerBroadcastStatusChange Status { get; set; }
    }
}

namespace Torritix.Client.Framework.Common
{
    /// <summary>
    /// A plugin that the agent creates; the host calls Start and Stop.
    /// </summary>
    public abstract class BaseAgentPlugin
    {
        protected BaseAgentPlugin(IAgent agent, string shortName)
        {
            Agent = agent;
            Log = new ConsoleLog(shortName);
        }

        protected IAgent Agent { get; }

        protected ILog Log { get; }

        public void Start() => OnPluginStarting();

        public void Stop() => OnPluginStopping();

        protected abstract void OnPluginStarting();

        protected abstract void OnPluginStopping();

        public abstract AgentPluginInfo GetAgentPluginInfo();
    }

    public class AgentPluginInfo
    {
        public string PluginName { get; set; }

        public Guid PluginGuid { get; set; }

        public string PluginVersion { get; set; }

        public string PluginDescription { get; set; }

        public string PluginApiVersion { get; set; }

        public string PluginState { get; set; }

        public bool PluginEnabled { get; set; }

        public bool PoliciesEnforced { get; set; }
    }

    /// <summary>
    /// A log that writes each line to the console, tagged with the writer's short name.
    /// </summary>
    public sealed class ConsoleLog : ILog
    {
        private readonly string tag;

        public ConsoleLog(string tag) => this.tag = tag;

        public void Trace(string message) => Write("TRACE", message);

        public void Debug(string message) => Write("DEBUG", message);

        public void Info(string message) => Write("INFO", message);

        public void Info(string format, params object[] args) => Write("INFO", string.Format(format, args));

        public void Warning(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{tag}] {level} {message}");
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; }

        public string Name { get; }

        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class PluginRequiresAttribute : Attribute
    {
        public string Id { get; set; }

        public string Version { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.PluginConditions
{
    public class PluginCondition
    {
        public override string ToString() => GetType().Name;
    }

    public class PluginRunningCondition : PluginCondition
    {
    }

    public class PluginErrorCondition : PluginCondition
    {
    }
}

namespace Torritix.Client.Framework.Helper
{
    public static class ValidationUtils
    {
        public static void ThrowIfArgumentNull(object argument, string name)
        {
            if (argument == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }

    /// <summary>
    /// Reads and writes string values under one registry hive.
    /// </summary>
    public sealed class RegistryWrapper : IRegistryWrapper
    {
        public static readonly RegistryWrapper LocalMachine = new RegistryWrapper(Registry.LocalMachine);

        private readonly RegistryKey hive;

        private RegistryWrapper(RegistryKey hive) => this.hive = hive;

        public string GetRegKeyString(string path, string name, string defaultValue)
        {
            using (var key = hive.OpenSubKey(path))
            {
                return key?.GetValue(name) as string ?? defaultValue;
            }
        }

        public void SetRegKeyString(string path, string name, string value)
        {
            using (var key = hive.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        public void DeleteValue(string path, string name, bool throwOnMissing)
        {
            using (var key = hive.OpenSubKey(path, true))
            {
                key?.DeleteValue(name, throwOnMissing);
            }
        }
    }
}

namespace Torritix.Client.Framework.Helper.Extensions
{
    public static class SecureStringExtensions
    {
        public static SecureString ConvertToSecureString(this string value) => new NetworkCredential(string.Empty, value).SecurePassword;

        public static string ConvertToUnsecureString(this SecureString value) => new NetworkCredential(string.Empty, value).Password;
    }
}

namespace Torritix.Client.Framework.Security
{
    /// <summary>
    /// Holds bytes in the clear, so the decrypted bytes are the bytes it was given.
    /// </summary>
    public sealed class SecureByteArray
    {
        public SecureByteArray(byte[] data) => Data = data;

        public byte[] Data { get; }

        public SecureByteArray ToDecryptedBytes(DataProtectionScope scope) => this;
    }

    public static class CryptoHelper
    {
        public static byte[] GenerateRandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            return bytes;
        }
    }
}

namespace Torritix.Client.Framework.Plugin.Communication.Rest
{
    /// <summary>
    /// Sends requests through one RestSharp client whose base address is BaseUri.
    /// </summary>
    public class RestServiceProvider
    {
        public RestServiceProvider(IAgent agent, ILog logger) => Logger = logger;

        protected ILog Logger { get; }

        protected RestClient RestClient { get; } = new RestClient();

        protected Uri BaseUri
        {
            get => RestClient.BaseUrl;
            set => RestClient.BaseUrl = value;
        }

        protected IRestResponse Execute(IRestRequest request) => RestClient.Execute(request);
    }
}
