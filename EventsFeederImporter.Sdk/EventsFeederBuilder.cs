/*
 * Reads the stored configuration once and builds a feeder from it: one shared HTTP client with
 * optional proxy settings, formatters that must each pass validation, a delivery manager and a
 * message-bus client. The platform flag then picks either the WESS auth and access clients or the
 * Panda ones. Only the Panda path creates a token manager and loads its tokens. A failed formatter
 * validation stops the build with an exception before any bus or auth client is created.
 */
using EventsFeederImporter.Sdk.AccessControl;
using EventsFeederImporter.Sdk.AccessControl.WESS;
using EventsFeederImporter.Sdk.AuthService;
using EventsFeederImporter.Sdk.AuthService.WESS;
using EventsFeederImporter.Sdk.Configuration;
using EventsFeederImporter.Sdk.Delivery;
using EventsFeederImporter.Sdk.Delivery.Formatters;
using EventsFeederImporter.Sdk.ServiceBus;
using Serilog;
using System;
using System.Net.Http;

namespace EventsFeederImporter.Sdk
{
    /// <summary>
    /// Builds the feeder and everything it runs through from the stored configuration, for the
    /// platform the configuration selects.
    /// </summary>
    public class EventsFeederBuilder
    {
        private readonly IEventsFeederConfigurationManager _configurationManager;
        private readonly ILogger _log = Log.Logger;

        public EventsFeederBuilder(IEventsFeederConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager ?? throw new ArgumentNullException(nameof(configurationManager));
        }

        public EventsFeeder Create()
        {
            _log.PVerbose();
            var configuration = _configurationManager.ReadConfiguration();

            // When a proxy is configured, the handler routes through it and sends its user and
            // password up front. Without one, the handler keeps its defaults.
            var httpClientHandler = configuration.Proxy == null ? new HttpClientHandler() : new HttpClientHandler()
            {
                UseProxy = true,
                PreAuthenticate = true,
                UseDefaultCredentials = false,
                Credentials = new System.Net.NetworkCredential(configuration.Proxy.Proxy_User, configuration.Proxy.Proxy_User_Password),
                Proxy = configuration.Proxy.ToWebProxy()
            };
            if (configuration.DisableCertificateValidation)
            {
                httpClientHandler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errorType) => true;
            }
            var httpClient = new HttpClient(httpClientHandler);

            // Every formatter is validated before use, and the first failure stops the build. Only
            // formatters that passed get their configuration traced.
            var formatters = FormattersFactory.Create(configuration.Delivery);
            foreach (var formatter in formatters)
            {
                var validation = formatter.Validate();
                if (!validation.IsSuccess)
                {
                    throw new PandaEventsFeederException(validation.ErrorMessage);
                }
                formatter.TraceConfiguration();
            }
            var deliveryManager = new DeliveryManager(new MessageEventsExtractor(), formatters);
            var serviceBusClient = new AzureAzureServiceBusClient(configuration.AzureServiceBus, configuration.Proxy);

            // Only a flag equal to true selects WESS. Any other value falls through to the Panda
            // clients.
            if (configuration.WESSplatform == true)
            {
                // Both WESS clients share the one HTTP client, and the access client also takes
                // the auth client.
                var wessAuthServiceClient = new WESSAuthServiceClient(httpClient, configuration.SelectedWESSAuthServiceConfiguration);
                var wessPacServiceClient = new WESSPACServiceClient(httpClient, wessAuthServiceClient, configuration.SelectedWESSPACConfiguration);
                return new EventsFeeder(wessAuthServiceClient, wessPacServiceClient, serviceBusClient, deliveryManager, _log);
            }

            // Tokens are loaded here, so the feeder receives a token manager that already holds
            // them.
            var tokenManager = new TokenManager(_configurationManager);
            tokenManager.LoadTokens();
            return new EventsFeeder(
                new PandaAuthServiceClient(httpClient, configuration.PandaAuthService),
                new PandaAccessControlClient(httpClient, configuration.PandaAccessControl),
                serviceBusClient,
                deliveryManager,
                tokenManager,
                _log);
        }
    }
}
