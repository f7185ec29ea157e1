using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Net;
using System.Text;
using System.Web;

namespace EventsFeederImporter.Sdk.Configuration
{
    public class ProxyConfiguration
    {
        public const int HTTP_DEFULT_PORT = 80;

        public static ProxyConfiguration EmptyProxyConfiguration()
        {
            return new ProxyConfiguration();
        }

        /// <summary>
        /// Json.NET builds instances through this constructor and then fills the public and
        /// JsonProperty members, so deserialization never runs the parameterized constructor.
        /// </summary>
        [JsonConstructor]
        private ProxyConfiguration()
        {
        }

        /// <summary>
        /// For Subsequent load from serialize configuration
        /// </summary>
        public static ProxyConfiguration NonValidatedProxyConfiguration(ProxyProtocol protocol, string proxy, int port)
        {
            return new ProxyConfiguration(protocol, proxy, port, null, null);
        }
        /// <summary>
        /// For UI mapping Validated Proxy Configuration UI Controls to Object
        /// </summary>
        public static ProxyConfiguration ValidatedProxyConfiguration(ProxyProtocol protocol, string proxy, int port, string user, string pass)
        {
            return new ProxyConfiguration(protocol, proxy, port, user, pass);
        }

        /// <summary>
        /// Set to true by withUserAndPassword when a non-empty user is given; nothing here sets it
        /// back to false.
        /// </summary>
        public bool HasValidation { get; set; }

        private ProxyConfiguration(ProxyProtocol protocol, string proxy, int port = 8080, string proxy_user = null, string proxy_pass = null)
        {
            Proxy_Protocol = protocol;
            Proxy = proxy;
            Proxy_Port = port;
            Proxy_User = proxy_user;
            Proxy_User_Password = proxy_pass;
        }

        public string Proxy { get; set; }
        public int Proxy_Port { get; set; }

        [JsonIgnore]
        public string Proxy_User
        {
            get
            {
                // Not serialized itself: reads decode Proxy_User_Secured, writes encode into it,
                // and null clears it.
                return (Proxy_User_Secured != null) ? Encoding.UTF8.GetString(Convert.FromBase64String(Proxy_User_Secured)) : null;
            }
            set
            {
                if (value != null)
                    Proxy_User_Secured = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                else
                    Proxy_User_Secured = null;
            }
        }     
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "PUS")]
        public string Proxy_User_Secured { get; set; }

        [JsonIgnore]
        public string Proxy_User_Password_URL_Encoded
        {
            get
            {
                // Percent-encodes the password so it can sit inside the connection string; a null
                // or empty password gives null.
                return (!string.IsNullOrEmpty(Proxy_User_Password)) ? HttpUtility.UrlEncode(Proxy_User_Password) : null;
            }
            set { }
        }
        [JsonIgnore]
        public string Proxy_User_Password
        {
            get
            { 
                return (Proxy_User_Password_Secured != null) ? Encoding.UTF8.GetString(Convert.FromBase64String(Proxy_User_Password_Secured)) : null;
            }
            set
            {
                if (value != null)
                    Proxy_User_Password_Secured = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
                else
                    Proxy_User_Password_Secured = null;
            }
        }
        /// <summary>
        /// The JsonProperty attribute lets Json.NET restore this value despite its private setter.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore, PropertyName = "PUPS")]
        public string Proxy_User_Password_Secured { get; private set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ProxyProtocol Proxy_Protocol { get; set; }

        [JsonIgnore]
        public string Proxy_connection_string
        {
            get
            {
                var proxy = new StringBuilder(Proxy_Protocol.ToString()).Append("://");
                if (!string.IsNullOrEmpty(Proxy_User))
                {
                    proxy.Append(Proxy_User);

                    if (!string.IsNullOrEmpty(Proxy_User_Password))
                        proxy.Append(":").Append(Proxy_User_Password_URL_Encoded);

                    proxy.Append("@");
                }

                proxy.Append(Proxy).Append(":").Append(Proxy_Port);

                return proxy.ToString();
            }
        }

        [JsonIgnore]
        public Uri Proxy_Uri
        {
            // Builds a new Uri on every read; a connection string the Uri class cannot parse
            // throws UriFormatException.
            get { return new Uri(Proxy_connection_string); }
        }

        public ProxyConfiguration withProtocol(ProxyProtocol protocol)
        {
            Proxy_Protocol = protocol;
            return this;
        }
        /// <summary>
        /// String format is either HOST:PORT (like proxy:8080) or just HOST (like proxy) so, in this case port is considered HTTP Default Port
        /// </summary>
        public ProxyConfiguration withHost(string host)
        {
            // Only a colon after the first character splits: proxy:8080 gives host proxy and port
            // 8080, a bare proxy gives port 80, and proxy:abc or a port outside 1 to 65534 throws
            // ArgumentException.
            if (host.IndexOf(":") > 0)
            {
                var parts = host.Split(':');
                Proxy = parts[0];
                if(int.TryParse(parts[1], out int port) && port > 0 && port < 65535)
                    Proxy_Port = (port);
                else
                    throw new ArgumentException(host + " has a not valid port configuration");
            }
            else
            {
                Proxy = host;
                Proxy_Port = HTTP_DEFULT_PORT;
            }

            return this;
        }
        public ProxyConfiguration withUserAndPassword((string user, string pass) p)
        {
            return withUserAndPassword(p.user, p.pass);
        }
        public ProxyConfiguration withUserAndPassword(string user, string pass)
        {
            if (!string.IsNullOrEmpty(user))
                HasValidation = true;

            Proxy_User = user;
            Proxy_User_Password = pass;

            return this;
        }
        public ProxyConfiguration withPort(int port)
        {
            Proxy_Port = port;
            return this;
        }
        public IWebProxy ToWebProxy()
        {

            // Credentials are attached even when user and password are null.
            return new WebProxy
            {
                Address = Proxy_Uri,
                BypassProxyOnLocal = false,
                UseDefaultCredentials = false,
                Credentials = new NetworkCredential(Proxy_User, Proxy_User_Password)
            };
        }
    }
}
