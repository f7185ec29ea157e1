/*
 * Immutable pass/fail outcome of a check, created only through the two factory methods, so a
 * failure always carries a non-blank message and a success carries none.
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

      /// <summary>
      /// Blank or whitespace-only text is refused with ArgumentNullException even when the string
      /// itself is not null.
      /// </summary>
      public static ValidationResult Error(string error)
      {
         if (string.IsNullOrWhiteSpace(error))
         {
            throw new ArgumentNullException(nameof(error));
         }

         return new ValidationResult(false, error);
      }
   }
}
