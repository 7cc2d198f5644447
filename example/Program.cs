// Does the agent's part: loads the plugin into the stand-in agent beside the stand-in device manager
// and SupportAssist client, raises device-manager-ready, then power events read from standard input.
using System;
using System.IO;
using Stubs;
using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.SaInsights.Agent.Plugin.AutoConfig;
using Torritix.SupportAssist.Client.DomainModel;

public static class Program
{
    private const string ProductKey = @"SOFTWARE\SaAutoConfigExample";

    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Example.exe <tenancy address> <registration id> [proxy address]");
            return;
        }

        var agent = new Agent(ProductKey);
        // As the installer does.
        RegistryWrapper.LocalMachine.SetRegKeyString(Path.Combine(ProductKey, "Install"), "BaseUri", args[0]);
        // The device manager and the client go into the agent before the plugin is made and
        // started. Lookups by type, or by the Guid in the client's Plugin attribute, can then find
        // them.
        agent.AddPlugin(new DeviceManager(agent));
        agent.AddPlugin(new SupportAssistClient { TenantId = args[1], Proxy = new Proxy { ProxyAddress = args.Length > 2 ? args[2] : null } });

        var plugin = new SaAutoConfigPlugin(agent);
        agent.AddPlugin(plugin);
        plugin.Start();
        agent.RaiseEvent("{89A33CD3-4928-4E34-A0EA-7DCF5C27F1D9}", agent, EventManagerArgs.Empty);

        string line;
        // Input is trimmed and compared case-sensitively, so only lowercase suspend or resume
        // raises a power event. Other lines are ignored, and quit or end of input stops the
        // plugin.
        while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
        {
            if (line == "suspend" || line == "resume")
            {
                var status = (PowerBroadcastStatusChange)Enum.Parse(typeof(PowerBroadcastStatusChange), line, true);
                agent.RaiseEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", agent, new PowerBroadcastEventArgs { Status = status });
            }
        }

        plugin.Stop();
    }
}
