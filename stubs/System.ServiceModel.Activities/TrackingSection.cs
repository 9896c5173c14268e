// Stand-in for the framework's System.ServiceModel.Activities.dll: the system.serviceModel/tracking
// configuration section, read into tracking profiles. Its workflow elements take workflowInstanceQueries
// (states) and customTrackingQueries (name, activityName), as the framework's schema writes them.
using System.Activities.Tracking;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace System.ServiceModel.Activities.Tracking.Configuration
{
	public sealed class TrackingSection : ConfigurationSection
	{
		public TrackingSection() { TrackingProfiles = new Collection<TrackingProfile>(); }

		public Collection<TrackingProfile> TrackingProfiles { get; private set; }

		protected override void DeserializeSection(XmlReader reader)
		{
			var section = XElement.Load(reader);
			foreach (var element in section.Elements("profiles").Elements("trackingProfile"))
				foreach (var workflow in element.Elements("workflow"))
				{
					var profile = new TrackingProfile { Name = (string)element.Attribute("name"), ActivityDefinitionId = (string)workflow.Attribute("activityDefinitionId") };
					// Only workflowInstanceQueries and customTrackingQueries are read; other query
					// kinds the framework's section accepts, such as activityStateQueries, are
					// skipped in this stub.
					foreach (var query in workflow.Elements("workflowInstanceQueries").Elements("workflowInstanceQuery"))
					{
						var instanceQuery = new WorkflowInstanceQuery();
						foreach (var state in query.Elements("states").Elements("state")) instanceQuery.States.Add((string)state.Attribute("name"));
						profile.Queries.Add(instanceQuery);
					}
					foreach (var query in workflow.Elements("customTrackingQueries").Elements("customTrackingQuery"))
						profile.Queries.Add(new CustomTrackingQuery { Name = (string)query.Attribute("name"), ActivityName = (string)query.Attribute("activityName") });
					TrackingProfiles.Add(profile);
				}
		}
	}
}
