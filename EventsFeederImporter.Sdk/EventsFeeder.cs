/*
 * Starts and stops the flow of event messages from a service bus, in one of two modes fixed by
 * whichever constructor is used. In token mode it first makes sure an access token exists, then
 * gets the bus configuration from the access control client and starts the bus client. In WESS
 * mode it gets the configuration from the PAC client without any token. Every received message is
 * handed to the delivery manager. When the bus asks to be reconfigured, the handler for the
 * current mode fetches a new configuration and starts the bus client again. A status field makes a
 * start proceed only from Stopped.
 */
using EventsFeederImporter.Sdk.AuthService;
using EventsFeederImporter.Sdk.AuthService.WESS;
using EventsFeederImporter.Sdk.AccessControl;
using Serilog;
using System;
using System.Threading.Tasks;
using EventsFeederImporter.Sdk.Delivery;
using EventsFeederImporter.Sdk.ServiceBus;
using System.Threading;

namespace EventsFeederImporter.Sdk
{
    public class EventsFeeder
    {
        #region Fields

        private readonly IAuthServiceClient _authServiceClient;
        private readonly IAccessControlClient _accessControlClient;
        /// <summary>
        /// Chooses the start path and the reconfiguration handler. The fields that belong to the
        /// other mode are never assigned and stay null.
        /// </summary>
        private readonly bool _WESSservice;
        private readonly IWESSAuthServiceClient _WESSauthServiceClient;
        private readonly AccessControl.WESS.IWESSPACServiceClient _WESSaccessControlClient;
        private readonly IServiceBusClient _serviceBusClient;
        private readonly IDeliveryManager _deliveryManager;
        private readonly ITokenManager _tokenManager;
        private readonly ILogger _log;

        /// <summary>
        /// Holds an EventsFeederStatus value and is written through Interlocked.Exchange. It begins
        /// as Stopped so that the first start is allowed.
        /// </summary>
        private int _status = EventsFeederStatus.Stopped;

        #endregion

        /// <summary>
        /// Token mode: this constructor needs the auth client, the access control client and the
        /// token manager.
        /// </summary>
        public EventsFeeder(
            IAuthServiceClient authServiceClient,
            IAccessControlClient accessControlClient,
            IServiceBusClient serviceBusClient,
            IDeliveryManager deliveryManager,
            ITokenManager tokenManager,
            ILogger logger)
        {
            _authServiceClient = authServiceClient;
            _accessControlClient = accessControlClient;
            _serviceBusClient = serviceBusClient;
            _deliveryManager = deliveryManager;
            _tokenManager = tokenManager;
            _log = logger;
            _WESSservice = false;
        }
        /// <summary>
        /// WESS mode: this constructor takes no token manager, so the token refresh path must never
        /// run on an instance built this way.
        /// </summary>
        public EventsFeeder(IWESSAuthServiceClient authServiceClient,
            AccessControl.WESS.IWESSPACServiceClient accessControlClient,
            IServiceBusClient serviceBusClient,
            IDeliveryManager deliveryManager,
            ILogger logger)
        {
            _WESSauthServiceClient = authServiceClient;
            _WESSaccessControlClient = accessControlClient;
            _serviceBusClient = serviceBusClient;
            _deliveryManager = deliveryManager;
            _log = logger;
            _WESSservice = true;

        }
        /// <summary>
        /// Passes the call to the start routine for the mode fixed at construction.
        /// </summary>
        public async Task StartAsync()
        {
            if (this._WESSservice)
            {
               await this._StartWESSAsyc();
            }
            else
            {
                await this._StartAsync();
            }
        }

