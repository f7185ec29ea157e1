/*
 * Collects local-disk storage settings by prompting on the console for a drop folder and a file
 * extension. The object initializer in GetLocalDiskOptions calls GetDropFolder before
 * GetFileExtension, so the folder prompt comes first. Each helper loops until it has an acceptable
 * answer.
 */
using System;
using System.IO;
using Serilog;
using EventsFeederImporter.Sdk.Configuration;

namespace EventsFeederImporter.Configuration
{
    public static class LocalDiskConfigurationExtensions
    {
        public static EventsFeederConfigurationOptions.LocalDiskConfigOptions GetLocalDiskOptions()
        {
            var options = new EventsFeederConfigurationOptions.LocalDiskConfigOptions()
            {
                DropFolder = GetDropFolder(),
                FileExtension = GetFileExtension()
            };

            return options;
        }

        /// <summary>
        /// Accepts only a non-blank path that Directory.Exists reports as an existing directory,
        /// and never creates the folder. Each rejected answer prints a hint and repeats the prompt.
        /// </summary>
        private static string GetDropFolder()
        {
            System.Traze.PVerbose(Log.Logger);
            string sDropMessagesFolder = string.Empty;
            bool completed = false;
            // Local Drop Folder
            while (!completed)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Enter the directory where you want to store received messages (directory must exist): ");
                Console.ForegroundColor = ConsoleColor.Cyan;
                sDropMessagesFolder = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(sDropMessagesFolder))
                {
                    Console.WriteLine("Enter a directory.");
                }
                else if (!Directory.Exists(sDropMessagesFolder))
                {
                    Console.WriteLine("Enter an existing directory.");
                }
                else
                {
                    completed = true;
                }
            }

            System.Traze.PVerbose(Log.Logger, new { sDropMessagesFolder });
            return sDropMessagesFolder;
        }

        /// <summary>
        /// Blank input means no extension and yields an empty string. Otherwise leading dots are
        /// removed, so ".json" and "..json" both become "json". An answer made only of dots, such
        /// as "...", is empty after trimming and is rejected with a reprompt.
        /// </summary>
        private static string GetFileExtension()
        {
            System.Traze.PVerbose(Log.Logger);
            string sFileExtension = string.Empty;
            bool completed = false;
            while (!completed)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Enter the file extension for stored events (by default, Event Importer uses no extension): ");
                Console.ForegroundColor = ConsoleColor.Cyan;
                sFileExtension = Console.ReadLine();
                if (string.IsNullOrWhiteSpace(sFileExtension))
                {
                    // Whitespace-only input becomes an empty string here, so the caller never
                    // receives spaces as an extension.
                    sFileExtension = string.Empty;
                    completed = true;
                }
                else
                {
                    sFileExtension = sFileExtension.TrimStart('.');
                    if (string.IsNullOrEmpty(sFileExtension))
                    {
                        Console.WriteLine("Enter a valid file extension.");
                    }
                    else
                    {
                        completed = true;
                    }
                }
            }

            System.Traze.PVerbose(Log.Logger, new { sFileExtension });
            return sFileExtension;
        }

    }
}
