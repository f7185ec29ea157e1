/*
 * Runs an interactive console wizard that builds a Syslog forwarding configuration for events.
 * GetSyslogOptions drives a fixed sequence of prompts: message format, then host and optional
 * port, then transport protocol, then TLS and client certificate questions for TCP only, and the
 * delimiter last. Each prompt helper loops until it gets an answer it accepts, logs the choice
 * through Traze, and returns a plain value. GetSyslogOptions combines those values into a
 * SyslogConfigOptions. All prompts write through XConsole or Console directly and share the
 * console's foreground color.
 */
using System;
using System.IO;
using System.Linq;
using EventsFeederImporter.Sdk;
using EventsFeederImporter.Sdk.Configuration;
using EventsFeederImporter.Sdk.Delivery.Channels.Syslog;
using Newtonsoft.Json;
using static System.Console;

namespace EventsFeederImporter.Configuration
{
    public static class SyslogConfigurationExtensions
    {
        /// <summary>
        /// Asks every question in order and returns the answers as a SyslogConfigOptions; fields
        /// for questions that were skipped are left at their defaults.
        /// </summary>
        public static EventsFeederConfigurationOptions.SyslogConfigOptions GetSyslogOptions()
        {
            Traze.PVerbose();

            var messageFormat = GetMessageFormat();

            var tokens = GetServerHost().Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            var serverDns = tokens[0];
            int port;
            MessageTransportProtocol transportProtocol;
            // When the operator typed a port, the transport protocol is asked; without a port the
            // protocol question is skipped entirely.
            if (tokens.Length > 1)
            {
                port = int.Parse(tokens[1]);
                transportProtocol = GetTransportProtocol();
            }
            else
            {
                XConsole.YellowLine("Because you did not provide a port, the Syslog configuration assumes a default port of 514 (UDP).");
                XConsole.YellowLine("This is not recommended because UDP is a stateless protocol with a possibility of data loss.");

                port = 514;
                transportProtocol = MessageTransportProtocol.Udp;
            }

            // These defaults (no TLS, no certificate source, null strings) are what the result
            // carries whenever the TCP branch below does not replace them.
            var securityProtocol = SecurityProtocols.None;
            SyslogCertificateLoadSource? certLoadSource = default;
            string thumbprint = default;
            string certLocation = default;
            string certPassword = default;
            // TLS and client certificates are offered only for TCP; a UDP choice keeps
            // SecurityProtocols.None.
            if (transportProtocol == MessageTransportProtocol.Tcp)
            {
                securityProtocol = GetSslProtocols();

                // Handle client cert conditions
                if (securityProtocol != SecurityProtocols.None)
                {
                    certLoadSource = GetClientCertificateLoadSource();
                    // A null source means the operator declined client certificate authentication,
                    // so no location, password or thumbprint is collected.
                    if (certLoadSource != null)
                    {
                        // A file source needs a path and a password; the store source needs only a
                        // thumbprint.
                        if (certLoadSource == SyslogCertificateLoadSource.File)
                        {
                            certLocation = GetClientCertificateLocation();
                            certPassword = GetClientCertificatePassword();
                        }
                        else
                        {
                            thumbprint = GetClientCertificateThumbprint();
                        }
                    }
                }
            }

            // The delimiter is asked last, after the transport and certificate questions.
            var messageDelimiter = GetMessageDelimiter();
            // The logged summary includes the certificate location but leaves out the thumbprint
            // and password.
            Traze.PVerbose(JsonExtensions.Jsonize(new
            {
                MessageFormat = messageFormat,
                MessageDelimiter = messageDelimiter,
                Host = serverDns,
                Port = port,
                TransportProtocol = transportProtocol,
                SecureProtocols = securityProtocol,
                ClientCertificateLocation = certLocation
            }, Formatting.Indented));

            return new EventsFeederConfigurationOptions.SyslogConfigOptions
            {
                MessageFormat = messageFormat,
                MessageDelimiter = messageDelimiter,
                Host = serverDns,
                Port = port,
                TransportProtocol = transportProtocol,
                SecureProtocols = securityProtocol,

                CertLoadSource = certLoadSource,
                ClientCertificateThumbprint = thumbprint,
                ClientCertificateLocation = certLocation,
                ClientCertificatePassword = certPassword
            };
        }

        #region Parameter Input

