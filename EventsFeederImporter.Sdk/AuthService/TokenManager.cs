/*
 * Holds the access token in memory only and the refresh token both in memory and in the
 * configuration file, writing the file only when the refresh token changes.
 */
using EventsFeederImporter.Sdk.Configuration;
using System;

namespace EventsFeederImporter.Sdk.AuthService
{
    /// <summary>
    /// Keeps the current tokens; the refresh token lives in the configuration file, so a new one
    /// is saved there.
    /// </summary>
    public class TokenManager : ITokenManager
    {
        private readonly IEventsFeederConfigurationManager _configurationManager;

        public TokenManager(IEventsFeederConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
        }

        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        /// <summary>
        /// LoadTokens sets only the refresh token, so Ready stays false until UpdateTokens supplies
        /// an access token.
        /// </summary>
        public bool Ready => !string.IsNullOrEmpty(AccessToken);

        public void LoadTokens()
        {
            RefreshToken = _configurationManager.ReadConfiguration().Tokens?.RefreshToken;
        }

        public void UpdateTokens(TokensInfo tokens)
        {
            AccessToken = tokens.AccessToken;
            // The access token is always replaced, but an empty or unchanged refresh token is
            // ignored; a response without refresh_token keeps the stored one and writes nothing.
            if (!string.IsNullOrEmpty(tokens.RefreshToken) && tokens.RefreshToken != RefreshToken)
            {
                RefreshToken = tokens.RefreshToken;
                _configurationManager.UpdateConfiguration(new EventsFeederConfigurationOptions { OAuthTokens = tokens });
            }
        }
    }
}
