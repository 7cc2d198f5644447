/*
 * Registers the agent with a device manager over REST and stores the settings it returns.
 * SetupDeviceManager first resolves the registration base address, from the Install registry key
 * or else from the plugin data store, and then reads the API path. It refreshes the proxy settings
 * and posts the registration id as a Base64 authorization header. A successful response is
 * deserialized, and its name, API key, Insights address and gateway proxy are saved through the
 * data utility. Only after that is the Install key deleted, and any failure is logged and reported
 * as false rather than thrown.
 */
using Torritix.Client.Framework.Helper.Extensions;
using Torritix.Client.Framework.Interfaces;
using Torritix.Client.Framework.Plugin.Communication.Rest;
using Torritix.Client.Framework.Security;
using Torritix.Genoa.Agent.Interfaces.DataModels;
using Torritix.Genoa.Agent.Plugin.Common.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;
using Torritix.SaInsights.Agent.Plugin.AutoConfig.Interfaces;
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Security;

namespace Torritix.SaInsights.Agent.Plugin.AutoConfig
{
    /// <summary>
    /// BaseUri, RestClient, Execute and Logger come from RestServiceProvider; BaseUri and apiPath
    /// are mutable state rewritten on every SetupDeviceManager call.
    /// </summary>
    internal class RestDeviceManagerSettingsRetriever : RestServiceProvider, IDeviceManagerSettingsRetriever
    {
        private readonly IRegistryWrapper registryWrapper;
        /// <summary>
        /// The three paths are built in the constructor from the agent's product path, with the
        /// Install and Tenant subkey names appended by Path.Combine.
        /// </summary>
        private readonly string regkeyPath;
        private readonly string regkeyInstallPath;
        private readonly string regkeyTenantPath;
        private readonly string regkeyInstall = "Install";
        private readonly string regkeyTenant = "Tenant";
        private readonly string regValueEntropy = "Entropy";
        private readonly string regValueInstallBaseUri = "BaseUri";
        private readonly string regValueApiPath = "ApiPath";
        /// <summary>
        /// The cache key for the registration address is kept apart from "BaseUri", which
        /// ProcessAutoConfigResponse uses for the Insights address.
        /// </summary>
        private readonly string cacheValueRegistrationBaseUri = "RegistrationBaseUri";
        /// <summary>
        /// This path is used when the Install key has no ApiPath value, and it is resolved relative
        /// to BaseUri.
        /// </summary>
        private const string defaultRegistrationApiPath = "satenancy/TenantRegister/VerifyTenant";

        private string apiPath;
        private readonly IRestSAProxyUpdater restSAProxyUpdater;
        private readonly ISaAutoConfigDataUtility saAutoCfgDataUtility;


        /// <summary>
        /// The base initializer runs before the checks below, so it receives logCtx?.Invoke(),
        /// which is null when logCtx is null; the checks then throw.
        /// </summary>
        public RestDeviceManagerSettingsRetriever(IAgent agent, Func<ILog> logCtx, IRegistryWrapper registryWrapper, ISaAutoConfigDataUtility dataUtil) : base(agent, logCtx?.Invoke())
        {
            if (logCtx == null)
            {
                throw new ArgumentNullException("logCtx", "The lambda was null.");
            }
            // This invokes the lambda a second time, so a factory that returns null on this call
            // is rejected.
            if (logCtx?.Invoke() == null)
            {
                throw new ArgumentException("logCtx", "The lambda returns null. It must return a valid Log object.");
            }

            this.registryWrapper = registryWrapper;
            regkeyPath = agent.RegPathAppProduct;
            regkeyInstallPath = System.IO.Path.Combine(agent.RegPathAppProduct, regkeyInstall);
            regkeyTenantPath = System.IO.Path.Combine(agent.RegPathAppProduct, regkeyTenant);
            saAutoCfgDataUtility = dataUtil;

            // The proxy updater is given this instance's RestClient rather than a client of its
            // own.
            restSAProxyUpdater = new RestSAProxyUpdater(agent, logCtx, RestClient);
        }


        #region IDeviceManagerSettingsRetriever interface

