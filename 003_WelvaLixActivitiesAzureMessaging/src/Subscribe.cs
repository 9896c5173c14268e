/*
 * Creates a Service Bus subscription under a topic, or fetches an existing one, as an asynchronous
 * workflow activity. BeginExecute reads credentials through ShareSecretString, builds a
 * NamespaceManager for the namespace's root URI, and takes one of three paths: delete and recreate
 * when Renew is set, reuse an existing subscription, or create a new one. The chosen path and the
 * manager are stored in a SubscriberStateInfo in context.UserState. EndExecute reads that state to
 * call the End method that matches the Begin call.
 */
using System;
using System.Activities;
using System.Activities.Presentation;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;

namespace WelvaLix.Activities.Azure.Messaging
{
	/// <summary>Create a ServiceBus subscription under a topic</summary>
	public sealed class Subscribe : AsyncCodeActivity<SubscriptionDescription>, IXamlLoadErrorService
	{
		private InArgument<string> configurationName;
		private InArgument<string> serviceNamespace;
		private InArgument<string> topic;
		private InArgument<string> name;
		private InArgument<string> filter;
		private InArgument<string> action;
		private bool renew;
		private bool enableBatchedOperations;
		private bool enableDeadLetteringOnFilterEvaluationExceptions;
		private bool enableDeadLetteringOnMessageExpiration;
		private bool requiresSession;

		/// <summary>Represent an appSettings key in AccountName=&lt;SB namespace>; AccountKey=&lt;namespace key>; format</summary>
		/// <remarks>Corresponding to <see cref="NamespaceManager"/></remarks>
		[Category("ServiceBus"), RequiredArgument]
		public InArgument<string> ConfigurationName
		{
			get { return configurationName; }
			set { configurationName = value; }
		}

		/// <summary>The ServiceBus namespace</summary>
		[Category("ServiceBus"), DefaultValue(null), RequiredArgument]
		public InArgument<string> Namespace
		{
			get { return serviceNamespace; }
			set { serviceNamespace = value; }
		}

		/// <summary>The <see cref="NamespaceManager"/> should already create a topic of this name</summary>
		[Category("Topic"), DefaultValue(null), RequiredArgument]
		public InArgument<string> Topic
		{
			get { return topic; }
			set { topic = value; }
		}

		/// <summary>Name of subscription</summary>
		[Category("Subscription"), DefaultValue(null), RequiredArgument]
		public InArgument<string> Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>When the message matched the filter will be handled by this subscription(as point-to-point service)</summary>
		[Category("Subscription"), DefaultValue(null), RequiredArgument]
		public InArgument<string> Filter
		{
			get { return filter; }
			set { filter = value; }
		}

		/// <summary>Optional action to change property before delivering to subscriber</summary>
		[Category("Subscription"), DefaultValue(null), RequiredArgument]
		public InArgument<string> Action
		{
			get { return action; }
			set { action = value; }
		}

		/// <summary>Instruct to delete and create subscription</summary>
		[Category("Misc"), DefaultValue(false)]
		public bool Renew
		{
			get { return renew; }
			set { renew = value; }
		}

		/// <summary>Whether server-side batched operations are enabled for the subscription</summary>
		[Category("Options"), DefaultValue(false)]
		public bool EnableBatchedOperations
		{
			get { return enableBatchedOperations; }
			set { enableBatchedOperations = value; }
		}

		/// <summary>Whether to enable dead-lettering support for FilterExceptions</summary>
		[Category("Options"), DefaultValue(false)]
		public bool EnableDeadLetteringOnFilterEvaluationExceptions
		{
			get { return enableDeadLetteringOnFilterEvaluationExceptions; }
			set { enableDeadLetteringOnFilterEvaluationExceptions = value; }
		}

		/// <summary>Whether to enable dead-lettering support for Subscription for Message expiration</summary>
		[Category("Options"), DefaultValue(false)]
		public bool EnableDeadLetteringOnMessageExpiration
		{
			get { return enableDeadLetteringOnMessageExpiration; }
			set { enableDeadLetteringOnMessageExpiration = value; }
		}

		/// <summary>Flag indicates that a given subscription client accepts only messages for a given session id.</summary>
		[Category("Options"), DefaultValue(false)]
		public bool RequiresSession
		{
			get { return requiresSession; }
			set { requiresSession = value; }
		}

