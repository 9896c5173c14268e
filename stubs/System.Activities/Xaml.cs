// Stand-in for System.Activities: workflows written as XAML (<Activity x:Class> with x:Members)
// loaded into a DynamicActivity, and the Sequence that such workflows are built of.
using System.Activities.Expressions;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Markup;
using System.Xml.Linq;
using Microsoft.VisualBasic.Activities;

namespace System.Activities
{
	public class DynamicActivityProperty
	{
		public string Name { get; set; }
		public Type Type { get; set; }
		public object Value { get; set; }
	}

	/// <summary>An activity whose arguments are given at run time, as a workflow's XAML declares them.</summary>
	public sealed class DynamicActivity : Activity
	{
		private sealed class PropertyCollection : KeyedCollection<string, DynamicActivityProperty>
		{
			protected override string GetKeyForItem(DynamicActivityProperty item) { return item.Name; }
		}

		internal readonly List<string> Imports = new List<string>();

		public DynamicActivity() { Properties = new PropertyCollection(); }

		public new string Name { get; set; }
		public KeyedCollection<string, DynamicActivityProperty> Properties { get; private set; }
		public new Func<Activity> Implementation { get; set; }

		internal override void InternalCacheMetadata(Metadata m)
		{
			foreach (var property in Properties.Where(p => typeof(Argument).IsAssignableFrom(p.Type)))
			{
				var argument = property.Value as Argument;
				if (argument == null) property.Value = argument = (Argument)Activator.CreateInstance(property.Type);
				var runtimeArgument = new RuntimeArgument(property.Name, argument.ArgumentType, argument.Direction);
				m.Bind(argument, runtimeArgument);
				m.Arguments.Add(runtimeArgument);
			}
			var body = Implementation == null ? null : Implementation();
			if (body != null) m.Children.Add(body);
		}

		/// <summary>The namespaces that the workflows around an instance import for their expressions.</summary>
		internal static IEnumerable<string> ImportsOf(ActivityInstance instance)
		{
			for (var i = instance; i != null; i = i.Parent)
			{
				var dynamic = i.Activity as DynamicActivity;
				if (dynamic != null)
					foreach (var name in dynamic.Imports) yield return name;
			}
		}
	}
}

namespace System.Activities.Statements
{
	[ContentProperty("Activities")]
	public sealed class Sequence : NativeActivity
	{
		private readonly Variable<int> next = new Variable<int>();

		public Sequence()
		{
			Activities = new Collection<Activity>();
			Variables = new Collection<Variable>();
		}

		public Collection<Activity> Activities { get; private set; }
		public Collection<Variable> Variables { get; private set; }

		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			metadata.SetChildrenCollection(Activities);
			metadata.SetVariablesCollection(Variables);
			metadata.AddImplementationVariable(next);
		}

		protected override void Execute(NativeActivityContext context) { ScheduleNext(context, null); }

		private void ScheduleNext(NativeActivityContext context, ActivityInstance completed)
		{
			var index = next.Get(context);
			if (index >= Activities.Count) return;
			next.Set(context, index + 1);
			context.ScheduleActivity(Activities[index], ScheduleNext);
		}
	}
}

namespace System.Activities.XamlIntegration
{
	public static class ActivityXamlServices
	{
		/// <summary>Reads a workflow (an Activity with x:Class and x:Members) into a DynamicActivity.</summary>
		public static Activity Load(Stream stream)
		{
			var root = XDocument.Load(stream).Root;
			var reader = new XamlObjectReader();
			if (root.Attribute(XamlObjectReader.X + "Class") == null) return (Activity)reader.Build(root);

			var activity = new DynamicActivity { Name = (string)root.Attribute(XamlObjectReader.X + "Class") };
			// Only each x:Property's Name and Type are read here. The framework's loader also
			// takes argument default values from root attributes that name a member of the
			// x:Class; this stub ignores those attributes, so such properties start with no Value.
			foreach (var member in root.Elements(XamlObjectReader.X + "Members").Elements(XamlObjectReader.X + "Property"))
				activity.Properties.Add(new DynamicActivityProperty { Name = (string)member.Attribute("Name"), Type = reader.ResolveTypeName((string)member.Attribute("Type"), member) });
			foreach (var assembly in root.Elements().Where(e => e.Name.LocalName == "TextExpression.ReferencesForImplementation").Descendants().Where(e => !e.HasElements))
				try { XamlObjectReader.LoadAssembly(assembly.Value.Trim()); } catch (IOException) { }
			activity.Imports.AddRange(root.DescendantsAndSelf().Attributes().Where(a => a.IsNamespaceDeclaration && a.Value.StartsWith("clr-namespace:"))
				.Select(a => a.Value.Substring("clr-namespace:".Length).Split(';')[0]));
			activity.Imports.AddRange(root.Elements().Where(e => e.Name.LocalName == "TextExpression.NamespacesForImplementation").Descendants().Where(e => !e.HasElements).Select(e => e.Value.Trim()));
			var bodyElement = root.Elements().FirstOrDefault(e => !e.Name.LocalName.Contains('.') && e.Name.Namespace != XamlObjectReader.X);
			if (bodyElement != null)
			{
				var body = (Activity)reader.Build(bodyElement);
				activity.Implementation = () => body;
			}
			return activity;
		}
	}

