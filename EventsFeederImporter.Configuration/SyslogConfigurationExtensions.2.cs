/*
 * Collects the Syslog delivery settings through an interactive console dialogue and returns them
 * as one SyslogConfigOptions object. GetSyslogOptions asks, in order, for the message format, the
 * server host and port, and the transport, then the TLS and client certificate settings for TCP
 * only, and finally the message delimiter. Most helpers loop until they get an answer they accept,
 * and the steps pass their answers to Traze.PVerbose with the global Serilog logger. A missing
 * port forces port 514 over UDP, which skips the transport, TLS and certificate questions.
 */
using System;
using System.IO;
using System.Linq;
using EventsFeederImporter.Sdk;
using EventsFeederImporter.Sdk.Configuration;
using EventsFeederImporter.Sdk.Delivery.Channels.Syslog;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Serilog;

namespace EventsFeederImporter.Configuration
{
    public static class SyslogConfigurationExtensions
    {
        /// <summary>
        /// Settings that are never asked keep their starting values: no security protocol, no load
        /// source and null certificate fields. A UDP setup, or one without client authentication,
        /// therefore carries nulls there.
        /// </summary>
        [PublicAPI]public static EventsFeederConfigurationOptions.SyslogConfigOptions GetSyslogOptions()
        {
            Traze.PVerbose(Log.Logger);
            var messageFormat = GetMessageFormat();

            // Empty entries are dropped, so "myhost" and "myhost:" both give one part and take the
            // default branch. "myhost:1514" gives host "myhost" and port 1514, then asks for the
            // transport.
            var serverHost = GetServerHost().Split(new []{':'},StringSplitOptions.RemoveEmptyEntries);

            var host = serverHost[0];

            int port;
            MessageTransportProtocol transport;
            if (serverHost.Length > 1)
            {
                // GetServerHost asks again for a non-numeric port such as "host:abc"; the range is
                // not checked.
                port = int.Parse(serverHost[1]);
                transport = GetTransportProtocol();                
            }
            else
            {
                // Without an explicit port the transport is not asked. UDP is forced, which also
                // skips every TLS and certificate question below.
                XConsole.YellowLine("Because you did not provide a port, the Syslog configuration assumes a default port of 514 (UDP).");
                XConsole.YellowLine("This is not recommended because UDP is a stateless protocol with a possibility of data loss.");
                port = 514;
                transport = MessageTransportProtocol.Udp;
            }

            SecurityProtocols securityProtocols = SecurityProtocols.None;
            string clientCertLocation = null, clientCertPassword = null, clientThumbPrint = null;
            SyslogCertificateLoadSource? loadSource = null;

            // TLS and client certificates are offered only for TCP.
            if (transport == MessageTransportProtocol.Tcp)
            {
                securityProtocols = GetSslProtocols();
                if (securityProtocols != SecurityProtocols.None)
                {
                    loadSource = GetClientCertificateLoadSource();
                    // A null load source means the operator declined client certificate
                    // authentication, so neither a file nor a thumbprint is asked for.
                    if (loadSource != null)
                    {
                        // FileSystem leads to a file path and its password. CertStore, offered
                        // only on Windows, leads to a thumbprint instead.
                        if (loadSource == SyslogCertificateLoadSource.FileSystem)
                        {
                            clientCertLocation = GetClientCertificateLocation();
                            clientCertPassword = GetClientCertificatePassword();
                        }
                        else
                        {
                            clientThumbPrint = GetClientCertificateThumbprint();
                        }
                    }
                }
            }

            var messageDelimiter = GetMessageDelimiter();
            
            // The trace includes the certificate location but neither the certificate password nor
            // the thumbprint.
            Traze.PVerbose(Log.Logger,
                new
                {
                    messageFormat,
                    messageDelimiter,
                    host,
                    port,
                    transport,
                    securityProtocols,
                    clientCertLocation
                }.Jsonize(Formatting.Indented));

            return new EventsFeederConfigurationOptions.SyslogConfigOptions
            {
                MessageFormat = messageFormat,
                MessageDelimiter = messageDelimiter,
                Host = host,
                Port = port,
                TransportProtocol = transport,
                SecureProtocols = securityProtocols,
                CertLoadSource = loadSource,
                ClientCertificateThumbprint = clientThumbPrint,
                ClientCertificateLocation = clientCertLocation,
                ClientCertificatePassword = clientCertPassword
            };
        }
        
