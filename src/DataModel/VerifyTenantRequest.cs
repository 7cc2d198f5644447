using System.Diagnostics.CodeAnalysis;

namespace Torritix.SaInsights.Agent.Plugin.AutoConfig.DataModel
{
    /// <summary>
    /// Defines the device manager VerifyTenantRequest data model
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class VerifyTenantRequest
    {
        /// <summary>
        /// Gets or sets the tenant registration id - the TenantId is a GUID and is characterized in SOS model as a string type.
        /// </summary>
        public string RegistrationId
        {
            get;
            set;
        }
    }
}
