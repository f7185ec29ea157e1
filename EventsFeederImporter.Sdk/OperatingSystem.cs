using System;

namespace EventsFeederImporter.Sdk
{
    /// <summary>
    /// The platform this process runs on.
    /// </summary>
    public class OperatingSystem
    {
        public static OperatingSystem Current { get; } = new OperatingSystem();

        public bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
        public bool IsLinux => Environment.OSVersion.Platform == PlatformID.Unix;
    }
}
