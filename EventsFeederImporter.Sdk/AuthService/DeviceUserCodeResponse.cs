using Newtonsoft.Json;

namespace EventsFeederImporter.Sdk.AuthService
{
    public class DeviceUserCodeResponse
    {
        /// <summary>
        /// the verification code that can then be exchanged for the access and refresh tokens
        /// </summary>
        [JsonProperty(PropertyName = "device_code")]
        public string DeviceCode { get; set; }

        /// <summary>
        /// the user code to be supplied then to the next step
        /// </summary>
        [JsonProperty(PropertyName = "user_code")]
        public string UserCode { get; set; }

        /// <summary>
        /// where the user should go in the browser to complete the next step
        /// </summary>
        [JsonProperty(PropertyName = "verification_uri")]
        public string VerificationUri { get; set; }

        /// <summary>
        /// how many seconds to wait between polling requests
        /// </summary>
        [JsonProperty(PropertyName = "interval")]
        public int Interval { get; set; }

        /// <summary>
        /// how long the user has to complete the flow before it times out and is no longer valid
        /// </summary>
        [JsonProperty(PropertyName = "expires_in")]
        public long ExpiresIn { get; set; }

        public static DeviceUserCodeResponse Deserialize(string content)
        {
            return JsonConvert.DeserializeObject<DeviceUserCodeResponse>(content);
        }
    }
}
