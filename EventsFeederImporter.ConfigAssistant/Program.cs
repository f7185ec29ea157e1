/*
 * Finishes initial configuration and then launches the host executable that sits beside the
 * configuration file. Main finds the configuration path from the application base directory and
 * launches the host only when SetInitConfiguration returns true. On Windows the user may register
 * the host as a service; the host is then run with "install" and then "start", with its output
 * shown here and a bounded wait for each. Otherwise the host is started with no arguments and is
 * not awaited. Errors from the launch are logged and shown, and the assistant waits for Enter
 * before it exits.
 */
using EventsFeederImporter.Configuration;
using EventsFeederImporter.Sdk.Configuration;
using EventsFeederImporter.Sdk;
using Microsoft.Extensions.CommandLineUtils;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;

namespace EventsFeederImporter.ConfigAssistant
{
    class Program
    {
        static void Main(string[] args)
        {
            // Config
            var app = new CommandLineApplication(throwOnUnexpectedArg: false);
            app.Name = "EventsFeederImporter.ConfigAssistant";
            app.Description = "Assistant to help on configuration of EventsFeederImporter.";

            var configurationPath = EventsFeederConfigurationManager.ConfigurationPath(AppContext.BaseDirectory);
            if (ConfigExtensions.SetInitConfiguration(configurationPath, false)) 
                StartEventFeeder(configurationPath);
        }

        static void StartEventFeeder(string configurationPath)
        {
            try
            {
                // Ask whether the Event Importer should be registered as a Windows Service.
                var installAsService = false;

                // The host is expected in the same directory as the configuration file, not in the
                // assistant's base directory.
                var hostFullName = Path.Combine(Path.GetDirectoryName(configurationPath), "EventsFeederImporter.Host.exe");

                if (Sdk.OperatingSystem.Current.IsWindows)
                {
                    XConsole.BlankLine(1);
                    new XConsole()
                        .yellow("Do you want to register Event Importer as a Windows service? [")
                        .cyan("Y")
                        .yellow("es/")
                        .cyan("N")
                        .yellow("o]: ");

                    // Only the Y key counts as yes, and any other key means no; on other platforms
                    // installAsService stays false.
                    installAsService = XConsole.ReadKeyCyan().Key == ConsoleKey.Y;
                }

                if (installAsService)
                {
                    XConsole.BlankLine(1);
                    XConsole.YellowLine("Installing the Event Importer as a Windows service...");
                    var installationProcess = StartProcess("install", hostFullName, true);
                    // Waits up to 30 seconds so that installation ends before the start command,
                    // and carries on to the start step even if the time runs out.
                    installationProcess.WaitForExit(30000);
                }

                XConsole.BlankLine(1);
                XConsole.YellowLine("Starting Event Importer...");
                // Without a service, the arguments are empty and the output is not redirected, so
                // the assistant returns while the host keeps running in its own window.
                var eventFeederProcess = StartProcess(installAsService ? "start" : "", hostFullName, installAsService);
                if (installAsService) eventFeederProcess.WaitForExit(60000);
            }
            catch (Exception e)
            {
                Log.Logger.PError($"Error trying to launch the Event Importer: [{e.Message}]", e);
                XConsole.RedLine("Something went wrong:", e.Message, "Press[Enter] key to exit.");
                XConsole.ReadLine();
            }
        }

        private static Process StartProcess(string commandLineParams, string hostFullName, bool redirectOutput = false)
        {
            var startInfo = new ProcessStartInfo()
            {
                Arguments = commandLineParams,
                CreateNoWindow = false,
                UseShellExecute = true,
                FileName = hostFullName
            };

            var ps = new Process { StartInfo = startInfo };

            try
            {
                // Redirect standard output from the child process to current process standart output.
                // This stream is then read and displayed using the default handler for the event OutputDataReceived.
                if (redirectOutput)
                {
                    ps.StartInfo.RedirectStandardOutput = true;
                    // Redirecting output needs UseShellExecute set to false, which overrides the
                    // true set above.
                    ps.StartInfo.UseShellExecute = false;
                    ps.OutputDataReceived += (sender, args) => Console.WriteLine(args.Data);
                }

                ps.Start();

                // This must follow Start; it begins the asynchronous reads that raise
                // OutputDataReceived once for each line.
                if (redirectOutput) ps.BeginOutputReadLine();
            }
            catch (Exception e)
            {
                // A start failure is shown here and is not rethrown, so the caller still gets the
                // Process object back.
                XConsole.RedLine(e.Message);
            }

            return ps;
        }
    }
}
