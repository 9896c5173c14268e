// Stand-in for the Azure Service Bus client library (Microsoft.ServiceBus.dll): the service can't be
// had here. Messages, filters and rule actions as the project calls them; the broker behind them is
// a small one on the local file system (Broker.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Linq;

namespace Microsoft.ServiceBus.Messaging
{
	/// <summary>The broker's view of a message: its system and custom properties.</summary>
	public sealed class BrokeredMessage
	{
		internal readonly BrokeredMessageProperty Property;

		/// <summary>
		/// The constructor is internal here, so messages come only from BrokeredMessageProperty;
		/// the library's BrokeredMessage has public constructors.
		/// </summary>
		internal BrokeredMessage(BrokeredMessageProperty property) { Property = property; }

		public IDictionary<string, object> Properties { get { return Property.Properties; } }
		public string Label { get { return Property.Label; } set { Property.Label = value; } }
		public string CorrelationId { get { return Property.CorrelationId; } set { Property.CorrelationId = value; } }
		public string MessageId { get { return Property.MessageId; } set { Property.MessageId = value; } }
	}

	/// <summary>The properties of a message sent or received over NetMessagingBinding.</summary>
	public class BrokeredMessageProperty
	{
		public const string Name = "BrokeredMessageProperty";

		/// <summary>The system properties, as SQL filters name them after "sys.".</summary>
		internal static readonly string[] SystemProperties = { "ContentType", "CorrelationId", "Label", "MessageId", "ReplyTo", "ReplyToSessionId", "SessionId", "To" };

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

		internal object GetSystem(string name)
		{
			var property = typeof(BrokeredMessageProperty).GetProperty(name);
			return property == null ? null : property.GetValue(this, null);
		}

		internal void SetSystem(string name, object value)
		{
			var property = typeof(BrokeredMessageProperty).GetProperty(name);
			if (property == null || !SystemProperties.Contains(name)) throw new InvalidOperationException(string.Format("sys.{0} cannot be set", name));
			property.SetValue(this, value == null ? null : Convert.ToString(value), null);
		}

		internal XElement ToXElement()
		{
			return new XElement(Name,
				SystemProperties.Select(p => new XElement(p, GetSystem(p))),
				new XElement("TimeToLive", TimeToLive), new XElement("ScheduledEnqueueTimeUtc", ScheduledEnqueueTimeUtc),
				new XElement("Properties", Properties.Select(p => new XElement("Property", new XAttribute("Name", p.Key),
					p.Value == null ? null : new XAttribute("Type", p.Value.GetType().FullName), p.Value))));
		}

		internal static BrokeredMessageProperty FromXElement(XElement element)
		{
			var property = new BrokeredMessageProperty();
			foreach (var name in SystemProperties) property.SetSystem(name, (string)element.Element(name));
			property.TimeToLive = (TimeSpan)element.Element("TimeToLive");
			property.ScheduledEnqueueTimeUtc = (DateTime)element.Element("ScheduledEnqueueTimeUtc");
			foreach (var p in element.Element("Properties").Elements())
				property.Properties[(string)p.Attribute("Name")] = p.Attribute("Type") == null ? null : Convert.ChangeType(p.Value, Type.GetType((string)p.Attribute("Type")));
			return property;
		}

		internal BrokeredMessageProperty Clone() { return FromXElement(ToXElement()); }
	}

	/// <summary>A subscription's filter.</summary>
	public abstract class Filter
	{
		internal Filter() { }

		public abstract bool Match(BrokeredMessage message);
		public abstract Filter Preprocess();
	}

	/// <summary>A subscription's action on the messages that it takes.</summary>
	public abstract class RuleAction
	{
		internal RuleAction() { }

		public abstract BrokeredMessage Execute(BrokeredMessage message);
		public abstract RuleAction Preprocess();
	}

	/// <summary>A filter written in the broker's SQL: comparisons, AND, OR, NOT, IS NULL, LIKE and IN over
	/// the message's properties and its system properties (sys.Label, ...).</summary>
	public class SqlFilter : Filter
	{
		private SqlExpression parsed;

		public SqlFilter(string sqlExpression)
		{
			if (string.IsNullOrWhiteSpace(sqlExpression)) throw new ArgumentNullException("sqlExpression");
			SqlExpression = sqlExpression;
		}

		public string SqlExpression { get; private set; }

		public override bool Match(BrokeredMessage message)
		{
			if (message == null) throw new ArgumentNullException("message");
			return Equals(Parsed.Evaluate(message.Property), true);
		}

		public override Filter Preprocess()
		{
			parsed = Parsed;
			return this;
		}

		private SqlExpression Parsed { get { return parsed ?? (parsed = new SqlParser(SqlExpression).ParseFilter()); } }
	}

	/// <summary>An action written in the broker's SQL: SET name = expression and REMOVE name, separated by ';'.</summary>
	public class SqlRuleAction : RuleAction
	{
		private List<SqlAssignment> parsed;

