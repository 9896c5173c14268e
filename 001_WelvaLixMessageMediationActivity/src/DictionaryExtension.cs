/*
 * Lookup helpers for string dictionaries that turn a missing key into a descriptive exception,
 * fall back to a default or a second key, or merge a value into an existing entry, plus conversion
 * to XML. The "Else" variants try the first key and, when it is empty or absent, require the
 * second one. The overloads that take a format let the caller write the missing-key message.
 * RequiredAddValue adds a new key directly and passes an existing value to MustAdd.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace WelvaLix.MessageMediationActivityLibrary
{
    public static class DictionaryExtension
    {
        /// <summary>
        /// Throws for a null dictionary, a null or empty key, or a missing key; otherwise returns
        /// the stored value, which may itself be null.
        /// </summary>
        public static string RequiredItem(this Dictionary<string, string> dic, string key)
        {
            if (dic == null)
                throw new ArgumentNullException("dictionary");
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
            if (!dic.ContainsKey(key))
                throw new ArgumentException(string.Format("The key '{0}' doesn't exist in the dictionary", key));
            return dic[key];
        }

        /// <summary>
        /// A missing key is not an error here: with {"a":"1"} and key "b" it returns the default,
        /// which is the empty string unless one is given. A null or empty key still throws.
        /// </summary>
        public static string RequiredItemOrDefault(this Dictionary<string, string> dic, string key, string defaultValue = "")
        {
            if (dic == null)
                throw new ArgumentNullException("dictionary");
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
            if (!dic.ContainsKey(key))
                return defaultValue;
            return dic[key];

        }

        /// <summary>
        /// The first key may be null or empty, which sends the lookup straight to key2. With key
        /// "x" absent and key2 "y" present it returns the value of "y"; only a missing key2 throws.
        /// </summary>
        public static string RequiredItemElse(this Dictionary<string, string> dic, string key, string key2)
        {
            if (dic == null)
                throw new ArgumentNullException("dictionary");
            if (!string.IsNullOrEmpty(key) && dic.ContainsKey(key))
                return dic[key];
            return RequiredItem(dic, key2);
        }

        /// <summary>
        /// Same checks as RequiredItem, but a missing key throws with a message built from the
        /// caller's format and arguments.
        /// </summary>
        public static string RequiredItem(this Dictionary<string, string> dic, string key, string format, params object[] args)
        {
            if (dic == null)
                throw new ArgumentNullException("dictionary");
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
            if (!dic.ContainsKey(key))
                throw new ArgumentException(string.Format(format, args));
            return dic[key];
        }

        public static string RequiredItemElse(this Dictionary<string, string> dic, string key, string key2, string format, params object[] args)
        {
            if (dic == null)
                throw new ArgumentNullException("dictionary");
            if (!string.IsNullOrEmpty(key) && dic.ContainsKey(key))
                return dic[key];
            return RequiredItem(dic, key2, format, args);
        }

        /// <summary>
        /// A new key is stored and its value returned unchanged. For an existing key, the existing
        /// value, the new value and the message format go to MustAdd, and its result is returned.
        /// </summary>
        public static string RequiredAddValue(this Dictionary<string, string> dic, string key, string value, string format, params object[] args)
        {
            if (dic == null)
                throw new ArgumentNullException("dictionary");
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");
            if (!dic.ContainsKey(key))
            {
                dic.Add(key, value);
                return value;
            }
            return dic[key].MustAdd(value, true, format, args);
        }

        /// <summary>
        /// Each entry becomes a child element named after its key. The string-to-XName conversion
        /// throws for keys that are not valid XML names, such as "1a" or "a b".
        /// </summary>
        public static XElement ToXml(this Dictionary<string, string> dic, XName rootname)
        {
            return new XElement(rootname, dic.Select(kv => new XElement(kv.Key, kv.Value)));
        }

        /// <summary>
        /// Same as the overload above, with the root element named "root".
        /// </summary>
        public static XElement ToXml(this Dictionary<string, string> dic)
        {
            return new XElement("root", dic.Select(kv => new XElement(kv.Key, kv.Value)));
        }
    }
}
