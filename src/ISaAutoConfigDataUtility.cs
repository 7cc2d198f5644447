using System;
using Torritix.Genoa.Agent.Plugin.Common.Utilities;

namespace Torritix.SaInsights.Agent.Plugin.AutoConfig
{
    /// <summary>
    /// Reads and writes the plugin's cached data and its named values.
    /// </summary>
    public interface ISaAutoConfigDataUtility : IPluginDataUtility
    {
        TResult ReadPluginData<TResult>(Func<SaAutoConfigData, TResult> read);

        void UpdatePluginData(Action<SaAutoConfigData> update);

        /// <summary>
        /// Writes the cached data; returns false when the write failed.
        /// </summary>
        bool SecureSavePluginCache();
    }
}