		/// <summary>
		/// The argument list is built by hand, and each InArgument is bound to a RuntimeArgument of
		/// the same name so that Get(context) in BeginExecute can resolve it. Five of them are
		/// marked required, so the workflow fails validation if any of those is left unset.
		/// </summary>
		protected override void CacheMetadata(CodeActivityMetadata metadata)
		{
			var collection = new Collection<RuntimeArgument>();

			var configurationNameArg = new RuntimeArgument("ConfigurationName", typeof(string), ArgumentDirection.In, true);
			metadata.Bind(ConfigurationName, configurationNameArg);
			collection.Add(configurationNameArg);

			var namespaceArg = new RuntimeArgument("Namespace", typeof(string), ArgumentDirection.In, true);
			metadata.Bind(Namespace, namespaceArg);
			collection.Add(namespaceArg);

			var topicArg = new RuntimeArgument("Topic", typeof(string), ArgumentDirection.In, true);
			metadata.Bind(Topic, topicArg);
			collection.Add(topicArg);

			var nameArg = new RuntimeArgument("Name", typeof(string), ArgumentDirection.In, true);
			metadata.Bind(Name, nameArg);
			collection.Add(nameArg);

			var filterArg = new RuntimeArgument("Filter", typeof(string), ArgumentDirection.In, true);
			metadata.Bind(Filter, filterArg);
			collection.Add(filterArg);

			// Action is bound as optional here, despite its RequiredArgument attribute;
			// BeginExecute checks it and its Expression before using it.
			var actionArg = new RuntimeArgument("Action", typeof(string), ArgumentDirection.In, false/*optional*/);
			metadata.Bind(Action, actionArg);
			collection.Add(actionArg);

			metadata.SetArgumentsCollection(collection);
		}

		protected override IAsyncResult BeginExecute(AsyncCodeActivityContext context, AsyncCallback callback, object state)
		{
			var sbName = ConfigurationName.Get(context);
			var subsName = Name.Get(context);
			var topName = Topic.Get(context);
			// sbName may be a literal connection string, meaning it contains '=' after its first
			// character, or the key of a role setting or appSettings entry. ShareSecretString
			// throws if the value is missing or lacks AccountName or AccountKey.
			var secret = new ShareSecretString(sbName);
			var token = TokenProvider.CreateSharedSecretTokenProvider(secret.IssuerName, secret.IssuerSecret);
			var addr = ServiceBusEnvironment.CreateServiceUri("sb", Namespace.Get(context), string.Empty);
			var nmClient = new NamespaceManager(addr, token);

			// These option flags take effect only when a subscription is created. On the reuse
			// path this description is never sent, and the existing subscription keeps its own
			// settings.
			var description = new SubscriptionDescription(topName, subsName)
			{
				EnableBatchedOperations = EnableBatchedOperations,
				EnableDeadLetteringOnFilterEvaluationExceptions = EnableDeadLetteringOnFilterEvaluationExceptions,
				EnableDeadLetteringOnMessageExpiration = EnableDeadLetteringOnMessageExpiration,
				RequiresSession = RequiresSession
			};

			// The existence check and any delete are synchronous calls made before the
			// asynchronous operation starts.
			if (nmClient.SubscriptionExists(topName, subsName))
			{
				if (Renew)
				{
					// remove then create new
					nmClient.DeleteSubscription(topName, subsName);
					// SubscriptionExists is false because the subscription was just deleted. This
					// makes EndExecute call EndCreateSubscription for the create that follows.
					context.UserState = new SubscriberStateInfo() { NamespaceClient = nmClient, SubscriptionExists = false };

					// The new subscription gets a single rule built from Filter. A SqlRuleAction
					// is added only when Action is bound to an expression, since an unset optional
					// argument has a null Expression.
					var rule = new RuleDescription(new SqlFilter(Filter.Get(context)));
					if (Action != null && Action.Expression != null) rule.Action = new SqlRuleAction(Action.Get(context));
					return nmClient.BeginCreateSubscription(description, rule, callback, state);
				}
				else // reuse
				{
					// On the reuse path, Filter, Action and the option flags are all ignored, and
					// the subscription is returned as it is stored.
					context.UserState = new SubscriberStateInfo() { NamespaceClient = nmClient, SubscriptionExists = true };
					return nmClient.BeginGetSubscription(topName, subsName, callback, state);
				}
			}
			else
			{
				context.UserState = new SubscriberStateInfo() { NamespaceClient = nmClient, SubscriptionExists = false };

				var rule = new RuleDescription(new SqlFilter(Filter.Get(context)));
				if (Action != null && Action.Expression != null) rule.Action = new SqlRuleAction(Action.Get(context));
				return nmClient.BeginCreateSubscription(description, rule, callback, state);
			}
		}

		protected override SubscriptionDescription EndExecute(AsyncCodeActivityContext context, IAsyncResult result)
		{
			// This cast relies on BeginExecute setting UserState on every path. The flag selects
			// the End call that pairs with the Begin call that produced the result.
			var stateInfo = (SubscriberStateInfo)context.UserState;
			if (stateInfo.SubscriptionExists) return stateInfo.NamespaceClient.EndGetSubscription(result);

			return stateInfo.NamespaceClient.EndCreateSubscription(result);
		}

		/// <summary>Not supported</summary>
		public void ShowXamlLoadErrors(System.Collections.Generic.IList<XamlLoadErrorInfo> errors)
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Carries the NamespaceManager and the chosen path from BeginExecute to EndExecute through the
	/// activity context's UserState.
	/// </summary>
	internal class SubscriberStateInfo
	{
		private NamespaceManager namespaceClient;
		private bool subscriptionExists;

		public NamespaceManager NamespaceClient
		{
			get { return namespaceClient; }
			set { namespaceClient = value; }
		}

		public bool SubscriptionExists
		{
			get { return subscriptionExists; }
			set { subscriptionExists = value; }
		}
	}
}
