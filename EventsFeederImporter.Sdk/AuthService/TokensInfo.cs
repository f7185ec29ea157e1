/*
 * Maps the snake_case fields of a token response JObject onto the two token properties.
 */
using Newtonsoft.Json.Linq;

namespace EventsFeederImporter.Sdk.AuthService
{
    /// <summary>
    /// The tokens of an OAuth2 token response.
    /// </summary>
    public class TokensInfo
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }

        public static TokensInfo FromJObject(JObject response)
        {
            // A missing field reads as null, so a response without refresh_token yields a null
            // RefreshToken.
            return new TokensInfo
            {
                AccessToken = (string)response["access_token"],
                RefreshToken = (string)response["refresh_token"]
            };
        }
    }
}
