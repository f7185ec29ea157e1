/*
 * Builds Kafka connection settings by prompting interactively on the console. GetKafkaOptions
 * first asks for a broker endpoint, a topic and a protocol. The chosen protocol string then
 * decides which further prompts run: "Ssl" and "SaslSsl" add a CA certificate path, while
 * "SaslSsl" and "SaslPlaintext" add the SASL mechanism, user name and password. Each helper keeps
 * prompting until its input is acceptable, so the method blocks until every required answer is
 * given. Settings the protocol does not need stay null in the returned KafkaConfigOptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Serilog;
using Newtonsoft.Json;
using EventsFeederImporter.Sdk.Configuration;

namespace EventsFeederImporter.Configuration {
    public static class KafkaConfigurationExtensions
    {
        public static EventsFeederConfigurationOptions.KafkaConfigOptions GetKafkaOptions()
        {
            System.Traze.PVerbose(Log.Logger);

            var endpoints = GetServerEndpoints();
            var topicName = GetTopicName();
            // The protocol strings compared below must match exactly what GetProtocol returns, or
            // the CA and SASL prompts would be skipped.
            var protocol = GetProtocol();

            string caSslCertificateLocation = null;
            // For "SaslSsl" both this branch and the next run, so the user gives a CA path and
            // then SASL credentials.
            if (protocol == "Ssl" || protocol == "SaslSsl")
            {
                caSslCertificateLocation = GetCaLocation();
            }

            string saslMechanism = null;
            string saslUserName = null;
            string saslUserPassword = null;
            if (protocol == "SaslSsl" || protocol == "SaslPlaintext")
            {
                saslMechanism = GetSaslMechanism();
                saslUserName = GetUserName();
                saslUserPassword = GetUserPassword();
            }

            // Endpoints are joined with commas, so "a:9092" and "b:9092" would become
            // "a:9092,b:9092". With the single endpoint that GetServerEndpoints collects, the
            // result is just that endpoint.
            var kafkaOptions = new EventsFeederConfigurationOptions.KafkaConfigOptions
            {
                Enpoints = string.Join(",", endpoints),
                TopicName = topicName,
                Protocol = protocol,
                CaSslCertificateLocation = caSslCertificateLocation,
                SaslMechanism = saslMechanism,
                SaslUserName = saslUserName,
                SaslUserPassword = saslUserPassword
            };

            // The logged object holds every setting except SaslUserPassword, so the password is
            // left out of this log entry.
            System.Traze.PVerbose(Log.Logger, new { endpoints = kafkaOptions.Enpoints, topicName, protocol, caSslCertificateLocation, saslMechanism, saslUserName }.Jsonize(Formatting.Indented));
            return kafkaOptions;
        }

        /// <summary>
        /// Returns a list with exactly one endpoint, repeating the prompt while the answer is null,
        /// empty or whitespace.
        /// </summary>
        private static List<string> GetServerEndpoints()
        {
            System.Traze.PVerbose(Log.Logger);
            var endpoints = new List<string>();
            string resp;
            do
            {
                XConsole.YellowLine("Enter the Kafka broker endpoint (including the full URI with schema, domain/IP and port): ");
                resp = XConsole.ReadLineCyan();
            } while (string.IsNullOrWhiteSpace(resp));

            endpoints.Add(resp);
            System.Traze.PVerbose(Log.Logger, new { endpoints });
            return endpoints;
        }

        /// <summary>
        /// Repeats the prompt until a non-blank topic name is entered, and returns it as typed,
        /// without trimming.
        /// </summary>
        private static string GetTopicName()
        {
            System.Traze.PVerbose(Log.Logger);

            string resp;
            do
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Enter the Kafka topic/queue where you want to send messages: ");
                Console.ForegroundColor = ConsoleColor.Cyan;
                resp = Console.ReadLine();
            } while (string.IsNullOrWhiteSpace(resp));
            System.Traze.PVerbose(Log.Logger, new { resp });
            return resp;
        }
        /// <summary>
        /// Answers are lower-cased, so "N" and "n" both select "None". Blank or null input
        /// reprompts without logging, and an unrecognised letter such as "x" is logged before the
        /// prompt repeats. Only "t" leaves the loop through break and reaches the final return of
        /// "SaslPlaintext".
        /// </summary>
        private static string GetProtocol()
        {
            System.Traze.PVerbose(Log.Logger);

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
                var resp = Console.ReadLine()?.ToLower();
                if (string.IsNullOrEmpty(resp))
                    continue;

                System.Traze.PVerbose(Log.Logger, new { resp });
                if (resp == "n")
                    return "None";

                if (resp == "s")
                    return "Ssl";

                if (resp == "a")
                    return "SaslSsl";

                if (resp == "t")
                    break;
            };

            return "SaslPlaintext";
        }

        /// <summary>
        /// "Plain" is the only mechanism offered, and the loop ends only when "p" is typed, in
        /// either case. Any other non-empty answer is logged and the prompt repeats.
        /// </summary>
        private static string GetSaslMechanism()
        {
            System.Traze.PVerbose(Log.Logger);
            var x = new XConsole();
            while (true)
            {
                x.yellow("Enter the SASL mechanism you want to use: [").cyan("P").yellow("]lain: ");
                var resp = XConsole.ReadLineCyan()?.ToLower();
                if (string.IsNullOrEmpty(resp))
                    continue;

                System.Traze.PVerbose(Log.Logger, new { resp });

                if (resp == "p")
                    break;
            }
            return "Plain";
        }

        /// <summary>
        /// Loops until File.Exists confirms the entered path. Blank input reprompts silently, while
        /// a missing or inaccessible path first prints an error. Only the file's existence is
        /// checked, not its content.
        /// </summary>
        private static string GetCaLocation()
        {
            System.Traze.PVerbose(Log.Logger);
            string resp;
            while (true)
            {
                XConsole.YellowLine("Enter the CA (Certification Authority) certificate location for SSL communications: ");
                resp = XConsole.ReadLineCyan();
                if (string.IsNullOrWhiteSpace(resp))
                    continue;
                if (File.Exists(resp))
                {
                    break;
                }
                XConsole.RedLine("CA certificate does not exist or is inaccessible.");
            }
            System.Traze.PVerbose(Log.Logger, new { resp });
            return resp;
        }

        private static string GetUserName()
        {
            System.Traze.PVerbose(Log.Logger);

            string resp;
            do
            {
                XConsole.YellowLine("Enter a user name to authenticate communication with the server: ");
                resp = XConsole.ReadLineCyan();
            } while (string.IsNullOrWhiteSpace(resp));
            System.Traze.PVerbose(Log.Logger, new { resp });
            return resp;
        }

        /// <summary>
        /// Reads with ConfigExtensions.ReadPassword('*') and repeats until the result is non-blank.
        /// Unlike the other prompts, the answer is not logged.
        /// </summary>
        private static string GetUserPassword()
        {
            System.Traze.PVerbose(Log.Logger);

            string resp;
            do
            {
                XConsole.YellowLine("Enter a user password to authenticate communication with the server: ");
                resp = ConfigExtensions.ReadPassword('*');
            } while (string.IsNullOrWhiteSpace(resp));
            return resp;
        }
    }
}
