// Stand-in for System.Activities: the scheduler that runs a workflow, its activity instances and
// the contexts that activities see.
using System.Activities.Tracking;
using System.Activities.Validation;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Activities
{
	/// <summary>An expression that the runtime evaluates in place, in its parent's scope.</summary>
	internal interface IExpression
	{
		object Evaluate(ActivityContext scope);
	}

	/// <summary>An expression that names a location, so that Out and InOut arguments can be written back.</summary>
	internal interface IReference : IExpression
	{
		void Assign(ActivityContext scope, object value);
	}

	public sealed class ActivityInstance
	{
		private static long lastId;

		internal readonly ActivityInstance Parent;
		internal readonly Dictionary<object, Location> Locations = new Dictionary<object, Location>();
		internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>();
		internal readonly List<ActivityInstance> Children = new List<ActivityInstance>();
		internal CompletionCallback OnCompleted;
		internal FaultCallback OnFaulted;
		internal int PendingAsync;
		internal object Result;

		internal ActivityInstance(Activity activity, ActivityInstance parent)
		{
			Activity = activity;
			Parent = parent;
			// Ids come from one counter that every workflow in the process shares, so a second run
			// does not start again at 1. System.Activities numbers instances per workflow
			// instance.
			Id = Interlocked.Increment(ref lastId).ToString();
		}

		public Activity Activity { get; private set; }
		public string Id { get; private set; }
		public ActivityInstanceState State { get; internal set; }
		public bool IsCompleted { get { return State != ActivityInstanceState.Executing; } }

		internal void SetResult(object value) { Result = value; }

		internal bool IsAlive
		{
			get
			{
				for (var i = this; i != null; i = i.Parent)
					if (i.State != ActivityInstanceState.Executing) return false;
				return true;
			}
		}
	}

	/// <summary>Runs one workflow instance: a stack of work items, plus completions that asynchronous activities post.</summary>
	internal sealed class ActivityExecutor
	{
		internal readonly Guid InstanceId = Guid.NewGuid();
		internal readonly List<object> Extensions;
		private readonly Activity rootActivity;
		private readonly ActivityInstance host = new ActivityInstance(null, null);
		private readonly Stack<Action> work = new Stack<Action>();
		private readonly Queue<Action> posted = new Queue<Action>();
		private readonly AutoResetEvent signal = new AutoResetEvent(false);
		private int pendingAsync;
		private long recordNumber;

		internal ActivityInstance Root;
		internal Exception Fault;
		internal ActivityInstance FaultSource;

		internal ActivityExecutor(Activity root, IEnumerable<object> extensions)
		{
			rootActivity = root;
			Extensions = extensions.ToList();
			Prepare(root);
		}

		/// <summary>Caches the metadata of the whole tree and stops on validation errors.</summary>
		private static void Prepare(Activity root)
		{
			var seen = new HashSet<Activity>();
			var errors = new List<ValidationError>();
			var pending = new Stack<Activity>();
			pending.Push(root);
			while (pending.Count > 0)
			{
				var activity = pending.Pop();
				if (activity == null || !seen.Add(activity)) continue;
				// Ids here are a plain count in visit order, so they run 1, 2, 3 and so on.
				// System.Activities gives dotted ids that follow the tree, such as 1.2.
				activity.Id = seen.Count.ToString();
				if (activity.Cached == null)
				{
					var m = new Metadata(activity);
					activity.InternalCacheMetadata(m);
					activity.Cached = m;
				}
				var cached = activity.Cached;
				errors.AddRange(cached.Errors);
				if (activity != root) errors.AddRange(Unsupplied(cached, null).Select(a => new ValidationError(RequiredMessage(a)) { Source = activity }));
				cached.Children.ForEach(pending.Push);
				cached.Delegates.ForEach(d => pending.Push(d.Handler));
				cached.Arguments.Where(a => a.BoundArgument != null).ToList().ForEach(a => pending.Push(a.BoundArgument.Expression));
				cached.Variables.ForEach(v => pending.Push(v.Default));
				var withResult = activity as ActivityWithResult;
				if (withResult != null && withResult.Result != null) pending.Push(withResult.Result.Expression);
			}
			var failures = errors.Where(e => !e.IsWarning).ToList();
			if (failures.Count > 0)
				throw new InvalidWorkflowException("The following errors were encountered while processing the workflow tree:\r\n"
					+ string.Join("\r\n", failures.Select(e => string.Format("'{0}': {1}", e.Source.Name, e.Message))));
		}

		/// <summary>The required arguments that neither an expression nor, for the root, an input gives a value.</summary>
		private static IEnumerable<RuntimeArgument> Unsupplied(Metadata cached, IDictionary<string, object> inputs)
		{
			return cached.Arguments.Where(a => a.IsRequired && (a.BoundArgument == null || a.BoundArgument.Expression == null)
				&& (inputs == null || a.Direction != ArgumentDirection.Out && !inputs.ContainsKey(a.Name)));
		}

		private static string RequiredMessage(RuntimeArgument argument)
		{
			return string.Format("Value for a required activity argument '{0}' was not supplied.", argument.Name);
		}

		/// <summary>Runs the workflow to its end and returns the root's outputs.</summary>
		internal IDictionary<string, object> Run(IDictionary<string, object> inputs)
		{
			var names = rootActivity.Cached.Arguments.Where(a => a.Direction != ArgumentDirection.Out).Select(a => a.Name);
			var given = inputs ?? new Dictionary<string, object>();
			var unknown = given.Keys.Except(names).ToList();
			if (unknown.Count > 0)
				throw new ArgumentException(string.Format("The values provided for the root activity's arguments did not satisfy the root activity's requirements: no argument named '{0}'", string.Join("', '", unknown)), "inputs");
			var unsupplied = Unsupplied(rootActivity.Cached, given).ToList();
			if (unsupplied.Count > 0)
				throw new ArgumentException("The values provided for the root activity's arguments did not satisfy the root activity's requirements:\r\n"
					+ string.Join("\r\n", unsupplied.Select(a => string.Format("'{0}': {1}", rootActivity.Name, RequiredMessage(a)))), "inputs");

			Root = Schedule(rootActivity, host, null, null, inputs);
			while (Fault == null)
			{
				Action next = null;
				lock (posted)
					if (posted.Count > 0) next = posted.Dequeue();
				if (next == null && work.Count > 0) next = work.Pop();
				if (next == null)
				{
					if (pendingAsync == 0) break;
					signal.WaitOne();
					continue;
				}
				next();
			}
			if (Fault != null) return null;
			var outputs = new Dictionary<string, object>();
			foreach (var argument in rootActivity.Cached.Arguments.Where(a => a.Direction != ArgumentDirection.In))
				outputs[argument.Name] = Root.Locations[argument].Store;
			if (rootActivity is ActivityWithResult) outputs["Result"] = Root.Result;
			return outputs;
		}

		internal ActivityInstance Schedule(Activity activity, ActivityInstance parent, CompletionCallback onCompleted, FaultCallback onFaulted, IDictionary<string, object> inputs = null)
		{
			var instance = new ActivityInstance(activity, parent) { OnCompleted = onCompleted, OnFaulted = onFaulted };
			parent.Children.Add(instance);
			work.Push(() => Guard(instance, () => Start(instance, inputs)));
			return instance;
		}

		private void Start(ActivityInstance instance, IDictionary<string, object> inputs)
		{
			if (!instance.IsAlive) return;
			var m = instance.Activity.Cached;
			var scope = new ActivityContext(instance.Parent, this);
			foreach (var runtimeArgument in m.Arguments)
			{
				var location = NewLocation(runtimeArgument.Type);
				var argument = runtimeArgument.BoundArgument;
				object input;
				if (runtimeArgument.Direction != ArgumentDirection.Out)
				{
					if (inputs != null && inputs.TryGetValue(runtimeArgument.Name, out input)) location.Store = input;
					else if (argument != null && argument.Expression != null) location.Store = Evaluate(argument.Expression, scope);
				}
				instance.Locations[runtimeArgument] = location;
				if (argument != null) instance.Locations[argument] = location;
			}
			var self = new ActivityContext(instance, this);
			foreach (var variable in m.Variables)
			{
				var location = NewLocation(variable.Type);
				instance.Locations[variable] = location;
				if (variable.Default != null) location.Store = Evaluate(variable.Default, self);
			}
			instance.Activity.InternalExecute(instance, this);
			TryComplete(instance);
		}

		private static Location NewLocation(Type type)
		{
			var location = (Location)Activator.CreateInstance(typeof(Location<>).MakeGenericType(type));
			location.Store = type.IsValueType ? Activator.CreateInstance(type) : null;
			return location;
		}

		/// <summary>The value of an expression in the given scope; an expression that is not one of the
		/// runtime's own is run in place and must complete at once.</summary>
		internal object Evaluate(ActivityWithResult expression, ActivityContext scope)
		{
			var known = expression as IExpression;
			if (known != null) return known.Evaluate(scope);
			var instance = new ActivityInstance(expression, scope.Instance);
			Start(instance, null);
			if (instance.State != ActivityInstanceState.Closed)
				throw new NotSupportedException(string.Format("The expression '{0}' did not complete at once", expression.Name));
			return instance.Result;
		}

		private void TryComplete(ActivityInstance instance)
		{
			if (instance.State != ActivityInstanceState.Executing || instance.Children.Count > 0 || instance.PendingAsync > 0 || Fault != null) return;
			instance.State = ActivityInstanceState.Closed;
			var scope = new ActivityContext(instance.Parent, this);
			foreach (var runtimeArgument in instance.Activity.Cached.Arguments.Where(a => a.Direction != ArgumentDirection.In && a.BoundArgument != null))
			{
				var reference = runtimeArgument.BoundArgument.Expression as IReference;
				if (reference != null) reference.Assign(scope, instance.Locations[runtimeArgument].Store);
			}
			var withResult = instance.Activity as ActivityWithResult;
			if (withResult != null && withResult.Result != null && withResult.Result.Expression is IReference)
				((IReference)withResult.Result.Expression).Assign(scope, instance.Result);

			var parent = instance.Parent;
			if (parent == null) return;
			parent.Children.Remove(instance);
			if (parent == host) return;
			if (instance.OnCompleted != null)
				Guard(parent, () => instance.OnCompleted(new NativeActivityContext(parent, this), instance));
			TryComplete(parent);
		}

		private void Guard(ActivityInstance instance, Action action)
		{
			try { action(); }
			catch (Exception exception) { Propagate(instance, exception); }
		}

		/// <summary>Hands a fault to the fault callbacks of the ancestors, nearest first.</summary>
		private void Propagate(ActivityInstance source, Exception exception)
		{
			for (var instance = source; instance != host && instance != null; instance = instance.Parent)
			{
				instance.State = ActivityInstanceState.Faulted;
				var parent = instance.Parent;
				parent.Children.Remove(instance);
				if (instance.OnFaulted == null || parent == host) continue;
				var faultContext = new NativeActivityFaultContext(parent, this);
				try { instance.OnFaulted(faultContext, exception, source); }
				catch (Exception callbackException) { exception = callbackException; continue; }
				if (faultContext.IsFaultHandled)
				{
					TryComplete(parent);
					return;
				}
			}
			Fault = exception;
			FaultSource = source;
		}

		internal void RunAsync(ActivityInstance instance, Func<AsyncCallback, IAsyncResult> begin, Action<IAsyncResult> end)
		{
			instance.PendingAsync++;
			pendingAsync++;
			begin(result => Post(() =>
			{
				pendingAsync--;
				instance.PendingAsync--;
				if (!instance.IsAlive) return;
				Guard(instance, () =>
				{
					end(result);
					TryComplete(instance);
				});
			}));
		}

		private void Post(Action action)
		{
			lock (posted) posted.Enqueue(action);
			signal.Set();
		}

		internal void Track(TrackingRecord record)
		{
			record.InstanceId = InstanceId;
			record.RecordNumber = Interlocked.Increment(ref recordNumber);
			foreach (var participant in Extensions.OfType<TrackingParticipant>())
				if (participant.TrackingProfile == null || participant.TrackingProfile.Queries.Any(q => q.Selects(record)))
					participant.Track(record, TimeSpan.FromSeconds(30));
		}
	}

	public class ActivityContext
	{
		internal readonly ActivityInstance Instance;
		internal readonly ActivityExecutor Executor;

		internal ActivityContext(ActivityInstance instance, ActivityExecutor executor)
		{
			Instance = instance;
			Executor = executor;
		}

		public Guid WorkflowInstanceId { get { return Executor.InstanceId; } }
		public string ActivityInstanceId { get { return Instance.Id; } }

		internal Location Find(object key)
		{
			Location location;
			for (var i = Instance; i != null; i = i.Parent)
				if (i.Locations.TryGetValue(key, out location)) return location;
			throw new InvalidOperationException(string.Format("The {0} '{1}' cannot be used: it is not declared on an activity in scope of '{2}'",
				key is Variable ? "variable" : "argument", key is LocationReference ? ((LocationReference)key).Name : key.GetType().Name, Instance.Activity == null ? "the host" : Instance.Activity.Name));
		}

		public T GetExtension<T>() where T : class { return Executor.Extensions.OfType<T>().FirstOrDefault(); }

		public T GetValue<T>(InArgument<T> argument) { return Checked(argument).Get(this); }
		public T GetValue<T>(OutArgument<T> argument) { return Checked(argument).Get(this); }
		public T GetValue<T>(InOutArgument<T> argument) { return Checked(argument).Get(this); }
		public T GetValue<T>(LocationReference locationReference) { return (T)Checked(locationReference).GetLocation(this).Value; }
		public object GetValue(Argument argument) { return Checked(argument).Get(this); }
		public object GetValue(RuntimeArgument runtimeArgument) { return Checked(runtimeArgument).Get(this); }
		public void SetValue<T>(InArgument<T> argument, T value) { Checked(argument).Set(this, value); }
		public void SetValue<T>(OutArgument<T> argument, T value) { Checked(argument).Set(this, value); }
		public void SetValue<T>(InOutArgument<T> argument, T value) { Checked(argument).Set(this, value); }
		public void SetValue<T>(LocationReference locationReference, T value) { Checked(locationReference).GetLocation(this).Value = value; }
		public void SetValue(Argument argument, object value) { Checked(argument).Set(this, value); }

		internal static T Checked<T>(T value) where T : class
		{
			if (value == null) throw new ArgumentNullException(typeof(T).Name.TrimEnd('1', '`').ToLowerInvariant());
			return value;
		}
	}

	public class CodeActivityContext : ActivityContext
	{
		internal CodeActivityContext(ActivityInstance instance, ActivityExecutor executor) : base(instance, executor) { }

		public void Track(CustomTrackingRecord record) { NativeActivityContext.Track(this, record); }
	}

	public sealed class AsyncCodeActivityContext : CodeActivityContext
	{
		internal AsyncCodeActivityContext(ActivityInstance instance, ActivityExecutor executor) : base(instance, executor) { }

		public object UserState { get; set; }

		/// <summary>
		/// This is always false because the stub has no cancellation. In System.Activities it turns
		/// true once the host or a parent asks to cancel the activity.
		/// </summary>
		public bool IsCancellationRequested { get { return false; } }
	}

	public class NativeActivityContext : ActivityContext
	{
		internal NativeActivityContext(ActivityInstance instance, ActivityExecutor executor) : base(instance, executor) { }

		public ExecutionProperties Properties { get { return new ExecutionProperties(Instance); } }

		/// <summary>
		/// This is always false here for the same reason. The real context reports a pending
		/// cancellation request.
		/// </summary>
		public bool IsCancellationRequested { get { return false; } }

		public T GetValue<T>(Variable<T> variable) { return Checked(variable).Get(this); }
		public object GetValue(Variable variable) { return Checked(variable).Get(this); }
		public void SetValue<T>(Variable<T> variable, T value) { Checked(variable).Set(this, value); }
		public void SetValue(Variable variable, object value) { Checked(variable).Set(this, value); }

		public ActivityInstance ScheduleActivity(Activity activity) { return ScheduleActivity(activity, null, null); }
		public ActivityInstance ScheduleActivity(Activity activity, CompletionCallback onCompleted) { return ScheduleActivity(activity, onCompleted, null); }
		public ActivityInstance ScheduleActivity(Activity activity, FaultCallback onFaulted) { return ScheduleActivity(activity, null, onFaulted); }
		public ActivityInstance ScheduleActivity(Activity activity, CompletionCallback onCompleted, FaultCallback onFaulted)
		{
			return Executor.Schedule(Checked(activity), Instance, onCompleted, onFaulted);
		}

		public ActivityInstance ScheduleAction(ActivityAction activityAction, CompletionCallback onCompleted, FaultCallback onFaulted)
		{
			return Checked(activityAction).Handler == null ? null : ScheduleActivity(activityAction.Handler, onCompleted, onFaulted);
		}

		public void Track(CustomTrackingRecord record) { Track(this, record); }

		internal static void Track(ActivityContext context, CustomTrackingRecord record)
		{
			var activity = context.Instance.Activity;
			record.Activity = new ActivityInfo(activity.Name, activity.Id, context.Instance.Id, activity.GetType().FullName);
			context.Executor.Track(Checked(record));
		}
	}

	public sealed class NativeActivityFaultContext : NativeActivityContext
	{
		internal NativeActivityFaultContext(ActivityInstance instance, ActivityExecutor executor) : base(instance, executor) { }

		internal bool IsFaultHandled;

		public void HandleFault() { IsFaultHandled = true; }
	}

	/// <summary>Named values that an activity hands to the activities that it schedules.</summary>
	public sealed class ExecutionProperties : IEnumerable<KeyValuePair<string, object>>
	{
		private readonly ActivityInstance instance;

		internal ExecutionProperties(ActivityInstance instance) { this.instance = instance; }

		public bool IsEmpty { get { return !this.Any(); } }

		public void Add(string name, object property) { Add(name, property, false); }

		/// <summary>
		/// The onlyVisibleToPublicChildren flag is ignored, so implementation children see the
		/// property too. System.Activities hides such a property from them.
		/// </summary>
		public void Add(string name, object property, bool onlyVisibleToPublicChildren)
		{
			if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
			if (property == null) throw new ArgumentNullException("property");
			instance.Properties.Add(name, property);
		}

		public bool Remove(string name) { return instance.Properties.Remove(name); }

		public object Find(string name)
		{
			object value;
			for (var i = instance; i != null; i = i.Parent)
				if (i.Properties.TryGetValue(name, out value)) return value;
			return null;
		}

		public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
		{
			var names = new HashSet<string>();
			for (var i = instance; i != null; i = i.Parent)
				foreach (var pair in i.Properties)
					if (names.Add(pair.Key)) yield return pair;
		}

		Collections.IEnumerator Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
	}
}
