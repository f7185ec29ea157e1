/*
 * Carries the full path of a newly started output file to NewFile subscribers.
 */
using System;

namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public class NewFileEventArgs : EventArgs
    {
        public NewFileEventArgs(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