        /// <summary>
        /// Accepts only the exact lines "5" or "3" and maps them to the format names. Anything
        /// else, including surrounding spaces or end of input, prints the prompt again. The switch
        /// only sees values the check above has already limited to those two.
        /// </summary>
        [NotNull]private static string GetMessageFormat()
        {
            XConsole xconsole = new XConsole();
            while (true)
            {
                xconsole.yellowLine("Which message format do you want to use? ")
                       .yellow("RFC[").cyan("5").yellow("]424 or RFC["). cyan("3"). yellow("]164: ");
                var message = XConsole.ReadLineCyan()?.ToLower();
                if(!new[]{"5","3"}.Contains(message)) continue;
                
                Traze.PVerbose(Log.Logger, new {message});
                switch (message)
                {
                    case "5":
                        return "Rfc5424";
                    case "3":
                        return "Rfc3164";
                }
            }
        }
        
        /// <summary>
        /// The lowercased answer must be exactly one letter: c for CR, l for LF, r for CRLF. "CR"
        /// or "crlf" is asked again. Colors are set directly on Console, and the foreground is left
        /// cyan for the typed answer.
        /// </summary>
        private static MessageDelimiters GetMessageDelimiter()
        {
            Traze.PVerbose(Log.Logger);
            while (true)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine();
                Console.Write("Which message delimiter do you want to use? ");
                Console.Write("[");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write("C");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("]R, [");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write("L");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("]F, or C[");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write("R");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("]LF : ");
                Console.ForegroundColor = ConsoleColor.Cyan;
                var messageDelimiter = Console.ReadLine()?.ToLower();
                if (string.IsNullOrEmpty(messageDelimiter)) continue;
                Traze.PVerbose(Log.Logger, new {messageDelimiter});
                switch (
                    messageDelimiter
                    )
                {
                    case "c":
                        return MessageDelimiters.CarriageReturn;
                    case "l":
                        return MessageDelimiters.LineFeed;
                    case "r":
                        return MessageDelimiters.CarriageReturnLineFeed;
                }
            }
        }

        /// <summary>
        /// Returns the line exactly as typed, port included. The line is asked again when it is
        /// blank, splits into more than two colon-separated parts, or has a second part that is not
        /// an integer. So "srv:abc" and "a:1:2" repeat, while "srv" and "srv:1514" pass.
        /// </summary>
        private static string GetServerHost()
        {
            Traze.PVerbose(Log.Logger);
            string host;
            string[] parts;
            // A port that is not a number, or more than one colon, is asked again.
            do
            {
                XConsole.YellowLine(
                    "Enter the host name and port that the Syslog server listens to (domain/IP and port): ");
                host = XConsole.ReadLineCyan();
                parts = (host ?? String.Empty).Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            } while (String.IsNullOrWhiteSpace(host) || parts.Length > 2 || (parts.Length == 2 && !int.TryParse(parts[1], out _)));

            Traze.PVerbose(Log.Logger, new {host});
            return host;
        }

