// Stand-in for the maker's SupportAssist client contracts (Torritix.SupportAssist.Client.*): only
// the members that the plugin calls.
using System.Threading.Tasks;
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.DomainModel
{
    public class Proxy
    {
        public string ProxyAddress { get; set; }
    }
}

namespace Torritix.SupportAssist.Client.Plugin.ProxyApi.Contracts
{
    public interface IClientProxyApi
    {
        Task<string> GetTenantIdAsync();

        Task<Proxy> GetProxyAsync();
    }
}