        /// <summary>
        /// Contacts the DeviceManager for BaseUri, ApiKey
        /// </summary>
        public bool SetupDeviceManager(SecureString registrationId)
        {
            // Every exception in the flow, including a malformed address from new Uri, ends here
            // and yields false.
            try
            {
                // Without a base address no request is sent and the method returns false.
                if (SetupBaseUri())
                {
                    SetupApiPath();

                    RestRequest request = new RestRequest(apiPath, Method.POST);
                    request.AddHeader("accept", "application/json");
                    // The plain registration id is encoded as UTF-8 and then Base64; for example
                    // "abc" becomes "YWJj".
                    request.AddHeader("authorization", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(registrationId.ConvertToUnsecureString())));
                    Logger?.Trace($"{nameof(SetupDeviceManager)} API ExecuteRequest request URL:{BaseUri}{request.Resource}");

                    //Start the Network connectivity check before any REST call. This ensures
                    //that the REST call are made with proper proxy that are detected. This is
                    //required for the proxies added at later point in the execution.
                    restSAProxyUpdater.ReConfigureSAProxy();

                    // perform the registration request
                    var response = Execute(request);
                    // The three branches cover success, a transport failure (status 0) and an HTTP
                    // error status; only the first can return true.
                    if (response.IsSuccessful)
                    {
                        Logger?.Info($"{nameof(SetupDeviceManager)} API ExecuteRequest request URL:{BaseUri}{request.Resource} Response status: {response.StatusCode}");
                        Logger?.Debug($"SetupDeviceManager Response received, length: {response.Content?.Length ?? 0}");

                        // deserialize response
                        var settings = JsonConvert.DeserializeObject<AutoConfigResponse>(response.Content);

                        // If processing fails, the Install key is left in place, so a later
                        // attempt can still read BaseUri and ApiPath from it.
                        if (ProcessAutoConfigResponse(settings))
                        {
                            // The cleanup result is ignored, so registration reports true even
                            // when the key could not be deleted.
                            CleanupInstallRegistryKey();
                            return true;
                        }

                        Logger?.Error($"{nameof(SetupDeviceManager)}: Issue processing response.");
                    }
                    else if (response.StatusCode == 0)
                    {
                        // Connection errors show up as status 0 and handled here
                        Logger?.Error($"{nameof(SetupDeviceManager)}: Server did not response with request, possible network issue.");
                        Logger?.Trace($"{nameof(SetupDeviceManager)} Response: {response.Content} | {response.ErrorMessage}");
                    }
                    else
                    {
                        Logger?.Error($"{nameof(SetupDeviceManager)}: Request was not successful: {response.StatusCode}");
                    }
                }

            }
            catch (Exception ex)
            {
                Logger?.Error($"{nameof(SetupDeviceManager)}: {ex.Message}");
                Logger?.Trace($"{ex}");
            }
            return false;
        }

