/*
 * Immutable outcome of one delivery attempt, built only through the Success and Error factories,
 * so a failed result always carries a non-null exception.
 */
using System;

namespace EventsFeederImporter.Sdk.Delivery.Channels
{
    public sealed class ChannelDeliveryResult
    {
        private ChannelDeliveryResult(bool isSuccess, Exception exception)
        {
            IsSuccess = isSuccess;
            Exception = exception;
        }

        public static ChannelDeliveryResult Success()
        {
            return new ChannelDeliveryResult(true, null);
        }

        public static ChannelDeliveryResult Error(Exception exception)
        {
            // Rejecting null keeps the rule that IsSuccess false always comes with an Exception to
            // inspect.
            if (exception == null)
            {
                Serilog.Log.Logger.PError(nameof(ArgumentNullException));
                throw new ArgumentNullException(nameof(exception));
            }

            return new ChannelDeliveryResult(false, exception);
        }

        public bool IsSuccess { get; }
        public Exception Exception { get; }
    }
}
