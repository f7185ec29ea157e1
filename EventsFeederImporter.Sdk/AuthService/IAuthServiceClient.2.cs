/*
 * Device code sign-in: scopes yield device and user codes, the device code is exchanged for
 * tokens, and tokens get refreshed.
 */
using System.Threading.Tasks;

namespace EventsFeederImporter.Sdk.AuthService
{
    // https://github.com/Azure-Samples/active-directory-dotnetcore-devicecodeflow-v2
    public interface IAuthServiceClient
    {
        Task<TokensInfo> RefreshTokenAsync(string accessToken);
        Task<DeviceUserCodeResponse> DeviceAuthorizationAsync(string scopes);
        Task<TokensInfo> GetDeviceAccessTokenAsync(string deviceCode);
    }
}
