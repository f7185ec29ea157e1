/*
 * Abstracts a file that exposes its length and allows deletion.
 */
namespace EventsFeederImporter.Sdk.Delivery.Channels.LocalDisk
{
    public interface IFileAccessor
    {
        long Length { get; }

        void Delete();
    }
}
