// Stand-in for System.Activities: what an activity declares in CacheMetadata.
using System.Activities.Validation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace System.Activities
{
	/// <summary>The arguments, variables, children and delegates that one activity declared.</summary>
	internal sealed class Metadata
	{
		internal readonly Activity Activity;
		internal readonly List<RuntimeArgument> Arguments = new List<RuntimeArgument>();
		internal readonly List<Variable> Variables = new List<Variable>();
		internal readonly List<Activity> Children = new List<Activity>();
		internal readonly List<ActivityDelegate> Delegates = new List<ActivityDelegate>();
		internal readonly List<ValidationError> Errors = new List<ValidationError>();

		internal Metadata(Activity activity) { Activity = activity; }

		internal void Bind(Argument argument, RuntimeArgument runtimeArgument)
		{
			if (argument != null && runtimeArgument != null) runtimeArgument.BoundArgument = argument;
		}

		internal void SetArguments(IEnumerable<RuntimeArgument> arguments)
		{
			Arguments.Clear();
			if (arguments != null) Arguments.AddRange(arguments);
		}

		internal void AddError(ValidationError error)
		{
			error.Source = Activity;
			Errors.Add(error);
		}

		private IEnumerable<KeyValuePair<PropertyInfo, object>> PublicProperties()
		{
			return Activity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.DeclaringType != typeof(Activity) && p.DeclaringType != typeof(ActivityWithResult)
					&& !(p.DeclaringType.IsGenericType && p.DeclaringType.GetGenericTypeDefinition() == typeof(Activity<>)))
				.Select(p => new KeyValuePair<PropertyInfo, object>(p, p.GetValue(Activity, null)));
		}

		/// <summary>Arguments found on the public properties, dictionaries of arguments included; unset ones get an empty binding.</summary>
		internal Collection<RuntimeArgument> ReflectArguments()
		{
			var result = new Collection<RuntimeArgument>();
			foreach (var pair in PublicProperties())
			{
				var type = pair.Key.PropertyType;
				if (typeof(Argument).IsAssignableFrom(type))
				{
					var argument = (Argument)pair.Value;
					if (argument == null && pair.Key.CanWrite && type.IsGenericType)
					{
						argument = (Argument)Activator.CreateInstance(type);
						pair.Key.SetValue(Activity, argument, null);
					}
					if (argument == null) continue;
					var runtimeArgument = new RuntimeArgument(pair.Key.Name, argument.ArgumentType, argument.Direction);
					Bind(argument, runtimeArgument);
					result.Add(runtimeArgument);
				}
				else if (pair.Value is System.Collections.IDictionary && type.IsGenericType && typeof(Argument).IsAssignableFrom(type.GetGenericArguments().Last()))
				{
					foreach (System.Collections.DictionaryEntry entry in (System.Collections.IDictionary)pair.Value)
					{
						var argument = (Argument)entry.Value;
						if (argument == null) continue;
						var runtimeArgument = new RuntimeArgument((string)entry.Key, argument.ArgumentType, argument.Direction);
						Bind(argument, runtimeArgument);
						result.Add(runtimeArgument);
					}
				}
			}
			return result;
		}

		internal Collection<T> Reflect<T>() where T : class
		{
			var result = new Collection<T>();
			foreach (var pair in PublicProperties())
			{
				if (pair.Value is T) result.Add((T)pair.Value);
				else if (pair.Value is IEnumerable<T> && !(pair.Value is string))
					foreach (var item in (IEnumerable<T>)pair.Value) result.Add(item);
			}
			return result;
		}
	}

	public struct ActivityMetadata
	{
		private readonly Metadata m;

		internal ActivityMetadata(Metadata m) { this.m = m; }

		public void Bind(Argument binding, RuntimeArgument argument) { m.Bind(binding, argument); }
		public void SetArgumentsCollection(Collection<RuntimeArgument> arguments) { m.SetArguments(arguments); }
		public void AddArgument(RuntimeArgument argument) { m.Arguments.Add(argument); }
		/// <summary>
		/// The given variables are appended to those already declared. In System.Activities,
		/// SetVariablesCollection replaces the declared variables instead.
		/// </summary>
		public void SetVariablesCollection(Collection<Variable> variables) { m.Variables.AddRange(variables); }
		public void AddVariable(Variable variable) { m.Variables.Add(variable); }
		public void AddValidationError(string validationErrorMessage) { m.AddError(new ValidationError(validationErrorMessage)); }
		public void AddValidationError(ValidationError validationError) { m.AddError(validationError); }
		public Collection<RuntimeArgument> GetArgumentsWithReflection() { return m.ReflectArguments(); }
		public Collection<Variable> GetVariablesWithReflection() { return m.Reflect<Variable>(); }
	}

	public struct CodeActivityMetadata
	{
		private readonly Metadata m;

		internal CodeActivityMetadata(Metadata m) { this.m = m; }

		public void Bind(Argument binding, RuntimeArgument argument) { m.Bind(binding, argument); }
		public void SetArgumentsCollection(Collection<RuntimeArgument> arguments) { m.SetArguments(arguments); }
		public void AddArgument(RuntimeArgument argument) { m.Arguments.Add(argument); }
		public void AddValidationError(string validationErrorMessage) { m.AddError(new ValidationError(validationErrorMessage)); }
		public void AddValidationError(ValidationError validationError) { m.AddError(validationError); }
		public Collection<RuntimeArgument> GetArgumentsWithReflection() { return m.ReflectArguments(); }
	}

	public struct NativeActivityMetadata
	{
		private readonly Metadata m;

		internal NativeActivityMetadata(Metadata m) { this.m = m; }

		public void Bind(Argument binding, RuntimeArgument argument) { m.Bind(binding, argument); }
		public void SetArgumentsCollection(Collection<RuntimeArgument> arguments) { m.SetArguments(arguments); }
		public void AddArgument(RuntimeArgument argument) { m.Arguments.Add(argument); }
		/// <summary>
		/// The children are appended here and nulls are dropped. The real SetChildrenCollection
		/// replaces the declared children.
		/// </summary>
		public void SetChildrenCollection(Collection<Activity> children) { m.Children.AddRange(children.Where(c => c != null)); }
		public void AddChild(Activity child) { if (child != null) m.Children.Add(child); }
		/// <summary>
		/// This stub treats implementation children as public ones, in the same list and the same
		/// scope. System.Activities keeps them apart, and only they see implementation variables.
		/// </summary>
		public void AddImplementationChild(Activity child) { AddChild(child); }
		public void SetDelegatesCollection(Collection<ActivityDelegate> delegates) { m.Delegates.AddRange(delegates.Where(d => d != null)); }
		public void AddDelegate(ActivityDelegate activityDelegate) { if (activityDelegate != null) m.Delegates.Add(activityDelegate); }
		public void SetVariablesCollection(Collection<Variable> variables) { m.Variables.AddRange(variables); }
		public void AddVariable(Variable variable) { m.Variables.Add(variable); }
		/// <summary>
		/// An implementation variable goes into the same list as public variables, so public
		/// children can see it here. In System.Activities, only implementation children can see it.
		/// </summary>
		public void AddImplementationVariable(Variable variable) { m.Variables.Add(variable); }
		public void AddValidationError(string validationErrorMessage) { m.AddError(new ValidationError(validationErrorMessage)); }
		public void AddValidationError(ValidationError validationError) { m.AddError(validationError); }
		public Collection<RuntimeArgument> GetArgumentsWithReflection() { return m.ReflectArguments(); }
		public Collection<Activity> GetChildrenWithReflection() { return m.Reflect<Activity>(); }
		public Collection<Variable> GetVariablesWithReflection() { return m.Reflect<Variable>(); }
		public Collection<ActivityDelegate> GetDelegatesWithReflection() { return m.Reflect<ActivityDelegate>(); }
	}
}
