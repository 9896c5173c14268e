// Stand-in for System.Activities: the hosts that run a workflow, WorkflowInvoker and WorkflowApplication.
using System.Collections.Generic;
using System.Threading;

namespace System.Activities.Hosting
{
	public abstract class WorkflowInstance
	{
		public abstract Guid Id { get; }
	}

	public class WorkflowInstanceExtensionManager
	{
		internal readonly List<object> Items = new List<object>();
		private readonly List<Func<object>> providers = new List<Func<object>>();

		public virtual void Add(object singletonExtension)
		{
			if (singletonExtension == null) throw new ArgumentNullException("singletonExtension");
			Items.Add(singletonExtension);
		}

		public virtual void Add<T>(Func<T> extensionCreationFunction) where T : class
		{
			if (extensionCreationFunction == null) throw new ArgumentNullException("extensionCreationFunction");
			providers.Add(() => extensionCreationFunction());
		}

		/// <summary>The extensions of one new workflow instance.</summary>
		internal IEnumerable<object> Create()
		{
			foreach (var item in Items) yield return item;
			foreach (var provider in providers) yield return provider();
		}
	}
}

namespace System.Activities
{
	using System.Activities.Hosting;

	public sealed class WorkflowInvoker
	{
		private readonly Activity workflow;

		public WorkflowInvoker(Activity workflow)
		{
			if (workflow == null) throw new ArgumentNullException("workflow");
			this.workflow = workflow;
			Extensions = new WorkflowInstanceExtensionManager();
		}

		public WorkflowInstanceExtensionManager Extensions { get; private set; }

		public IDictionary<string, object> Invoke() { return Invoke((IDictionary<string, object>)null, TimeSpan.MaxValue); }
		public IDictionary<string, object> Invoke(TimeSpan timeout) { return Invoke((IDictionary<string, object>)null, timeout); }
		public IDictionary<string, object> Invoke(IDictionary<string, object> inputs) { return Invoke(inputs, TimeSpan.MaxValue); }

		/// <summary>
		/// The timeout is ignored here, and the workflow always runs to its end or to its fault.
		/// The real WorkflowInvoker throws a TimeoutException when the timeout passes first.
		/// </summary>
		public IDictionary<string, object> Invoke(IDictionary<string, object> inputs, TimeSpan timeout)
		{
			var executor = new ActivityExecutor(workflow, Extensions.Create());
			var outputs = executor.Run(inputs);
			if (executor.Fault != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(executor.Fault).Throw();
			return outputs;
		}

		public static IDictionary<string, object> Invoke(Activity workflow) { return new WorkflowInvoker(workflow).Invoke(); }
		public static IDictionary<string, object> Invoke(Activity workflow, TimeSpan timeout) { return new WorkflowInvoker(workflow).Invoke(timeout); }
		public static IDictionary<string, object> Invoke(Activity workflow, IDictionary<string, object> inputs) { return new WorkflowInvoker(workflow).Invoke(inputs); }
		public static IDictionary<string, object> Invoke(Activity workflow, IDictionary<string, object> inputs, TimeSpan timeout) { return new WorkflowInvoker(workflow).Invoke(inputs, timeout); }
		public static TResult Invoke<TResult>(Activity<TResult> workflow) { return Invoke(workflow, null); }
		public static TResult Invoke<TResult>(Activity<TResult> workflow, IDictionary<string, object> inputs) { return (TResult)new WorkflowInvoker(workflow).Invoke(inputs)["Result"]; }
		/// <summary>
		/// The timeout is dropped here as well. The real overload enforces it.
		/// </summary>
		public static TResult Invoke<TResult>(Activity<TResult> workflow, IDictionary<string, object> inputs, TimeSpan timeout) { return Invoke(workflow, inputs); }
	}

	public enum UnhandledExceptionAction { Abort, Cancel, Terminate }

	public class WorkflowApplicationEventArgs : EventArgs
	{
		internal WorkflowApplicationEventArgs(Guid instanceId) { InstanceId = instanceId; }

		public Guid InstanceId { get; private set; }
	}

	public class WorkflowApplicationCompletedEventArgs : WorkflowApplicationEventArgs
	{
		internal WorkflowApplicationCompletedEventArgs(Guid instanceId) : base(instanceId) { }

