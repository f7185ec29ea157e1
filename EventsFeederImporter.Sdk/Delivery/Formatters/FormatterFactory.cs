using EventsFeederImporter.Sdk.Configuration;

namespace EventsFeederImporter.Sdk.Delivery.Formatters
{
   public abstract class FormatterFactory<TFormatter> : IFormatterFactory where TFormatter : Formatter
   {
      protected FormatterFactory()
      {

      }

      public abstract bool CanCreate(string type);

      public abstract Formatter Create(FormatterConfiguration metadata);
   }
}
