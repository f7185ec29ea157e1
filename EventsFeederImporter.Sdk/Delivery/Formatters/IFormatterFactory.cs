/*
 * Checks support for a formatter type, then builds a Formatter from its configuration.
 */
using EventsFeederImporter.Sdk.Configuration;

namespace EventsFeederImporter.Sdk.Delivery.Formatters
{
    public interface IFormatterFactory
    {
        bool CanCreate(string type);

        Formatter Create(FormatterConfiguration metadata);
    }
}
