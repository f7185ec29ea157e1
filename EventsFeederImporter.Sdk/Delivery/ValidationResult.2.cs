/*
 * Carries the outcome of a check: Success has no message, while Error requires non-blank text and
 * throws ArgumentNullException for null, empty or whitespace-only input, so every failed result
 * explains itself.
 */
using System;

namespace EventsFeederImporter.Sdk.Delivery
{
    public class ValidationResult
    {
        private ValidationResult(bool isSuccess, string errorMessage)
        {
            IsSuccess = isSuccess;
            ErrorMessage = errorMessage;
        }


        public bool IsSuccess { get; }
        public string ErrorMessage { get; }

        public static ValidationResult Success()
        {
            return new ValidationResult(true, null);
        }

        public static ValidationResult Error(string error)
        {
            if (String.IsNullOrWhiteSpace(error))
            {
                throw new ArgumentNullException(nameof(error));
            }

            return new ValidationResult(false, error);
        }
    }
}
