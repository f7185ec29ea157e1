/*
 * Holds the current access and refresh tokens, loaded in place or replaced from a TokensInfo.
 */
namespace EventsFeederImporter.Sdk.AuthService
{
    public interface ITokenManager
    {
        string AccessToken { get; }
        string RefreshToken { get; }
        bool Ready { get; }

        void LoadTokens();
        void UpdateTokens(TokensInfo tokens);
    }
}
