using System;

namespace Torritix.SaInsights.Agent.Plugin.AutoConfig.Interfaces
{
    /// <summary>
    /// Event of this interface is raised when a new Registration Id is obtained from SupportAssist.
    /// </summary>
    internal interface INotifiesRegistrationIdUpdate
    {
        /// <summary>
        /// This event is raised when a new Registration Id is obtained from SupportAssist.
        /// </summary>
        event EventHandler RegistrationIdReceived;
    }
}
