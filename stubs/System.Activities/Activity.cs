// Stand-in for the Windows Workflow Foundation 4 runtime (System.Activities.dll): the activity
// types that the project derives from, with the framework's signatures.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Activities
{
	public enum ArgumentDirection { In, Out, InOut }

	public enum ActivityInstanceState { Executing, Closed, Canceled, Faulted }

	public enum VariableModifiers { None = 0, ReadOnly = 1, Mapped = 2 }

	public abstract class Activity
	{
		internal Metadata Cached;

		protected Activity()
		{
			var type = GetType();
			DisplayName = type.IsGenericType
				? type.Name.Substring(0, type.Name.IndexOf('`')) + "<" + string.Join(",", type.GetGenericArguments().Select(t => t.Name)) + ">"
				: type.Name;
		}

		public string DisplayName { get; set; }

		public string Id { get; internal set; }

		protected virtual Func<Activity> Implementation { get; set; }

		protected virtual void CacheMetadata(ActivityMetadata metadata)
		{
			metadata.SetArgumentsCollection(metadata.GetArgumentsWithReflection());
			metadata.SetVariablesCollection(metadata.GetVariablesWithReflection());
		}

		internal virtual void InternalCacheMetadata(Metadata m)
		{
			CacheMetadata(new ActivityMetadata(m));
			var body = Implementation == null ? null : Implementation();
			if (body != null) m.Children.Add(body);
		}

		internal virtual void InternalExecute(ActivityInstance instance, ActivityExecutor executor)
		{
			var children = instance.Activity.Cached.Children;
			if (children.Count > 0)
				new NativeActivityContext(instance, executor).ScheduleActivity(children[0]);
		}

		internal string Name { get { return DisplayName; } }

		public override string ToString() { return Id + ": " + Name; }
	}

	public abstract class ActivityWithResult : Activity
	{
		internal ActivityWithResult() { }

		public Type ResultType { get { return InternalResultType; } }

		public OutArgument Result { get { return ResultCore; } set { ResultCore = value; } }

		internal abstract Type InternalResultType { get; }
		internal abstract OutArgument ResultCore { get; set; }
	}

	public abstract class Activity<TResult> : ActivityWithResult
	{
		protected Activity() { }

		public new OutArgument<TResult> Result { get; set; }

		internal override Type InternalResultType { get { return typeof(TResult); } }
		internal override OutArgument ResultCore { get { return Result; } set { Result = (OutArgument<TResult>)value; } }

		public static implicit operator Activity<TResult>(TResult constValue) { return new Expressions.Literal<TResult>(constValue); }
		public static implicit operator Activity<TResult>(Variable variable) { return new Expressions.VariableValue<TResult>(variable); }
	}

	public abstract class CodeActivity : Activity
	{
		protected CodeActivity() { }

		protected abstract void Execute(CodeActivityContext context);

		/// <summary>
		/// In this stub the sealed overload has an empty body. In System.Activities it throws
		/// InvalidOperationException, so a code activity must use the typed overload below.
		/// NativeActivity and the async classes are stubbed the same way.
		/// </summary>
		protected sealed override void CacheMetadata(ActivityMetadata metadata) { }

		protected virtual void CacheMetadata(CodeActivityMetadata metadata)
		{
			metadata.SetArgumentsCollection(metadata.GetArgumentsWithReflection());
		}

		internal override void InternalCacheMetadata(Metadata m) { CacheMetadata(new CodeActivityMetadata(m)); }

		internal override void InternalExecute(ActivityInstance instance, ActivityExecutor executor)
		{
			Execute(new CodeActivityContext(instance, executor));
		}
	}

	public abstract class CodeActivity<TResult> : Activity<TResult>
	{
		protected CodeActivity() { }

		protected abstract TResult Execute(CodeActivityContext context);

		protected sealed override void CacheMetadata(ActivityMetadata metadata) { }

		protected virtual void CacheMetadata(CodeActivityMetadata metadata)
		{
			metadata.SetArgumentsCollection(metadata.GetArgumentsWithReflection());
		}

		internal override void InternalCacheMetadata(Metadata m) { CacheMetadata(new CodeActivityMetadata(m)); }

		internal override void InternalExecute(ActivityInstance instance, ActivityExecutor executor)
		{
			instance.SetResult(Execute(new CodeActivityContext(instance, executor)));
		}
	}

	public abstract class NativeActivity : Activity
	{
		protected NativeActivity() { }

		protected abstract void Execute(NativeActivityContext context);

		protected sealed override void CacheMetadata(ActivityMetadata metadata) { }

		protected virtual void CacheMetadata(NativeActivityMetadata metadata)
		{
			metadata.SetArgumentsCollection(metadata.GetArgumentsWithReflection());
			metadata.SetChildrenCollection(metadata.GetChildrenWithReflection());
			metadata.SetVariablesCollection(metadata.GetVariablesWithReflection());
			metadata.SetDelegatesCollection(metadata.GetDelegatesWithReflection());
		}

		internal override void InternalCacheMetadata(Metadata m) { CacheMetadata(new NativeActivityMetadata(m)); }

		internal override void InternalExecute(ActivityInstance instance, ActivityExecutor executor)
		{
			Execute(new NativeActivityContext(instance, executor));
		}
	}

	public abstract class AsyncCodeActivity : Activity
	{
		protected AsyncCodeActivity() { }

		protected abstract IAsyncResult BeginExecute(AsyncCodeActivityContext context, AsyncCallback callback, object state);

		protected abstract void EndExecute(AsyncCodeActivityContext context, IAsyncResult result);

		protected sealed override void CacheMetadata(ActivityMetadata metadata) { }

		protected virtual void CacheMetadata(CodeActivityMetadata metadata)
		{
			metadata.SetArgumentsCollection(metadata.GetArgumentsWithReflection());
		}

		internal override void InternalCacheMetadata(Metadata m) { CacheMetadata(new CodeActivityMetadata(m)); }

		internal override void InternalExecute(ActivityInstance instance, ActivityExecutor executor)
		{
			var context = new AsyncCodeActivityContext(instance, executor);
			executor.RunAsync(instance, callback => BeginExecute(context, callback, null), result => EndExecute(context, result));
		}
	}

	public abstract class AsyncCodeActivity<TResult> : Activity<TResult>
	{
		protected AsyncCodeActivity() { }

		protected abstract IAsyncResult BeginExecute(AsyncCodeActivityContext context, AsyncCallback callback, object state);

		protected abstract TResult EndExecute(AsyncCodeActivityContext context, IAsyncResult result);

		protected sealed override void CacheMetadata(ActivityMetadata metadata) { }

		protected virtual void CacheMetadata(CodeActivityMetadata metadata)
		{
			metadata.SetArgumentsCollection(metadata.GetArgumentsWithReflection());
		}

		internal override void InternalCacheMetadata(Metadata m) { CacheMetadata(new CodeActivityMetadata(m)); }

		internal override void InternalExecute(ActivityInstance instance, ActivityExecutor executor)
		{
			var context = new AsyncCodeActivityContext(instance, executor);
			executor.RunAsync(instance, callback => BeginExecute(context, callback, null), result => instance.SetResult(EndExecute(context, result)));
		}
	}

	public abstract class ActivityDelegate
	{
		public string DisplayName { get; set; }

		public Activity Handler { get; set; }
	}

	public sealed class ActivityAction : ActivityDelegate
	{
	}

	public delegate void CompletionCallback(NativeActivityContext context, ActivityInstance completedInstance);

	public delegate void FaultCallback(NativeActivityFaultContext faultContext, Exception propagatedException, ActivityInstance propagatedFrom);

	/// <summary>A workflow that has validation errors.</summary>
	public class InvalidWorkflowException : Exception
	{
		public InvalidWorkflowException() { }
		public InvalidWorkflowException(string message) : base(message) { }
	}
}

namespace System.Activities.Validation
{
	public class ValidationError
	{
		public ValidationError(string message) : this(message, false, null) { }
		public ValidationError(string message, bool isWarning) : this(message, isWarning, null) { }
		public ValidationError(string message, bool isWarning, string propertyName)
		{
			Message = message;
			IsWarning = isWarning;
			PropertyName = propertyName;
		}

		public string Message { get; private set; }
		public bool IsWarning { get; private set; }
		public string PropertyName { get; private set; }
		public Activity Source { get; internal set; }

		public override string ToString() { return Message; }
	}
}
