/*
 * Serializes arbitrary objects into LINQ to XML elements by reflection. ToXml takes the root name
 * from an XmlRoot attribute, or falls back to "object". It then emits one child per item for
 * enumerable values, or one child per public property otherwise. Nested complex values go through
 * GetValueElement, which recurses for generic types and otherwise wraps the value with a type
 * attribute. Arrays go through GetArrayElement, which recurses for items that are not simple.
 */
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
		/// <summary>
		/// Types written as plain text content rather than expanded into properties, in addition to
		/// primitive types; matching is by exact type.
		/// </summary>
		private static readonly Type[] _simpleTypes = {
			typeof(String),
			typeof(DateTime),
			typeof(Enum),
			typeof(Decimal),
			typeof(Guid)
		};

		public static Boolean IsSimpleType(this Type type)
		{
			return type.IsPrimitive || _simpleTypes.Contains(type);
		}

		public static Boolean IsEnumerable(this Type type)
		{
			// Strings implement IEnumerable too, which is why ToXml tests IsSimpleType before
			// this.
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
				var rootAttributes = type.GetCustomAttributes(typeof(XmlRootAttribute), false);
				// The namespace defaults to empty when the attribute has none. The name falls back
				// to "object" when the attribute is missing or has no element name.
				var ns = rootAttributes != null && rootAttributes.Count() > 0 ? (rootAttributes[0] as XmlRootAttribute).Namespace ?? String.Empty : String.Empty;
				var rootName = rootAttributes != null && rootAttributes.Count() > 0 && !String.IsNullOrEmpty((rootAttributes[0] as XmlRootAttribute).ElementName) ? (rootAttributes[0] as XmlRootAttribute).ElementName : "object";

				element = XName.Get(rootName, ns);
			}
		
			XElement ret = new XElement(element);

			// Children of a collection take a singular form of the element name: "Categories"
			// becomes "Category" and "Items" becomes "Item", while a lone "s" stays as it is.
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

				foreach (var item in (input as IEnumerable))
					ret.Add(item == null || item.GetType().IsSimpleType() ? new XElement(element, item) : item.ToXml(element));
			}
			else
			{
				// Each property becomes a child in the element's namespace. Null complex values
				// and null arrays give null and are filtered out, while a null simple value still
				// yields an empty element.
				ret.Add(from prop in properties
					let name = XName.Get(prop.Name, element.NamespaceName)
					let val = prop.PropertyType.IsArray ? "array" : prop.GetValue(input, null)
					let value = prop.PropertyType.IsArray
						? GetArrayElement(prop, prop.GetValue(input, null) as Array)
						: prop.PropertyType.IsSimpleType() ? new XElement(name, val) : val == null ? null : GetValueElement(val, ret, name)
					where value != null
					select value
				);
			}

			return ret;
		}

		private static XElement GetValueElement(Object val, XElement parent, XName name)
		{
			Type valueType = val.GetType();

			// A backtick in the type name marks a generic type such as List`1, which is expanded
			// recursively instead of being added as content.
			if (valueType.Name.IndexOf('`') > 0)
				return val.ToXml(name);

			var rootAttributes = valueType.GetCustomAttributes(typeof(XmlRootAttribute), false);
			var ns = rootAttributes != null && rootAttributes.Count() > 0 ? (rootAttributes[0] as XmlRootAttribute).Namespace ?? parent.Name.NamespaceName : parent.Name.NamespaceName;

			var typeName = XName.Get(valueType.Name, ns);
			// The type attribute holds the value's type name, qualified by its XmlRoot namespace
			// or, failing that, by the parent's namespace.
			var valueElement = new XElement(name, new XAttribute("type", typeName));
			// Adding a non-node object stores its string form, so the value's ToString decides the
			// text.
			valueElement.Add(val);

			return valueElement;

		}

		private static XElement GetArrayElement(System.Reflection.PropertyInfo info, Array input)
		{
			if (input == null)
				return null;

			var name = XmlConvert.EncodeName(info.Name);
			// For an Order[] the complex items are named "Order", while null and simple items use
			// the property name plus "Child". Only the first dimension is read.
			var child = XName.Get(input.GetType().Name.TrimEnd('[', ']'));
			XElement ret = new XElement(name);

			var len = input.GetLength(0);
			for (var i = 0; i < len; i++)
			{
				var item = input.GetValue(i);

				var val = item == null || item.GetType().IsSimpleType() ? new XElement(name + "Child", item) : item.ToXml(child);
				ret.Add(val);
			}

			return ret;
		}
	}
}
