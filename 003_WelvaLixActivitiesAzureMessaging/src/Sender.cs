/*
 * Sends one WCF message to a Service Bus entity as an asynchronous workflow activity.
 * CacheMetadata declares four required arguments. BeginExecute builds a shared-secret token
 * provider from the named configuration, opens a NetMessaging output channel to the sb entity
 * address and starts the send. The factory and channel reach EndExecute through context.UserState,
 * where the send is completed and both are closed, or aborted on failure.
 */
namespace WelvaLix.Activities.Azure.Messaging
{
    using System;
    using System.Activities;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using Microsoft.ServiceBus;
    using Microsoft.ServiceBus.Messaging;
    using WelvaLix.Activities.Azure.Messaging;

    public enum EntityType
    {
        Topic,
        Queue
    }

    public sealed class Sender : AsyncCodeActivity
    {
        [RequiredArgument()]
        [Category("ServiceBus")]
        public InArgument<string> ConfigurationName { get; set; }


        [DefaultValue(null)]
        [RequiredArgument()]
        [Category("ServiceBus")]
        public InArgument<string> Namespace { get; set; }

        [RequiredArgument()]
        [DefaultValue(null)]
        [Category("TopicOrQueue")]
        public InArgument<string> EntityName { get; set; }

        [Category("Message")]
        [RequiredArgument()]
        [DefaultValue(null)]        
        public InArgument<Message> Message { get; set; }

        protected override void CacheMetadata(CodeActivityMetadata metadata)
        {
            Collection<RuntimeArgument> runtimeArguments;
            RuntimeArgument arg;
            
                runtimeArguments = new Collection<RuntimeArgument>();
                
                // The final true marks the argument as required, so workflow validation reports it
                // when nothing is bound.
                arg = new RuntimeArgument("ConfigurationName", typeof(string), ArgumentDirection.In, true);
                metadata.Bind(this.ConfigurationName, arg);
                runtimeArguments.Add(arg);

                arg = new RuntimeArgument("Namespace", typeof(string), ArgumentDirection.In, true);
                metadata.Bind(this.Namespace, arg);
                runtimeArguments.Add(arg);

                arg = new RuntimeArgument("EntityName", typeof(string), ArgumentDirection.In, true);
                metadata.Bind(this.EntityName, arg);
                runtimeArguments.Add(arg);

                arg = new RuntimeArgument("Message", typeof(System.ServiceModel.Channels.Message), ArgumentDirection.In, true);
                metadata.Bind(this.Message, arg);
                runtimeArguments.Add(arg);

                // This collection replaces the arguments the runtime would otherwise find by
                // reflection, so a new InArgument property needs its own bind and add here.
                metadata.SetArgumentsCollection(runtimeArguments);
        }

        protected override IAsyncResult BeginExecute(AsyncCodeActivityContext context, AsyncCallback callback, object state)
        {
            IChannelFactory<IOutputChannel> channelFactory = null;
            IOutputChannel channel = null;

            string configurationName = this.ConfigurationName.Get(context);
            string entityName = this.EntityName.Get(context);
                       
            // The issuer name and secret used for the token come from the configuration named by
            // ConfigurationName.
            ShareSecretString secret = new ShareSecretString(configurationName);

            var tokenProvider = TokenProvider.CreateSharedSecretTokenProvider(secret.IssuerName, secret.IssuerSecret);
            // Trim('/') drops the trailing slash of the absolute URI, so an entity named "orders"
            // ends the address in "/orders" rather than "/orders/".
            var fullEntityAddress = ServiceBusEnvironment.CreateServiceUri("sb", Namespace.Get(context), EntityName.Get(context)).AbsoluteUri.Trim('/');
            var endpointAddress = new EndpointAddress(fullEntityAddress);
            var netMessagingBinding = new NetMessagingBinding();
            // The output channel is built from the binding itself: Mono's ChannelFactory<T> takes
            // service contracts only, not the IOutputChannel shape.
            var bindingParameters = new BindingParameterCollection { new TransportClientEndpointBehavior { TokenProvider = tokenProvider } };
            
            try
            {
                // The TransportClientEndpointBehavior is passed as a binding parameter, which is
                // how the token provider reaches the transport.
                channelFactory = netMessagingBinding.BuildChannelFactory<IOutputChannel>(bindingParameters);
                channelFactory.Open();
                channel = channelFactory.CreateChannel(endpointAddress);
                channel.Open();
                // EndExecute reads the factory and the channel back from UserState, so they must be
                // stored before the send starts.
                context.UserState = Tuple.Create(channelFactory, channel);
               
                // The runtime's callback and state go straight to BeginSend, so the runtime learns
                // when the send completes and then calls EndExecute with this result.
                return channel.BeginSend(Message.Get(context),callback,state);
            }
            catch (CommunicationException ce)
            {
                // A failure anywhere from building the factory to starting the send aborts the
                // factory unless it is already closed, then passes the exception on to the
                // workflow.
                if (channelFactory != null)
                {
                    if (channelFactory.State != CommunicationState.Closed)
                        channelFactory.Abort();
                    channelFactory = null;
                }
                throw ce;
            }
            catch (Exception ex)
            {
                if (channelFactory != null)
                {
                    if (channelFactory.State != CommunicationState.Closed)
                        channelFactory.Abort();
                    channelFactory = null;
                }
                throw ex;
            }
        }

        protected override void EndExecute(AsyncCodeActivityContext context, IAsyncResult result)
        {
            // The channel and the factory created in BeginExecute are closed after the send
            // completes, or aborted when it fails, and the failure is rethrown.
            var state = (Tuple<IChannelFactory<IOutputChannel>, IOutputChannel>)context.UserState;
            var channel = state.Item2;
            try
            {
                // EndSend raises any error from the asynchronous send, so the close calls run only
                // after a successful send.
                channel.EndSend(result);
                channel.Close();
                state.Item1.Close();
            }
            catch (CommunicationException)
            {
                // The state check matters because the failure may come from closing the factory
                // after the channel has already closed; the factory itself is aborted in every
                // case.
                if (channel.State != CommunicationState.Closed)
                    channel.Abort();
                state.Item1.Abort();
                throw;
            }
            catch (Exception)
            {
                if (channel.State != CommunicationState.Closed)
                    channel.Abort();
                state.Item1.Abort();
                throw;
            }
        }
    }
}