        /// <summary>
        /// Returns "Rfc5424" for input "5" and "Rfc3164" for input "3"; the prompt marks those
        /// digits in cyan as the keys to type.
        /// </summary>
        static string GetMessageFormat()
        {
            var xconsole = new XConsole();
            while (true)
            {
                xconsole.yellowLine("Which message format do you want to use? ")
                    .yellow("RFC[")
                    .cyan("5")
                    .yellow("]424 or RFC[")
                    .cyan("3")
                    .yellow("]164: ");

                var format = XConsole.ReadLineCyan()?.ToLower();
                var validFormats = new[] { "5", "3" };
                // Any other answer, including an empty line, repeats the prompt.
                if (!validFormats.Contains(format)) continue;

                Traze.PVerbose(new { format });
                if (format == "5") return "Rfc5424";
                if (format == "3") return "Rfc3164";
            }
        }

        /// <summary>
        /// "c" selects CR, "l" selects LF and "r" selects CRLF, because "C" already belongs to CR.
        /// Input is lower-cased, so capitals work too.
        /// </summary>
        static MessageDelimiters GetMessageDelimiter()
        {
            Traze.PVerbose();

            while (true)
            {
                ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine();
                Write("Which message delimiter do you want to use? ");

                Write("[");
                ForegroundColor = ConsoleColor.Cyan;
                Write("C");
                ForegroundColor = ConsoleColor.Yellow;
                Write("]R, [");
                ForegroundColor = ConsoleColor.Cyan;
                Write("L");
                ForegroundColor = ConsoleColor.Yellow;
                Write("]F, or C[");
                ForegroundColor = ConsoleColor.Cyan;
                Write("R");
                ForegroundColor = ConsoleColor.Yellow;
                Write("]LF : ");

                ForegroundColor = ConsoleColor.Cyan;
                var choice = ReadLine()?.ToLower();

                // An empty line repeats the prompt, and so does any non-empty answer that matches
                // none of the three letters.
                if (string.IsNullOrEmpty(choice)) continue;

                Traze.PVerbose(new { delimiter = choice });
                if (choice == "c") return MessageDelimiters.Cr;
                if (choice == "l") return MessageDelimiters.Lf;
                if (choice == "r") return MessageDelimiters.CrLf;
            }
        }

        /// <summary>
        /// Repeats the prompt until the operator enters something other than blank or whitespace,
        /// with at most one ":port" that is a number. The raw text, including any ":port", is
        /// returned for the caller to split.
        /// </summary>
        static string GetServerHost()
        {
            Traze.PVerbose();

            string dns;
            string[] tokens;
            // A port that is not a number, or more than one colon, is asked again.
            do
            {
                XConsole.YellowLine("Enter the host name and port that the Syslog server listens to (domain/IP and port): ");
                dns = XConsole.ReadLineCyan();
                tokens = (dns ?? string.Empty).Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            } while (string.IsNullOrWhiteSpace(dns) || tokens.Length > 2 || (tokens.Length == 2 && !int.TryParse(tokens[1], out _)));

            Traze.PVerbose(new { serverEndpoint = dns });

            return dns;
        }

        /// <summary>
        /// "t" returns TCP and "u" returns UDP; any other answer, in either case, asks again.
        /// </summary>
        static MessageTransportProtocol GetTransportProtocol()
        {
            Traze.PVerbose();

            while (true)
            {
                ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine();
                Write("Which transport protocol do you want to use to communicate with the server? ");
                Write("[");
                ForegroundColor = ConsoleColor.Cyan;
                Write("T");
                ForegroundColor = ConsoleColor.Yellow;
                Write("]CP or [");
                ForegroundColor = ConsoleColor.Cyan;
                Write("U");
                ForegroundColor = ConsoleColor.Yellow;
                Write("]DP : ");

                // The foreground is left cyan, so the operator's typed answer echoes in cyan.
                ForegroundColor = ConsoleColor.Cyan;
                var choice = ReadLine()?.ToLower();

                if (string.IsNullOrEmpty(choice)) continue;

                Traze.PVerbose(new { protocol = choice });

                if (choice == "t") return MessageTransportProtocol.Tcp;
                if (choice == "u") return MessageTransportProtocol.Udp;
            }
        }

