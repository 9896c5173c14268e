using System;
using System.Collections;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace WelvaLix.MessageMediationActivityLibrary
{
	public static class DynamicHelper
	{
		private static readonly Type[] _writeTypes = {
			typeof(String),
			typeof(DateTime),
			typeof(Enum),
			typeof(Decimal),
			typeof(Guid)
		};

		public static Boolean IsSimpleType(this Type type)
		{
			return type.IsPrimitive || _writeTypes.Contains(type);
		}

		public static Boolean IsEnumerable(this Type type)
		{
			return type.GetInterface("IEnumerable") != null;
		}

		public static XElement ToXml(this Object input)
		{
			return input.ToXml(element: null);
		}

		public static XElement ToXml(this Object input, XName element)
		{
			if (input == null)
				return null;

			Type type = input.GetType();
			var properties = type.GetProperties();

			if (element == null)
			{
				var anon = type.GetCustomAttributes(typeof(XmlRootAttribute), false);
				var ns = anon != null && anon.Count() > 0 ? (anon[0] as XmlRootAttribute).Namespace ?? String.Empty : String.Empty;
				var rn = anon != null && anon.Count() > 0 && !String.IsNullOrEmpty((anon[0] as XmlRootAttribute).ElementName) ? (anon[0] as XmlRootAttribute).ElementName : "object";
				var name = XName.Get(rn, ns);

				element = name;
			}
		
			XElement ret = new XElement(element);

			if (!type.IsSimpleType() && type.IsEnumerable())
			{
				if (element.LocalName.EndsWith("ies"))
				{
					element = XName.Get(element.LocalName.Substring(0, element.LocalName.Length - 3) + "y", element.NamespaceName);
				}
				else if (element.LocalName.EndsWith("s") && element.LocalName.Length > 1)
				{
					element = XName.Get(element.LocalName.Substring(0, element.LocalName.Length - 1), element.NamespaceName);
				}

				foreach (var o in (input as IEnumerable))
					ret.Add(o == null || o.GetType().IsSimpleType() ? new XElement(element, o) : o.ToXml(element));
			}
			else
			{
				ret.Add(properties
					.Select(prop => new { prop, name = XName.Get(prop.Name, element.NamespaceName) })
					.Select(a => new { a, val = a.prop.PropertyType.IsArray ? "array" : a.prop.GetValue(input, null) })
					.Select(a => new
					{
						a,
						value = a.a.prop.PropertyType.IsArray
							? GetArrayElement(a.a.prop, a.a.prop.GetValue(input, null) as Array)
							: a.a.prop.PropertyType.IsSimpleType() ? new XElement(a.a.name, a.val) : a.val == null ? null : GetValueElement(a.val, ret, a.a.name)
					})
					.Where(a => a.value != null)
					.Select(a => a.value)
				);
			}

			return ret;
		}

		private static XElement GetValueElement(Object val, XElement parent, XName name)
		{
			Type valtype = val.GetType();

			if (valtype.Name.IndexOf('`') > 0)
				return val.ToXml(name);

			var anon = valtype.GetCustomAttributes(typeof(XmlRootAttribute), false);
			var ns = anon != null && anon.Count() > 0 ? (anon[0] as XmlRootAttribute).Namespace ?? parent.Name.NamespaceName : parent.Name.NamespaceName;

			var vname = XName.Get(valtype.Name, ns);
			var ensure = new XElement(name, new XAttribute("type", vname));
			ensure.Add(val);

			return ensure;

		}

		private static XElement GetArrayElement(System.Reflection.PropertyInfo info, Array input)
		{
			if (input == null)
				return null;

			var name = XmlConvert.EncodeName(info.Name);
			var child = XName.Get(input.GetType().Name.TrimEnd('[', ']'));
			XElement ret = new XElement(name);

			var len = input.GetLength(0);
			for (var i = 0; i < len; i++)
			{
				var o = input.GetValue(i);

				var val = o == null || o.GetType().IsSimpleType() ? new XElement(name + "Child", o) : o.ToXml(child);
				ret.Add(val);
			}

			return ret;
		}
	}
}
