// Stand-in for System.Activities: tracking records, profiles and participants.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;

namespace System.Activities.Tracking
{
	public abstract class TrackingRecord
	{
		protected TrackingRecord(Guid instanceId)
		{
			InstanceId = instanceId;
			EventTime = DateTime.UtcNow;
			Annotations = new Dictionary<string, string>();
		}

		public Guid InstanceId { get; internal set; }
		public long RecordNumber { get; internal set; }
		public DateTime EventTime { get; private set; }
		public TraceLevel Level { get; protected internal set; }
		public IDictionary<string, string> Annotations { get; internal set; }
	}

	public sealed class ActivityInfo
	{
		public ActivityInfo(string name, string id, string instanceId, string typeName)
		{
			Name = name;
			Id = id;
			InstanceId = instanceId;
			TypeName = typeName;
		}

		public string Name { get; private set; }
		public string Id { get; private set; }
		public string InstanceId { get; private set; }
		public string TypeName { get; private set; }

		public override string ToString() { return string.Format("Name={0}, ActivityId = {1}, ActivityInstanceId = {2}, TypeName={3}", Name, Id, InstanceId, TypeName); }
	}

	public class CustomTrackingRecord : TrackingRecord
	{
		public CustomTrackingRecord(string name) : this(name, TraceLevel.Info) { }
		public CustomTrackingRecord(string name, TraceLevel level) : this(Guid.Empty, name, level) { }
		public CustomTrackingRecord(Guid instanceId, string name, TraceLevel level) : base(instanceId)
		{
			Name = name;
			Level = level;
			Data = new Dictionary<string, object>();
		}

		public string Name { get; private set; }
		public ActivityInfo Activity { get; internal set; }
		public IDictionary<string, object> Data { get; private set; }

		public override string ToString() { return string.Format("CustomTrackingRecord {{ Name = {0}, Activity {{ {1} }}, Level = {2} }}", Name, Activity, Level); }
	}

	public abstract class TrackingQuery
	{
		protected TrackingQuery() { QueryAnnotations = new Dictionary<string, string>(); }

		public IDictionary<string, string> QueryAnnotations { get; private set; }

		/// <summary>
		/// Only CustomTrackingQuery overrides this, so in this stub a profile can select custom
		/// records alone. The framework's tracking also matches workflow instance, activity state,
		/// bookmark resumption, cancel request and fault propagation records to the other query
		/// types.
		/// </summary>
		internal virtual bool Selects(TrackingRecord record) { return false; }
	}

	/// <summary>Selects the records of a workflow instance's states. The runtime stand-in emits none.</summary>
	public sealed class WorkflowInstanceQuery : TrackingQuery
	{
		public WorkflowInstanceQuery() { States = new Collection<string>(); }

		public Collection<string> States { get; private set; }
	}

	/// <summary>Selects the records of activities' states. The runtime stand-in emits none.</summary>
	public sealed class ActivityStateQuery : TrackingQuery
	{
		public ActivityStateQuery()
		{
			States = new Collection<string>();
			Arguments = new Collection<string>();
			Variables = new Collection<string>();
		}

		public string ActivityName { get; set; }
		public Collection<string> States { get; private set; }
		public Collection<string> Arguments { get; private set; }
		public Collection<string> Variables { get; private set; }
	}

	/// <summary>Selects the records of cancellation requests. The runtime stand-in emits none.</summary>
	public sealed class CancelRequestedQuery : TrackingQuery
	{
		public string ActivityName { get; set; }
		public string ChildActivityName { get; set; }
	}

	/// <summary>Selects the records of faults handed to fault handlers. The runtime stand-in emits none.</summary>
	public sealed class FaultPropagationQuery : TrackingQuery
	{
		public string FaultHandlerActivityName { get; set; }
		public string FaultSourceActivityName { get; set; }
	}

	/// <summary>Selects the records of resumed bookmarks. The runtime stand-in emits none.</summary>
	public sealed class BookmarkResumptionQuery : TrackingQuery
	{
		public string Name { get; set; }
	}

	public sealed class CustomTrackingQuery : TrackingQuery
	{
		public string Name { get; set; }
		public string ActivityName { get; set; }

		internal override bool Selects(TrackingRecord record)
		{
			var custom = record as CustomTrackingRecord;
			return custom != null && Fits(Name, custom.Name) && Fits(ActivityName, custom.Activity == null ? null : custom.Activity.Name);
		}

		private static bool Fits(string pattern, string value) { return pattern == null || pattern == "*" || pattern == value; }
	}

	public class TrackingProfile
	{
		public TrackingProfile() { Queries = new Collection<TrackingQuery>(); }

		public string Name { get; set; }
		public string ActivityDefinitionId { get; set; }
		public Collection<TrackingQuery> Queries { get; private set; }
	}

	public abstract class TrackingParticipant
	{
		protected TrackingParticipant() { }

		public virtual TrackingProfile TrackingProfile { get; set; }

		protected internal abstract void Track(TrackingRecord record, TimeSpan timeout);
	}
}