        /// <summary>
        /// Only two answers are accepted: "n" for no secure protocol and "2" for TLS 1.2.
        /// </summary>
        static SecurityProtocols GetSslProtocols()
        {
            Traze.PVerbose();

            while (true)
            {
                ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine();
                Write("Which secure protocol do you want to use? ");
                Write("[");
                ForegroundColor = ConsoleColor.Cyan;
                Write("N");
                ForegroundColor = ConsoleColor.Yellow;
                Write("]one or TLS 1.[");
                ForegroundColor = ConsoleColor.Cyan;
                Write("2");
                ForegroundColor = ConsoleColor.Yellow;
                Write("] :");

                ForegroundColor = ConsoleColor.Cyan;
                var choice = ReadLine()?.ToLower();

                if (string.IsNullOrEmpty(choice)) continue;

                Traze.PVerbose(new { mechanism = choice });

                if (choice == "n") return SecurityProtocols.None;
                if (choice == "2") return SecurityProtocols.Tls12;
            }
        }

        /// <summary>
        /// Keeps asking until the path names an existing file; blank input re-prompts silently,
        /// while a missing file prints a red message first.
        /// </summary>
        static string GetClientCertificateLocation()
        {
            Traze.PVerbose();

            string location;
            while (true)
            {
                ForegroundColor = ConsoleColor.Yellow;
                XConsole.YellowLine("Enter the client certificate location used for client authentication: ");
                ForegroundColor = ConsoleColor.Cyan;
                location = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(location))
                    continue;

                if (File.Exists(location)) break;

                XConsole.RedLine("Client certificate does not exist or is inaccessible.");
            }

            Traze.PVerbose(new { clientCertLocation = location });

            return location;
        }

        /// <summary>
        /// Returns File or CertStore, or null when the operator answers the yes/no question with
        /// any key other than Y.
        /// </summary>
        static SyslogCertificateLoadSource? GetClientCertificateLoadSource()
        {
            Traze.PVerbose();

            SyslogCertificateLoadSource? result = default;

            var choice = ConsoleKey.NoName;
            // Constructing the XConsole with chained calls prints the yes/no prompt immediately;
            // the same instance is reused for the follow-up prompt.
            var xconsole =
                new XConsole().yellow("Do you want to use client certificate authentication? [").cyan("Y").yellow("es/")
                    .cyan("N").yellow("o]: ");

            var responseInfo = XConsole.ReadKeyCyan();
            if (responseInfo.Key == ConsoleKey.Y)
            {
                // The store option is offered only on Windows; on other systems a yes answer
                // always selects File.
                if (Sdk.OperatingSystem.Current.IsWindows)
                {
                    // choice starts as NoName, so the loop prompts at least once and repeats until
                    // F or C is pressed.
                    while (!new[] { ConsoleKey.F, ConsoleKey.C }.Contains(choice))
                    {
                        xconsole.yellow("What type of certificate do you want to use? [")
                            .cyan("F").yellow("]ile or from [")
                            .cyan("C").yellow("]ert Store: ");

                        choice = XConsole.ReadKeyCyan().Key;
                        Traze.PVerbose(new { lKey = choice });
                    }

                    result = choice == ConsoleKey.F
                        ? SyslogCertificateLoadSource.File
                        : SyslogCertificateLoadSource.CertStore;
                }
                else
                {
                    result = SyslogCertificateLoadSource.File;
                }
            }

            return result;
        }

        /// <summary>
        /// The thumbprint is returned exactly as typed, without validation, so an empty line is
        /// accepted.
        /// </summary>
        static string GetClientCertificateThumbprint()
        {
            Traze.PVerbose();

            XConsole.YellowLine(
                "Note: You must first install this certificate to the Local Machine Cert Store, in the Trusted People Certificate section.");
            XConsole.YellowLine("Enter the client certificate thumbprint: ");
            var thumbprint = XConsole.ReadLineCyan();

            Traze.PVerbose(new { clientCertThumbprint = thumbprint });

            return thumbprint;
        }

        static string GetClientCertificatePassword()
        {
            Traze.PVerbose();

            XConsole.YellowLine("Enter the client certificate password (leave blank if no password exists): ");
            // The password is read with '*' passed to ReadPassword, and a blank entry is allowed
            // for certificates that have none.
            var password = ConfigExtensions.ReadPassword('*');

            Traze.PVerbose(new { passlen = password.Length }); // don't show the password

            return password;
        }

        #endregion
    }
}
