/*
 * Collects Kafka connection settings interactively at the console and returns them as a
 * KafkaConfigOptions. GetKafkaOptions asks its questions in a fixed order: broker endpoint, topic,
 * security protocol, then the CA certificate path only for the SSL-based protocols, and the SASL
 * mechanism and credentials only for the SASL-based ones. Every helper repeats its prompt until it
 * gets an acceptable answer, so the call blocks until all questions are answered. Each helper logs
 * its entry at verbose level, and all but the password helper also log the value they accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EventsFeederImporter.Sdk;
using EventsFeederImporter.Sdk.Configuration;
using Newtonsoft.Json;
using Serilog;

namespace EventsFeederImporter.Configuration
{
    public static class KafkaConfigurationExtensions
    {
        /// <summary>
        /// Fields the chosen protocol does not need stay null: "None" leaves the CA path and SASL
        /// fields null, "Ssl" fills only the CA path, "SaslPlaintext" fills only the SASL fields,
        /// and "SaslSsl" fills both.
        /// </summary>
        public static EventsFeederConfigurationOptions.KafkaConfigOptions GetKafkaOptions()
        {
            Log.Logger.PVerbose();
            var endpointsList = GetServerEndpoints();
            // Endpoints are joined with commas into one broker list; with the single entry
            // GetServerEndpoints returns, the result is that entry unchanged.
            var endpointsString = String.Join(",", endpointsList);
            var topic = GetTopicName();
            var securityProtocol = GetProtocol();
            var sslCaLocation = default(string);

            // These literals must match GetProtocol's return values exactly, because the
            // comparison is case-sensitive.
            if (securityProtocol == "Ssl" || securityProtocol == "SaslSsl")
                sslCaLocation = GetCaLocation();

            var mechanism = default(string);
            var userName = default(string);
            var userPassword = default(string);

            if (securityProtocol == "SaslSsl" || securityProtocol == "SaslPlaintext")
            {
                mechanism = GetSaslMechanism();
                userName = GetUserName();
                userPassword = GetUserPassword();
            }
            // The logged summary mirrors the returned options but leaves out SaslUserPassword.
            Log.Logger.PVerbose(new
            {
                Enpoints = endpointsString,
                TopicName = topic,
                Protocol = securityProtocol,
                CaSslCertificateLocation = sslCaLocation,
                SaslMechanism = mechanism,
                SaslUserName = userName
            }.Jsonize(Formatting.Indented));

            return new EventsFeederConfigurationOptions.KafkaConfigOptions
            {
                Enpoints = endpointsString,
                TopicName = topic,
                Protocol = securityProtocol,
                CaSslCertificateLocation = sslCaLocation,
                SaslMechanism = mechanism,
                SaslUserName = userName,
                SaslUserPassword = userPassword
            };
        }

        /// <summary>
        /// Re-prompts until a non-whitespace line is read, then returns a list holding that one
        /// entry; the text is not checked for scheme or port.
        /// </summary>
        private static List<string> GetServerEndpoints()
        {
            Log.Logger.PVerbose();
            var endpoints = new List<string>();
            string endpoint;
            do
            {
                XConsole.YellowLine("Enter the Kafka broker endpoint (including the full URI with schema, domain/IP and port): ");
                endpoint = XConsole.ReadLineCyan();
            } while (String.IsNullOrWhiteSpace(endpoint));

            endpoints.Add(endpoint);

            Log.Logger.PVerbose(new { serverEndpoints = endpoints });
            return endpoints;
        }

        /// <summary>
        /// Sets console colours directly instead of going through XConsole, so the foreground is
        /// left cyan after the input is read.
        /// </summary>
        private static string GetTopicName()
        {
            Log.Logger.PVerbose();
            string name;
            do
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Enter the Kafka topic/queue where you want to send messages: ");
                Console.ForegroundColor = ConsoleColor.Cyan;
                name = Console.ReadLine();
            } while (String.IsNullOrWhiteSpace(name));

            Log.Logger.PVerbose(new { topicName = name });
            return name;
        }

        /// <summary>
        /// Answers are lower-cased before comparison, so "S" and "s" both give "Ssl". An empty line
        /// or any other letter is logged and the prompt is printed again.
        /// </summary>
        private static string GetProtocol()
        {
            Log.Logger.PVerbose();
            while (true)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine();

                Console.Write("Enter the secure protocol you want to use to communicate with the server: ");
                Console.Write("[");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write("N");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("]one, [");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write("S");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("]SL, S[");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write("A");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("]SL_SSL, or SASL_PLAIN[");
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.Write("T");
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.Write("]TEXT :");
                Console.ForegroundColor = ConsoleColor.Cyan;
                var choice = Console.ReadLine()?.ToLower();

                if (!string.IsNullOrEmpty(choice))
                {
                    Log.Logger.PVerbose(new { protocol = choice });
                    if (choice == "n")
                    {
                        return "None";
                    }
                    else if (choice == "s")
                    {
                        return "Ssl";
                    }
                    else if (choice == "a")
                    {
                        return "SaslSsl";
                    }
                    else if (choice == "t")
                    {
                        return "SaslPlaintext";
                    }
                }
            }

        }

        /// <summary>
        /// Only "p", in either case, is accepted, and it maps to "Plain"; any other non-empty
        /// answer is logged and the question repeats.
        /// </summary>
        private static string GetSaslMechanism()
        {
            Log.Logger.PVerbose();
            var xcon = new XConsole();
            while (true)
            {
                xcon.yellow("Enter the SASL mechanism you want to use: [")
                    .cyan("P")
                    .yellow("]lain: ");
                var choice = XConsole.ReadLineCyan()?.ToLower();

                if (!string.IsNullOrEmpty(choice))
                {
                    Log.Logger.PVerbose(new { mechanism = choice });
                    if (choice == "p") { return "Plain"; }
                }
            }
        }

        /// <summary>
        /// Blank input repeats the prompt without a message. A path that File.Exists rejects prints
        /// a red message and asks again, so the path returned named an existing file when it was
        /// checked.
        /// </summary>
        private static string GetCaLocation()
        {
            Log.Logger.PVerbose();
            while (true)
            {
                XConsole.YellowLine("Enter the CA (Certification Authority) certificate location for SSL communications: ");
                var text = XConsole.ReadLineCyan();

                if (!string.IsNullOrWhiteSpace(text))
                {
                    if (File.Exists(text))
                    {
                        Log.Logger.PVerbose(new { caLocation = text });
                        return text;
                    }
                    XConsole.RedLine("CA certificate does not exist or is inaccessible.");
                }
            }
        }

        private static string GetUserName()
        {
            Log.Logger.PVerbose();
            string name;
            do
            {
                XConsole.YellowLine("Enter a user name to authenticate communication with the server: ");
                name = XConsole.ReadLineCyan();
            } while (String.IsNullOrWhiteSpace(name));

            Log.Logger.PVerbose(new { userName = name });
            return name;
        }

        /// <summary>
        /// The value read through ReadPassword('*') is returned without being logged, unlike the
        /// other answers.
        /// </summary>
        private static string GetUserPassword()
        {
            Log.Logger.PVerbose();
            string password;
            do
            {
                XConsole.YellowLine("Enter a user password to authenticate communication with the server: ");
                password = ConfigExtensions.ReadPassword('*');
            } while (String.IsNullOrWhiteSpace(password));

            return password;
        }
    }
}
