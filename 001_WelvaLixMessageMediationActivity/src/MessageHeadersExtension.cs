/*
 * Reads a typed header by name, returning a given default when the header is missing or cannot be
 * read as T.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Linq;

namespace WelvaLix.MessageMediationActivityLibrary
{
	public static class MessageHeadersExtension
	{
		public static T GetHeaderOrDefault<T>(this MessageHeaders headers, XName name, T defaultValue = default(T))
		{
			return headers.GetHeaderOrDefault(name.LocalName, name.NamespaceName, defaultValue);
		}

		public static T GetHeaderOrDefault<T>(this MessageHeaders headers, string name, string ns, T defaultValue = default(T))
		{
			Int32 position = headers.FindHeader(name, ns);
			if (position < 0)
			{
				// A null default, which default(T) gives for reference types, makes a missing
				// header throw a MessageHeaderException. It also lets read failures propagate.
				if (defaultValue == null)
					throw new MessageHeaderException(string.Format("Not found header {0}", XName.Get(name, ns).ToString()));

				return defaultValue;
			}

			try
			{
				return headers.GetHeader<T>(position);
			}
			catch (Exception ex)
			{
				if (defaultValue == null)
					throw ex;

				return defaultValue;
			}
		}
	}
}
