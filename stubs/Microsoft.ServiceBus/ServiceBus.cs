// Stand-in for the Azure Service Bus client library (Microsoft.ServiceBus.dll): namespace management,
// addresses and credentials, as the project calls them, over the file-system broker (Broker.cs).
using System;
using System.IO;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml.Linq;
using Microsoft.ServiceBus.Messaging;

namespace Microsoft.ServiceBus
{
	/// <summary>Credentials for the namespace. The local broker asks for none, so they are only carried.</summary>
	public abstract class TokenProvider
	{
		internal TokenProvider() { }

		public static TokenProvider CreateSharedSecretTokenProvider(string issuerName, string issuerSecret)
		{
			if (string.IsNullOrEmpty(issuerName)) throw new ArgumentNullException("issuerName");
			if (string.IsNullOrEmpty(issuerSecret)) throw new ArgumentNullException("issuerSecret");
			// Only the issuer name is kept here, and no token is ever requested; the library's
			// provider uses the name and secret to get tokens for its calls.
			return new SharedSecretTokenProvider { IssuerName = issuerName };
		}

		private sealed class SharedSecretTokenProvider : TokenProvider
		{
			internal string IssuerName;
		}
	}

	public static class ServiceBusEnvironment
	{
		public static Uri CreateServiceUri(string scheme, string serviceNamespace, string servicePath)
		{
			if (string.IsNullOrEmpty(serviceNamespace)) throw new ArgumentNullException("serviceNamespace");
			return new UriBuilder(scheme, serviceNamespace + ".servicebus.windows.net", -1, servicePath ?? string.Empty).Uri;
		}
	}

	public sealed class TransportClientEndpointBehavior : IEndpointBehavior
	{
		public TokenProvider TokenProvider { get; set; }

		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { bindingParameters.Add(this); }
		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
		public void Validate(ServiceEndpoint endpoint) { }
	}

	/// <summary>Creates, finds and deletes the subscriptions of the namespace's topics.</summary>
	public sealed class NamespaceManager
	{
		private readonly string folder;

		public NamespaceManager(Uri address, TokenProvider tokenProvider)
		{
			if (address == null) throw new ArgumentNullException("address");
			if (tokenProvider == null) throw new ArgumentNullException("tokenProvider");
			folder = Broker.NamespaceFolder(address);
		}

		private string Folder(string topicPath, string name) { return Broker.SubscriptionFolder(folder, topicPath, name); }

		/// <summary>
		/// Here a subscription exists when its folder does; the library asks the service.
		/// </summary>
		public bool SubscriptionExists(string topicPath, string name) { return Directory.Exists(Folder(topicPath, name)); }

		public void DeleteSubscription(string topicPath, string name)
		{
			// This stub throws InvalidOperationException, where the library throws
			// MessagingEntityNotFoundException.
			if (!SubscriptionExists(topicPath, name)) throw new InvalidOperationException(string.Format("The subscription '{0}/{1}' does not exist", topicPath, name));
			Directory.Delete(Folder(topicPath, name), true);
		}

		public IAsyncResult BeginCreateSubscription(SubscriptionDescription description, RuleDescription ruleDescription, AsyncCallback callback, object state)
		{
			return Broker.Completed(callback, state, () => Create(description, ruleDescription));
		}

		public SubscriptionDescription EndCreateSubscription(IAsyncResult result) { return Broker.End<SubscriptionDescription>(result); }

		public IAsyncResult BeginGetSubscription(string topicPath, string name, AsyncCallback callback, object state)
		{
			return Broker.Completed(callback, state, () => Get(topicPath, name));
		}

		public SubscriptionDescription EndGetSubscription(IAsyncResult result) { return Broker.End<SubscriptionDescription>(result); }

		private SubscriptionDescription Create(SubscriptionDescription description, RuleDescription rule)
		{
			// This stub throws InvalidOperationException, where the library throws
			// MessagingEntityAlreadyExistsException.
			if (SubscriptionExists(description.TopicPath, description.Name))
				throw new InvalidOperationException(string.Format("The subscription '{0}/{1}' already exists", description.TopicPath, description.Name));
			var filter = rule.Filter as SqlFilter;
			var action = rule.Action as SqlRuleAction;
			// Only SqlFilter is accepted here; the library also takes other filters, such as
			// TrueFilter and CorrelationFilter.
			if (filter == null) throw new NotSupportedException("Only SQL filters are supported");
			filter.Preprocess();
			if (action != null) action.Preprocess();
			Directory.CreateDirectory(Folder(description.TopicPath, description.Name));
			new XElement("Subscription",
				new XElement("TopicPath", description.TopicPath), new XElement("Name", description.Name),
				new XElement("EnableBatchedOperations", description.EnableBatchedOperations),
				new XElement("EnableDeadLetteringOnFilterEvaluationExceptions", description.EnableDeadLetteringOnFilterEvaluationExceptions),
				new XElement("EnableDeadLetteringOnMessageExpiration", description.EnableDeadLetteringOnMessageExpiration),
				new XElement("RequiresSession", description.RequiresSession),
				new XElement("Filter", filter.SqlExpression), action == null ? null : new XElement("Action", action.SqlExpression))
				.Save(Path.Combine(Folder(description.TopicPath, description.Name), "subscription.xml"));
			return Get(description.TopicPath, description.Name);
		}

		private SubscriptionDescription Get(string topicPath, string name)
		{
			if (!SubscriptionExists(topicPath, name)) throw new InvalidOperationException(string.Format("The subscription '{0}/{1}' does not exist", topicPath, name));
			var stored = XElement.Load(Path.Combine(Folder(topicPath, name), "subscription.xml"));
			return new SubscriptionDescription(topicPath, name)
			{
				EnableBatchedOperations = (bool)stored.Element("EnableBatchedOperations"),
				EnableDeadLetteringOnFilterEvaluationExceptions = (bool)stored.Element("EnableDeadLetteringOnFilterEvaluationExceptions"),
				EnableDeadLetteringOnMessageExpiration = (bool)stored.Element("EnableDeadLetteringOnMessageExpiration"),
				RequiresSession = (bool)stored.Element("RequiresSession"),
			};
		}
	}
}
