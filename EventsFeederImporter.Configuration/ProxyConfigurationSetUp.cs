/*
 * Asks console questions about an HTTP proxy and builds a ProxyConfiguration from the answers, or
 * returns null when there is no proxy. GetProxyConfiguration calls GetHost and then
 * GetUserAndPassword through its builder chain, so the host prompt comes before the credential
 * prompts. getTranportType then picks the Service Bus transport from that result.
 */
using Microsoft.Azure.ServiceBus;
using EventsFeederImporter.Sdk;
using EventsFeederImporter.Sdk.Configuration;
using static EventsFeederImporter.Sdk.Configuration.ProxyConfiguration;

namespace EventsFeederImporter.Configuration
{
    public class ProxyConfigurationSetUp
    {
        private XConsole _xcon = new XConsole();

        /// <summary>
        /// Works on single key presses: Y builds an Http configuration, N returns null, and any
        /// other key re-prints the question.
        /// </summary>
        public ProxyConfiguration GetProxyConfiguration()
        {
            while (true)
            {
                _xcon.yellow("Is Event Importer behind a proxy server? [")
                    .cyan("Y")
                    .yellow("es/")
                    .cyan("N")
                    .yellow("o]: "); ;
                var pOp = XConsole.ReadKeyCyan();
                switch (pOp.Key)
                {
                    case System.ConsoleKey.Y:
                        return ProxyConfiguration.EmptyProxyConfiguration()
                            .withProtocol(ProxyProtocol.Http)
                            .withHost(GetHost())
                            .withUserAndPassword(GetUserAndPassword())
                            ;

                    case System.ConsoleKey.N:
                        return null;

                    default: continue;
                }
            }
        }

        (string User, string Password) GetUserAndPassword()
        {
            // The question is printed once, before the loop, so keys other than Y or N are ignored
            // without a new prompt. N yields (null, null).
            _xcon.yellow("Does the proxy server require user name and password authentication? [")
                .cyan("Y")
                .yellow("es/")
                .cyan("N")
                .yellow("o]: "); ;
            while (true)
            {
                var pOp = XConsole.ReadKeyCyan();
                switch (pOp.Key)
                {
                    case System.ConsoleKey.N:
                        return (null, null);

                    case System.ConsoleKey.Y:
                        return (GetUser(), GetPass());
                }
            }
        }

        /// <summary>
        /// The password is not checked, so an empty one is returned as is; a blank line is written
        /// after the input.
        /// </summary>
        string GetPass()
        {
            _xcon.yellowLine("Please enter proxy password: ");
            var pPass = ConfigExtensions.ReadPassword('*');
            _xcon.blankline();
            return pPass;
        }

        /// <summary>
        /// Uses IsNullOrEmpty, so a whitespace-only name is accepted.
        /// </summary>
        string GetUser()
        {
            string pUser;
            do
            {
                _xcon.yellowLine("Please enter proxy user name: ");
                pUser = XConsole.ReadLineCyan();
            } while (string.IsNullOrEmpty(pUser));
            return pUser;
        }

        /// <summary>
        /// If a colon follows the first character, the part after it must parse as a port from 1 to
        /// 65534, or the prompt repeats. For example, "proxy:8080" is returned as typed, while
        /// "proxy:" or "proxy:0" is asked again. Input with no colon leaves the loop, and "proxy"
        /// becomes "proxy:80".
        /// </summary>
        string GetHost()
        {
            string host;
            while (true)
            {
                host = ConfigExtensions.promptForString("Please enter the proxy server host name and port (domain/IP and port): ", false);

                if (!string.IsNullOrEmpty(host))
                {
                    if (host.IndexOf(":") > 0)
                    {
                        if (int.TryParse(host.Split(':')[1], out int port) && port > 0 && port < 65535)
                        {
                            return host;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            _xcon
              .yellow("You did not enter a port number. Event Importer will use the default web port " + host + ":")
              .cyanLine("80");

            host = string.Join(":", host, "80");

            return host;
        }

        ProxyProtocol GetProxyProtocol()
        {
            _xcon
                .yellow("Which protocol will the importer use to connect to the proxy server? [")
                .cyan("H")
                .yellow("TTP] or [HTTP")
                .cyan("S")
                .yellowLine("]: ");
            while (true)
            {
                var choice = XConsole.ReadKeyCyan();
                switch (choice.Key)
                {
                    case System.ConsoleKey.H: return ProxyProtocol.Http;
                    case System.ConsoleKey.S: return ProxyProtocol.Https;
                }
            }
        }
        /// <summary>
        /// A non-null proxy configuration selects AMQP over WebSockets, and null selects plain
        /// AMQP.
        /// </summary>
        public TransportType getTranportType(ProxyConfiguration pObj)
        {
            return pObj != null ? TransportType.AmqpWebSockets : TransportType.Amqp;
        }
    }
}