		public ActivityInstanceState CompletionState { get; internal set; }
		public IDictionary<string, object> Outputs { get; internal set; }
		public Exception TerminationException { get; internal set; }
	}

	public class WorkflowApplicationUnhandledExceptionEventArgs : WorkflowApplicationEventArgs
	{
		internal WorkflowApplicationUnhandledExceptionEventArgs(Guid instanceId) : base(instanceId) { }

		public Exception UnhandledException { get; internal set; }
		public Activity ExceptionSource { get; internal set; }
		public string ExceptionSourceInstanceId { get; internal set; }
	}

	public class WorkflowApplicationAbortedEventArgs : WorkflowApplicationEventArgs
	{
		internal WorkflowApplicationAbortedEventArgs(Guid instanceId) : base(instanceId) { }

		public Exception Reason { get; internal set; }
	}

	public class WorkflowApplicationIdleEventArgs : WorkflowApplicationEventArgs
	{
		internal WorkflowApplicationIdleEventArgs(Guid instanceId) : base(instanceId) { }
	}

	/// <summary>Runs a workflow on a thread of the pool and reports its end through the handlers.</summary>
	public sealed class WorkflowApplication : WorkflowInstance
	{
		private readonly Activity workflow;
		private readonly IDictionary<string, object> inputs;
		private readonly Guid id = Guid.NewGuid();

		public WorkflowApplication(Activity workflowDefinition) : this(workflowDefinition, null) { }

		public WorkflowApplication(Activity workflowDefinition, IDictionary<string, object> inputs)
		{
			if (workflowDefinition == null) throw new ArgumentNullException("workflowDefinition");
			workflow = workflowDefinition;
			this.inputs = inputs;
			Extensions = new WorkflowInstanceExtensionManager();
		}

		public override Guid Id { get { return id; } }
		public WorkflowInstanceExtensionManager Extensions { get; private set; }
		public Action<WorkflowApplicationCompletedEventArgs> Completed { get; set; }
		/// <summary>
		/// This stub never raises Idle, because nothing in it lets a workflow go idle.
		/// System.Activities raises Idle when the instance is waiting, for example on a bookmark.
		/// </summary>
		public Action<WorkflowApplicationIdleEventArgs> Idle { get; set; }
		public Action<WorkflowApplicationAbortedEventArgs> Aborted { get; set; }
		public Func<WorkflowApplicationUnhandledExceptionEventArgs, UnhandledExceptionAction> OnUnhandledException { get; set; }

		public void Run() { Run(TimeSpan.MaxValue); }

		/// <summary>
		/// The timeout is ignored, and each call queues a fresh run of the definition with fresh
		/// extensions. The real WorkflowApplication resumes one instance and does not start it
		/// over.
		/// </summary>
		public void Run(TimeSpan timeout)
		{
			ThreadPool.QueueUserWorkItem(_ => Execute());
		}

		private void Execute()
		{
			var completed = new WorkflowApplicationCompletedEventArgs(id);
			try
			{
				var executor = new ActivityExecutor(workflow, Extensions.Create());
				completed.Outputs = executor.Run(inputs);
				if (executor.Fault == null)
					completed.CompletionState = ActivityInstanceState.Closed;
				else
				{
					var action = OnUnhandledException == null ? UnhandledExceptionAction.Terminate : OnUnhandledException(new WorkflowApplicationUnhandledExceptionEventArgs(id)
					{
						UnhandledException = executor.Fault,
						ExceptionSource = executor.FaultSource.Activity,
						ExceptionSourceInstanceId = executor.FaultSource.Id
					});
					if (action == UnhandledExceptionAction.Abort)
					{
						if (Aborted != null) Aborted(new WorkflowApplicationAbortedEventArgs(id) { Reason = executor.Fault });
						return;
					}
					// Cancel only sets the Canceled state here, with the outputs already gathered.
					// The real runtime first cancels the running activities before it reports
					// completion.
					completed.CompletionState = action == UnhandledExceptionAction.Cancel ? ActivityInstanceState.Canceled : ActivityInstanceState.Faulted;
					if (action == UnhandledExceptionAction.Terminate) completed.TerminationException = executor.Fault;
				}
			}
			catch (Exception exception)
			{
				if (Aborted != null) Aborted(new WorkflowApplicationAbortedEventArgs(id) { Reason = exception });
				return;
			}
			if (Completed != null) Completed(completed);
		}
	}
}
