/*
 * Exercises the Service Bus messaging activities against a broker that keeps its entities as files
 * under the folder named by the SERVICEBUS_BROKER_FOLDER environment variable. Each test gets a
 * fresh temporary folder: the constructor points the variable at it, and Dispose clears the
 * variable and deletes the folder. Tests create subscriptions with the Subscribe activity and send
 * through Sender, SendScope or a WCF channel. They then read the stored messages back as XML with
 * Stored to check labels, properties and headers. PropertyCapture plugs into a client endpoint to
 * record the broker properties that each outgoing request carries.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activities;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml.Linq;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using Microsoft.VisualBasic.Activities;
using System.Activities.Statements;
using WelvaLix.Activities.Azure.Messaging;
using Xunit;
using ActionMessageFilter = WelvaLix.Activities.Azure.Messaging.ActionMessageFilter;

namespace WelvaLix.Tests
{
	/// <summary>Keeps the broker properties of each request that a client sends.</summary>
	public class PropertyCapture : IEndpointBehavior, IClientMessageInspector
	{
		/// <summary>
		/// One entry per request, in send order. An entry is null when the request's value under
		/// the broker property name is not a BrokeredMessageProperty, because the as cast yields
		/// null.
		/// </summary>
		public readonly List<BrokeredMessageProperty> Sent = new List<BrokeredMessageProperty>();

		public object BeforeSendRequest(ref Message request, IClientChannel channel)
		{
			// Runs for every outgoing request once ApplyClientBehavior has registered this
			// inspector. Returning null means AfterReceiveReply receives no correlation state.
			Sent.Add(request.Properties[BrokeredMessageProperty.Name] as BrokeredMessageProperty);
			return null;
		}

		/// <summary>
		/// These members exist only to satisfy the two interfaces and do nothing.
		/// ApplyClientBehavior is the only one that wires the instance in, so nothing is captured
		/// on the service side.
		/// </summary>
		public void AfterReceiveReply(ref Message reply, object correlationState) { }
		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { clientRuntime.MessageInspectors.Add(this); }
		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
		public void Validate(ServiceEndpoint endpoint) { }
	}

	/// <summary>
	/// xUnit makes a new instance for each test, so the constructor and Dispose bracket every
	/// single test.
	/// </summary>
	public class MessagingTests : IDisposable
	{
		/// <summary>
		/// Passed as ConfigurationName. It gives an account name and an AccountKey, and the
		/// NamespaceManager in SubscribeCreatesFindsAndRenewsSubscriptions is built from the same
		/// pair.
		/// </summary>
		private const string Secret = "AccountName=owner;AccountKey=c2VjcmV0";
		/// <summary>
		/// A unique folder per instance gives each test an empty broker.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "broker-" + Guid.NewGuid().ToString("N"));

		/// <summary>
		/// Stored looks under the same folder, so what the activities write and what the asserts
		/// read stay in step.
		/// </summary>
		public MessagingTests() { Environment.SetEnvironmentVariable("SERVICEBUS_BROKER_FOLDER", folder); }

		public void Dispose()
		{
			// The variable is cleared before the delete, and the delete is recursive, so topics,
			// queues, subscriptions and their messages all go together.
			Environment.SetEnvironmentVariable("SERVICEBUS_BROKER_FOLDER", null);
			if (Directory.Exists(folder)) Directory.Delete(folder, true);
		}

		/// <summary>The messages that the broker holds in a queue or subscription folder.</summary>
		private List<XElement> Stored(params string[] path)
		{
			// Builds folder/ns/<path parts>/messages. For example, Stored("orders",
			// "subscriptions", "big") reads folder/ns/orders/subscriptions/big/messages.
			var messages = Path.Combine(new[] { folder, "ns" }.Concat(path).Concat(new[] { "messages" }).ToArray());
			// Files are ordered by name. A missing folder means nothing was stored there, so the
			// method returns an empty list instead of throwing.
			return Directory.Exists(messages) ? Directory.GetFiles(messages).OrderBy(f => f).Select(XElement.Load).ToList() : new List<XElement>();
		}

		private static Message Order(string action)
		{
			// A SOAP 1.1 message with the given action and body <order>1</order>. Every call
			// builds a new message, because a WCF Message can be read only once.
			return Message.CreateMessage(MessageVersion.Soap11, action, new XElement("order", "1").CreateReader());
		}

		private static void Subscribe(string name, string filter, string action = null, bool renew = false)
		{
			// Runs the Subscribe activity on topic orders in namespace ns. When no action is
			// given, the Action argument stays null, so no rule action is passed.
			WorkflowInvoker.Invoke(new Subscribe
			{
				ConfigurationName = Secret, Namespace = "ns", Topic = "orders", Name = name, Filter = filter, Renew = renew,
				Action = action == null ? null : new InArgument<string>(action),
			});
		}

		[Fact]
		public void AssignBmpBuildsTheBrokerPropertiesOfAMessage()
		{
			// make builds the same AssignBMP each time and varies only the To binding. The
			// unset-variable and unbound cases below therefore differ from the first run in that
			// one respect.
			Func<InOutArgument<Message>, AssignBMP<Message>> make = to => new AssignBMP<Message>
			{
				Label = "new", CorrelationId = "c-1", TimeToLive = TimeSpan.FromMinutes(5), To = to,
			};
			var assign = make(new InOutArgument<Message>());
			// Parameters become custom broker properties, so qty should come back as the integer
			// 3.
			assign.Parameters.Add("qty", new InArgument<int>(3));
			var message = Order("urn:orders/new");
			// Binding To to an existing message makes the activity put a BrokeredMessageProperty
			// into that message's Properties, where it is read back below.
			WorkflowInvoker.Invoke(assign, new Dictionary<string, object> { { "To", message } });
			var bmp = (BrokeredMessageProperty)message.Properties[BrokeredMessageProperty.Name];
			Assert.Equal("new", bmp.Label);
			Assert.Equal("c-1", bmp.CorrelationId);
			Assert.Equal(TimeSpan.FromMinutes(5), bmp.TimeToLive);
			Assert.Equal(3, bmp.Properties["qty"]);
			// Fields that were never set come back as empty strings, here SessionId and below
			// CorrelationId.
			Assert.Equal("", bmp.SessionId);

			// With T set to BrokeredMessageProperty, the activity assigns a property object to To
			// instead of attaching one to a message.
			var toProperty = new AssignBMP<BrokeredMessageProperty>
			{
				Label = "p", TimeToLive = TimeSpan.FromSeconds(1), To = new InOutArgument<BrokeredMessageProperty>(),
			};
			var given = new BrokeredMessageProperty();
			var assigned = (BrokeredMessageProperty)WorkflowInvoker.Invoke(toProperty, new Dictionary<string, object> { { "To", given } })["To"];
			// The output is a different object from the input, so the activity replaces the
			// argument's value rather than filling in the property it was given.
			Assert.NotSame(given, assigned);
			Assert.Equal("p", assigned.Label);
			Assert.Equal("", assigned.CorrelationId);
			// m is declared but never assigned, so the reference resolves to null at run time and
			// the activity is expected to reject it with an ArgumentException.
			var unset = new Sequence { Variables = { new Variable<Message>("m") }, Activities = { make(new InOutArgument<Message>(new VisualBasicReference<Message>("m"))) } };
			Assert.Equal("The variable 'm' nust be initiated", Assert.Throws<ArgumentException>(() => WorkflowInvoker.Invoke(unset)).Message);
			// With To left null, the workflow fails validation before it runs, and the error
			// message names the To argument.
			var unbound = make(null);
			unbound.Parameters.Add("qty", new InArgument<int>(3));
			Assert.Contains("'To'", Assert.Throws<InvalidWorkflowException>(() => WorkflowInvoker.Invoke(new Sequence { Activities = { unbound } })).Message);
		}

		[Fact]
		public void SenderStoresInQueuesAndHandsTopicsToMatchingSubscriptions()
		{
			// big takes messages with qty above 10 and label order, and its rule action sets
			// checked to true on the copy it stores. small takes messages with qty up to 10.
			Subscribe("big", "qty > 10 AND sys.Label = 'order'", "SET checked = TRUE");
			Subscribe("small", "qty <= 10");
			var message = Order("urn:orders/new");
			var bmp = new BrokeredMessageProperty { Label = "order" };
			bmp.Properties["qty"] = 12;
			message.Properties[BrokeredMessageProperty.Name] = bmp;
			// The entity orders is a topic here, so the message is copied into every subscription
			// whose filter matches. A qty of 12 passes only big's filter.
			WorkflowInvoker.Invoke(new Sender { ConfigurationName = Secret, Namespace = "ns", EntityName = "orders", Message = new InArgument<Message>(c => message) });
			var delivered = Stored("orders", "subscriptions", "big").Single();
			Assert.Equal("order", delivered.Element(BrokeredMessageProperty.Name).Element("Label").Value);
			// The property set by the rule action is stored as a Property element. ToLower accepts
			// either casing of the stored boolean.
			Assert.Equal("true", delivered.Descendants("Property").Single(p => (string)p.Attribute("Name") == "checked").Value.ToLower());
			Assert.NotEmpty(delivered.Descendants("order"));
			Assert.Empty(Stored("orders", "subscriptions", "small"));

			// inbox has no subscriptions, so the message lands directly in inbox's own messages
			// folder.
			WorkflowInvoker.Invoke(new Sender { ConfigurationName = Secret, Namespace = "ns", EntityName = "inbox", Message = new InArgument<Message>(c => Order("urn:q")) });
			Assert.Single(Stored("inbox"));
			// A connection setting without an AccountKey fails before anything is sent.
			Assert.Contains("Missing AccountKey", Assert.ThrowsAny<Exception>(() => WorkflowInvoker.Invoke(new Sender { ConfigurationName = "AccountName=x", Namespace = "ns", EntityName = "inbox", Message = new InArgument<Message>(c => Order("urn:q")) })).Message);

			// A broker that can't store the message fails the Sender.
			var unreachable = Path.Combine(folder, "file");
			// A plain file sits where the broker folder should be, so no directory can be made
			// beneath it and the send surfaces an IOException.
			File.WriteAllText(unreachable, "");
			Environment.SetEnvironmentVariable("SERVICEBUS_BROKER_FOLDER", unreachable);
			Assert.ThrowsAny<IOException>(() => WorkflowInvoker.Invoke(new Sender { ConfigurationName = Secret, Namespace = "ns", EntityName = "inbox", Message = new InArgument<Message>(c => Order("urn:q")) }));
		}

		[Fact]
		public void SubscribeCreatesFindsAndRenewsSubscriptions()
		{
			// Built from the same namespace and account as Secret, so it sees the subscriptions
			// that the activity creates in the file-backed broker.
			var manager = new NamespaceManager(ServiceBusEnvironment.CreateServiceUri("sb", "ns", ""), TokenProvider.CreateSharedSecretTokenProvider("owner", "c2VjcmV0"));
			Subscribe("audit", "sys.Label = 'a'");
			Assert.True(manager.SubscriptionExists("orders", "audit"));
			// Without Renew, subscribing again under an existing name keeps the first filter, as
			// the next check shows.
			Subscribe("audit", "sys.Label = 'b'");
			// Reads the stored filter straight from the subscription's XML file, so the effect of
			// each step can be checked.
			Func<string> filter = () => XElement.Load(Path.Combine(folder, "ns", "orders", "subscriptions", "audit", "subscription.xml")).Element("Filter").Value;
			Assert.Equal("sys.Label = 'a'", filter());
			// With Renew, the subscription takes the new filter. A rule action may be given, as
			// here, or left out, as in the next call.
			Subscribe("audit", "sys.Label = 'b'", "SET seen = 1", renew: true);
			Assert.Equal("sys.Label = 'b'", filter());
			Subscribe("audit", "sys.Label = 'c'", renew: true);
			Assert.Equal("sys.Label = 'c'", filter());
			// A filter that cannot be parsed makes Subscribe throw.
			Assert.ThrowsAny<Exception>(() => Subscribe("broken", "qty >"));
			manager.DeleteSubscription("orders", "audit");
			Assert.False(manager.SubscriptionExists("orders", "audit"));
		}

		[Fact]
		public void SendScopeDeliversWithPropertiesAndHeaders()
		{
			// The filter 1 = 1 matches every message, so whatever the scope sends to topic orders
			// lands in all.
			Subscribe("all", "1 = 1");
			var bmp = new BrokeredMessageProperty { Label = "scoped" };
			// SendScope hands its Properties and Headers to the inner Send. Here the properties
			// are a BrokeredMessageProperty and the headers are a single XElement.
			var scope = new SendScope
			{
				Properties = new InArgument<object>(c => bmp),
				Headers = new InArgument<object>(c => XElement.Parse("<h xmlns='urn:h'>v</h>")),
				Body = new Send
				{
					Endpoint = new Endpoint { Binding = new NetMessagingBinding(), AddressUri = ServiceBusEnvironment.CreateServiceUri("sb", "ns", "orders") },
					Content = SendContent.Create(new InArgument<Message>(c => Order("urn:orders/scoped"))),
				},
			};
			WorkflowInvoker.Invoke(scope);
			var delivered = Stored("orders", "subscriptions", "all").Single();
			Assert.Equal("scoped", delivered.Element(BrokeredMessageProperty.Name).Element("Label").Value);
			// The header element keeps its namespace when it is delivered.
			Assert.Equal("v", delivered.Descendants(XName.Get("h", "urn:h")).Single().Value);

			using (var service = new RecordingService())
			{
				// SendScope also works on a plain HTTP endpoint with no Properties given, and the
				// header still reaches the service.
				WorkflowInvoker.Invoke(new SendScope { Headers = new InArgument<object>(c => XElement.Parse("<h xmlns='urn:h'>w</h>")), Body = service.CreateSend("viaHttp") });
				Assert.Equal("w", service.Received.Single().Descendants(XName.Get("h", "urn:h")).Single().Value);
			}
			// A SendScope without a Body fails validation.
			Assert.Contains("Missing a Send Activity", Assert.Throws<InvalidWorkflowException>(() => WorkflowInvoker.Invoke(new SendScope())).Message);
		}

		[Fact]
		public void ActionMessageFilterAdmitsOnlyMatchingActions()
		{
			// The pattern ends in a wildcard, so any action that starts with urn:orders/ should
			// pass.
			using (var service = new RecordingService(new ActionMessageFilter("urn:orders/*")))
			{
				var factory = new ChannelFactory<IRecorder>(new BasicHttpBinding(), new EndpointAddress(service.Address));
				// The action differs only in case and still matches, so the comparison ignores
				// case.
				factory.CreateChannel().ProcessMessage(Order("urn:ORDERS/new"));
				// A non-matching action is turned away by the service, and the client sees that as
				// an exception.
				Assert.ThrowsAny<Exception>(() => factory.CreateChannel().ProcessMessage(Order("urn:invoices/new")));
				factory.Abort();
				// Only the matching request reached the recorder.
				Assert.Single(service.Received);
			}
			// With no pattern, the filter matches any action.
			Assert.True(new ActionMessageFilter().Match(Order("anything")));
			// The filter is meant for the service side, so applying it to a client throws.
			Assert.Throws<InvalidOperationException>(() => new ActionMessageFilter("x").ApplyClientBehavior(null, null));
		}

		[Fact]
		public void BrokeredMessageFilterMatchesBrokerProperties()
		{
			// The expression combines sys.Label, comparisons, IS NOT NULL, LIKE and NOT IN, all
			// evaluated against the message's BrokeredMessageProperty.
			var filter = new BrokeredMessageFilter("sys.Label = 'order' AND (qty >= 3 OR rush IS NOT NULL) AND region LIKE 'E%' AND NOT qty IN (4, 5)");
			var message = Order("urn:a");
			// A message without a broker property matches nothing.
			Assert.False(filter.Match(message));
			var bmp = new BrokeredMessageProperty { Label = "order" };
			bmp.Properties["qty"] = 3;
			bmp.Properties["region"] = "EU";
			message.Properties[BrokeredMessageProperty.Name] = bmp;
			// The label is order, qty 3 passes >= 3, EU fits LIKE 'E%', and 3 is not in (4, 5), so
			// the whole filter holds.
			Assert.True(filter.Match(message));
			bmp.Properties["qty"] = 4;
			// qty 4 is in the excluded list, so the NOT IN part fails.
			Assert.False(filter.Match(message));
			bmp.Properties.Remove("qty");
			// Once qty is removed, qty >= 3 fails, and since rush is also unset the OR branch
			// fails as a whole.
			Assert.False(filter.Match(message));
			// Only Match(Message) is implemented.
			Assert.Throws<NotImplementedException>(() => filter.Match((MessageBuffer)null));
			// A malformed expression throws InvalidOperationException.
			Assert.Throws<InvalidOperationException>(() => new BrokeredMessageFilter("qty = = 1").Match(message));
		}

		[Fact]
		public void MessagePropertyActionFromConfigurationSetsOutgoingProperties()
		{
			using (var service = new RecordingService())
			{
				// The client endpoint named tagged comes from configuration, and its address is
				// replaced with the local recorder's. The asserts expect its behaviors to set
				// Label to tagged and n to 2 on the outgoing broker properties.
				var factory = new ChannelFactory<IRecorder>("tagged");
				factory.Endpoint.Address = new EndpointAddress(service.Address);
				var capture = new PropertyCapture();
				// The capture is expected to see the properties as the configured behaviors leave
				// them.
				factory.Endpoint.Behaviors.Add(capture);
				var message = Order("urn:tag");
				// An existing broker property is updated in place: the same object is sent, its
				// Label is set and its CorrelationId is kept.
				var existing = new BrokeredMessageProperty { CorrelationId = "kept" };
				message.Properties[BrokeredMessageProperty.Name] = existing;
				factory.CreateChannel().ProcessMessage(message);
				// The second request carries no broker property, so one has to be created for it.
				factory.CreateChannel().ProcessMessage(Order("urn:tag"));
				factory.Close();
				Assert.Same(existing, capture.Sent[0]);
				Assert.Equal("tagged", existing.Label);
				Assert.Equal("kept", existing.CorrelationId);
				Assert.Equal("tagged", capture.Sent[1].Label);
				Assert.Equal(2L, capture.Sent[1].Properties["n"]);
			}
		}

		[Fact]
		public void XMessageHeaderKeepsTheWholeElement()
		{
			var message = Message.CreateMessage(MessageVersion.Soap11, "urn:h");
			// mustUnderstand here is a plain attribute with the value 0, so the header is not
			// marked must-understand. The prefixed p:id attribute and the two children check that
			// the whole element is written out.
			var element = XElement.Parse("<ctx xmlns='urn:c' xmlns:p='urn:p' p:id='7' mustUnderstand='0'><user>ann</user><role>admin</role></ctx>");
			var index = XMessageHeader.AddHeader(message.Headers, element);
			// AddHeader returns the index of the new header, which is the last position.
			Assert.Equal(message.Headers.Count - 1, index);
			Assert.False(message.Headers[index].MustUnderstand);
			// The value true marks the header must-understand.
			Assert.True(XMessageHeader.CreateHeader(XElement.Parse("<ctx mustUnderstand='true'/>")).MustUnderstand);
			// The envelope is parsed only if the child elements were written. Otherwise header
			// stays null and the next assert fails.
			var header = message.ToString().Contains("<user>ann</user>") ? XElement.Parse(message.ToString()).Descendants(XName.Get("ctx", "urn:c")).Single() : null;
			Assert.NotNull(header);
			Assert.Equal("7", header.Attribute(XName.Get("id", "urn:p")).Value);
			// The children keep their order.
			Assert.Equal(new[] { "user", "role" }, header.Elements().Select(e => e.Name.LocalName));
			// An element that holds only text is written with that text as its content.
			Assert.Equal("text", XElement.Parse(WriteHeader(XMessageHeader.CreateHeader(new XElement("leaf", "text")))).Value);
		}

		/// <summary>
		/// Adds the header to a fresh message and returns the leaf element as it was serialized, so
		/// a test can see how the header writes itself.
		/// </summary>
		private static string WriteHeader(MessageHeader header)
		{
			var message = Message.CreateMessage(MessageVersion.Soap11, "urn:h");
			message.Headers.Add(header);
			return XElement.Parse(message.ToString()).Descendants("leaf").Single().ToString();
		}

		[Fact]
		public void ShareSecretStringReadsLiteralsAndSettings()
		{
			// A literal setting splits into account name and key, with the space after the
			// semicolon trimmed, and ToString gives back the text unchanged.
			var literal = new ShareSecretString("AccountName=a; AccountKey=k");
			Assert.Equal("a", literal.IssuerName);
			Assert.Equal("k", literal.IssuerSecret);
			Assert.Equal("AccountName=a; AccountKey=k", literal.ToString());
			// ShareSecretName is looked up as a setting, and the account name read from it is
			// compared.
			Assert.Equal("owner", new ShareSecretString(ShareSecretString.ShareSecretName).IssuerName);
			// A value without an equals sign is treated as an appSettings key, and a key that is
			// absent throws with the key named in the message.
			Assert.Equal("Missing appSettings key=RoleOnly in the configuration file", Assert.Throws<Exception>(() => new ShareSecretString("RoleOnly")).Message);
			// NoKey is found in appSettings but has no AccountKey, so the check for the key fails
			// instead.
			Assert.Contains("Missing AccountKey", Assert.Throws<ArgumentException>(() => new ShareSecretString("NoKey")).Message);
		}
	}
}
