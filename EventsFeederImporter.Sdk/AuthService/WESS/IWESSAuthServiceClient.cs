/*
 * Declares a single parameterless async call that yields a WESSTokenInfo.
 */
using System.Threading.Tasks;

namespace EventsFeederImporter.Sdk.AuthService.WESS
{

    
    public interface IWESSAuthServiceClient
    {
        Task<WESSTokenInfo> getWESSToken();
    }
}
