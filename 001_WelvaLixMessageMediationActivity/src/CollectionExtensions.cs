/*
 * Converts a NameValueCollection into a string-to-string Dictionary with one entry per key.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace WelvaLix.MessageMediationActivityLibrary
{
    public static class CollectionExtensions
    {
        public static Dictionary<string, string> ToDictionary(this NameValueCollection source)
        {
            // Enumerating the collection yields its keys, and the indexer joins multiple values
            // with commas, so key "a" holding 1 and 2 maps to "1,2".
            return source.Cast<string>().Select(s => new { Key = s, Value = source[s] }).ToDictionary(p => p.Key, p => p.Value);
        }
    }
}