        /// <summary>
        /// Accepts single letters in either case: t gives TCP, u gives UDP. Empty or any other
        /// input repeats the prompt.
        /// </summary>
        private static MessageTransportProtocol GetTransportProtocol()
        {
            Traze.PVerbose(Log.Logger);
            while (true)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine();
                Console.Write("Which transport protocol do you want to use to communicate with the server? ");
                Console.Write("[");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write("T");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("]CP or [");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write("U");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("]DP : ");
                Console.ForegroundColor = ConsoleColor.Cyan;
                var choice = Console.ReadLine()?.ToLower();
                if (string.IsNullOrEmpty(choice)) continue;
                Traze.PVerbose(Log.Logger, new {choice});
                switch (choice)
                {
                    case "t":
                        return MessageTransportProtocol.Tcp;
                    case "u":
                        return MessageTransportProtocol.Udp;
                }
            }
        }

        /// <summary>
        /// Only "n" (none) and "2" (TLS 1.2) are accepted. Returning None makes GetSyslogOptions
        /// skip the certificate questions.
        /// </summary>
        private static SecurityProtocols GetSslProtocols()
        {
            Traze.PVerbose(Log.Logger);
            while (true)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine();
                Console.Write("Which secure protocol do you want to use? ");
                Console.Write("[");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write("N");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("]one or TLS 1.[");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write("2");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("] :");
                Console.ForegroundColor = ConsoleColor.Cyan;
                var secureProtocol = Console.ReadLine()?.ToLower();

                if (string.IsNullOrEmpty(secureProtocol)) continue;
                Traze.PVerbose(Log.Logger, new {secureProtocol});
                switch (secureProtocol)
                {
                    case "n":
                        return SecurityProtocols.None;
                    case "2":
                        return SecurityProtocols.TLS12;
                }
            }
        }

        /// <summary>
        /// Loops until the path names an existing file. Blank input repeats silently, while a path
        /// that File.Exists rejects prints a red warning before asking again. The file is not
        /// opened or checked as a certificate here.
        /// </summary>
        private static string GetClientCertificateLocation()
        {
            Traze.PVerbose(Log.Logger);
            string result;
            while (true)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Enter the client certificate location used for client authentication: ");
                Console.ForegroundColor = ConsoleColor.Cyan;
                result = Console.ReadLine();

                if (!string.IsNullOrWhiteSpace(result))
                {
                    if (File.Exists(result)) break;
                    XConsole.RedLine("Client certificate does not exist or is inaccessible.");
                }
            }

            Traze.PVerbose(Log.Logger, new {result});
            return result;
        }

        /// <summary>
        /// Any key but Y returns null, meaning no client certificate. On other systems than Windows
        /// a Y always gives FileSystem.
        /// </summary>
        private static SyslogCertificateLoadSource? GetClientCertificateLoadSource()
        {
            Traze.PVerbose(Log.Logger);
            SyslogCertificateLoadSource? source = null;
            var keyResult = ConsoleKey.NoName;
            XConsole xconsole = new XConsole();
            xconsole.yellow("Do you want to use client certificate authentication? [").cyan("Y").yellow("es/").cyan("N").yellow("o]: ");
            var prompt = XConsole.ReadKeyCyan();
            if (prompt.Key == ConsoleKey.Y)
            {
                if (Sdk.OperatingSystem.Current.IsWindows)
                {
                    // keyResult starts as NoName, so the question is asked at least once and then
                    // until F or C is pressed. Any key that is not F reaching the choice below is
                    // therefore C, giving CertStore.
                    while (!new[] {ConsoleKey.F, ConsoleKey.C}.Contains(keyResult))
                    {
                        xconsole.yellow("What type of certificate do you want to use? [").cyan("F").yellow("]ile or from [").cyan("C").yellow("]ert Store: ");
                        keyResult = XConsole.ReadKeyCyan().Key;
                        Traze.PVerbose(Log.Logger, new {keyResult});
                    }

                    source = keyResult == ConsoleKey.F
                        ? SyslogCertificateLoadSource.FileSystem
                        : SyslogCertificateLoadSource.CertStore;
                }
                else
                {
                    source = SyslogCertificateLoadSource.FileSystem;
                }
            }

            return source;
        }

        /// <summary>
        /// The thumbprint is taken as typed, with no check of its format or whether it is empty,
        /// and it is passed to the verbose trace.
        /// </summary>
        private static string GetClientCertificateThumbprint()
        {
            Traze.PVerbose(Log.Logger);
            XConsole.YellowLine(
                "Note: You must first install this certificate to the Local Machine Cert Store, in the Trusted People Certificate section.");
            XConsole.YellowLine("Enter the client certificate thumbprint: ");
            var thumbprint = XConsole.ReadLineCyan();
            Traze.PVerbose(Log.Logger, new {thumbprint});
            return thumbprint;
        }

        /// <summary>
        /// A blank password is allowed. Only its length is passed to the trace, so the value itself
        /// stays out of the log.
        /// </summary>
        private static string GetClientCertificatePassword()
        {
            Traze.PVerbose(Log.Logger);
            XConsole.YellowLine("Enter the client certificate password (leave blank if no password exists): ");
            var private_key_password = ConfigExtensions.ReadPassword('*');
            Traze.PVerbose(Log.Logger, new {pwd_length = private_key_password.Length});
            return private_key_password;
        }
    }
}
