/*
 * Whether local disk output files split per hour or per minute.
 */
namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public enum FileSplitMode
    {
        Hour,
        Minute
    }
}
