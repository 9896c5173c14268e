// Stand-in for the framework's System.ServiceModel.Activities.dll (WF messaging): Send sends its
// message through WCF over its endpoint's binding, after the ISendMessageCallback execution
// properties have had their say.
using System.Activities;
using System.Collections.ObjectModel;
using System.Linq;
using System.ServiceModel.Channels;
using System.Windows.Markup;
using System.Xml.Linq;

namespace System.ServiceModel
{
	public class Endpoint
	{
		public Binding Binding { get; set; }
		public Uri AddressUri { get; set; }
		public string Name { get; set; }
		public XName ServiceContractName { get; set; }
	}
}

namespace System.ServiceModel.Activities
{
	public interface ISendMessageCallback
	{
		void OnSendMessage(OperationContext operationContext);
	}

	public abstract class SendContent
	{
		internal SendContent() { }

		public static SendMessageContent Create(InArgument message) { return new SendMessageContent(message); }
	}

	[ContentProperty("Message")]
	public sealed class SendMessageContent : SendContent
	{
		public SendMessageContent() { }
		public SendMessageContent(InArgument message) { Message = message; }

		public InArgument Message { get; set; }
		public Type DeclaredMessageType { get; set; }
	}

	[ServiceContract(Name = "IGenericContract")]
	internal interface IGenericContract
	{
		[OperationContract(Action = "*", ReplyAction = "*")]
		Message ProcessMessage(Message message);
	}

	[ServiceContract(Name = "IGenericOneWayContract")]
	internal interface IGenericOneWayContract
	{
		[OperationContract(Action = "*", IsOneWay = true)]
		void ProcessMessage(Message message);
	}

	[ContentProperty("Content")]
	public sealed class Send : NativeActivity
	{
		public string Action { get; set; }
		public string OperationName { get; set; }
		public XName ServiceContractName { get; set; }
		public Endpoint Endpoint { get; set; }
		public string EndpointConfigurationName { get; set; }
		public SendContent Content { get; set; }

		private InArgument MessageArgument { get { var content = Content as SendMessageContent; return content == null ? null : content.Message; } }

		protected override void CacheMetadata(NativeActivityMetadata metadata)
		{
			if (Endpoint == null && string.IsNullOrEmpty(EndpointConfigurationName))
				metadata.AddValidationError("The Send activity has neither an Endpoint nor an EndpointConfigurationName");
			var arguments = new Collection<RuntimeArgument>();
			if (MessageArgument != null)
			{
				var argument = new RuntimeArgument("Message", MessageArgument.ArgumentType, ArgumentDirection.In);
				metadata.Bind(MessageArgument, argument);
				arguments.Add(argument);
			}
			metadata.SetArgumentsCollection(arguments);
		}

		protected override void Execute(NativeActivityContext context)
		{
			// A value that is not a Message is dropped here, and Outgoing then sends an empty
			// message carrying Action; the framework's Send serializes such a value into the
			// message instead.
			var message = MessageArgument == null ? null : MessageArgument.Get(context) as Message;
			var callbacks = context.Properties.Select(p => p.Value).OfType<ISendMessageCallback>().ToList();
			// In this stub the binding decides whether the send is one-way; in the framework, a
			// Send is one-way unless it is paired with a ReceiveReply.
			var oneWay = Endpoint != null && !Endpoint.Binding.CanBuildChannelFactory<IRequestChannel>();
			if (oneWay) Invoke<IGenericOneWayContract>(callbacks, channel => channel.ProcessMessage(Outgoing(message, (IClientChannel)channel)));
			else Invoke<IGenericContract>(callbacks, channel =>
			{
				var reply = channel.ProcessMessage(Outgoing(message, (IClientChannel)channel));
				if (reply != null && reply.IsFault)
					throw new FaultException(MessageFault.CreateFault(reply, int.MaxValue), reply.Headers.Action);
			});
		}

		private Message Outgoing(Message message, IClientChannel channel)
		{
			if (message == null) message = Message.CreateMessage(channel.GetProperty<MessageVersion>() ?? MessageVersion.Default, Action);
			return message;
		}

		private void Invoke<TContract>(System.Collections.Generic.List<ISendMessageCallback> callbacks, Action<TContract> send) where TContract : class
		{
			var factory = Endpoint != null
				? new ChannelFactory<TContract>(Endpoint.Binding, new EndpointAddress(Endpoint.AddressUri))
				: new ChannelFactory<TContract>(EndpointConfigurationName);
			try
			{
				var channel = factory.CreateChannel();
				using (new OperationContextScope((IContextChannel)channel))
				{
					foreach (var callback in callbacks) callback.OnSendMessage(OperationContext.Current);
					send(channel);
				}
				((IClientChannel)channel).Close();
				factory.Close();
			}
			catch
			{
				factory.Abort();
				throw;
			}
		}
	}
}
