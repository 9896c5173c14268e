// Stand-in for the Azure Service Bus client library (Microsoft.ServiceBus.dll): the service can't be
// had here. This file declares the types and members that the project calls; the broker behind them
// is a small one on the local file system.
using System;
using System.Collections.Generic;
using System.ServiceModel.Channels;

namespace Microsoft.ServiceBus.Messaging
{
	/// <summary>The broker's view of a message: its system and custom properties.</summary>
	public sealed class BrokeredMessage
	{
		internal readonly BrokeredMessageProperty Property;

		internal BrokeredMessage(BrokeredMessageProperty property) { Property = property; }

		public IDictionary<string, object> Properties { get { return Property.Properties; } }
	}

	/// <summary>The properties of a message sent or received over NetMessagingBinding.</summary>
	public class BrokeredMessageProperty
	{
		public const string Name = "BrokeredMessageProperty";

		public BrokeredMessageProperty()
		{
			Properties = new Dictionary<string, object>();
			Message = new BrokeredMessage(this);
			MessageId = Guid.NewGuid().ToString("N");
			TimeToLive = TimeSpan.MaxValue;
		}

		public string ContentType { get; set; }
		public string CorrelationId { get; set; }
		public string Label { get; set; }
		public string MessageId { get; set; }
		public string ReplyTo { get; set; }
		public string ReplyToSessionId { get; set; }
		public DateTime ScheduledEnqueueTimeUtc { get; set; }
		public string SessionId { get; set; }
		public TimeSpan TimeToLive { get; set; }
		public string To { get; set; }
		public IDictionary<string, object> Properties { get; private set; }
		public BrokeredMessage Message { get; private set; }
	}

	/// <summary>A subscription's filter.</summary>
	public abstract class Filter
	{
		public abstract bool Match(BrokeredMessage message);
		public abstract Filter Preprocess();
	}

	/// <summary>A subscription's action on the messages that it takes.</summary>
	public abstract class RuleAction
	{
		public abstract BrokeredMessage Execute(BrokeredMessage message);
		public abstract RuleAction Preprocess();
	}

	public class SqlFilter : Filter
	{
		public SqlFilter(string sqlExpression) { SqlExpression = sqlExpression; }

		public string SqlExpression { get; private set; }

		public override bool Match(BrokeredMessage message) { throw new NotImplementedException(); }

		public override Filter Preprocess() { throw new NotImplementedException(); }
	}

	public class SqlRuleAction : RuleAction
	{
		public SqlRuleAction(string sqlExpression) { SqlExpression = sqlExpression; }

		public string SqlExpression { get; private set; }

		public override BrokeredMessage Execute(BrokeredMessage message) { throw new NotImplementedException(); }

		public override RuleAction Preprocess() { throw new NotImplementedException(); }
	}

	public sealed class RuleDescription
	{
		public RuleDescription(Filter filter) { Filter = filter; }

		public Filter Filter { get; set; }
		public RuleAction Action { get; set; }
	}

	public class SubscriptionDescription
	{
		public SubscriptionDescription(string topicPath, string subscriptionName)
		{
			TopicPath = topicPath;
			Name = subscriptionName;
		}

		public string TopicPath { get; private set; }
		public string Name { get; private set; }
		public bool EnableBatchedOperations { get; set; }
		public bool EnableDeadLetteringOnFilterEvaluationExceptions { get; set; }
		public bool EnableDeadLetteringOnMessageExpiration { get; set; }
		public bool RequiresSession { get; set; }
	}

	/// <summary>The WCF binding whose channels talk to queues and topics.</summary>
	public class NetMessagingBinding : Binding
	{
		public override string Scheme { get { return "sb"; } }

		public override BindingElementCollection CreateBindingElements() { throw new NotImplementedException(); }
	}
}