	/// <summary>Builds the objects that workflow XAML describes: elements are objects, attributes and
	/// property elements set their properties, and "[...]" texts are Visual Basic expressions.</summary>
	internal sealed class XamlObjectReader
	{
		internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
		private const string ActivitiesNamespace = "http://schemas.microsoft.com/netfx/2009/xaml/activities";
		private static readonly XNamespace MarkupCompatibility = "http://schemas.openxmlformats.org/markup-compatibility/2006";
		private const string ServiceModelNamespace = "http://schemas.microsoft.com/netfx/2009/xaml/servicemodel";

		private static readonly Dictionary<string, Type> XamlLanguageTypes = new[]
		{
			typeof(string), typeof(object), typeof(bool), typeof(char), typeof(byte), typeof(short), typeof(int), typeof(long),
			typeof(float), typeof(double), typeof(decimal), typeof(TimeSpan), typeof(Uri), typeof(DateTime), typeof(Type)
		}.ToDictionary(t => t.Name);

		internal object Build(XElement element)
		{
			if (element.Name == X + "Null") return null;
			var type = ResolveType(element.Name, (string)element.Attribute(X + "TypeArguments"), element);
			if (element.Name.Namespace == X || type.IsPrimitive || type == typeof(string))
				return FromText(element.Value, type, element);
			var target = Activator.CreateInstance(type);
			// Attributes in any namespace, and attached properties written as Owner.Member, are
			// skipped here without being set or checked. The framework's XAML reader applies
			// attached properties and rejects an unknown member outside ignorable namespaces.
			foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.None && !a.Name.LocalName.Contains('.')))
				SetProperty(target, Property(type, attribute.Name.LocalName), FromText(attribute.Value, Property(type, attribute.Name.LocalName).PropertyType, element));
			foreach (var child in element.Elements())
			{
				var dot = child.Name.LocalName.IndexOf('.');
				if (dot < 0)
					Assign(target, Property(type, ContentProperty(type)), new[] { child });
				else if (OwnsProperty(element, child.Name.Namespace + child.Name.LocalName.Substring(0, dot), type))
					Assign(target, Property(type, child.Name.LocalName.Substring(dot + 1)), child.Elements());
				else if (!IsIgnorable(child))
					throw new InvalidOperationException(string.Format("Cannot set unknown member '{0}'", child.Name.LocalName));
			}
			var text = string.Concat(element.Nodes().OfType<XText>().Select(t => t.Value)).Trim();
			if (text.Length > 0)
			{
				var content = Property(type, ContentProperty(type));
				SetProperty(target, content, FromText(text, content.PropertyType, element));
			}
			return target;
		}

		/// <summary>Whether a property element such as wl:AssignToDictionary.Parameters belongs to the object being built:
		/// its owner is named as the object's element is (generic or not), or is a type that the object's type derives from.</summary>
		private bool OwnsProperty(XElement element, XName ownerName, Type type)
		{
			if (ownerName == element.Name) return true;
			var owner = ResolveType(ownerName, null, element, false);
			return owner != null && owner.IsAssignableFrom(type);
		}

		/// <summary>Whether an element is in a namespace that mc:Ignorable lists, such as the designer's view state.</summary>
		private static bool IsIgnorable(XElement element)
		{
			var ignorable = element.AncestorsAndSelf().Select(e => (string)e.Attribute(MarkupCompatibility + "Ignorable")).FirstOrDefault(a => a != null);
			return ignorable != null && ignorable.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Any(prefix => element.GetNamespaceOfPrefix(prefix) == element.Name.Namespace);
		}

		private static PropertyInfo Property(Type type, string name)
		{
			// A property that a derived type hides, such as Activity<T>.Result, wins over the hidden one.
			var property = name == null ? null : type.GetProperties().Where(p => p.Name == name)
				.OrderByDescending(p => p.DeclaringType.IsAssignableFrom(type) ? Depth(p.DeclaringType) : -1).FirstOrDefault();
			if (property == null) throw new InvalidOperationException(string.Format("'{0}' has no property '{1}'", type.Name, name));
			return property;
		}

		private static int Depth(Type type) { return type.BaseType == null ? 0 : 1 + Depth(type.BaseType); }

		private static string ContentProperty(Type type)
		{
			if (typeof(Argument).IsAssignableFrom(type)) return "Expression";
			if (typeof(ActivityDelegate).IsAssignableFrom(type)) return "Handler";
			for (var t = type; t != null; t = t.BaseType)
				foreach (var data in CustomAttributeData.GetCustomAttributes(t))
				{
					try
					{
						if (data.Constructor.DeclaringType == typeof(ContentPropertyAttribute)) return (string)data.ConstructorArguments[0].Value;
					}
					catch (IOException) { } // an attribute from an assembly that is not here
					catch (TypeLoadException) { }
				}
			return null;
		}

		private void Assign(object target, PropertyInfo property, IEnumerable<XElement> children)
		{
			var current = property.CanRead ? property.GetValue(target, null) : null;
			var items = children.Select(child => new KeyValuePair<string, object>((string)child.Attribute(X + "Key"), Build(child))).ToList();
			if (current is IDictionary && !(items.Count == 1 && property.CanWrite && property.PropertyType.IsInstanceOfType(items[0].Value)))
			{
				foreach (var item in items) ((IDictionary)current).Add(item.Key, item.Value);
				return;
			}
			if (current is IList && !property.PropertyType.IsArray)
			{
				foreach (var item in items) ((IList)current).Add(item.Value);
				return;
			}
			SetProperty(target, property, Convert(items.Single().Value, property.PropertyType));
		}

		private static void SetProperty(object target, PropertyInfo property, object value)
		{
			if (!property.CanWrite) throw new InvalidOperationException(string.Format("'{0}' cannot be set", property.Name));
			property.SetValue(target, value, null);
		}

		/// <summary>An expression becomes the argument that a property of an argument type takes.</summary>
		private static object Convert(object value, Type type)
		{
			if (value == null || type.IsInstanceOfType(value) || !typeof(Argument).IsAssignableFrom(type)) return value;
			var argument = (Argument)Activator.CreateInstance(type);
			argument.Expression = (ActivityWithResult)value;
			return argument;
		}

		private object FromText(string text, Type type, XElement context)
		{
			// {x:Null} is the only markup extension recognised here; other brace text, such as an
			// x:Reference or x:Static, goes to the type converter as plain text. The framework's
			// XAML reader evaluates markup extensions.
			if (text == "{x:Null}") return null;
			if (type.IsGenericType && (typeof(Argument).IsAssignableFrom(type) || typeof(ActivityWithResult).IsAssignableFrom(type)))
			{
				var argumentType = type.GetGenericArguments()[0];
				var reference = type.GetGenericTypeDefinition() == typeof(OutArgument<>) || type.GetGenericTypeDefinition() == typeof(InOutArgument<>);
				if (type.GetGenericTypeDefinition() == typeof(Activity<>) && argumentType.IsGenericType && argumentType.GetGenericTypeDefinition() == typeof(Location<>))
				{
					reference = true;
					argumentType = argumentType.GetGenericArguments()[0];
				}
				var trimmed = text.Trim();
				object expression = trimmed.StartsWith("[") && trimmed.EndsWith("]")
					? Activator.CreateInstance((reference ? typeof(VisualBasicReference<>) : typeof(VisualBasicValue<>)).MakeGenericType(argumentType), trimmed.Substring(1, trimmed.Length - 2))
					: Activator.CreateInstance(typeof(Literal<>).MakeGenericType(argumentType), FromText(text, argumentType, context));
				return Convert(expression, type);
			}
			if (type == typeof(XName)) return text.StartsWith("{") || !text.Contains(':') ? XName.Get(text) : context.GetNamespaceOfPrefix(text.Split(':')[0]) + text.Split(':')[1];
			if (type == typeof(Type)) return ResolveTypeName(text, context);
			if (type == typeof(object) || type == typeof(string)) return text;
			if (type.IsEnum) return Enum.Parse(type, text);
			return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
		}

		/// <summary>The type that a XAML type name such as "InArgument(scg:Dictionary(x:String, x:Object))" names.</summary>
		internal Type ResolveTypeName(string name, XElement context)
		{
			name = name.Trim();
			var open = name.IndexOf('(');
			var head = open < 0 ? name : name.Substring(0, open);
			var colon = head.IndexOf(':');
			var ns = colon < 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(head.Substring(0, colon));
			var arguments = open < 0 ? null : name.Substring(open + 1, name.Length - open - 2);
			return ResolveType(ns + head.Substring(colon + 1), arguments, context);
		}

		private static IEnumerable<string> SplitArguments(string arguments)
		{
			var depth = 0;
			var start = 0;
			for (var i = 0; i < arguments.Length; i++)
			{
				if (arguments[i] == '(') depth++;
				else if (arguments[i] == ')') depth--;
				else if (arguments[i] == ',' && depth == 0)
				{
					yield return arguments.Substring(start, i - start);
					start = i + 1;
				}
			}
			yield return arguments.Substring(start);
		}

		/// <summary>An assembly that XAML names, as the designer writes it (often by its short name): one already
		/// loaded by that name, else the one that the name, or the short name alone, loads.</summary>
		internal static Assembly LoadAssembly(string name)
		{
			var shortName = new AssemblyName(name).Name;
			var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => shortName == name ? a.GetName().Name == name : a.FullName == name);