        /// <summary>
        /// Processes and stores autoconfig response from deviceManager
        /// </summary>
        /// <param name="autoCfgResponse">DeviceManager autoconfig response</param>
        /// <returns>Returns true on success; otherwise false</returns>
        private bool ProcessAutoConfigResponse(AutoConfigResponse autoCfgResponse)
        {
            try
            {
                // A null object, such as the one from a response body of "null", skips all saves
                // and returns false.
                if (autoCfgResponse != null)
                {
                    saAutoCfgDataUtility.SaveData(nameof(autoCfgResponse.Name), autoCfgResponse.Name);
                    saAutoCfgDataUtility.SaveData(nameof(autoCfgResponse.ApiKey), autoCfgResponse.ApiKey);
                    // The Insights address; SetupBaseUri keeps the registration address under its
                    // own name, so later registrations still go to the registration server.
                    saAutoCfgDataUtility.SaveData("BaseUri", autoCfgResponse.InsightsBaseUri);
                    // Blank or whitespace-only proxy values are normalized, so "  " is stored as
                    // an empty string.
                    string proxyAddress = string.IsNullOrWhiteSpace(autoCfgResponse.RegistrationGatewayProxyUri) ?
                        string.Empty : autoCfgResponse.RegistrationGatewayProxyUri;
                    saAutoCfgDataUtility.SaveData(nameof(autoCfgResponse.RegistrationGatewayProxyUri), proxyAddress);

                    Logger?.Info($"{nameof(ProcessAutoConfigResponse)}: Insights Uri: {autoCfgResponse.InsightsBaseUri}");
                    Logger?.Info($"{nameof(ProcessAutoConfigResponse)}: Registration Gateway Proxy Uri: {proxyAddress}");
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger?.Error($"{nameof(AutoConfigResponse)}: Exception {e.Message}");
                Logger?.Trace($"{e}");
            }
            return false;
        }

        /// <summary>
        /// The registry value wins over the cache and overwrites it. The cache therefore holds the
        /// most recent Install-key address and serves later calls once that key has been deleted.
        /// </summary>
        private bool SetupBaseUri()
        {
            string baseUri = registryWrapper.GetRegKeyString(regkeyInstallPath, regValueInstallBaseUri, "");
            if (!string.IsNullOrWhiteSpace(baseUri))
            {
                Logger?.Info($"{nameof(SetupBaseUri)}: Successfully pulled BaseUri : {baseUri} from registry and storing to persistent store.");

                //save it
                saAutoCfgDataUtility.SaveData(cacheValueRegistrationBaseUri, baseUri);
                BaseUri = new Uri(baseUri);

                return true;
            }

            //If previously set, grab it
            baseUri = saAutoCfgDataUtility.LoadData<string>(cacheValueRegistrationBaseUri);
            if (!string.IsNullOrWhiteSpace(baseUri))
            {
                Logger?.Trace($"{nameof(SetupBaseUri)}: Pulling BaseUri from persistent store.");
                BaseUri = new Uri(baseUri);
                return true;
            }

            Logger?.Error($"{nameof(SetupBaseUri)}: BaseUri is not set.");
            return false;
        }

        private void SetupApiPath()
        {
            // Each call rereads the value, falling back to the default when ApiPath is absent.
            apiPath = registryWrapper.GetRegKeyString(regkeyInstallPath, regValueApiPath, defaultRegistrationApiPath);
        }

        /// <summary>
        /// The method opens HKLM directly rather than going through registryWrapper. It returns
        /// false only when the product key is missing or an exception occurs; a missing Install key
        /// still counts as success.
        /// </summary>
        public bool CleanupInstallRegistryKey()
        {
            try
            {
                using (var productKey = Registry.LocalMachine.OpenSubKey(regkeyPath, true))
                {
                    if (productKey != null)
                    {
                        // The Install key is opened only to test that it exists; the deletion
                        // itself goes through the parent key by subkey name.
                        using (var keyToDel = Registry.LocalMachine.OpenSubKey(regkeyInstallPath, true))
                        {
                            if (keyToDel != null)
                            {
                                productKey.DeleteSubKeyTree(regkeyInstall);
                            }
                            else
                            {
                                Logger?.Info("Registry Key does not exist at {0}", regkeyInstallPath);
                            }
                        }
                    }
                    else
                    {
                        Logger?.Info(" CleanupInstallRegistryKey - Registry key doesn't not exist, " + regkeyInstallPath);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger?.Error($"{nameof(GenerateAndStoreRandomEntropy)}: Failed to delete registry {regkeyPath}\\{regkeyInstall}. Exception: {e.Message}");
                Logger?.Trace($"{nameof(GenerateAndStoreRandomEntropy)}: Stack Trace: {e.StackTrace}");
                return false;
            }

            return true;
        }

        #endregion

        #region private API

        /// <summary>
        /// The method wraps freshly generated random bytes in a SecureByteArray and writes their
        /// Base64 form to Tenant\Entropy. If generation fails it returns null. If only the registry
        /// write fails, it still returns the generated bytes.
        /// </summary>
        private SecureByteArray GenerateAndStoreRandomEntropy(int numBytes)
        {
            SecureByteArray entropyBytes = null;
            try
            {
                // Generate Entropy and store
                entropyBytes = new SecureByteArray(CryptoHelper.GenerateRandomBytes(numBytes));

                registryWrapper.SetRegKeyString(regkeyTenantPath, regValueEntropy, Convert.ToBase64String(entropyBytes.ToDecryptedBytes(System.Security.Cryptography.DataProtectionScope.LocalMachine).Data));
            }
            catch (Exception e)
            {
                Logger?.Error($"{nameof(GenerateAndStoreRandomEntropy)}: Failed to create entropy subkey. Exception: {e.Message}");
                Logger?.Trace($"{nameof(GenerateAndStoreRandomEntropy)}: Stack Trace: {e.StackTrace}");
            }
            return entropyBytes;
        }
        #endregion

    }
}
