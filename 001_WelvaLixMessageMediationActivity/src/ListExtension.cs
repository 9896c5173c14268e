/*
 * String helpers for sequences: joining items with a separator, and testing a string against
 * wildcard patterns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WelvaLix.MessageMediationActivityLibrary
{
	public static class ListExtension
	{
		public static string ConvertToString<T>(this IEnumerable<T> items)
		{
			var sb = new StringBuilder();
			items.ToList().ForEach(item => sb.AppendFormat("{0} | ", item));

			// Trimming removes every trailing space and bar, so ["a","b"] gives "a | b". A last
			// item that itself ends in those characters loses them as well.
			return sb.ToString().TrimEnd(new Char[] { ' ', '|' });
		}

		public static string ConvertToString<T>(this IEnumerable<T> items, Char separator)
		{
			var sb = new StringBuilder();
			items.ToList().ForEach(item => sb.AppendFormat("{0}{1}", item, separator));

			return sb.ToString().TrimEnd(new Char[] { separator });
		}

		public static Boolean ContainsAny(this IEnumerable<String> items, String item)
		{
			// Contains some string.
			if (item == null)
				return false;

			// Each pattern becomes an anchored, case-insensitive regex where "*" matches any run
			// and "?" matches one character. So "*.xml" matches "A.XML", and the result is true
			// when any pattern matches.
			var pattern = items.ToList().FirstOrDefault((s) =>
				new Regex("^" + Regex.Escape(s).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline).IsMatch(item));
			if (pattern == null || pattern.Count() <= 0)
				return false;

			return true;
		}
	}
}
