/*
 * Takes the last non-empty piece of a string split on a separator, so trailing separators are
 * skipped.
 */
using System;
using System.Linq;

namespace EventsFeederImporter.Sdk
{
    public static class StringExtensions
    {
        /// <summary>
        /// "https://host/topic/subscriptions/sub/" with "/" gives "sub".
        /// </summary>
        public static string LastNotEmptySegment(this string value, string separator)
        {
            // A null string, or one made only of separators, gives null.
            return value?.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        }
    }
}
