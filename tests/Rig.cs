/*
 * Builds a test fixture that joins the plugin to an agent, a device manager and, optionally, a
 * client. The agent works on a registry path unique to each rig. Console.Out is redirected into a
 * synchronised in-memory writer so tests can search the plugin's log. Tests drive the plugin by
 * raising agent events, then inspect the log, the Install registry values, cached data and private
 * plugin fields read through reflection. Dispose undoes the console redirection and the registry
 * writes. Parallel test runs are turned off because Console.Out is shared by the whole process.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Stubs;
using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.SaInsights.Agent.Plugin.AutoConfig;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The plugin joined to the stand-in agent, device manager and SupportAssist client as the example
    /// joins them, on a product registry path of its own, with the console log captured.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        public const string DeviceManagerReady = "{89A33CD3-4928-4E34-A0EA-7DCF5C27F1D9}";
        public const string PowerEvent = "{0C8444C4-22DF-4C24-86DE-0198B828DEEF}";
        /// <summary>
        /// A new GUID for each rig keeps every test's registry keys apart, and Dispose deletes this
        /// whole subtree.
        /// </summary>
        public readonly string Product = @"SOFTWARE\SaAutoConfigTests\" + Guid.NewGuid().ToString("N");
        public readonly Agent Agent;
        public readonly DeviceManager DeviceManager;
        public readonly SupportAssistClient Client = new SupportAssistClient();
        public readonly SaAutoConfigPlugin Plugin;
        /// <summary>
        /// The handler registered in the constructor counts here with Interlocked, so the count
        /// stays exact if that handler runs on several threads at once.
        /// </summary>
        public int RegisteredEvents;
        public TenancyService Tenancy;
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter writer;
        private readonly TextWriter console = Console.Out;

        public Rig(bool withClient = true)
        {
            // Threads writing at the same moment go through this wrapper, and the Log getter locks
            // on the same object to read a consistent snapshot.
            writer = TextWriter.Synchronized(output);
            Console.SetOut(writer);
            Agent = new Agent(Product);
            DeviceManager = new DeviceManager(Agent);
            Agent.AddPlugin(DeviceManager);
            // With withClient false, the client plugin is never added, so tests can run the plugin
            // without it.
            if (withClient)
            {
                Agent.AddPlugin(Client);
            }

            Agent.RegisterForEvent("{969397D0-D012-452A-8EFC-79FCDC5F2F19}", (s, e) => Interlocked.Increment(ref RegisteredEvents));
            Plugin = new SaAutoConfigPlugin(Agent);
            Agent.AddPlugin(Plugin);
            Plugin.Start();
        }

        public string Log
        {
            get
            {
                // The synchronised writer locks itself while it writes.
                lock (writer)
                {
                    return output.ToString();
                }
            }
        }

        public static string FreeAddress()
        {
            // Binding to port 0 lets the operating system choose an unused loopback port, which is
            // read back and released before the address is returned.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return $"http://127.0.0.1:{port}/";
        }

        /// <summary>
        /// Starts the tenancy stand-in with tenants given as id=name and writes its address into
        /// Install\BaseUri, as the installer does.
        /// </summary>
        public string StartTenancy(params string[] tenants)
        {
            string address = FreeAddress();
            Tenancy = new TenancyService(address, tenants, Console.Out);
            SetInstall("BaseUri", address);
            return address;
        }

        public void SetInstall(string name, string value) => RegistryWrapper.LocalMachine.SetRegKeyString(Product + @"\Install", name, value);

        public string Install(string name) => RegistryWrapper.LocalMachine.GetRegKeyString(Product + @"\Install", name, null);

        /// <summary>
        /// Reads back a value the plugin stored, using the plugin's own data utility on the same
        /// agent.
        /// </summary>
        public string Cached(string name) => new SaAutoConfigDataUtility(Agent, null).LoadData<string>(name);

        /// <summary>
        /// Sets the first registration id fetch to run this many milliseconds after device-manager-ready.
        /// </summary>
        public void FetchAfter(int ms) => Field("_regIdInitialLoaderIntervalMs").SetValue(Plugin, ms);

        /// <summary>
        /// Returns the value of a non-public instance field of the plugin, looked up by name.
        /// </summary>
        public object Private(string name) => Field(name).GetValue(Plugin);

        public void Ready() => Agent.RaiseEvent(DeviceManagerReady, Agent, EventManagerArgs.Empty);

        public void Power(PowerBroadcastStatusChange status) => Agent.RaiseEvent(PowerEvent, Agent, new PowerBroadcastEventArgs { Status = status });

        public int Count(string text)
        {
            string log = Log;
            // Counts non-overlapping occurrences, and text must be non-empty. For example, a log
            // "abab" with text "ab" gives (4 - 0) / 2 = 2.
            return (log.Length - log.Replace(text, string.Empty).Length) / text.Length;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times, 100 ms apart, for about ten seconds. The final assert checks
            // once more, so a success that arrives late still passes.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            Assert.True(condition());
        }

        private static FieldInfo Field(string name) => typeof(SaAutoConfigPlugin).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);

        public void Dispose()
        {
            // The plugin is stopped before the console is restored, so its last output is still
            // captured. Passing false means deleting a missing registry tree does not throw.
            Plugin.Stop();
            Tenancy?.Dispose();
            Console.SetOut(console);
            Registry.LocalMachine.DeleteSubKeyTree(Product, false);
        }
    }
}