#pragma warning disable 618 // the framework's XAML reader loads short names the same way
			return loaded ?? (shortName == name ? Assembly.LoadWithPartialName(name) : null) ?? Assembly.Load(name);
#pragma warning restore 618
		}

		private Type ResolveType(XName name, string typeArguments, XElement context, bool required = true)
		{
			var generics = typeArguments == null ? new Type[0] : SplitArguments(typeArguments).Select(a => ResolveTypeName(a, context)).ToArray();
			var clrName = name.LocalName + (generics.Length > 0 ? "`" + generics.Length : "");
			Type type = null;
			var ns = name.NamespaceName;
			// Only the types in XamlLanguageTypes resolve in the x: namespace, so an x: element
			// such as x:Array or x:Reference throws InvalidOperationException here, although the
			// framework's XAML language defines them.
			if (name.Namespace == X) XamlLanguageTypes.TryGetValue(name.LocalName, out type);
			else if (ns == ActivitiesNamespace)
				type = new[] { "System.Activities", "System.Activities.Statements", "System.Activities.Expressions", "Microsoft.VisualBasic.Activities" }
					.Select(n => typeof(Activity).Assembly.GetType(n + "." + clrName)).FirstOrDefault(t => t != null);
			else if (ns == ServiceModelNamespace)
				type = new[] { "System.ServiceModel.Activities.{0}, System.ServiceModel.Activities", "System.ServiceModel.{0}, System.ServiceModel.Activities", "System.ServiceModel.{0}, System.ServiceModel" }
					.Select(f => Type.GetType(string.Format(f, clrName))).FirstOrDefault(t => t != null);
			else if (ns.StartsWith("clr-namespace:"))
			{
				var parts = ns.Substring("clr-namespace:".Length).Split(';');
				var fullName = parts[0] + "." + clrName;
				var assembly = parts.Where(p => p.StartsWith("assembly=")).Select(p => p.Substring("assembly=".Length)).FirstOrDefault();
				type = !string.IsNullOrEmpty(assembly)
					? LoadAssembly(assembly).GetType(fullName)
					: AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
			}
			if (type == null)
			{
				if (!required) return null;
				throw new InvalidOperationException(string.Format("The type '{0}' in XAML namespace '{1}' cannot be found", clrName, ns));
			}
			return generics.Length > 0 ? type.MakeGenericType(generics) : type;
		}
	}
}
