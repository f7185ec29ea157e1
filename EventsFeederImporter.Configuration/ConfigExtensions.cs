/*
 * Walks an operator through first-time setup on the console and saves the answers through the
 * configuration manager. SetInitConfiguration reads the current configuration and asks for
 * confirmation. It then collects the proxy and the platform credentials, fetches an access token
 * on the non-WESS platform, asks for the delivery channels, and passes everything to
 * UpdateConfiguration in one options object. The platform, region and target pickers return
 * single-letter codes that are compared with the constants at the top of the class.
 * promptForString and ReadPassword supply the non-empty and masked text input that both the
 * credential prompts and the proxy prompts rely on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using EventsFeederImporter.Sdk;
using EventsFeederImporter.Sdk.AuthService;
using EventsFeederImporter.Sdk.Configuration;
using Newtonsoft.Json;
using Serilog;
using static EventsFeederImporter.Sdk.Configuration.EventsFeederConfigurationOptions;

namespace EventsFeederImporter.Configuration
{
    public static class ConfigExtensions
    {
        /// <summary>
        /// GetPlatform and getWESSRegion lower-case the key character, so platform codes here must
        /// be lower-case letters.
        /// </summary>
        private const string LEGACY = "l";
        private const string AETHER = "c";
        private const string WESS = "w";
        /// <summary>
        /// Delivery target codes are compared against the upper-cased key character, so they stay
        /// upper-case.
        /// </summary>
        private const string deliveryTargetKAFKA = "K";
        private const string deliveryTargetLOCALDISK = "F";
        private const string deliveryTargetSYSLOG = "S";


        /// <summary>
        /// Yields true on success or when the operator declines changes, and false when anything
        /// throws. The configuration is read even with NoPrompt, so an unreadable configuration
        /// fails here.
        /// </summary>
        public static bool SetInitConfiguration(string configurationPath, bool NoPrompt= false)
        {
            Log.Logger.PVerbose(new { configurationPath });
            try
            {
                var configManager = new EventsFeederConfigurationManager(configurationPath);
                EventsFeederConfiguration config = configManager.ReadConfiguration();

                if (NoPrompt)
                {
                    return true;
                }

                var xcon = new XConsole();
                xcon.yellow("Do you want to change the configuration settings? [")
                    .cyan("Y")
                    .yellow("es/")
                    .cyan("N")
                    .yellow("o]: ");
                ConsoleKeyInfo op = XConsole.ReadKeyCyan();

                // Any key other than Y counts as no: the current settings are kept and success is
                // reported.
                if (op.Key != ConsoleKey.Y)
                    return true;
                XConsole.BlankLine();

                // Saved so the console colour can be put back after the prompts; this happens only
                // on the success path.
                var color = Console.ForegroundColor;
                ProxyConfigurationSetUp ppconf = new ProxyConfigurationSetUp();
                // Null here means the operator reported no proxy. That null later picks Amqp
                // instead of AmqpWebSockets and a plain handler for the token call.
                var proxyObj = ppconf.GetProxyConfiguration();
                // Outputs that do not belong to the chosen platform come back null.
                GetUserCredentials(out string userName, out string userPassword, out string scope, out string WGClientID, out string platform,out string region,out string apikey);
                XConsole.BlankLine();


                TokensInfo tokensInfo = null;
                // The WESS branch stores client ID, secret, account ID, API key and region in the
                // configuration's WESS sections and skips the token exchange, leaving tokensInfo
                // null. The other branch contacts the auth service now, so bad credentials throw
                // before channels are asked.
                if (platform == WESS)
                {
                    config.WESSplatform = true;
                    config.WESSConfiguration.SelectedRegion = region;
                    config.SelectedWESSAuthServiceConfiguration.credentials.clientId = userName;
                    config.SelectedWESSAuthServiceConfiguration.credentials.client_secret = userPassword;
                    config.SelectedWESSPACConfiguration.WGC_id = WGClientID;
                    config.SelectedWESSPACConfiguration.Syririo_API_Key = apikey;
                }
                else
                {
                    config.WESSplatform = false;
                    tokensInfo = GetAuthorizationToken(config, scope, userName, userPassword,proxyObj);
                }

                XConsole.BlankLine();
                // Null when the operator kept the current channels.
                var deliveryChannels = GetDeliveryChannels();
                XConsole.BlankLine();

                bool UnattendedMode= false;

                // IsInit marks this update as the initial setup; every collected answer travels in
                // this one object.
                var options = new EventsFeederConfigurationOptions
                {
                    transportType= ppconf.getTranportType(proxyObj),
                    OAuthTokens = tokensInfo,
                    OAuthScope = scope,
                    UnattendedMode = UnattendedMode,
                    DeliveryChannels = deliveryChannels,
                    Proxy = proxyObj,
                    IsInit = true
                };

                // Reached only after every prompt and the token exchange succeeded.
                configManager.UpdateConfiguration(config, options);
                XConsole.BlankLine();
                XConsole.YellowLine("Configuration updated.");

                Console.ForegroundColor = color;

                return true;
            }
            catch (Exception ex)
            {
                // Every failure from reading, prompting, the token call or updating is logged with
                // its exception, shown in red, then reported as false. The console colour is left
                // as the prompts set it.
                string msg = $"Error trying to update the initial configuration: [{ex.Message}]";
                Log.Logger.PError(msg, ex); 
                XConsole.RedLine("Something went wrong:",ex.Message,"Press [Enter] key to exit.");
                XConsole.BlankLine();

                return false;
            }
        }

        /// <summary>
        /// Returns null if the first answer is N. Otherwise it loops, asking for a target and its
        /// options each time, until N is pressed after a channel. Any key besides N counts as yes
        /// at both questions.
        /// </summary>
        private static Dictionary<string, object> GetDeliveryChannels()
        {
            Log.Logger.PVerbose();
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("Event Importer enables you to send received events simultaneously to various channels.");
            var xcon = new XConsole();
            xcon.yellow("Do you want to change the current channel configuration? [")
                .cyan("Y")
                .yellow("es/")
                .cyan("N")
                .yellow("o]: ");
            Console.ForegroundColor = ConsoleColor.Cyan;
            var choice = Console.ReadKey();

            if (choice.Key == ConsoleKey.N)
            {
                return null;
            }

            Console.WriteLine();

            // Keyed by fixed channel names, so selecting K twice keeps only the second Kafka
            // options.
            var deliveryChannels = new Dictionary<string, object>();

            while (true)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;

                // Only F, K or S can come back, so one branch below always runs.
                string deliveryTarget = GetDeliveryTarget().ToUpper();

                if (deliveryTarget == deliveryTargetLOCALDISK)
                {
                    var localDiskOptions = LocalDiskConfigurationExtensions.GetLocalDiskOptions();

                    deliveryChannels["LocalDisk"] = localDiskOptions ;
                }
                else if (deliveryTarget == deliveryTargetKAFKA)
                {
                    var kafkaOptions = KafkaConfigurationExtensions.GetKafkaOptions();

                    deliveryChannels["Kafka"] =  kafkaOptions ;
                }
                else if (deliveryTarget == deliveryTargetSYSLOG)
                {
                    var syslogOptions = SyslogConfigurationExtensions.GetSyslogOptions();
                    deliveryChannels["Syslog"] = syslogOptions;
                }

                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine();
                xcon.yellow("Do you want to configure another delivery channel? [")
                    .cyan("Y")
                    .yellow("es/")
                    .cyan("N")
                    .yellow("o]: ");
                Console.ForegroundColor = ConsoleColor.Cyan;
                ConsoleKeyInfo input = Console.ReadKey();

                if (input.Key == ConsoleKey.N)
                    break;

                XConsole.BlankLine();
            }

            // Passes the whole dictionary, option objects included, to the verbose log.
            Log.Logger.PVerbose(new { deliveryChannels });
            return deliveryChannels;
        }


        /// <summary>
        /// Prompts until N, J or E is pressed and returns the key character lower-cased; e.g. J
        /// becomes "j", which is stored as the WESS region.
        /// </summary>
        private static string getWESSRegion()
        {
            ConsoleKeyInfo yn;
            do
            {
                XConsole.BlankLine();
                var xcon = new XConsole();
                xcon.yellow("Region ((")
                    .cyan("N")
                    .yellow(")orth America, (")
                    .cyan("J")
                    .yellow(")apan, (")
                    .cyan("E")
                    .yellow(")urope):");
                yn = XConsole.ReadKeyCyan();
                XConsole.BlankLine();
            }
            while (yn.Key != ConsoleKey.N
                && yn.Key != ConsoleKey.J
                && yn.Key != ConsoleKey.E
            );
            Log.Logger.PVerbose(new { region = yn });

            return yn.KeyChar.ToString().ToLower();
        }

        /// <summary>
        /// The platform answer decides which prompts follow. The WESS branch returns early, and on
        /// both paths every out parameter is assigned before returning.
        /// </summary>
        private static void GetUserCredentials(out string userName, out string userPassword, out string scope,out string WGClientID,out string platform, out string region,out string apikey)
        {
            Log.Logger.PVerbose();
            Console.ForegroundColor = ConsoleColor.Cyan;
            XConsole.YellowLine("Enter the information needed to set up the connection to the platform: ");
            platform = GetPlatform();

            if (platform == WESS)
            {
                XConsole.YellowLine("Enter SyriRio user credentials: ");
                apikey = promptForString("API key: ", "Please provide an API key.",false);
                WGClientID = promptForString("Account ID: ", "Please provide an account ID. ", false);
                userName = promptForString("Access ID (Read-only): ", "Please provide a user Access ID (Read-only).", false);
                // Masked entry through ReadPassword.
                userPassword = promptForString("Password: ", "Please provide a password.", true);
                region = getWESSRegion();
                scope = null;
                Log.Logger.PVerbose(new { userName, WGClientID });
                return;
            }

            bool legacy = platform == LEGACY;
            XConsole
                .YellowLine("It is required that you enter " + (legacy ? "the default": "a Full Control") + " user credentials:");

            userName = promptForString("User email: ", "Please provide a user email address. ", false);
            userPassword = promptForString("User password: ", "Please provide a password. ", true);
            string customerId = promptForString("Customer ID: ", "Please provide a customer ID.", false);

            // The scope combines a fixed prefix with the customer ID, e.g. customer 42 gives
            // pac.siemfeeder.readonly.42; .pcop is appended when the platform equals LEGACY.
            scope =  "pac.siemfeeder.readonly." + customerId + (legacy ? ".pcop": "");
            WGClientID = null;
            region = null;
            apikey = null;
            Log.Logger.PVerbose(new { userName, scope });
        }


        /// <summary>
        /// Loops until C or W is pressed and returns "c" or "w" for comparison with the platform
        /// constants.
        /// </summary>
        private static string GetPlatform()
        {
            Log.Logger.PVerbose();
            ConsoleKeyInfo yn;
            do
            {
                XConsole.BlankLine();
                var xcon = new XConsole();
                xcon.yellow("Select your platform: [")
                    .cyan("C")
                    .yellow("]urrent or ")
                    .yellow("[")
                    .cyan("W")
                    .yellow("]G Endpoint Security: ")
                    ;
                yn = XConsole.ReadKeyCyan();
                XConsole.BlankLine();
            } while (yn.Key != ConsoleKey.W && yn.Key != ConsoleKey.C);
            Log.Logger.PVerbose(new { platform = yn });
           return yn.KeyChar.ToString().ToLower();
        }

        private static string GetDeliveryTarget()
        {
            ConsoleKeyInfo target;
            // Allowed target codes. The pressed character is upper-cased before the check, so f, k
            // and s are accepted as well.
            string[] options = new[] { deliveryTargetKAFKA, deliveryTargetLOCALDISK, deliveryTargetSYSLOG };

            do
            {
                var xcon = new XConsole();
                xcon.yellow("Select where you want to deliver received events: [")
                    .cyan("F")
                    .yellow("]ile on disk, [")
                    .cyan("K")
                    .yellow("]afka topic/queue, or [")
                    .cyan("S")
                    .yellow("]yslog server: ");
                target = XConsole.ReadKeyCyan();
            } while (!options.Contains(target.KeyChar.ToString().ToUpper()));
            Log.Logger.PVerbose(new { target });
            return target.KeyChar.ToString().ToUpper();
        }


        /// <summary>
        /// Exchanges the user's email, password and scope for tokens through the auth service,
        /// using an HttpClient whose handler goes through the configured proxy when one is given.
        /// </summary>
        private static TokensInfo GetAuthorizationToken(
            EventsFeederConfiguration configuration,
            string scope,
            string userName,
            string userPassword,
            ProxyConfiguration pObjProxy
            )
        {
            Log.Logger.PVerbose(new { scope, userName, pObjProxy }.Jsonize(Formatting.Indented));
            if (configuration.WESSplatform==true)
            {
                XConsole.YellowLine("Renewing token...");
            }
            else
            {
                XConsole.YellowLine("Renewing refresh token...");
            }
            var handler = new HttpClientHandler();
            // With a proxy, requests use its address and authenticate with the proxy user and
            // password rather than default credentials.
            if (pObjProxy != null)
            {
                handler = new HttpClientHandler();
                handler.UseProxy = true;
                handler.PreAuthenticate = true;
                handler.UseDefaultCredentials = false;

                handler.Credentials = new NetworkCredential(pObjProxy.Proxy_User, pObjProxy.Proxy_User_Password);
                handler.Proxy = pObjProxy.ToWebProxy();
            }
            if (configuration.DisableCertificateValidation)
            {
                handler.ServerCertificateCustomValidationCallback = (HttpRequestMessage message, X509Certificate2 certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errorType) => true;
            }
            var client = new HttpClient(handler);
            var solution = new PandaAuthServiceClient(client, configuration.PandaAuthService);
            // Blocking wait on the async exchange. GetAwaiter().GetResult() surfaces the original
            // exception, which SetInitConfiguration catches and shows.
            var fcToken = solution.ExchangeUserCredentialForAccessTokenAsync(userName: userName, password: userPassword, scope: scope).GetAwaiter().GetResult();
            XConsole.YellowLine("Tokens renewed.");
            Log.Logger.PVerbose("Tokens Renewed");
            return fcToken;
        }

        /// <summary>
        /// Reads keys without echo until Enter, printing the mask for each character kept.
        /// </summary>
        public static string ReadPassword(char mask)
        {
            Log.Logger.PVerbose(new { mask });
            const int ENTER = 13, BACKSPACE = 8, CTRLBACKSPACE = 127;
            int[] FILTERED = { 0, 27, 9, 10, 32 };

            // Backspace pops from the stack, and Reverse undoes its last-in-first-out order: keys
            // x, y, z enumerate as z, y, x and come back as "xyz".
            var pass = new System.Collections.Generic.Stack<char>();
            char chr = '\0';

            while ((chr = System.Console.ReadKey(true).KeyChar) != ENTER)
            {
                // Backspace removes one character and its mask; it is ignored when nothing has
                // been typed.
                if (chr == BACKSPACE)
                {
                    if (pass.Count > 0)
                    {
                        System.Console.Write("\b \b");
                        pass.Pop();
                    }
                }
                else if (chr == CTRLBACKSPACE)
                {
                    // CTRLBACKSPACE wipes every kept character and its echoed mask.
                    while (pass.Count > 0)
                    {
                        System.Console.Write("\b \b");
                        pass.Pop();
                    }
                }
                else if (FILTERED.Count(x => chr == x) > 0) { }
                else
                {
                    // Codes in FILTERED hit the empty branch above and are dropped silently; every
                    // other character is kept and masked.
                    pass.Push(chr);
                    System.Console.Write(mask);
                }
            }

            return new string(pass.Reverse().ToArray());
        }

        /// <summary>
        /// Repeats until non-empty text is read, printing the retry message after each empty answer
        /// when one is given. Password mode masks input through ReadPassword.
        /// </summary>
        public static string promptForString(string message, string retrymsg, bool pass)
        {
            string result = null;

            while (string.IsNullOrEmpty(result))
            {
                XConsole.Yellow(message);

                if (pass)
                {
                    result = ReadPassword('*');
                    XConsole.BlankLine();
                }
                else
                {
                    result = XConsole.ReadLineCyan();
                }
                if (string.IsNullOrEmpty(result) && !string.IsNullOrEmpty(retrymsg))
                {
                    XConsole.CyanLine(retrymsg);
                }
            }
            return result;

        }

        /// <summary>
        /// With an empty retry message, empty input simply re-prompts.
        /// </summary>
        public static string promptForString(string message, bool pass)
        {
            return promptForString(message, "", pass);
        }
    }
}
