// Stand-in for System.Activities: Visual Basic expressions, as workflow XAML writes them. Each
// expression text is compiled once, with Roslyn, over the variables and arguments in scope.
using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.VisualBasic;
using Location = System.Activities.Location;

namespace Microsoft.VisualBasic.Activities
{
	public sealed class VisualBasicValue<TResult> : CodeActivity<TResult>, IExpression
	{
		public VisualBasicValue() { }
		public VisualBasicValue(string expressionText) { ExpressionText = expressionText; }

		public string ExpressionText { get; set; }

		protected override TResult Execute(CodeActivityContext context) { return (TResult)((IExpression)this).Evaluate(context); }

		object IExpression.Evaluate(ActivityContext scope) { return VisualBasicCompiler.Evaluate(ExpressionText, typeof(TResult), scope); }
	}

	public sealed class VisualBasicReference<TResult> : CodeActivity<Location<TResult>>, IReference
	{
		public VisualBasicReference() { }
		public VisualBasicReference(string expressionText) { ExpressionText = expressionText; }

		public string ExpressionText { get; set; }

		protected override Location<TResult> Execute(CodeActivityContext context)
		{
			return (Location<TResult>)VisualBasicCompiler.Locate(ExpressionText, context);
		}

		object IExpression.Evaluate(ActivityContext scope) { return VisualBasicCompiler.Evaluate(ExpressionText, typeof(TResult), scope); }

		void IReference.Assign(ActivityContext scope, object value) { VisualBasicCompiler.Locate(ExpressionText, scope).Value = value; }
	}

	/// <summary>Compiles expression texts into functions of the values in scope.</summary>
	internal static class VisualBasicCompiler
	{
		private static readonly Dictionary<string, MethodInfo> Compiled = new Dictionary<string, MethodInfo>();

		internal static readonly string[] DefaultImports =
		{
			"Microsoft.VisualBasic", "System", "System.Collections", "System.Collections.Generic", "System.Linq",
			"System.Text", "System.Xml", "System.Xml.Linq", "System.Activities", "System.Diagnostics"
		};

		/// <summary>The locations in scope by name, the nearest first, names compared as Visual Basic does.</summary>
		private static List<KeyValuePair<LocationReference, Location>> InScope(ActivityContext scope)
		{
			var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var result = new List<KeyValuePair<LocationReference, Location>>();
			for (var instance = scope.Instance; instance != null; instance = instance.Parent)
				foreach (var pair in instance.Locations)
				{
					var reference = pair.Key as LocationReference;
					if (reference != null && !string.IsNullOrEmpty(reference.Name) && names.Add(reference.Name))
						result.Add(new KeyValuePair<LocationReference, Location>(reference, pair.Value));
				}
			return result;
		}

		/// <summary>
		/// Only a bare variable or argument name can be located here, trimmed and matched without
		/// regard to case; any other text throws NotSupportedException. The framework's
		/// VisualBasicReference also accepts other l-value expressions, such as an array element.
		/// </summary>
		internal static Location Locate(string expressionText, ActivityContext scope)
		{
			var name = expressionText.Trim();
			var found = InScope(scope).FirstOrDefault(p => string.Equals(p.Key.Name, name, StringComparison.OrdinalIgnoreCase));
			if (found.Key == null)
				throw new NotSupportedException(string.Format("'{0}' does not name a variable or argument in scope", expressionText));
			return found.Value;
		}

		internal static object Evaluate(string expressionText, Type resultType, ActivityContext scope)
		{
			var inScope = InScope(scope);
			var imports = DynamicActivity.ImportsOf(scope.Instance);
			var key = string.Join("\n", new[] { expressionText, resultType.AssemblyQualifiedName }
				.Concat(inScope.Select(p => p.Key.Name + ":" + p.Key.Type.AssemblyQualifiedName)).Concat(imports));
			MethodInfo method;
			// The text is compiled the first time it is evaluated with a given set of names, types
			// and imports. A compile error therefore surfaces as an InvalidOperationException when
			// the expression runs, not as a validation error when the workflow's metadata is
			// cached, as in the framework.
			lock (Compiled)
				if (!Compiled.TryGetValue(key, out method))
					Compiled[key] = method = Compile(expressionText, resultType, inScope.Select(p => p.Key).ToList(), imports);
			try
			{
				return method.Invoke(null, new object[] { inScope.Select(p => p.Value.Value).ToArray() });
			}
			catch (TargetInvocationException exception)
			{
				throw exception.InnerException;
			}
		}

		private static MethodInfo Compile(string expressionText, Type resultType, List<LocationReference> inScope, IEnumerable<string> imports)
		{
			var source = new System.Text.StringBuilder("Option Strict Off\r\n");
			foreach (var name in DefaultImports.Concat(imports).Distinct()) source.AppendFormat("Imports {0}\r\n", name);
			source.AppendFormat("Public Module Expression\r\nPublic Function Evaluate(values__ As Object()) As {0}\r\n", Name(resultType));
			for (var i = 0; i < inScope.Count; i++)
				source.AppendFormat("Dim [{0}] As {1} = CType(values__({2}), {1})\r\n", inScope[i].Name, Name(inScope[i].Type), i);
			source.AppendFormat("Return ({0})\r\nEnd Function\r\nEnd Module\r\n", expressionText);

			var types = inScope.Select(r => r.Type).Concat(new[] { resultType, typeof(System.Xml.Linq.XElement), typeof(Enumerable) });
			var references = AppDomain.CurrentDomain.GetAssemblies().Concat(types.SelectMany(Assemblies))
				.Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location) && File.Exists(a.Location))
				.Select(a => a.Location).Distinct(StringComparer.OrdinalIgnoreCase)
				.Select(location => (MetadataReference)MetadataReference.CreateFromFile(location));
			var compilation = VisualBasicCompilation.Create("Expression" + Guid.NewGuid().ToString("N"),
				new[] { VisualBasicSyntaxTree.ParseText(source.ToString()) }, references,
				new VisualBasicCompilationOptions(OutputKind.DynamicallyLinkedLibrary, embedVbCoreRuntime: true));
			using (var stream = new MemoryStream())
			{
				var result = compilation.Emit(stream);
				if (!result.Success)
					throw new InvalidOperationException(string.Format("Compiler error(s) encountered processing expression \"{0}\".\r\n{1}", expressionText,
						string.Join("\r\n", result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.GetMessage()))));
				return Assembly.Load(stream.ToArray()).GetType("Expression").GetMethod("Evaluate");
			}
		}

		private static IEnumerable<Assembly> Assemblies(Type type)
		{
			yield return type.Assembly;
			if (type.IsGenericType)
				foreach (var argument in type.GetGenericArguments().SelectMany(Assemblies)) yield return argument;
			if (type.HasElementType)
				foreach (var element in Assemblies(type.GetElementType())) yield return element;
		}

		/// <summary>A type's name in Visual Basic, fully qualified.</summary>
		private static string Name(Type type)
		{
			if (type.IsArray) return Name(type.GetElementType()) + "(" + new string(',', type.GetArrayRank() - 1) + ")";
			var name = type.IsNested ? Name(type.DeclaringType) + "." + type.Name : "Global." + type.Namespace + "." + type.Name;
			if (!type.IsGenericType) return name;
			var own = type.GetGenericArguments().Skip(type.IsNested ? type.DeclaringType.GetGenericArguments().Length : 0).ToList();
			name = name.Substring(0, name.IndexOf('`') < 0 ? name.Length : name.IndexOf('`'));
			return own.Count == 0 ? name : name + "(Of " + string.Join(", ", own.Select(Name)) + ")";
		}
	}
}