		public SqlRuleAction(string sqlExpression)
		{
			if (string.IsNullOrWhiteSpace(sqlExpression)) throw new ArgumentNullException("sqlExpression");
			SqlExpression = sqlExpression;
		}

		public string SqlExpression { get; private set; }

		public override BrokeredMessage Execute(BrokeredMessage message)
		{
			if (message == null) throw new ArgumentNullException("message");
			foreach (var assignment in Parsed) assignment.Apply(message.Property);
			return message;
		}

		public override RuleAction Preprocess()
		{
			parsed = Parsed;
			return this;
		}

		private List<SqlAssignment> Parsed { get { return parsed ?? (parsed = new SqlParser(SqlExpression).ParseAction()); } }
	}

	public sealed class RuleDescription
	{
		/// <summary>
		/// The library's RuleDescription also has a Name and a parameterless constructor; this stub
		/// has neither.
		/// </summary>
		public RuleDescription(Filter filter)
		{
			if (filter == null) throw new ArgumentNullException("filter");
			Filter = filter;
		}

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

	/// <summary>The WCF binding whose output channels store messages in the broker's queues and topics.</summary>
	public class NetMessagingBinding : Binding
	{
		public override string Scheme { get { return "sb"; } }

		public override BindingElementCollection CreateBindingElements()
		{
			// This stub uses text encoding; the library's NetMessagingBinding encodes messages in
			// binary.
			return new BindingElementCollection { new TextMessageEncodingBindingElement(), new NetMessagingTransportBindingElement() };
		}
	}

	/// <summary>The transport of NetMessagingBinding: sending stores the message in the entity that its address names.</summary>
	internal class NetMessagingTransportBindingElement : TransportBindingElement
	{
		public override string Scheme { get { return "sb"; } }

		public override BindingElement Clone() { return new NetMessagingTransportBindingElement(); }

		/// <summary>
		/// This stub builds output channels only; the library's transport also builds listeners, so
		/// services can receive over the binding.
		/// </summary>
		public override bool CanBuildChannelFactory<TChannel>(BindingContext context) { return typeof(TChannel) == typeof(IOutputChannel); }

		public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
		{
			if (!CanBuildChannelFactory<TChannel>(context)) throw new ArgumentException("NetMessagingBinding sends one-way messages only: " + typeof(TChannel).Name);
			return (IChannelFactory<TChannel>)(object)new OutputChannelFactory(context.Binding);
		}

		public override T GetProperty<T>(BindingContext context)
		{
			if (typeof(T) == typeof(MessageVersion)) return (T)(object)MessageVersion.Default;
			return context.GetInnerProperty<T>();
		}

		private sealed class OutputChannelFactory : ChannelFactoryBase<IOutputChannel>
		{
			internal OutputChannelFactory(IDefaultCommunicationTimeouts timeouts) : base(timeouts) { }

			protected override IOutputChannel OnCreateChannel(EndpointAddress address, Uri via) { return new OutputChannel(this, address); }
			protected override void OnOpen(TimeSpan timeout) { }
			protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return Broker.Completed(callback, state, () => (object)null); }
			protected override void OnEndOpen(IAsyncResult result) { Broker.End<object>(result); }
		}

		private sealed class OutputChannel : ChannelBase, IOutputChannel
		{
			private readonly EndpointAddress address;

			internal OutputChannel(ChannelManagerBase manager, EndpointAddress address) : base(manager) { this.address = address; }

			public EndpointAddress RemoteAddress { get { return address; } }
			public Uri Via { get { return address.Uri; } }

			public void Send(Message message) { Send(message, DefaultSendTimeout); }

			/// <summary>
			/// The timeout is ignored here; the library's send fails once the timeout passes.
			/// </summary>
			public void Send(Message message, TimeSpan timeout)
			{
				object property;
				message.Properties.TryGetValue(BrokeredMessageProperty.Name, out property);
				Broker.Send(address.Uri, message, property as BrokeredMessageProperty ?? new BrokeredMessageProperty());
			}

			public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) { return BeginSend(message, DefaultSendTimeout, callback, state); }
			public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) { return Broker.Completed(callback, state, () => { Send(message, timeout); return (object)null; }); }
			public void EndSend(IAsyncResult result) { Broker.End<object>(result); }

			protected override void OnAbort() { }
			protected override void OnClose(TimeSpan timeout) { }
			protected override void OnOpen(TimeSpan timeout) { }
			protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return Broker.Completed(callback, state, () => (object)null); }
			protected override void OnEndClose(IAsyncResult result) { Broker.End<object>(result); }
			protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return Broker.Completed(callback, state, () => (object)null); }
			protected override void OnEndOpen(IAsyncResult result) { Broker.End<object>(result); }
		}
	}
}
