using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.SaInsights.Agent.Plugin.AutoConfig;
using Torritix.SupportAssist.Client.DomainModel;
using Xunit;

namespace Tests
{
    public class PluginTests
    {
        private const string Inventory = "Inventory {C91D7A0C-F946-46E9-86AB-A4DCFB751FA9}: UpdatePluginStatus Support Assist Auto Configuration Plugin: ";

        [Fact]
        public void StartLogsStartingAndHandlesBothEvents()
        {
            using (var rig = new Rig())
            {
                Assert.Contains("INFO The Support Assist Auto Configuration plugin is starting.", rig.Log);
                Assert.Contains("[AGENT] Support Assist Auto Configuration Plugin: Starting", rig.Log);

                rig.Power(PowerBroadcastStatusChange.Suspend);
                rig.Ready();

                Assert.Contains("OnPowerBroadcastEvent: Status = Suspend", rig.Log);
                Assert.Contains("OnDeviceManagerReady: Device Manager is ready.", rig.Log);
            }
        }

        [Fact]
        public void PluginInfoComesFromResources()
        {
            using (var rig = new Rig())
            {
                var info = rig.Plugin.GetAgentPluginInfo();

                Assert.Equal("Support Assist Auto Configuration Plugin", info.PluginName);
                Assert.Equal(new Guid("{C91D7A0C-F946-46E9-86AB-A4DCFB751FA9}"), info.PluginGuid);
                Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(SaAutoConfigPlugin).Assembly.Location).FileVersion, info.PluginVersion);
                Assert.StartsWith("Registers the device with the tenancy service", info.PluginDescription);
                Assert.Equal("Starting", info.PluginState);
            }
        }

        [Fact]
        public void DeviceManagerReadyImports9xIdAndRegistersWithTenancy()
        {
            using (var rig = new Rig())
            {
                string address = rig.StartTenancy("1111=Contoso");
                rig.SetInstall("RegistrationID", "1111");

                rig.Ready();

                Assert.NotNull(rig.DeviceManager.RemoteCertificateVerifier);
                Assert.Equal(SaltHashes.HostNameSalt, rig.DeviceManager.HostNameSalt);
                Assert.Equal("1111", rig.Plugin.RegistrationId);
                Assert.Equal(300000, ((System.Timers.Timer)rig.Private("_regIdLoaderTimer")).Interval);
                Assert.Contains("[TENANCY] POST /satenancy/TenantRegister/VerifyTenant 200", rig.Log);
                Assert.Equal("Contoso", rig.Cached("Name"));
                Assert.NotEmpty(rig.Cached("ApiKey"));
                Assert.Equal(address + "insights/", rig.Cached("BaseUri"));
                Assert.Null(rig.Install("BaseUri"));
                Assert.True(rig.DeviceManager.IsRegistered);
                Assert.Equal(1, rig.RegisteredEvents);
                Assert.Contains(Inventory + "Starting", rig.Log);

                // With the Install key gone, a later registration still goes to the tenancy service.
                rig.DeviceManager.TriggerFreshRegistration("test");
                Assert.Equal(2, rig.Count("[TENANCY] POST /satenancy/TenantRegister/VerifyTenant 200"));
            }
        }

        [Fact]
        public void EvaluationWaitsForIdBacksOffOnFailureAndResetsOnSuccess()
        {
            using (var rig = new Rig())
            {
                rig.Ready();
                Assert.Contains("EvaluateRegistrationStatus: Registration Id is not yet available.", rig.Log);

                rig.Plugin.RegistrationId = "1111";
                rig.Plugin.EvaluateRegistrationStatus();
                rig.Plugin.EvaluateRegistrationStatus();
                Assert.Contains("Retrying device settings pull in 120000 ms.", rig.Log);
                Assert.Contains("Retrying device settings pull in 240000 ms.", rig.Log);

                rig.StartTenancy("1111=Contoso");
                rig.Plugin.EvaluateRegistrationStatus();
                Assert.True(rig.DeviceManager.IsRegistered);
                Assert.Equal(1, rig.RegisteredEvents);

                rig.Tenancy.Tenants.Clear();
                rig.DeviceManager.TriggerFreshRegistration("test");
                Assert.Contains("[TENANCY] POST /satenancy/TenantRegister/VerifyTenant 401", rig.Log);
                Assert.Equal(2, rig.Count("Retrying device settings pull in 120000 ms."));
            }
        }

        /// <summary>
        /// Each case fails registration in its own way: no BaseUri, a service that knows only 2222
        /// and answers 401, a free address with no listener, a BaseUri that is not a URI, and a
        /// listener that sends no body. In every case the id is still imported and removed from the
        /// Install key, while ApiPath stays, nothing is cached and a retry is set.
        /// </summary>
        [Theory]
        [InlineData("no BaseUri")]
        [InlineData("unknown tenant")]
        [InlineData("nothing listening")]
        [InlineData("malformed BaseUri")]
        [InlineData("empty body")]
        public void FailedRegistrationKeepsInstallKeyAndRetries(string failure)
        {
            using (var rig = new Rig())
            using (var listener = new HttpListener())
            {
                rig.SetInstall("ApiPath", "satenancy/TenantRegister/VerifyTenant");
                switch (failure)
                {
                    case "unknown tenant":
                        rig.StartTenancy("2222=Fabrikam");
                        break;
                    case "nothing listening":
                        rig.SetInstall("BaseUri", Rig.FreeAddress());
                        break;
                    case "malformed BaseUri":
                        rig.SetInstall("BaseUri", "::not an address::");
                        break;
                    case "empty body":
                        string address = Rig.FreeAddress();
                        listener.Prefixes.Add(address);
                        listener.Start();
                        // This answers one request only, closing the response with HttpListener's
                        // default status 200 and an empty body.
                        listener.BeginGetContext(r => listener.EndGetContext(r).Response.Close(), null);
                        rig.SetInstall("BaseUri", address);
                        break;
                }

                rig.SetInstall("RegistrationID", "1111");
                rig.Ready();

                Assert.Contains("Retrying device settings pull in 120000 ms.", rig.Log);
                Assert.Equal("1111", rig.Plugin.RegistrationId);
                Assert.Null(rig.Install("RegistrationID"));
                Assert.NotNull(rig.Install("ApiPath"));
                Assert.False(rig.DeviceManager.IsRegistered);
                Assert.Null(rig.Cached("ApiKey"));
            }
        }

        [Fact]
        public void ApiPathFromInstallKeyIsPostedTo()
        {
            using (var rig = new Rig())
            {
                rig.StartTenancy("1111=Contoso");
                rig.SetInstall("ApiPath", "v2/satenancy/TenantRegister/VerifyTenant");
                rig.Plugin.RegistrationId = "1111";

                rig.Ready();

                Assert.Contains("[TENANCY] POST /v2/satenancy/TenantRegister/VerifyTenant 200", rig.Log);
                Assert.True(rig.DeviceManager.IsRegistered);
            }
        }

        [Fact]
        public void FetchedNewIdIsSavedAndRegisteredKeepingEarlierProxy()
        {
            using (var rig = new Rig())
            {
                rig.StartTenancy("1111=Contoso");
                // The client returns a Proxy with no address. The test expects the plugin's
                // earlier SAProxy to stay while the fetched id 1111 is saved and registered.
                rig.Plugin.SAProxy = new Proxy { ProxyAddress = "http://127.0.0.1:3128/" };
                rig.Client.TenantId = "1111";
                rig.Client.Proxy = new Proxy();
                rig.FetchAfter(200);

                rig.Ready();

                Rig.WaitFor(() => rig.DeviceManager.IsRegistered);
                Assert.Equal("1111", rig.Plugin.RegistrationId);
                Assert.Equal("http://127.0.0.1:3128/", rig.Plugin.SAProxy.ProxyAddress);
            }
        }

        [Fact]
        public void ChangedIdTriggersFreshRegistrationAndSameIdChangesNothing()
        {
            using (var rig = new Rig())
            {
                rig.StartTenancy("1111=Contoso", "2222=Fabrikam");
                rig.Plugin.RegistrationId = "1111";
                rig.Client.TenantId = "1111";
                rig.FetchAfter(200);
                rig.Ready();
                Rig.WaitFor(() => rig.Log.Contains("Registration Id has not changed."));

                Assert.DoesNotContain("Fresh registration", rig.Log);

                rig.Client.TenantId = "2222";
                rig.Ready();
                Rig.WaitFor(() => rig.Cached("Name") == "Fabrikam");
                Assert.Equal("2222", rig.Plugin.RegistrationId);
                Assert.Contains("Fresh registration asked for by ValidateSARegistrationID.", rig.Log);
                // The name is cached before the device manager registers, on the timer's thread.
                Rig.WaitFor(() => rig.DeviceManager.IsRegistered);
            }
        }

        /// <summary>
        /// These are the cases to be treated as unavailable: a client in an error condition, a
        /// client in a base PluginCondition that is neither running nor error, and a running client
        /// whose tenant id is empty.
        /// </summary>
        public static TheoryData<PluginCondition, string> Unavailable => new TheoryData<PluginCondition, string>
        {
            { new PluginErrorCondition(), "1111" },
            { new PluginCondition(), "1111" },
            { new PluginRunningCondition(), string.Empty },
        };

        [Theory]
        [MemberData(nameof(Unavailable))]
        public void UnavailableClientOrEmptyIdRetriesWithoutSaving(PluginCondition condition, string tenantId)
        {
            using (var rig = new Rig())
            {
                rig.Client.Condition = condition;
                rig.Client.TenantId = tenantId;
                rig.FetchAfter(100);

                rig.Ready();

                // A second retry line shows the timer re-armed after a failed fetch, and the id is
                // expected to stay empty.
                Rig.WaitFor(() => rig.Count("Setting Registration ID fetch retry timer.") == 2);
                Assert.Equal(string.Empty, rig.Plugin.RegistrationId);
            }
        }

        [Fact]
        public void MissingClientStopsFetching()
        {
            // Without the client, FindPluginByGuid gives null. The sleep of twice the 100 ms delay
            // checks that the retry line stays at one, so a missing client ends fetching.
            using (var rig = new Rig(withClient: false))
            {
                rig.FetchAfter(100);

                rig.Ready();

                Rig.WaitFor(() => rig.Log.Contains("FetchSAInformation: Unable to load SupportAssist Client Api."));
                Thread.Sleep(200);
                Assert.Equal(1, rig.Count("Setting Registration ID fetch retry timer."));
            }
        }

        [Fact]
        public void IdAndProxyAreReadBackByNewInstance()
        {
            using (var rig = new Rig())
            {
                rig.Plugin.RegistrationId = "1111";
                rig.Plugin.SAProxy = new Proxy { ProxyAddress = "http://127.0.0.1:3128/" };

                // A second plugin on the same agent is expected to read back the id and proxy that
                // the first stored in the registry under the agent's product key.
                var next = new SaAutoConfigPlugin(rig.Agent);

                Assert.Equal("1111", next.RegistrationId);
                Assert.Equal("http://127.0.0.1:3128/", next.SAProxy.ProxyAddress);
            }
        }

        [Fact]
        public void SuspendStopsFetchAndResumeRearmsItUntilIdFetched()
        {
            using (var rig = new Rig())
            {
                rig.Client.TenantId = "1111";
                rig.FetchAfter(300);
                rig.Ready();
                rig.Power(PowerBroadcastStatusChange.Suspend);

                // 600 ms is twice the 300 ms fetch delay, so a timer still running would have
                // fetched by then. Once the id is fetched, a second resume is expected not to
                // re-arm: the initiate line appears twice, once from ready and once from the first
                // resume.
                Thread.Sleep(600);
                Assert.Equal(string.Empty, rig.Plugin.RegistrationId);

                rig.Power(PowerBroadcastStatusChange.Resume);
                Rig.WaitFor(() => (bool)rig.Private("_regIdSuccessfullyFetchFromSA"));
                Assert.Equal("1111", rig.Plugin.RegistrationId);

                rig.Power(PowerBroadcastStatusChange.Resume);
                Assert.Equal(2, rig.Count("Fetch Registration Id from SA will initiate at"));
            }
        }

        [Fact]
        public void InventoryGetsPluginStatusOnceNotifierIsMade()
        {
            using (var rig = new Rig())
            {
                // Before device-manager-ready nothing is logged. After it, one Starting line comes
                // from the ready handling, as in the registration test, and one from this call.
                rig.Plugin.NotifyInventory();
                Assert.DoesNotContain("Inventory", rig.Log);

                rig.Ready();
                rig.Plugin.NotifyInventory();

                Assert.Equal(2, rig.Count(Inventory + "Starting"));
            }
        }

        [Fact]
        public void StopUnregistersClearsTimersNotifiesInventoryAndIsStopped()
        {
            using (var rig = new Rig())
            {
                rig.Client.TenantId = "1111";
                rig.Plugin.RegistrationId = "1111";
                rig.FetchAfter(200);
                rig.Ready();
                Assert.Contains("Retrying device settings pull in 120000 ms.", rig.Log);

                // After Stop, the suspend is expected to go unhandled and the 200 ms fetch not to
                // run within 400 ms, which leaves the fetched flag false. The retry timer field is
                // expected to be null, and both the inventory line and the plugin state read
                // Stopped.
                rig.Plugin.Stop();
                rig.Power(PowerBroadcastStatusChange.Suspend);
                Thread.Sleep(400);

                Assert.Contains(Inventory + "Stopped", rig.Log);
                Assert.Contains("INFO The Support Assist Auto Configuration plugin is stopped.", rig.Log);
                Assert.Equal("Stopped", rig.Plugin.GetAgentPluginInfo().PluginState);
                Assert.DoesNotContain("Status = Suspend", rig.Log);
                Assert.False((bool)rig.Private("_regIdSuccessfullyFetchFromSA"));
                Assert.Null(rig.Private("_deviceRegRetryTimer"));
            }
        }
    }
}
