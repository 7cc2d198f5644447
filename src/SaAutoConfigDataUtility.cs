/*
 * Binds the generic plugin data store to SaAutoConfigData, using the PluginCacheIdentifier string
 * as the cache name; the constructor only forwards the agent and log to the base.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.SaInsights.Agent.Plugin.AutoConfig
{
    public sealed class SaAutoConfigDataUtility : BasePluginDataUtility<SaAutoConfigData>, ISaAutoConfigDataUtility
    {
        protected override string PluginCacheIdentifier
        {
            get { return "Support Assist Auto Configuration Plugin"; }
        }

        public SaAutoConfigDataUtility(IAgent p_agent, ILog p_log) : base(p_agent, p_log) { }
    }
}
