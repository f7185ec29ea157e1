/*
 * Runs the interactive first-time setup on the console: it loads the existing configuration, asks
 * whether to change it, then gathers proxy settings, platform credentials and delivery channels
 * before handing everything to the configuration manager. SetInitConfiguration drives the
 * sequence. GetUserCredentials, GetPlatform and getWESSRegion collect the platform answers;
 * GetDeliveryChannels and GetDeliveryTarget build the channel map; GetAuthorizationToken exchanges
 * credentials for tokens on the non-WESS path. promptForString and ReadPassword are the shared
 * text-input helpers, and the proxy prompts call them too. Each prompt loops until it gets an
 * accepted key or non-empty text, so the flow blocks on the operator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using EventsFeederImporter.Sdk.AuthService;
using EventsFeederImporter.Sdk.Configuration;
using Newtonsoft.Json;
using Serilog;

namespace EventsFeederImporter.Configuration
{
    public static class ConfigExtensions
    {
        /// <summary>
        /// Platform codes are lower-case because GetPlatform lowercases the pressed key's character
        /// before it is compared with them.
        /// </summary>
        private const string LEGACY = "l";
        private const string AETHER = "c";
        private const string WESS = "w";
        /// <summary>
        /// Delivery target codes are upper-case. GetDeliveryTarget accepts either case and returns
        /// the upper-cased character, so these literals must stay single upper-case letters.
        /// </summary>
        private const string deliveryTargetKAFKA = "K";
        private const string deliveryTargetLOCALDISK = "F";
        private const string deliveryTargetSYSLOG = "S";

        /// <summary>
        /// Returns true when the configuration is read and then either left alone or updated, and
        /// false when any step throws. With NoPrompt the existing configuration is still read, so a
        /// read failure still yields false.
        /// </summary>
        public static bool SetInitConfiguration(string configurationPath, bool NoPrompt = false)
        {
            System.Traze.PVerbose(Log.Logger, new { configurationPath });
            try
            {
                EventsFeederConfigurationManager manager = new EventsFeederConfigurationManager(configurationPath);
                EventsFeederConfiguration oEventsFeederConfiguration = manager.ReadConfiguration();

                if (NoPrompt) return true;

                XConsole x;
                x = new XConsole();
                x.yellow("Do you want to change the configuration settings? [").cyan("Y").yellow("es/").cyan("N").yellow("o]: ");

                ConsoleKeyInfo kAchange = XConsole.ReadKeyCyan();

                // Only Y proceeds; N or any other key keeps the current settings and still reports
                // success.
                if (kAchange.Key != ConsoleKey.Y) return true;

                XConsole.BlankLine(1);

                //Sets up proxy information
                ConsoleColor cDefault = Console.ForegroundColor;
                // The foreground colour saved just above is restored only at the end of a
                // successful run, and the prompts below change it freely. A null proxy result
                // means no proxy, which later selects plain AMQP through getTranportType.
                ProxyConfigurationSetUp proxyConfigurationSetUp = new ProxyConfigurationSetUp();
                ProxyConfiguration proxyConfiguration = proxyConfigurationSetUp.GetProxyConfiguration();

                //Gets user and password
                string sUserName;
                string sUserPassword;
                string sScope;
                string sWGClientID;
                string sPlatform;
                string sRegion;
                string sAPIKey;
                // Fills all seven outputs; those that do not apply to the chosen platform come
                // back null, e.g. scope on WESS or the API key on the other platform.
                GetUserCredentials(out sUserName, out sUserPassword, out sScope, out sWGClientID, out sPlatform, out sRegion, out sAPIKey);

                XConsole.BlankLine(1);
                TokensInfo oTokensInfo = null;
                // On WESS the credentials go straight into the selected WESS sections of the
                // configuration and no token is requested, so OAuthTokens stays null. The other
                // platform exchanges email and password for tokens now, and a failed exchange
                // throws into the catch below before channels are even asked.
                if (sPlatform == WESS)
                {
                    oEventsFeederConfiguration.WESSplatform = true;
                    oEventsFeederConfiguration.WESSConfiguration.SelectedRegion = sRegion;
                    oEventsFeederConfiguration.SelectedWESSAuthServiceConfiguration.credentials.clientId=sUserName;
                    oEventsFeederConfiguration.SelectedWESSAuthServiceConfiguration.credentials.client_secret=sUserPassword;
                    oEventsFeederConfiguration.SelectedWESSPACConfiguration.WGC_id = sWGClientID;
                    oEventsFeederConfiguration.SelectedWESSPACConfiguration.Syririo_API_Key = sAPIKey;
                }
                else
                {
                    oEventsFeederConfiguration.WESSplatform = false;
                    oTokensInfo = GetAuthorizationToken(oEventsFeederConfiguration, sScope, sUserName, sUserPassword, proxyConfiguration);
                }
                XConsole.BlankLine(1);

                //Selects Delivery Target
                Dictionary<string, object> deliveryChannelsDictionary = GetDeliveryChannels();
                XConsole.BlankLine(1);

                // All answers reach the manager together here. DeliveryChannels is null when the
                // operator declined to change channels, and the transport type follows the proxy
                // choice: Amqp without a proxy, AmqpWebSockets with one.
                EventsFeederConfigurationOptions oEventsFeederConfigOptions = new EventsFeederConfigurationOptions()
                {
                    transportType = proxyConfigurationSetUp.getTranportType(proxyConfiguration),
                    OAuthTokens = oTokensInfo,
                    OAuthScope = sScope,
                    UnattendedMode = false,
                    DeliveryChannels = deliveryChannelsDictionary,
                    Proxy = proxyConfiguration,
                    IsInit = true
                };

                // Reached only after every prompt and the token exchange have succeeded; an
                // earlier exception skips this call entirely.
                manager.UpdateConfiguration(oEventsFeederConfiguration, oEventsFeederConfigOptions);
                XConsole.BlankLine(1);
                XConsole.YellowLine("Configuration updated.");

                Console.ForegroundColor = cDefault;
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from reading, prompting, token exchange or updating lands here. It
                // is logged with the exception, shown in red, and false tells the caller setup
                // failed. The saved console colour is not restored on this path.
                System.Traze.PError(Log.Logger, $"Error trying to update the initial configuration: [{ex.Message}]", ex);
                XConsole.RedLine("Something went wrong:", ex.Message, "Press [Enter] key to exit.");
                XConsole.BlankLine(1);
                return false;
            }
        }

        /// <summary>
        /// Returns null when the operator presses N at the first question, otherwise a map from
        /// channel name to that channel's options. Any key other than N, not only Y, starts the
        /// channel loop.
        /// </summary>
        private static Dictionary<string, object> GetDeliveryChannels()
        {
            System.Traze.PVerbose(Log.Logger);
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("Event Importer enables you to send received events simultaneously to various channels.");
            XConsole x = new XConsole();
            x.yellow("Do you want to change the current channel configuration? [").cyan("Y").yellow("es/").cyan("N").yellow("o]: ");
            Console.ForegroundColor = ConsoleColor.Cyan;

            ConsoleKeyInfo kAchange = Console.ReadKey();
            if (kAchange.Key == ConsoleKey.N)
                return null;

            Console.WriteLine();
            // Keys are fixed channel names, so choosing the same target twice replaces its earlier
            // options rather than adding a second entry; e.g. F, then F again, keeps only the
            // second LocalDisk answers.
            Dictionary<string, object> deliveryChannels = new Dictionary<string, object>();
            while (true)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                // GetDeliveryTarget returns only F, K or S, so exactly one branch below runs on
                // each pass.
                string sDeliveryTarget = GetDeliveryTarget().ToUpper();

                if (sDeliveryTarget == deliveryTargetLOCALDISK)
                {
                    // Delivery target LocalDisk
                    // Local Folder
                    deliveryChannels["LocalDisk"] = LocalDiskConfigurationExtensions.GetLocalDiskOptions();
                }
                else if (sDeliveryTarget == deliveryTargetKAFKA)
                {
                    // Delivery target Kafka
                    deliveryChannels["Kafka"] = KafkaConfigurationExtensions.GetKafkaOptions();
                }
                else if (sDeliveryTarget == deliveryTargetSYSLOG)
                {
                    deliveryChannels["Syslog"] = SyslogConfigurationExtensions.GetSyslogOptions();
                }

                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine();
                x.yellow("Do you want to configure another delivery channel? [").cyan("Y").yellow("es/").cyan("N").yellow("o]: ");
                Console.ForegroundColor = ConsoleColor.Cyan;
                kAchange = Console.ReadKey();
                // Only N ends the loop; any other key asks for another target.
                if (kAchange.Key == ConsoleKey.N)
                    break;

                XConsole.BlankLine(1);
            }

            // Only the channel names are logged, not the option objects.
            System.Traze.PVerbose(Log.Logger, new { deliveryChannels = deliveryChannels.Keys });

            return deliveryChannels;
        }

        /// <summary>
        /// Repeats the prompt until N, J or E is pressed and returns that key's character
        /// lower-cased; e.g. pressing E gives "e", which becomes the WESS SelectedRegion.
        /// </summary>
        private static string getWESSRegion()
        {
            ConsoleKeyInfo cki;
            do
            {
                XConsole.BlankLine(1);
                XConsole x;
                x = new XConsole(); x.yellow("Region ((").cyan("N").yellow(")orth America, (").cyan("J").yellow(")apan, (").cyan("E").yellow(")urope):");
                cki = XConsole.ReadKeyCyan();
                XConsole.BlankLine(1);
            } while (cki.Key != ConsoleKey.N && cki.Key != ConsoleKey.J && cki.Key != ConsoleKey.E);

            System.Traze.PVerbose(Log.Logger, new { cki });

            return cki.KeyChar.ToString().ToLower();
        }

        /// <summary>
        /// Asks for the platform first, then branches. WESS collects API key, account ID, access
        /// ID, password and region; the other platform collects email, password and customer ID.
        /// Every out parameter is assigned on both branches, with nulls for those that do not
        /// apply.
        /// </summary>
        private static void GetUserCredentials(out string userName, out string userPassword,
            out string scope, out string WGClientID, out string platform, out string region, out string apikey)
        {
            System.Traze.PVerbose(Log.Logger);
            //User
            Console.ForegroundColor = ConsoleColor.Cyan;
            XConsole.YellowLine("Enter the information needed to set up the connection to the platform: ");
            platform = GetPlatform();

            if (platform == WESS)
            {
                XConsole.YellowLine("Enter SyriRio user credentials: ");
                apikey = promptForString("API key: ", "Please provide an API key.", false);
                WGClientID = promptForString("Account ID: ", "Please provide an account ID. ", false);
                userName = promptForString("Access ID (Read-only): ", "Please provide a user Access ID (Read-only).", false);
                // Passing true routes the input through ReadPassword so the characters are masked.
                userPassword = promptForString("Password: ", "Please provide a password.", true);

                region = getWESSRegion();

                scope = null;
                System.Traze.PVerbose(Log.Logger, new { userName, WGClientID });
            }
            else
            {
                bool LEGACYPlatform = (platform == LEGACY);
                XConsole.YellowLine("It is required that you enter " + (LEGACYPlatform ? "the default" : "a Full Control") + " user credentials:");
                userName = promptForString("User email: ", "Please provide a user email address. ", false);
                //Password
                userPassword = promptForString("User password: ", "Please provide a password. ", true);

                string sCustomerID = promptForString("Customer ID: ", "Please provide a customer ID.", false);
                // The customer ID is folded into the OAuth scope, e.g. ID 1234 gives
                // pac.siemfeeder.readonly.1234, with .pcop appended only when the platform code
                // equals LEGACY.
                scope = $"pac.siemfeeder.readonly.{sCustomerID}" + ((LEGACYPlatform) ? ".pcop" : "");
                WGClientID = null;
                region = null;
                apikey = null;
                System.Traze.PVerbose(Log.Logger, new { userName, scope });
            }
        }

        /// <summary>
        /// Loops until the text read is neither null nor empty; whitespace-only text is accepted.
        /// The retry message is printed after each empty answer only when it is non-empty, so the
        /// two-argument overload re-prompts silently.
        /// </summary>
        public static string promptForString (string message, string retrymsg, bool pass)
        {
            string r = null;
            while (string.IsNullOrEmpty(r))
            {
                XConsole.Yellow (message);
                if (pass)
                {
                    r = ReadPassword ('*');
                    XConsole.BlankLine (1);
                }
                else
                {
                    r = XConsole.ReadLineCyan ();
                }
                if (string.IsNullOrEmpty (r) && !string.IsNullOrEmpty (retrymsg))
                {
                    XConsole.CyanLine (retrymsg);
                }
            }
            return r;
        }
        /// <summary>
        /// Same as the three-argument form with an empty retry message, so empty input just repeats
        /// the prompt.
        /// </summary>
        public static string promptForString(string message, bool pass)
        {
            return promptForString(message, "", pass);
        }

        /// <summary>
        /// Accepts only C or W, repeating the prompt otherwise, and returns the pressed character
        /// lower-cased, "c" or "w", for comparison with the platform constants.
        /// </summary>
        private static string GetPlatform()
        {
            System.Traze.PVerbose(Log.Logger);

            ConsoleKeyInfo cki;
            do
            {
                XConsole.BlankLine(1);
                XConsole x;
                x = new XConsole();
                x.yellow("Select your platform: [").cyan("C").yellow("]urrent or ")
                .yellow("[").cyan("W").yellow("]G Endpoint Security: ");
                cki = XConsole.ReadKeyCyan();
                XConsole.BlankLine(1);
            } while (cki.Key != ConsoleKey.W && cki.Key != ConsoleKey.C);

            System.Traze.PVerbose(Log.Logger, new { cki });

            return cki.KeyChar.ToString().ToLower();
        }

        /// <summary>
        /// Accepts F, K or S in either case because the pressed character is upper-cased before the
        /// membership check; the value returned is that upper-cased character.
        /// </summary>
        private static string GetDeliveryTarget()
        {
            ConsoleKeyInfo cki;
            do
            {
                XConsole x;
                x = new XConsole();
                x.yellow("Select where you want to deliver received events: [").cyan("F").yellow("]ile on disk, ")
                    .yellow("[").cyan("K").yellow("]afka topic/queue, or ")
                    .yellow("[").cyan("S").yellow("]yslog server: ");
                cki = XConsole.ReadKeyCyan();
            } while (!new string[] { deliveryTargetKAFKA, deliveryTargetLOCALDISK, deliveryTargetSYSLOG }.Contains(cki.KeyChar.ToString().ToUpper()));

            System.Traze.PVerbose(Log.Logger, new { cki });

            return cki.KeyChar.ToString().ToUpper();
        }

        /// <summary>
        /// Builds an HttpClient for the auth service and exchanges the user's credentials for
        /// tokens for the given scope. The client goes through the proxy, with its own user and
        /// password, when one was configured.
        /// </summary>
        private static TokensInfo GetAuthorizationToken(EventsFeederConfiguration configuration, string scope, string userName, string userPassword, ProxyConfiguration pObjProxy)
        {
            System.Traze.PVerbose(Log.Logger, new { scope, userName, proxyUser = pObjProxy?.Proxy_User }.Jsonize(Formatting.Indented));

            if (configuration.WESSplatform == true)
            {
                XConsole.YellowLine("Renewing token...");
            }
            else
            {
                XConsole.YellowLine("Renewing refresh token...");
            }


            // Without a proxy a default handler is used. With one, the handler routes through the
            // proxy built from the configuration and authenticates with the configured proxy user
            // and password instead of the process's default credentials.
            HttpClientHandler httpClientHandler = pObjProxy == null ? new HttpClientHandler() : new HttpClientHandler()
            {
                UseProxy = true,
                PreAuthenticate = true,
                UseDefaultCredentials = false,
                Credentials = new System.Net.NetworkCredential(pObjProxy.Proxy_User, pObjProxy.Proxy_User_Password),
                Proxy = pObjProxy.ToWebProxy()
            };

            if (configuration.DisableCertificateValidation)
            {
                httpClientHandler.ServerCertificateCustomValidationCallback =
                    (message, certificate, chain, errorType) =>
                    {
                        return true;
                    };
            }

            // The async exchange is waited on synchronously. GetAwaiter().GetResult() rethrows the
            // original exception rather than an AggregateException, so SetInitConfiguration's
            // catch shows the real message.
            TokensInfo oTokensInfo = new PandaAuthServiceClient(new HttpClient(httpClientHandler),
                configuration.PandaAuthService).ExchangeUserCredentialForAccessTokenAsync(userName, userPassword, scope).GetAwaiter().GetResult();

            XConsole.YellowLine("Tokens renewed.");

            System.Traze.PVerbose(Log.Logger, "Tokens Renewed");
            return oTokensInfo;
        }

        /// <summary>
        /// READ password from the console
        /// </summary>
        public static string ReadPassword(char mask)
        {
            System.Traze.PVerbose(Log.Logger, new { mask });

            // Reads keys without echo until Enter or a newline character, printing the mask once
            // for each character kept.
            const int ENTER = 13, BACKSP = 8, CTRLBACKSP = 127;
            int[] FILTERED = { 0, 27, 9, 10, 32 }; // const

            // A stack makes backspace a Pop. It enumerates last-in first-out, so the result is
            // reversed: typing a then b gives a stack enumerating b, a, and Reverse restores "ab".
            Stack<char> pass = new Stack<char>();
            char chr= '\0'; // actual key char

            while ((chr = Console.ReadKey(true).KeyChar) != ENTER && chr != '\n')
            {
                // Backspace erases one masked character on screen (back, space, back) and drops
                // the last character kept; on an empty buffer it does nothing.
                if (chr == BACKSP)
                {
                    if (pass.Count > 0)
                    {
                        Console.Write("\b \b");
                        pass.Pop();
                    }
                }
                else if (chr == CTRLBACKSP)
                {
                    // The CTRLBACKSP code clears the whole buffer together with its echoed masks.
                    while (pass.Count > 0)
                    {
                        Console.Write("\b \b");
                        pass.Pop();
                    }
                }
                else if (!FILTERED.Any(x => x == chr))
                {
                    // Codes listed in FILTERED fall through every branch and are discarded without
                    // echo.
                    pass.Push(chr);
                    Console.Write(mask);
                }
            }

            return new string(pass.Reverse().ToArray());
        }
    }
}
