using System.Security;

namespace Torritix.SaInsights.Agent.Plugin.AutoConfig.Interfaces
{
    /// <summary>
    /// Defines the functions that the DmSettings module must implement.
    /// </summary>
    internal interface IDeviceManagerSettingsRetriever
    {
        /// <summary>
        /// Retrieves the device registration DM Settings from the cloud server.
        /// </summary>
        /// <returns>True if the device manager was set up successfully.</returns>
        bool SetupDeviceManager(SecureString registrationId);

        /// <summary>
        /// Cleans up the Install regkey during cloud regkey settings migration
        /// </summary>
        bool CleanupInstallRegistryKey();
    }
}
