/*
 * String extensions for validation, conditional substitution, key-value parsing, Base64 and GUID
 * handling. The Must* and NotNullOrEmpty guards return the input unchanged so they can be chained.
 * When a check fails, they throw an Exception formatted from the caller's format and arguments.
 * The If* helpers return one of two texts depending on the input. ToDictionary splits "key=value"
 * pairs and converts the values for the supported types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace WelvaLix.MessageMediationActivityLibrary
{
	public static class StringHelper
	{
		public static String TrimBrackets(this String input)
		{
			// "{abc}" gives "abc". Braces are trimmed before whitespace, so " {x}" keeps its
			// leading brace and gives "{x".
			return input.TrimStart('{').TrimEnd('}').Trim();	
		}

		public static String MustTrimBrackets(this String input, String format, params Object[] args)
		{
			// Both ends are checked case-insensitively before trimming, so input without braces
			// throws instead of passing through.
			input.MustStartWith("{", true, format, args);
			input.MustEndsWith("}", true, format, args);
			return input.TrimStart('{').TrimEnd('}').Trim();
		}
		
		public static String MustStartWithAndGetAfter(this String input, String key, Boolean ignoreCase, String format, params Object[] args)
		{
			// With key "id:" and ignoreCase true, the input "ID:42" gives "42".
			return input.MustStartWith(key, ignoreCase, format, args).Substring(key.Length);
		}

		public static String MustStartWith(this String input, String key, Boolean ignoreCase, String format, params Object[] args)
		{
			if (String.IsNullOrEmpty(input) || !input.StartsWith(key, ignoreCase, CultureInfo.CurrentCulture))
				throw new Exception(String.Format(format, args));

			return input;
		}

		public static String MustEndsWith(this String input, String key, Boolean ignoreCase, String format, params Object[] args)
		{
			if (String.IsNullOrEmpty(input) || !input.EndsWith(key, ignoreCase, CultureInfo.CurrentCulture))
				throw new Exception(String.Format(format, args));

			return input;
		}

		public static String MustBe(this String input, String key, Boolean ignoreCase, String format, params Object[] args)
		{
			// Null or empty input fails even when key is empty, and a null key always fails.
			if (String.IsNullOrEmpty(input) || key == null || String.Compare(input, key, ignoreCase, CultureInfo.CurrentCulture) != 0)
				throw new Exception(String.Format(format, args));

			return input;
		}

		/// <summary>
		/// Maintains a " | "-separated list, so adding "b" to "a" gives "a | b". Adding "a" to "a |
		/// b" throws, because the list is wrapped as " | a | b | " and " | a |" is found. Empty
		/// input returns just the trimmed key.
		/// </summary>
		public static String MustAdd(this String input, String key, Boolean ignoreCase, String format, params Object[] args)
		{
			key = key.Trim();
			if (String.IsNullOrEmpty(input))
				return key;

			var entries = input.Trim() + " | ";
			if ((" | " + entries).IndexOf(" | " + key + " |", ignoreCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture) >= 0)
				throw new Exception(string.Format(format, args));

			return entries + key;
		}

		public static String NotNullOrEmptyOrEqualWith(this String input, String key, Boolean ignoreCase, String format, params Object[] args)
		{
			// Equality uses the culture-aware comparison of EqualWith with the given case rule.
			if (String.IsNullOrEmpty(input) || input.EqualWith(key, ignoreCase))
				throw new Exception(String.Format(format, args));

			return input;
		}

		public static String NotNullOrEmpty(this String input, String format, params Object[] args)
		{
			if (String.IsNullOrEmpty(input))
				throw new Exception(String.Format(format, args));

			return input;
		}

		public static Boolean EqualWith(this String s1, String s2, Boolean ignoreCase = true)
		{
			return String.Compare(s1, s2, ignoreCase, CultureInfo.CurrentCulture) == 0;
		}


		/// <summary>
		/// Checks whether the provided string is a number.
		/// </summary>
		/// <param name="input">(String in digits)</param>
		/// <returns>Returns True of false depending on whether the contents of the string Is numeric.</returns>
		public static bool IsNumeric(this String input)
		{
			float x;
			// Anything Single.TryParse accepts under the current culture counts, including
			// exponents such as "1e3".
			return Single.TryParse(input, out x);
		}

		public static String IfTrue(this String input, String textTrue, String textFalse)
		{
			// Convert.ToBoolean accepts "True" and "False" in any case and treats null as false.
			// Any other text throws FormatException.
			if (!Convert.ToBoolean(input))
				return textFalse;

			return textTrue;
		}

		public static String IfMatch(this String input, String textIf, String text)
		{
			// Equality here is ordinal, so input is replaced by text only when it equals textIf
			// exactly.
			if (input != textIf)
				return input;

			return text;
		}

		public static String IfMatchOtherwise(this String input, String textIf, String textMatch, String textOtherwise = "")
		{
			// textIf lists alternatives separated by '|'. With "a | b", an input of "b" returns
			// textMatch, while "B" returns textOtherwise because Contains is case-sensitive.
			var arrIf = textIf.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
			var listIf = arrIf.Select(x => x.Trim()).ToList();
			if (!listIf.Contains(input))
				return textOtherwise;

			return textMatch;
		}

		public static String IfNullOrEmpty(this String input, String text)
		{
			if (!String.IsNullOrEmpty(input))
				return input;

			return text;
		}

		public static String IfNullOrWhiteSpace(this String input, String text)
		{
			if (!String.IsNullOrWhiteSpace(input))
				return input;

			return text;
		}

		public static String IfNullOrEmptyOrWhiteSpace(this String input, String text)
		{
			if (!String.IsNullOrEmpty(input) && !String.IsNullOrWhiteSpace(input))
				return input;

			return text;
		}

		public static Dictionary<String, TVal> ToDictionary<TVal>(this String input)
			where TVal : new()
		{
			return input.ToDictionary<TVal>(new Char[] { ',', ';', '|' });
		}

		public static Dictionary<String, TVal> ToDictionary<TVal>(this String input, params Char[] spliter)
			where TVal : new()
		{
			if (spliter.Count() == 0)
				spliter = new Char[] { ',', ';', '|' };

			var result = new Dictionary<String, TVal>();
			var arr = input.Split(spliter, StringSplitOptions.RemoveEmptyEntries);

			var list = arr.Select(x => x.Split(new char[] { '=', ':' }, 2));

			foreach (var item in list)
			{
				// Entries split at their first '=' or ':', so "t=10:30" keeps "10:30" as the
				// value. An entry with neither separator has no second part and throws here. An
				// empty spliter array falls back to ',', ';' and '|'.
				var left = item[0].Trim();
				var right = item[1].Trim();

				// Duplicate keys throw from Add. Convert.ChangeType uses the current culture, so
				// parsing "1.5" as a decimal depends on it.
				if (typeof(TVal) == typeof(String) || typeof(TVal) == typeof(decimal))
				{
					result.Add(left, (TVal)Convert.ChangeType(Convert.ToString(right), typeof(TVal)));
				}
				else if (typeof(TVal).IsPrimitive)
				{
					result.Add(left, (TVal)Convert.ChangeType(right, typeof(TVal)));
				}
				else if (typeof(TVal) == typeof(Guid))
				{
					result.Add(left, (TVal)Convert.ChangeType(new Guid(right), typeof(TVal)));
				}
				else if (typeof(TVal) == typeof(DateTime))
				{
					result.Add(left, (TVal)Convert.ChangeType(Convert.ToDateTime(right), typeof(TVal)));
				}
				else if (typeof(TVal) == typeof(TimeSpan))
				{
					result.Add(left, (TVal)Convert.ChangeType(TimeSpan.Parse(right), typeof(TVal)));
				}
				else
				{
					// Any other value type, such as a custom class, is rejected.
					throw new NotSupportedException(typeof(TVal).Name);
				}
			}

			return result;
		}

		public static Dictionary<String, String> ToDictionary(this String input)
		{
			return input.ToDictionary(spliter: new Char[] { ',', ';', '|' });
		}

		public static Dictionary<String, String> ToDictionary(this String input, params Char[] spliter)
		{
			var arr = input.Split(spliter, StringSplitOptions.RemoveEmptyEntries);
			// Keys and values are trimmed, and duplicate keys make LINQ ToDictionary throw
			// ArgumentException.
			return arr.Select(x => x.Split(new Char[] { '=', ':' }, 2))
				.ToDictionary(i => i[0].Trim(), i => i[1].Trim());
		}

		public static XElement ToXml(this String input)
		{
			return XElement.Parse(input);
		}

		public static String FromBase64(this String input)
		{
			var bytes = Convert.FromBase64String(input);
			// The decoded bytes are read as UTF-8.
			return Encoding.UTF8.GetString(bytes);
		}

		public static String FromBase64(this String input, Boolean bPadding)
		{
			// Padding is added only when asked for, so unpadded input of length 6 becomes length 8
			// before decoding.
			if (bPadding)
				input = input.PaddingBase64();

			var bytes = Convert.FromBase64String(input);
			return Encoding.UTF8.GetString(bytes);
		}

		public static String FromBase64(this String input, String format, params Object[] args)
		{
			try
			{
				var bytes = Convert.FromBase64String(input);
				return Encoding.UTF8.GetString(bytes);
			}
			catch (Exception ex)
			{
				// The original decoding error is kept as the inner exception.
				throw new Exception(string.Format(format, args), ex);
			}
		}

		public static Boolean IsBase64(this String input)
		{
			input = input.Trim();
			// The length must be a multiple of four, with Base64 letters followed by up to three
			// '='. An empty or all-whitespace string passes.
			return (input.Length % 4 == 0) && Regex.IsMatch(input, @"^[a-zA-Z0-9\+/]*={0,3}$", RegexOptions.None);
		}

		public static String NotBase64(this String input, String text = "Base64 text")
		{
			// Returns the input when it is not Base64, and the replacement text when it is.
			if (!input.IsBase64())
				return input;

			return text;
		}

		public static String PaddingBase64(this String input)
		{
			Int32 pad = 0;

			if (input.Length % 4 != 0)
			{
				// A length of 6 gives pad 2 and a length of 7 gives pad 1. Lengths already
				// divisible by four are returned unchanged.
				pad = 4 - (input.Length % 4);

				return input.PadRight(input.Length + pad, '=');
			}

			return input;
		}

		public static String ConvertToGuidOrDefault(this String input, String defaultGuid = null)
		{
			if (String.IsNullOrEmpty(input))
				throw new ArgumentException("Input");

			Guid tempGuid;
			// Valid GUIDs are returned exactly as given, without normalizing. Invalid ones yield
			// defaultGuid, or Guid.Empty as text when none is given, while empty input throws.
			var isValidGuid = Guid.TryParse(input, out tempGuid);
			if (!isValidGuid)
			{
				if(!String.IsNullOrEmpty(defaultGuid))
					return defaultGuid;
				else
					return Guid.Empty.ToString();
			}

			return input;
		}
	}
}
