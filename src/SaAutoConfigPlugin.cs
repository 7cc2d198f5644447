using System;
using System.Reflection;
using System.Timers;
using System.Threading.Tasks;

using Torritix.Client.Framework.Helper;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Common.PluginConditions;
using Torritix.Client.Framework.Helper.Extensions;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Interfaces.AgentEvents;
using Torritix.Genoa.Agent.Plugin.Common;
using Torritix.Genoa.Agent.Plugin.Common.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.SaInsights.Agent.Plugin.AutoConfig.Interfaces;
using Torritix.SupportAssist.Client.Plugin.ProxyApi.Contracts;
using Torritix.Genoa.Agent.Interfaces;
using System.IO;


namespace Torritix.SaInsights.Agent.Plugin.AutoConfig;

/// <summary>
/// The SA auto config plugin.
/// </summary>
[Plugin("{C91D7A0C-F946-46E9-86AB-A4DCFB751FA9}", "Support Assist Auto Configuration Plugin", Version = "1.0")]
[PluginRequires(Id = "{04CCC81C-8B54-4133-9312-C8B2E02CB3C2}", Version = "1.0")]
public sealed class SaAutoConfigPlugin
    : BaseAgentPlugin, IRegistrationEvaluator
{
    /// <summary>
    /// Agent plugin instance.
    /// </summary>
    private IAgent _agent;

    private IClientProxyApi _saClientApi;

    /// <summary>
    /// Plugin id of the SA client plugin.
    /// </summary>
    private const string SAClientProxyApiPluginId = "{e94e0a47-afd9-411a-b95b-7e3c7e42dabb}";

    /// <summary>
    /// Represents the default value for the registration id fetch retry. it is 2 minutes.
    /// </summary>
    private static readonly int DefaultRetryMs = 120000;

    /// <summary>
    /// Represents the maximum retry interval for registration id fetch retry and device registration retry.
    /// </summary>
    private static readonly int MaxRetryMinutes = 720;

    private readonly string regkeyInstall = "Install";
    private readonly string regkeyInstallPath;
    private readonly string pluginFileVersion;

    /// <summary>
    /// The SA auto config data utility used to interact with the plugin data cache
    /// </summary>
    private readonly ISaAutoConfigDataUtility saAutoCfgDataUtility;

    /// <summary>
    /// The device manager plugin.
    /// </summary>
    private IDeviceManager deviceManager;

    /// <summary>
    /// Lock object used to sync access to the manager state
    /// </summary>
    private readonly object syncObject = new object();

    private readonly IRegistryWrapper registryWrapper;
    private ManagerState managerState;
    private InventoryNotifier _notifier;
    private IDeviceManagerSettingsRetriever deviceManagerSettingsRetriever;
    private Timer _regIdLoaderTimer;
    private Timer _deviceRegRetryTimer;
    /// <summary>
    /// The first fetch of the registration ID waits 5 minutes after the device manager is ready.
    /// </summary>
    private int _regIdInitialLoaderIntervalMs = 300000;
    private bool _regIdSuccessfullyFetchFromSA = false;
    private int _regIdLoaderStaggerExp = 1;
    private int _deviceRegStaggerExp = 1;

    public enum ManagerState
    {
        /// <summary>
        /// The plugin is currently stopped
        /// </summary>
        Stopped = 0,

        /// <summary>
        /// The plugin is in the process of starting.
        /// </summary>
        Starting,

        /// <summary>
        /// The plugin is fully available and operational
        /// </summary>
        Active,

        /// <summary>
        /// The device manager plugin is not available.
        /// </summary>
        NoDeviceManager,

        /// <summary>
        /// The device is not registered yet, Registration Id is required from SA.
        /// </summary>
        MissingRegistrationId,
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="SaAutoConfigPlugin"/> class.
    /// </summary>
    /// <param name="agent">Agent instance.</param>
    public SaAutoConfigPlugin(IAgent agent)
        : base(agent, "SAACNF")
    {
        _agent = agent;

        // _agent is assigned before the null check. The base constructor has already received the
        // agent.
        ValidationUtils.ThrowIfArgumentNull(agent, "agent");

        try
        {
            var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            pluginFileVersion = fvi.FileVersion;
            this.saAutoCfgDataUtility = new SaAutoConfigDataUtility(this.Agent, this.Log);
            this.registryWrapper = RegistryWrapper.LocalMachine;
            this.regkeyInstallPath = Path.Combine(agent.RegPathAppProduct, this.regkeyInstall);
        }
        catch (Exception ex)
        {
            this.Log?.Error($"{nameof(SaAutoConfigPlugin)}: Exception: {ex.Message}");
            this.Log?.Trace($"{nameof(SaAutoConfigPlugin)}: Stack Trace: {ex.StackTrace}");
            // The exception is rethrown, so a failure here stops the plugin from being
            // constructed.
            throw;
        }

        // Plugins being loaded later may look to get to power broadcast event.
        this.Agent.RegisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
        this.Agent.RegisterForEvent("{89A33CD3-4928-4E34-A0EA-7DCF5C27F1D9}", OnDeviceManagerReady);
    }

    /// <summary>
    /// Called when the plugin is starting.
    /// </summary>
    protected override void OnPluginStarting()
    {
        SetManagerState(ManagerState.Starting);
    }

    /// <summary>
    /// Called when the plugin is stopping.
    /// </summary>
    protected override void OnPluginStopping()
    {
        this.Agent.UnregisterForEvent("{0C8444C4-22DF-4C24-86DE-0198B828DEEF}", OnPowerBroadcastEvent);
        this.Agent.UnregisterForEvent("{89A33CD3-4928-4E34-A0EA-7DCF5C27F1D9}", OnDeviceManagerReady);
        this.ClearRegistrationIdRetryTimer();
        this.ClearRetryTimer();

        SetManagerState(ManagerState.Stopped);
        this.NotifyInventory();
    }

    /// <summary>
    /// Retrieves plugin information for the schema V2
    /// </summary>
    /// <returns>AgentPluginInfo representing this plugin</returns>
    /// <remarks>
    /// This method is public since it needs to be overridden to not reference
    /// the manifest resources.
    /// </remarks>
    public override AgentPluginInfo GetAgentPluginInfo()
    {
        AgentPluginInfo agentPluginInfo = new AgentPluginInfo();
        // State is read under the lock, so it reflects a finished SetManagerState call.
        lock (syncObject)
        {
            agentPluginInfo.PluginName = "Support Assist Auto Configuration Plugin";
            agentPluginInfo.PluginGuid = PluginLookup.SaAutoConfig.Guid;
            agentPluginInfo.PluginVersion = pluginFileVersion;
            agentPluginInfo.PluginDescription = Resources.PluginDescriptionSaAutoConfig;
            agentPluginInfo.PluginApiVersion = "1.0";
            agentPluginInfo.PluginState = GetManagerStateString(this.managerState);
            agentPluginInfo.PluginEnabled = true;
            agentPluginInfo.PoliciesEnforced = true;
        }

        return agentPluginInfo;
    }

    /// <summary>
    /// Event handler for the device manager ready event.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The event arguments.</param>
    private void OnDeviceManagerReady(object sender, EventManagerArgs e)
    {
        this.Log?.Trace($"{nameof(OnDeviceManagerReady)}: Device Manager is ready.");

        // Pinning is set up before anything that can register the device, so the first
        // registration call already uses the verifier and salt.
        this.SetupDeviceRegistrationCertificatePinning();

        // A registry ID is imported before the fetch timer starts, so EvaluateRegistrationStatus
        // below can use it right away.
        this.LoadInstallationKeyFromRegistry();

        this.InitiateSARegistrationIdFetchTimer();

        // The notifier is created before evaluation, because NotifyInventory does nothing while
        // _notifier is null.
        this._notifier = new InventoryNotifier(this.Agent, this.GetAgentPluginInfo(), "{C91D7A0C-F946-46E9-86AB-A4DCFB751FA9}", () => this.Log);

        try
        {
            this.EvaluateRegistrationStatus();
        }
        catch (Exception ex)
        {
            this.Log?.Error($"{nameof(OnDeviceManagerReady)}: Exception: {ex.Message}");
            this.Log?.Trace($"{nameof(OnDeviceManagerReady)}: Stack Trace: {ex.StackTrace}");
        }
    }

    private void SetupDeviceManagerSettingsRetriever()
    {
        if (this.deviceManagerSettingsRetriever is not null)
        {
            return;
        }

        this.deviceManagerSettingsRetriever = new RestDeviceManagerSettingsRetriever(this.Agent, () => this.Log, this.registryWrapper, this.saAutoCfgDataUtility);
    }

    /// <summary>
    /// Setup certificate pinning for device registration
    /// </summary>
    private void SetupDeviceRegistrationCertificatePinning()
    {
        this.Log?.Trace($"{nameof(this.SetupDeviceRegistrationCertificatePinning)}: Entry");

        // Certificate pinning
        try
        {
            if (this.deviceManager is null)
            {
                this.deviceManager = (IDeviceManager)Agent.FindPluginByType(typeof(IDeviceManager));
            }

            if (this.deviceManager is not null)
            {
                this.deviceManager.RemoteCertificateVerifier = CertificatePinningHashes.CreateCertificateVerifier();
                this.deviceManager.HostNameSalt = SaltHashes.HostNameSalt;
            }
        }
        catch (Exception ex)
        {
            this.Log?.Error($"{nameof(this.SetupDeviceRegistrationCertificatePinning)}: Exception: {ex.Message}");
            this.Log?.Trace($"{nameof(this.SetupDeviceRegistrationCertificatePinning)}: Stack Trace: {ex.StackTrace}");
        }

        this.Log?.Trace($"{nameof(this.SetupDeviceRegistrationCertificatePinning)}: Exit");
    }

    /// <summary>
    /// Gets the manager state string.
    /// </summary>
    /// <param name="state">The manager state</param>
    /// <returns>String of the current state</returns>
    private static string GetManagerStateString(ManagerState state)
    {
        switch (state)
        {
            case ManagerState.Active:
                return Resources.ManagerStateActive;
            case ManagerState.Stopped:
                return Resources.ManagerStateStopped;
            case ManagerState.Starting:
                return Resources.ManagerStateStarting;
            case ManagerState.NoDeviceManager:
                return Resources.ManagerStateNoDeviceManager;
            case ManagerState.MissingRegistrationId:
                return Resources.ManagerStateMissingRegistrationId;
            default:
                return Resources.ManagerStateUnknown;
        }
    }

    /// <summary>
    /// Sets the current manager state
    /// </summary>
    /// <param name="state">The manager state to set</param>
    private void SetManagerState(ManagerState state)
    {
        lock (this.syncObject)
        {
            // Check for a current state match, bail if match is found
            if (this.managerState == state)
            {
                return;
            }

            switch (state)
            {
                case ManagerState.Active:
                    this.Log?.Info(Resources.logMsgManagerStateActive);
                    break;
                case ManagerState.Starting:
                    this.Log?.Info(Resources.logMsgManagerStateStarting);
                    break;
                case ManagerState.Stopped:
                    this.Log?.Info(Resources.logMsgManagerStateStopped);
                    break;
                case ManagerState.NoDeviceManager:
                    this.Log?.Info(Resources.logMsgManagerStateNoDeviceManager);
                    break;
            }

            // Change our state and notify the agent
            this.managerState = state;
            // This is called while holding syncObject. GetAgentPluginInfo takes the same lock, and
            // the lock is re-entrant on the same thread.
            this.Agent.NotifyPluginStateChanged();
        }
    }

    /// <summary>
    /// Clears the device registration retry timer if it is running
    /// </summary>
    private void ClearRetryTimer()
    {
        this.Log?.Trace($"{nameof(ClearRetryTimer)}: Clearing device settings retry timer.");

        lock (this.syncObject)
        {
            // nothing to clear, get out of dodge
            if (this._deviceRegRetryTimer is null)
            {
                return;
            }

            this._deviceRegRetryTimer.Stop();
            this._deviceRegRetryTimer.Dispose();
            this._deviceRegRetryTimer = null;
        }
    }

    /// <summary>
    /// Sets up the retry timer for the device settings.
    /// </summary>
    private void SetRetryTimer()
    {
        this.Log?.Trace($"{nameof(SetRetryTimer)}: Setting device settings retry timer.");

        lock (this.syncObject)
        {
            // clear any existing timers
            if (this._deviceRegRetryTimer is not null)
            {
                // This happens while syncObject is already held. ClearRetryTimer takes the same
                // lock again, which works because Monitor locks are re-entrant.
                this.ClearRetryTimer();
            }

            // The delay is read once per timer. GetRetryTimeLength advances the backoff, so
            // calling it again would skip a step.
            this._deviceRegRetryTimer = new Timer(this.GetRetryTimeLength());
            this._deviceRegRetryTimer.Elapsed += this.OnRetryTimerElapsed;
            this._deviceRegRetryTimer.AutoReset = false;
            this._deviceRegRetryTimer.Enabled = true;
        }
    }

    /// <summary>
    /// Used with the SetRetryTimer method, this method handles the math of the exponential 
    /// retry time at the minute level with a minimum of 2 and cap of 720. 
    /// </summary>
    private double GetRetryTimeLength()
    {
        var retryTimeInMs = this.DeviceRegistrationStaggeredRetry;

        this.Log?.Info($"{nameof(GetRetryTimeLength)}: Retrying device settings pull in {retryTimeInMs} ms.");

        return retryTimeInMs;
    }

    /// <summary>
    /// Sets the initial timer to retrieve SA Registration Id from SA.
    /// </summary>
    private void SetRegistrationIdRetryTimer(double regIdLoaderIntervalMs)
    {
        this.Log?.Trace($"{nameof(SetRegistrationIdRetryTimer)}: Setting Registration ID fetch retry timer.");

        lock (this.syncObject)
        {
            // clear any existing timers
            if (this._regIdLoaderTimer is not null)
            {
                this.ClearRegistrationIdRetryTimer();
            }

            this._regIdLoaderTimer = new Timer(regIdLoaderIntervalMs);
            // AutoReset is false, so each timer fires once. Further attempts happen only when
            // FetchSAInformation re-arms it.
            this._regIdLoaderTimer.Elapsed += this.FetchSAInformation;
            this._regIdLoaderTimer.AutoReset = false;
            this._regIdLoaderTimer.Enabled = true;
            this._regIdLoaderTimer.Start();
        }

        var nextFetchAttempt = TimeSpan.FromMilliseconds(regIdLoaderIntervalMs);

        // This value only sets the log text. The timer itself counts elapsed time, not wall-clock
        // time.
        this.Log?.Info($"{nameof(SetRegistrationIdRetryTimer)}: Fetch Registration Id from SA will initiate at {DateTime.Now.AddMinutes(nextFetchAttempt.TotalMinutes)}");
    }

    private double GetRegistrationIdRetryTimeLength()
    {
        var retryTimeInMs = this.RegistrationIdFetchStaggeredRetry;

        this.Log?.Trace($"{nameof(GetRegistrationIdRetryTimeLength)}: Retrying Registration ID fetch from SupportAssist in {retryTimeInMs} ms.");
        return retryTimeInMs;
    }

    /// <summary>
    /// Clears the registration ID fetch timer if it is running
    /// </summary>
    private void ClearRegistrationIdRetryTimer()
    {
        this.Log?.Trace($"{nameof(ClearRegistrationIdRetryTimer)}: Clearing Registration ID fetch retry timer.");

        lock (this.syncObject)
        {
            // nothing to clear, get out of dodge
            if (this._regIdLoaderTimer is null)
            {
                return;
            }

            this._regIdLoaderTimer.Stop();
            this._regIdLoaderTimer.Dispose();
            this._regIdLoaderTimer = null;
        }
    }

    private void ResetStaggeredRetry()
    {
        // Only the device registration exponent is reset here, so the next failure starts again at
        // 2 minutes. The registration ID fetch exponent keeps growing.
        this._deviceRegStaggerExp = 1;
    }

    /// <summary>
    /// Event handler for when the retry time elapses
    /// </summary>
    /// <param name="sender">Sender of the event</param>
    /// <param name="e">Elapsed event args</param>
    private void OnRetryTimerElapsed(object sender, ElapsedEventArgs e)
    {
        this.EvaluateRegistrationStatus();
    }

    #region Implementation IRegistrationEvaluator

    public void EvaluateRegistrationStatus()
    {
        // The retriever is created on first use, so the timer path and the
        // ValidateSARegistrationID path both have one.
        this.SetupDeviceManagerSettingsRetriever();
        // Any pending retry is cancelled first. The branch below re-arms it only on failure, so at
        // most one retry timer exists at a time.
        this.ClearRetryTimer();

        string registrationId = this.RegistrationId;

        this.Log?.Trace($"{nameof(EvaluateRegistrationStatus)}: Loaded registration id is {(string.IsNullOrEmpty(registrationId) ? "empty" : "set")}.");

        // if set, registration has been completed, return
        if (this.deviceManager.IsRegistered)
        {
            this.Log?.Info("EvaluateRegistrationStatus: The device is registered.");

            // Raise the event so that dependent plugins of DAU recognize that registration is completed.
            this.Agent.RaiseEvent("{969397D0-D012-452A-8EFC-79FCDC5F2F19}", this, EventManagerArgs.Empty);
        }
        else
        {
            this.Log?.Info("EvaluateRegistrationStatus: The device is not registered yet.");

            // if there is a registration id. Continue with this endpoint registration
            if (!string.IsNullOrEmpty(registrationId))
            {
                if (this.deviceManagerSettingsRetriever.SetupDeviceManager(registrationId.ConvertToSecureString()))
                {
                    ResetStaggeredRetry();
                    // The retry counter is reset before registration is invoked, so a later
                    // failure starts again from the shortest delay.
                    this.deviceManager.InvokeDeviceRegistration();
                }
                else
                {
                    // If SetupDeviceManager returns false, it means we failed and need to establish the retry timer
                    this.SetRetryTimer();
                    this.Log?.Warning($"EvaluateRegistrationStatus: Unable to get the device manager settings.");
                }
            }
            else
            {
                this.Log?.Info("EvaluateRegistrationStatus: Registration Id is not yet available.");
            }
        }

        // notify our inventory
        this.NotifyInventory();
    }

    #endregion Implementation IRegistrationEvaluator

    /// <summary>
    /// Loads the installation key from the registry if the device is not already registered.
    /// </summary>
    private void LoadInstallationKeyFromRegistry()
    {
        try
        {
            if (this.deviceManager.IsRegistered)
            {
                this.Log?.Trace($"{nameof(LoadInstallationKeyFromRegistry)}: Device is already registered, will not check for Registration ID in the registry.");
                return;
            }

            // check to see if there is a Registration Id upgraded from 9.x registry
            var regIdFrom9X = this.registryWrapper.GetRegKeyString(this.regkeyInstallPath, "RegistrationID", string.Empty);

            if (string.IsNullOrWhiteSpace(regIdFrom9X))
            {
                this.Log?.Trace($"{nameof(LoadInstallationKeyFromRegistry)}: Did not find Registration Id in the registry.");
                return;
            }

            this.Log?.Warning("LoadInstallationKeyFromRegistry: A new Registration ID was loaded from the registry and saved into local storage.");

            // The registry value is deleted only once the ID is in local storage.
            this.RegistrationId = regIdFrom9X;
            if (this.saAutoCfgDataUtility.SecureSavePluginCache())
            {
                this.registryWrapper.DeleteValue(this.regkeyInstallPath, "RegistrationID", false);
            }
        }
        catch (Exception ex)
        {
            this.Log?.Error($"{nameof(LoadInstallationKeyFromRegistry)}: Exception: {ex.Message}");
            this.Log?.Trace($"{nameof(LoadInstallationKeyFromRegistry)}: Stack Trace: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Validate the SA registration id fetched from the SupportAssist.
    /// </summary>
    /// <param name="fetchedRegistrationId">registration id which is just fetched from the supportAssist.</param>
    private void ValidateSARegistrationID(string fetchedRegistrationId)
    {
        if (string.IsNullOrWhiteSpace(fetchedRegistrationId))
        {
            this.Log?.Error($"{nameof(ValidateSARegistrationID)}: Invalid Registration Id obtained from SupportAssist.");
            return;
        }

        try
        {
            var savedRegistrationId = this.RegistrationId;

            if (!string.IsNullOrEmpty(savedRegistrationId))
            {
                // Equals is ordinal and case-sensitive, so an ID that differs only in case counts
                // as a change.
                if (fetchedRegistrationId.Equals(savedRegistrationId))
                {
                    this.Log?.Info($"{nameof(ValidateSARegistrationID)}: Registration Id has not changed.");
                }
                else
                {
                    this.Log.Info($"{nameof(ValidateSARegistrationID)}: Registration Id changed.");

                    // The new ID must be in local storage before a fresh registration is
                    // triggered, since registration reads it back through RegistrationId.
                    this.RegistrationId = fetchedRegistrationId;
                    this.deviceManager.TriggerFreshRegistration($"{nameof(ValidateSARegistrationID)}");
                }
            }
            else
            {
                this.Log?.Info($"{nameof(ValidateSARegistrationID)}: A new Registration Id was obtained from SupportAssist. Starting device registration process.");
                this.RegistrationId = fetchedRegistrationId;
                // With no saved ID, registration has not started yet, so it is started here
                // directly.
                this.EvaluateRegistrationStatus();
            }
        }
        catch (Exception ex)
        {
            this.Log?.Error($"{nameof(ValidateSARegistrationID)}: Exception: {ex.Message}");
            this.Log?.Trace($"{nameof(ValidateSARegistrationID)}: Stack Trace: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Getter and Setter for SA registration Id.
    /// </summary>
    public string RegistrationId
    {
        get => this.saAutoCfgDataUtility.ReadPluginData(cache => cache.RegistrationId);
        set
        {
            // The cache is changed in memory first. If the secure save fails, the new value is
            // still used for this run but does not survive a restart.
            this.saAutoCfgDataUtility.UpdatePluginData(cache => cache.RegistrationId = value);

            if (this.saAutoCfgDataUtility.SecureSavePluginCache())
            {
                this.Log?.Info($"{nameof(this.RegistrationId)}: SA Registration Id was saved successfully in local cache.");
            }
            else
            {
                this.Log?.Error($"{nameof(this.RegistrationId)}: Not able to save SA Registration Id in local cache.");
            }
        }
    }

    public Torritix.SupportAssist.Client.DomainModel.Proxy SAProxy
    {
        get => this.saAutoCfgDataUtility.ReadPluginData(cache => cache.SAProxy);
        set
        {
            // This follows the same pattern as RegistrationId: update in memory, then persist. A
            // failed save is only logged.
            this.saAutoCfgDataUtility.UpdatePluginData(cache => cache.SAProxy = value);

            if (this.saAutoCfgDataUtility.SecureSavePluginCache())
            {
                this.Log?.Info($"{nameof(this.SAProxy)}: SA Proxy was saved successfully in local cache.");
            }
            else
            {
                this.Log?.Error($"{nameof(this.SAProxy)}: Not able to save SA Proxy in local cache.");
            }
        }
    }

    /// <summary>
    /// Triggers and initiate SA registration Id retry timer.
    /// </summary>
    private void InitiateSARegistrationIdFetchTimer()
    {
        this.SetRegistrationIdRetryTimer(this._regIdInitialLoaderIntervalMs);
    }

    /// <summary>
    /// Calls FetchSARegistrationIDAsync and fetches SA Registration Id from SA.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="elapsedEventArgs">The event arguments.</param>
    private void FetchSAInformation(object sender, ElapsedEventArgs elapsedEventArgs)
    {
        try
        {
            this._saClientApi = this.Agent.FindPluginByGuid(new Guid(SAClientProxyApiPluginId)) as IClientProxyApi;

            // FetchSARegistrationIDAsync and FetchSAProxySettingAsync need the same condition
            // interface to check whether the support assistant is running.
            if (this._saClientApi is not null && this._saClientApi is IFrameworkPluginConditionNotification)
            {
                this.Log.Trace($"{nameof(FetchSAInformation)}: SaClientApi - {this._saClientApi}.");

                // The async call is blocked on here. This runs on a timer thread rather than a
                // synchronisation context, so the wait does not deadlock the caller.
                var fetchedSARegistrationId = this.FetchSARegistrationIDAsync().GetAwaiter().GetResult();

                // An empty result covers every failure path in FetchSARegistrationIDAsync. Each
                // failure re-arms the timer with a longer delay.
                if (string.IsNullOrEmpty(fetchedSARegistrationId))
                {
                    this.SetRegistrationIdRetryTimer(this.GetRegistrationIdRetryTimeLength());
                }
                else
                {
                    // The proxy is fetched and saved before the ID is validated. Validation can
                    // start registration, which can then use the proxy already in local storage.
                    this.FetchSAProxySettingAsync().GetAwaiter().GetResult();
                    ValidateSARegistrationID(fetchedSARegistrationId);
                    // After this is set, a resume from sleep no longer restarts fetching.
                    this._regIdSuccessfullyFetchFromSA = true;
                }
            }
            else
            {
                // This path does not re-arm the timer, so fetching stops until the next resume or
                // device manager ready event.
                this.Log.Error("FetchSAInformation: Unable to load SupportAssist Client Api.");
            }
        }
        catch (Exception ex)
        {
            this.Log?.Error($"{nameof(FetchSAInformation)}: Exception: {ex.Message}");
            this.Log?.Trace($"{nameof(FetchSAInformation)}: Stack Trace: {ex.StackTrace}");
        }
    }

    // method for fetching SA registration Id.
    public async Task<string> FetchSARegistrationIDAsync()
    {
        if (this._saClientApi is null)
        {
            this.Log.Error($"{nameof(FetchSARegistrationIDAsync)}: Unable to load SupportAssist Client Api.");
            return string.Empty;
        }

        try
        {
            if (this._saClientApi is IFrameworkPluginConditionNotification frameworkPluginConditionNotification)
            {
                PluginCondition saPluginCondition = await frameworkPluginConditionNotification.CurrentConditionAsync();

                if (saPluginCondition is PluginErrorCondition)
                {
                    this.Log.Error($"{nameof(FetchSARegistrationIDAsync)}: SA Plugin is in an error condition.");
                    return string.Empty;
                }

                // Any condition other than running, such as still starting, is treated as
                // unavailable for this attempt.
                if (saPluginCondition is not PluginRunningCondition)
                {
                    this.Log.Error($"{nameof(FetchSARegistrationIDAsync)}: SA Plugin is in a non-running condition: {saPluginCondition}.");
                    return string.Empty;
                }

                this.Log.Info("FetchSARegistrationIDAsync: SA Plugin is in a running condition and obtaining Registration ID value from SupportAssist.");

                var fetchedRegistrationId = await this._saClientApi.GetTenantIdAsync();

                if (!string.IsNullOrEmpty(fetchedRegistrationId))
                {
                    this.Log.Trace($"FetchSARegistrationIDAsync: SA GetTenantIdAsync returned a value.");
                    return fetchedRegistrationId;
                }
                else
                {
                    this.Log.Error($"FetchSARegistrationIDAsync: SA GetTenantIdAsync returned an invalid value.");
                    return string.Empty;
                }
            }
            else
            {
                this.Log.Error($"{nameof(FetchSARegistrationIDAsync)}: Failed to cast {this._saClientApi.GetType().FullName} to {nameof(IFrameworkPluginConditionNotification)}");
                return string.Empty;
            }
        }
        catch (Exception ex)
        {
            this.Log.Error($"FetchSARegistrationIDAsync: Exception: {ex.Message}");
            this.Log.Trace($"FetchSARegistrationIDAsync: StackTrace: {ex.StackTrace}");

            return string.Empty;
        }
    }

    // method for fetching SA proxy setting.
    public async Task FetchSAProxySettingAsync()
    {
        if (this._saClientApi is null)
        {
            this.Log.Error($"{nameof(FetchSAProxySettingAsync)}: Unable to load SupportAssist Client Api.");
            return;
        }

        try
        {
            if (this._saClientApi is IFrameworkPluginConditionNotification frameworkPluginConditionNotification)
            {
                PluginCondition saPluginCondition = await frameworkPluginConditionNotification.CurrentConditionAsync();

                if (saPluginCondition is PluginErrorCondition)
                {
                    this.Log.Error($"{nameof(FetchSAProxySettingAsync)}: SA plugin is in an error condition.");
                    return;
                }

                if (saPluginCondition is not PluginRunningCondition)
                {
                    this.Log.Error($"{nameof(FetchSAProxySettingAsync)}: SA plugin is in a non-running condition: {saPluginCondition}.");
                    return;
                }

                this.Log.Trace("FetchSAProxySettingAsync: SA plugin is in a running condition and obtaining Proxy value from SupportAssist.");

                var fetchedSAProxy = await this._saClientApi.GetProxyAsync();

                // A proxy with no address is not saved, so a proxy stored earlier is kept.
                if (!string.IsNullOrEmpty(fetchedSAProxy?.ProxyAddress))
                {
                    this.Log.Info($"{nameof(FetchSAProxySettingAsync)}: Proxy properly fetched from SupportAssist.");

                    this.SAProxy = fetchedSAProxy;
                }
                else
                {
                    this.Log.Info($"{nameof(FetchSAProxySettingAsync)}: Proxy is not set up for current tenant.");
                }
            }
            else
            {
                this.Log.Error($"{nameof(FetchSAProxySettingAsync)}: Failed to cast {this._saClientApi.GetType().FullName} to {nameof(IFrameworkPluginConditionNotification)}");
            }
        }
        catch (Exception ex)
        {
            this.Log.Error($"{nameof(FetchSAProxySettingAsync)}: Exception {ex.Message}");
            this.Log.Trace($"{nameof(FetchSAProxySettingAsync)}: StackTrace {ex.StackTrace}");
        }
    }

    public void NotifyInventory()
    {
        var agentPluginInfo = this.GetAgentPluginInfo();

        // Notify via inventory our status, the NotifyInventoryPlugin will perform the
        // inventory change filtering so we and DeviceManager don't need to know whats changed.
        var notification = new InventoryNotification { type = InventoryNotificationType.UpdatePluginStatus, NotificationPayload = agentPluginInfo };
        this._notifier?.NotifyInventoryPlugin(notification);
    }

    /// <summary>
    /// Event handler for the power broadcast event.
    /// </summary>
    /// <param name="sender">The event sender.</param>
    /// <param name="e">The event arguments.</param>
    private void OnPowerBroadcastEvent(object sender, EventManagerArgs e)
    {
        var args = e as PowerBroadcastEventArgs;

        if (args == null)
        {
            this.Log?.Error($"{nameof(OnPowerBroadcastEvent)}: args is not valid.");
            return;
        }

        this.Log?.Debug($"{nameof(OnPowerBroadcastEvent)}: Status = {args.Status}");
        switch (args.Status)
        {
            case PowerBroadcastStatusChange.Suspend:
                try
                {
                    this.Log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Plugin is entering into suspension.");
                    // The fetch timer is stopped during sleep. On resume it is started again from
                    // the initial interval, not from the backoff.
                    this.ClearRegistrationIdRetryTimer();
                }
                catch (Exception ex)
                {
                    this.Log?.Error($"{nameof(OnPowerBroadcastEvent)}: Error executing operations before suspension. Exception: {ex.Message}");
                    this.Log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Stack Trace: {ex.StackTrace}");
                }
                break;
            case PowerBroadcastStatusChange.Resume:
                try
                {
                    this.Log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Plugin is resuming from suspension.");

                    // The device registration retry timer is not touched by sleep or resume.
                    if (this._regIdSuccessfullyFetchFromSA is false)
                    {
                        this.InitiateSARegistrationIdFetchTimer();
                    }
                }

                catch (Exception ex)
                {
                    this.Log?.Error($"{nameof(OnPowerBroadcastEvent)}: Error executing operations after resuming from suspension. Exception: {ex.Message}");
                    this.Log?.Trace($"{nameof(OnPowerBroadcastEvent)}: Stack Trace: {ex.StackTrace}");
                }

                break;
        }
    }

    private int DeviceRegistrationStaggeredRetry
    {
        get
        {
            // With DefaultRetryMs at 120000 the base is 2, so successive delays are 2, 4, 8, 16
            // minutes and so on. The base comes from integer division, so a default that is not a
            // whole number of minutes is truncated first.
            int retryMinutes = (int)Math.Pow(DefaultRetryMs / 60000, this._deviceRegStaggerExp);

            // The exponent stops growing once the result reaches 720 minutes. From then on every
            // delay is 2^10 = 1024 minutes capped to 720, and the exponent is never large enough
            // to overflow the cast.
            if (retryMinutes < MaxRetryMinutes)
            {
                // Reading this property is not free: it advances the exponent, so each read
                // returns the next, longer delay.
                _deviceRegStaggerExp += 1;
            }

            // The result is capped at 720 minutes, which is 43,200,000 ms and fits in an int.
            return Math.Min(retryMinutes, MaxRetryMinutes) * 60000;
        }
    }

    private int RegistrationIdFetchStaggeredRetry
    {
        get
        {
            // This uses the same doubling as the device registration retry: 2, 4, 8 minutes and so
            // on, up to 720. It has its own exponent, so the two retry sequences advance
            // independently, and nothing shown resets this one.
            int retryMinutes = (int)Math.Pow(DefaultRetryMs / 60000, this._regIdLoaderStaggerExp);

            if (retryMinutes < MaxRetryMinutes)
            {
                _regIdLoaderStaggerExp += 1;
            }

            return Math.Min(retryMinutes, MaxRetryMinutes) * 60000;
        }
    }
}
