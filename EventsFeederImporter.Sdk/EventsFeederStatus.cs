/*
 * Defines the feeder's lifecycle states as integer constants and maps each one to its name for
 * logging, along with a shared separator line for trace output.
 */
namespace EventsFeederImporter.Sdk
{
    public static class EventsFeederStatus
    {
        public const int Stopped = 0;
        public const int Starting = 1;
        public const int Started = 2;
        public const int Stopping = 3;

        public static string GetName(int status)
        {
            switch (status)
            {
                case Stopped: return nameof(Stopped);
                case Starting: return nameof(Starting);
                case Started: return nameof(Started);
                case Stopping: return nameof(Stopping);
                // A value outside the four states comes back as its number, so GetName(7) gives
                // "7" instead of failing.
                default: return status.ToString();
            }
        }
    }

    public static class TraceConstants
    {
        public const string Separator = "--------------------------------------------------------------------------------";
    }
}
