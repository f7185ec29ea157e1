/*
 * Event data for NewFile, carrying the full path of the newly started file.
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
