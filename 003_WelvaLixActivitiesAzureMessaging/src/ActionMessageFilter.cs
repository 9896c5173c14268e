#define TRACE

using System;
using System.Diagnostics;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text.RegularExpressions;

namespace WelvaLix.Activities.Azure.Messaging
{
	/// <summary>Wildcard filter on the message action, applied as AddressFilter of the EndpointDispatcher by this endpoint behavior</summary>
	public class ActionMessageFilter : MessageFilter, IEndpointBehavior
	{
		private string wildcardExpression;
		/// <summary>Wildcard pattern for Message.Headers.Action e.g. http://tempuri.org/*/Service100/*/Call*</summary>
		public string WildcardExpression { get => wildcardExpression; set => wildcardExpression = value; }

		/// <summary>Constructor</summary>
		public ActionMessageFilter(string wildcardExpression = null)
		{
			WildcardExpression = wildcardExpression;
		}

		/// <summary>Check if the expected value is matched with <see cref="WildcardExpression"/></summary>
		public override bool Match(Message message)
		{
			// An empty pattern accepts every message.
			if (string.IsNullOrEmpty(WildcardExpression)) return true;

			// Escaping first makes every character literal; only the escaped '*' (any run of
			// characters) and '?' (exactly one character) are then turned back into regex
			// wildcards. The anchors force a match of the whole Action.
			var regex = "^" + Regex.Escape(WildcardExpression).Replace("\\*", ".*").Replace("\\?", ".") + "$";
			// Singleline lets '*' match across line breaks. The regex is built again on every
			// call.
			var match = new Regex(regex, RegexOptions.IgnoreCase | RegexOptions.Singleline).IsMatch(message.Headers.Action ?? string.Empty);
			Trace.TraceInformation("MessageFilter: {0} is {1} for pattern {2}", message.Headers.Action, Convert.ToString(match).ToUpper(), WildcardExpression);

			return match;
		}

		/// <summary>Not supported</summary>
		public override bool Match(MessageBuffer buffer) { throw new NotImplementedException(); }

		/// <summary>Implement IEndpointBehavior that don't do anything</summary>
		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

		/// <summary>Implement IEndpointBehavior client behavior</summary>
		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
		{
			// Attaching this behavior to a client endpoint fails when the channel is opened.
			throw new InvalidOperationException("This behavior is supported only in the service.");
		}

		/// <summary>Implement IEndpointBehavior validation</summary>
		public void Validate(ServiceEndpoint endpoint) { }

		/// <summary>Implement IEndpointBehavior to act as AddressFilter of <see cref="EndpointDispatcher"/></summary>
		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
		{
			// This replaces the endpoint's address filter, so messages are chosen by Action and
			// not by To address.
			endpointDispatcher.AddressFilter = this;
		}
	}
}
