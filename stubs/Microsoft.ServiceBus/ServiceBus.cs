// Stand-in for the Azure Service Bus client library (Microsoft.ServiceBus.dll): namespace management,
// addresses and credentials, as the project calls them.
using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Microsoft.ServiceBus.Messaging;

namespace Microsoft.ServiceBus
{
	public abstract class TokenProvider
	{
		public static TokenProvider CreateSharedSecretTokenProvider(string issuerName, string issuerSecret) { throw new NotImplementedException(); }
	}

	public static class ServiceBusEnvironment
	{
		public static Uri CreateServiceUri(string scheme, string serviceNamespace, string servicePath) { throw new NotImplementedException(); }
	}

	public sealed class TransportClientEndpointBehavior : IEndpointBehavior
	{
		public TokenProvider TokenProvider { get; set; }

		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { bindingParameters.Add(this); }
		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }
		public void Validate(ServiceEndpoint endpoint) { }
	}

	public sealed class NamespaceManager
	{
		public NamespaceManager(Uri address, TokenProvider tokenProvider) { throw new NotImplementedException(); }

		public bool SubscriptionExists(string topicPath, string name) { throw new NotImplementedException(); }
		public void DeleteSubscription(string topicPath, string name) { throw new NotImplementedException(); }
		public IAsyncResult BeginCreateSubscription(SubscriptionDescription description, RuleDescription ruleDescription, AsyncCallback callback, object state) { throw new NotImplementedException(); }
		public SubscriptionDescription EndCreateSubscription(IAsyncResult result) { throw new NotImplementedException(); }
		public IAsyncResult BeginGetSubscription(string topicPath, string name, AsyncCallback callback, object state) { throw new NotImplementedException(); }
		public SubscriptionDescription EndGetSubscription(IAsyncResult result) { throw new NotImplementedException(); }
	}
}
