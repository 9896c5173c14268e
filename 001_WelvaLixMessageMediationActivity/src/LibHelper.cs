using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using WelvaLix.MessageMediationActivityLibrary;

namespace WelvaLix.Activities.Azure.Messaging
{
	/// <summary>A collection of static helpers</summary>
	public class LibHelper
	{
		/// <summary>The <see cref="System.ServiceModel.Channels.MessageVersion"/> that an option names</summary>
		public static MessageVersion MessageVersion(MessageVersionOption option)
		{
			switch (option)
			{
				case MessageVersionOption.None: return System.ServiceModel.Channels.MessageVersion.None;
				case MessageVersionOption.Soap11: return System.ServiceModel.Channels.MessageVersion.Soap11;
				case MessageVersionOption.Soap12: return System.ServiceModel.Channels.MessageVersion.Soap12;
				case MessageVersionOption.Soap11WSAddressing10: return System.ServiceModel.Channels.MessageVersion.Soap11WSAddressing10;
				case MessageVersionOption.Soap12WSAddressing10: return System.ServiceModel.Channels.MessageVersion.Soap12WSAddressing10;
				case MessageVersionOption.Soap11WSAddressingAugust2004: return System.ServiceModel.Channels.MessageVersion.Soap11WSAddressingAugust2004;
				case MessageVersionOption.Soap12WSAddressingAugust2004: return System.ServiceModel.Channels.MessageVersion.Soap12WSAddressingAugust2004;
				default: return System.ServiceModel.Channels.MessageVersion.Default;
			}
		}

		/// <summary>Deserialize an XML string into the T type that a subclass of <see cref="ConfigurationSection"/></summary>
		public static T DeserializeSection<T>(string config) where T : class
		{
			// T needs a public parameterless constructor, because Activator creates the section
			// before anything is read.
			var section = Activator.CreateInstance<T>();
			// Leading line breaks and spaces are trimmed so the reader starts right at the root
			// element. The bytes are UTF-8, which the reader reads by default.
			var xmlData = new UTF8Encoding(false).GetBytes(config.TrimStart('\r', '\n', ' '));
			var settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment };
			using (var xmlStream = new MemoryStream(xmlData))
			using (var xmlReader = XmlReader.Create(xmlStream, settings))
			{
				try
				{
					// ConfigurationSection.DeserializeSection is protected, so it is reached by
					// reflection on the base type; the parsing errors come back wrapped in a
					// TargetInvocationException.
					var method = typeof(ConfigurationSection).GetMethod("DeserializeSection", BindingFlags.NonPublic | BindingFlags.Instance);
					method.Invoke(section, new object[] { xmlReader });
				}
				catch (Exception e)
				{
					// The inner message is unwrapped from the reflection wrapper so the real parse
					// error is what gets reported.
					throw new Exception(string.Format("DeserializeSection<{0}> failed, {1}", section.ToString(), e.InnerException == null ? e.Message : e.InnerException.Message));
				}
			}
			return section;
		}

		/// <summary>Get a <see cref="Type"/> referred by name</summary>
		/// <param name="typeName">Format: 'T' or 'T1&lt;T2, T3>' where T, T1, T2, T3 designate full type string</param>
		public static Type GetFullType(string typeName)
		{
			Type type = null;
			var argumentTypes = new List<Type>();
			// For example, "System.Collections.Generic.Dictionary<System.String, System.Int32>"
			// splits into the base name and "System.String, System.Int32".
			var parts = typeName.TrimEnd('>').Split(new[] { '<' }, 2);
			if (parts.Length == 1) type = GetType(typeName, true);
			else if (parts.Length == 2)
			{
				// Arguments are split on every comma, so nested generic arguments or
				// assembly-qualified arguments are split wrongly here.
				var argumentNames = parts[1].Trim().Split(',');
				// The CLR name of a generic definition carries a backtick and its arity, for
				// example Dictionary`2 for two type arguments.
				var genericType = GetType(parts[0].Trim() + ("`" + argumentNames.Length.ToString()), true);
				if (genericType.IsGenericType)
				{
					foreach (var argumentName in argumentNames)
						argumentTypes.Add(GetType(argumentName.Trim(), true));

					type = genericType.MakeGenericType(argumentTypes.ToArray());
				}
			}
			// This is null when the base type resolved but is not generic.
			return type;
		}

		/// <summary>Get a <see cref="Type"/> referred by name</summary>
		/// <param name="typeName">Represent to either type name without assembly info or with it.</param>
		/// <param name="throwOnError">Defines whether to throw an exception when the type is not found.</param>
		/// <remarks>
		/// When the type cannot be resolved directly, the assemblies loaded in the current AppDomain are searched for it.
		/// </remarks>
		/// <returns>Type defined in type name if it can be found</returns>
		public static Type GetType(string typeName, bool throwOnError)
		{
			// find without assembly info
			Type type = Type.GetType(typeName, false, true);
			if (type == null)
			{
				// find within known assemblies
				foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					// The type is asked for by name, so an assembly whose other types fail to load
					// does not end the search. This match is exact and case-sensitive, unlike the
					// Type.GetType call above.
					type = assembly.GetType(typeName, false);
					if (type != null) break;
				}

				if (throwOnError && type == null)
				{
					throw new Exception(string.Format("Missing assembly reference for type = '{0}'", typeName));
				}
			}
			return type;
		}
	}
}
