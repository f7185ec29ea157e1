/*
 * Asks the operator at the console whether the importer connects through a proxy and, if so,
 * builds a ProxyConfiguration from the answers. GetProxyConfiguration drives the dialogue: host
 * first, then optional credentials, with the protocol set to HTTP. Each prompt blocks until it
 * gets an answer it accepts. getTranportType turns the result, null or not, into the Service Bus
 * transport for the connection.
 */
using System;
using EventsFeederImporter.Sdk.Configuration;
using Microsoft.Azure.ServiceBus;

namespace EventsFeederImporter.Configuration
{
    public class ProxyConfigurationSetUp
    {
        XConsole _xcon = new XConsole();
        /// <summary>
        /// Returns null on N, which getTranportType reads as no proxy. Any key other than Y or N
        /// prints the question again.
        /// </summary>
        public ProxyConfiguration GetProxyConfiguration()
        {
            while (true)
            {
                _xcon.yellow("Is Event Importer behind a proxy server?").yellow(" [").cyan("Y").yellow("es/").cyan("N").yellow("o]: ");

                var rKey = XConsole.ReadKeyCyan();
                switch (rKey.Key)
                {
                    case ConsoleKey.N:
                        return null;
                    case ConsoleKey.Y:
                        // The host is asked before the credentials because the chained calls run
                        // in order. The protocol is set to HTTP without asking.
                        return ProxyConfiguration.EmptyProxyConfiguration()
                            .withProtocol(ProxyProtocol.HTTP)
                            .withHost(GetHost())
                            .withUserAndPassword(GetUserAndPassword());
                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// The question is printed once, and keys other than Y or N are read again silently. (null,
        /// null) stands for no authentication.
        /// </summary>
        private (string, string) GetUserAndPassword()
        {
            _xcon.yellow("Does the proxy server require user name and password authentication?").yellow(" [").cyan("Y").yellow("es/").cyan("N").yellow("o]: ");
            
            while (true)
            {
                var rKey = XConsole.ReadKeyCyan();
                switch (rKey.Key)
                {
                    case ConsoleKey.N:
                        return (null, null);
                    case ConsoleKey.Y:
                        return (GetUser(), GetPass());
                }
            }
        }

        private string GetPass()
        {
            _xcon.yellowLine("Please enter proxy password: ");
            // The password is read masked with '*'. An empty password is not rejected here.
            string ppass = ConfigExtensions.ReadPassword('*');
            _xcon.blankline();
            return ppass;
        }

        private string GetUser()
        {
            // Repeats until a non-empty line comes back. A line of spaces is accepted as is.
            string uname;
            do
            {
                _xcon.yellowLine("Please enter proxy user name: ");
                uname = XConsole.ReadLineCyan();

            } while (string.IsNullOrEmpty(uname));

            return uname;
        }
        /// <summary>
        /// Returns "host:port". Input with no colon, or with one at the very start, gets
        /// HTTP_DEFULT_PORT appended, so "proxy" becomes "proxy:" plus that port. Otherwise the
        /// text after the first colon must parse as an integer above 0 and below 65535. If it does
        /// not, the question is asked again, so "proxy:abc" or "proxy:0" loops.
        /// </summary>
        private string GetHost()
        {
            string hostname;
            while (true)
            {
                hostname = ConfigExtensions.promptForString("Please enter the proxy server host name and port (domain/IP and port): ", false);
                if (string.IsNullOrEmpty(hostname)) continue;

                var portInx = hostname.IndexOf(":");
                if (portInx <= 0)
                {
                    _xcon.yellow("You did not enter a port number. Event Importer will use the default web port ")
                         .yellow(hostname == null ? "<host>" : $"{hostname}")
                         .yellow(":")
                         .cyanLine(ProxyConfiguration.HTTP_DEFULT_PORT.ToString());
                    return string.Join(":", hostname, ProxyConfiguration.HTTP_DEFULT_PORT);
                }

                if (int.TryParse(hostname.Split(':')[1], out int port))
                {
                    if (port > 0 && port < 65535)
                        return hostname;
                }
            }
        }

        /// <summary>
        /// Maps H to HTTP and S to HTTPS. Other keys are read again without printing the question
        /// again.
        /// </summary>
        private ProxyProtocol GetProxyProtocol()
        {
            _xcon.yellow("Which protocol will the importer use to connect to the proxy server? [").cyan("H").yellow("TTP] or [HTTP").cyan("S").yellowLine("]: ");

            while (true)
            {
                var rKey = XConsole.ReadKeyCyan();
                switch (rKey.Key)
                {
                    case ConsoleKey.H:
                        return ProxyProtocol.HTTP;
                    case ConsoleKey.S:
                        return ProxyProtocol.HTTPS;
                }
            }
        }
        
        /// <summary>
        /// A null configuration means no proxy and plain AMQP. With a proxy, AMQP over WebSockets
        /// is chosen, the Service Bus transport that can be routed through an HTTP proxy.
        /// </summary>
        public TransportType getTranportType(ProxyConfiguration pObj)
        {
            return pObj == null
                ? TransportType.Amqp
                : TransportType.AmqpWebSockets;
        }

    }
}
