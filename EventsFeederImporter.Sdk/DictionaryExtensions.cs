/*
 * Looks up a key in a string-keyed object dictionary and returns its value as T, or the caller's
 * default when the key is missing or the stored value cannot be cast to T.
 */
using System;
using System.Collections.Generic;

namespace EventsFeederImporter.Sdk
{
    public static class DictionaryExtensions
    {
        public static T GetValueOrDefault<T>(
            this IDictionary<string, object> dictionary,
            string key,
            T defaultValue = default)
        {
            if (dictionary.TryGetValue(key, out object outValue))
            {
                try
                {
                    // This is a plain cast, not a conversion, so a boxed int stored under the key
                    // and asked for as long throws InvalidCastException and gives back the
                    // default.
                    return (T)outValue;
                }
                catch (InvalidCastException)
                {
                    return defaultValue;
                }
            }
            else
            {
                return defaultValue;
            }
        }
    }
}