        private async Task _StartWESSAsyc()
        {
            this._log.PVerbose();

            if (this._status != EventsFeederStatus.Stopped)
            {
                this._log.PError($"[{this.GetType().Name}] Trying to start when the status is not Stopped. Current status: {EventsFeederStatus.GetName(this._status)}");
                return;
            }

            // Once the status is Starting, any further start call is refused with an error log
            // until StopAsync sets the status back to Stopped.
            Interlocked.Exchange(ref this._status, EventsFeederStatus.Starting);

            this._log.PInfo($"[{this.GetType().Name}] Waiting for ServiceBus configuration...", "StartWESS");
            // The configuration here is fetched with no access token.
            var serviceBusConfiguration = await _WESSaccessControlClient.getPACInfo().ConfigureAwait(false);
            this._log.PInfo($"[{this.GetType().Name}] ServiceBus configuration succesfully retrieved", "StartWESS");

            // The bus client gets the configuration, a handler that passes each message to the
            // delivery manager, and the WESS reconfiguration callback.
            await this._serviceBusClient.StartAsync(serviceBusConfiguration, message => this._deliveryManager.ProcessMessage(message), this.OnWESSServiceBusReconfigurationRequired).ConfigureAwait(false);

            this._log.PInfo($"[{this.GetType().Name}] ServiceBus started", "StartWESS");

            this._log.PInfo(TraceConstants.Separator, "StartWESS");
            // The status reaches Started only after the bus client has started. If an awaited call
            // above throws, the status stays Starting, so later starts are refused until StopAsync
            // runs.
            Interlocked.Exchange(ref this._status, EventsFeederStatus.Started);
        }
        private async Task _StartAsync()
        {
            this._log.PVerbose();

            if (this._status != EventsFeederStatus.Stopped)
            {
                this._log.PError($"[{this.GetType().Name}] Trying to start when the status is not Stopped. Current status: {EventsFeederStatus.GetName(this._status)}");
                return;
            }

            Interlocked.Exchange(ref this._status, EventsFeederStatus.Starting);

            // When the token manager is not ready, tokens are refreshed first, so that a real
            // access token is passed in the next request.
            if (this._tokenManager.Ready == false)
                await this.OnNewAccessTokenRequired().ConfigureAwait(false);

            this._log.PInfo($"[{this.GetType().Name}] Waiting for ServiceBus configuration...", "Start");
            // The refresh handler is passed in along with the current token, so the access control
            // client can ask for a new token.
            var serviceBusConfiguration = await this._accessControlClient.GetServiceBusConfigurationAsync(this._tokenManager.AccessToken, this.OnNewAccessTokenRequired).ConfigureAwait(false);
            this._log.PInfo($"[{this.GetType().Name}] ServiceBus configuration succesfully retrieved", "Start");

            await this._serviceBusClient.StartAsync(serviceBusConfiguration, message => this._deliveryManager.ProcessMessage(message), this.OnServiceBusReconfigurationRequired).ConfigureAwait(false);

            this._log.PInfo($"[{this.GetType().Name}] ServiceBus started", "Start");

            this._log.PInfo(TraceConstants.Separator, "Start");
            Interlocked.Exchange(ref this._status, EventsFeederStatus.Started);
        }

        public async Task StopAsync()
        {
            // StopAsync sets the status to Stopping whatever the current status is, so it can be
            // called even when the feeder was never started.
            Interlocked.Exchange(ref this._status, EventsFeederStatus.Stopping);

            this._log.PVerbose();

            if (this._serviceBusClient != null)
            {
                await this._serviceBusClient.StopAsync().ConfigureAwait(false);
                this._log.PInfo(TraceConstants.Separator, "StopAsync");
                this._log.PInfo($"[{this.GetType().Name}] ServiceBus stopped");
                this._log.PInfo(TraceConstants.Separator, "StopAsync");
            }

            // Resetting the status to Stopped allows StartAsync to run again.
            Interlocked.Exchange(ref this._status, EventsFeederStatus.Stopped);
        }

        /// <summary>
        /// Exchanges the stored refresh token for new tokens, stores them in the token manager and
        /// returns the new access token. Its signature lets it be passed as a callback.
        /// </summary>
        protected virtual async Task<string> OnNewAccessTokenRequired()
        {
            this._log.PVerbose();

            this._log.PInfo($"[{this.GetType().Name}] New access token required. Requesting new access token from Auth Service...");

            var tokens = await this._authServiceClient.RefreshTokenAsync(this._tokenManager.RefreshToken).ConfigureAwait(false);
            this._tokenManager.UpdateTokens(tokens);

            this._log.PInfo($"[{this.GetType().Name}] Tokens renewed");
            return this._tokenManager.AccessToken;
        }
        /// <summary>
        /// Restarts the bus client and passes this same handler in again, so any later
        /// reconfiguration request is handled the same way. The status field is not changed.
        /// </summary>
        protected virtual async Task OnServiceBusReconfigurationRequired()
        {
            this._log.PVerbose();

            this._log.PInfo($"[{this.GetType().Name}] ServiceBus reconfiguration required. Requesting new configuration from Access Control Service...");
            var serviceBusConfiguration = await this._accessControlClient.GetServiceBusConfigurationAsync(this._tokenManager.AccessToken, this.OnNewAccessTokenRequired).ConfigureAwait(false);
            this._log.PInfo($"[{this.GetType().Name}] ServiceBus configuration succesfully retrieved", "OnServiceBusReconfigurationRequired");

            await this._serviceBusClient.StartAsync(serviceBusConfiguration, message => this._deliveryManager.ProcessMessage(message), this.OnServiceBusReconfigurationRequired).ConfigureAwait(false);

            this._log.PInfo($"[{this.GetType().Name}] ServiceBus restarted");
        }
        /// <summary>
        /// This is the WESS version of the handler above. It gets its configuration from the PAC
        /// client and passes itself back in as the callback.
        /// </summary>
        protected virtual async Task OnWESSServiceBusReconfigurationRequired()
        {
            this._log.PVerbose();

            this._log.PInfo($"[{this.GetType().Name}] ServiceBus reconfiguration required. Requesting new configuration from Access Control Service...");
            var serviceBusConfiguration = await this._WESSaccessControlClient.getPACInfo().ConfigureAwait(false);
            this._log.PInfo($"[{this.GetType().Name}] ServiceBus configuration succesfully retrieved", "OnWESSServiceBusReconfigurationRequired");

            await this._serviceBusClient.StartAsync(serviceBusConfiguration, message => this._deliveryManager.ProcessMessage(message), this.OnWESSServiceBusReconfigurationRequired).ConfigureAwait(false);


            this._log.PInfo($"[{this.GetType().Name}] ServiceBus restarted");
        }
    }
}
