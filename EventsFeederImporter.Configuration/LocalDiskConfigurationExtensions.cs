/*
 * Asks at the console for the folder where received messages are stored and for the extension
 * given to the stored files, and returns both in a LocalDiskConfigOptions. The folder is asked
 * first and the extension second, and each question repeats until its answer passes its checks.
 */
using System;
using System.IO;
using EventsFeederImporter.Sdk;
using EventsFeederImporter.Sdk.Configuration;
using Serilog;

namespace EventsFeederImporter.Configuration
{
    public static class LocalDiskConfigurationExtensions
    {
        public static EventsFeederConfigurationOptions.LocalDiskConfigOptions GetLocalDiskOptions()
        {
            var dropFolder = GetDropFolder();
            var fileExtension = GetFileExtension();

            return new EventsFeederConfigurationOptions.LocalDiskConfigOptions
            {
                DropFolder = dropFolder,
                FileExtension = fileExtension
            };
        }

        /// <summary>
        /// Accepts only a non-blank path for which Directory.Exists is true at prompt time. Blank
        /// input and a missing folder each print their own message and loop again.
        /// </summary>
        private static string GetDropFolder()
        {
            Log.Logger.PVerbose();
            string dropFolder = string.Empty;
            bool isValid = false;

            while (!isValid)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Enter the directory where you want to store received messages (directory must exist): ");
                Console.ForegroundColor = ConsoleColor.Cyan;
                dropFolder = Console.ReadLine();

                if (string.IsNullOrWhiteSpace(dropFolder))
                {
                    Console.WriteLine("Enter a directory.");
                    continue;
                }

                if (!Directory.Exists(dropFolder))
                {
                    Console.WriteLine("Enter an existing directory.");
                    continue;
                }

                isValid = true;
            }

            Log.Logger.PVerbose(new { directoryPath = dropFolder });
            return dropFolder;
        }

        /// <summary>
        /// A blank answer is valid and means no extension, returned as the empty string. Leading
        /// dots are stripped, so ".log" and "log" both give "log". An answer made only of dots,
        /// such as "...", trims to empty and is refused.
        /// </summary>
        private static string GetFileExtension()
        {
            Log.Logger.PVerbose();
            string extension = string.Empty;
            bool isValid = false;
            while (!isValid)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine("Enter the file extension for stored events (by default, Event Importer uses no extension): ");
                Console.ForegroundColor = ConsoleColor.Cyan;
                extension = Console.ReadLine();

                if (string.IsNullOrWhiteSpace(extension))
                {
                    extension = string.Empty;
                    isValid = true;
                    continue;
                }

                extension = extension.TrimStart('.');
                if (string.IsNullOrEmpty(extension))
                {
                    Console.WriteLine("Enter a valid file extension.");
                    continue;
                }

                isValid = true;
            }

            Log.Logger.PVerbose(new { fileExtension = extension });
            return extension;
        }
    }
}
