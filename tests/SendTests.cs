/*
 * Exercises the WCF send helpers: BindingScope and BindingScope2, which set the binding of an
 * inner Send activity; SendMessageInspector, which copies properties and headers into the outgoing
 * operation context; and client credentials read from configuration. RecordingService is a local
 * HTTP service on a free port that keeps every incoming message as XML, so tests can send to it
 * and inspect what arrived. It also builds a ready Send activity aimed at itself. The service host
 * is opened and closed on a separate thread, and the service must be disposed so its host closes.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Activities;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Xml.Linq;
using Microsoft.ServiceBus.Messaging;
using WelvaLix.Activities.Azure.Messaging;
using WelvaLix.MessageMediationActivityLibrary;
using Xunit;

namespace WelvaLix.Tests
{
	[ServiceContract]
	public interface IRecorder
	{
		/// <summary>
		/// Setting Action and ReplyAction to * lets this one operation take any action and return
		/// untyped Message replies.
		/// </summary>
		[OperationContract(Action = "*", ReplyAction = "*")]
		Message ProcessMessage(Message message);
	}

	/// <summary>A local WCF service that keeps the messages that it receives.</summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class RecordingService : IRecorder, IDisposable
	{
		/// <summary>
		/// Concurrent calls share this list under ConcurrencyMode.Multiple, so additions take a
		/// lock.
		/// </summary>
		public readonly List<XElement> Received = new List<XElement>();
		/// <summary>
		/// A free port is picked once per instance, so each service gets its own address.
		/// </summary>
		public readonly Uri Address = new Uri("http://127.0.0.1:" + HttpHelperTests.FreePort() + "/recorder");
		private readonly ServiceHost host;

		public RecordingService(IEndpointBehavior behavior = null)
		{
			// The host serves this very instance as its singleton, which
			// InstanceContextMode.Single allows.
			host = new ServiceHost(this, Address);
			var endpoint = host.AddServiceEndpoint(typeof(IRecorder), new BasicHttpBinding(), "");
			if (behavior != null) endpoint.Behaviors.Add(behavior);
			OnOwnThread(host.Open);
		}

		/// <summary>Mono's ServiceHost leaves a transaction scope on the thread that opens and closes it,
		/// which Transaction.Current (Log) then refuses; a thread of its own keeps the tests' threads clean.</summary>
		private static void OnOwnThread(Action action)
		{
			// Join makes the call synchronous, so the host is open before the constructor returns
			// and closed before Dispose returns.
			var thread = new System.Threading.Thread(() => action());
			thread.Start();
			thread.Join();
		}

		public Message ProcessMessage(Message message)
		{
			// The message is recorded before any check, so a refused message still shows up in
			// Received.
			var xml = message.ToXml();
			lock (Received) Received.Add(xml);
			// A body with a fail element makes the service reply with a fault, which the client
			// sees as a FaultException.
			if (xml.Descendants("fail").Any()) throw new FaultException("refused");
			return Message.CreateMessage(message.Version, "urn:reply");
		}

		public void Dispose() { OnOwnThread(host.Close); }

		/// <summary>
		/// Builds a Send whose SOAP 1.1 body is an empty element named by body, so each test can
		/// find its own message among those received.
		/// </summary>
		public Send CreateSend(string body)
		{
			return new Send
			{
				Endpoint = new Endpoint { Binding = new BasicHttpBinding(), AddressUri = Address },
				Content = SendContent.Create(new InArgument<Message>(c => Message.CreateMessage(MessageVersion.Soap11, "urn:send", new XElement(body).CreateReader()))),
			};
		}
	}

	public class SendTests
	{

		[Fact]
		public void BindingScopeSetsTheBindingAndSendsHeaders()
		{
			using (var service = new RecordingService())
			{
				// Binding is a list of comma-separated name=value settings that are applied to the
				// inner Send's binding. SecurityMode None keeps it plain HTTP.
				var scope = new BindingScope
				{
					Binding = "MaxReceivedMessageSize=65536, SendTimeout=00:01:00",
					SecurityMode = "None",
					Headers = new InArgument<object>(c => XElement.Parse("<Header><h xmlns='urn:h'>v</h></Header>")),
					Body = service.CreateSend("ok"),
				};
				WorkflowInvoker.Invoke(scope);
				// The scope changes the Send's binding in place, so the applied settings can be
				// read back after the run.
				var binding = (BasicHttpBinding)scope.Body.Endpoint.Binding;
				Assert.Equal(65536, binding.MaxReceivedMessageSize);
				Assert.Equal(TimeSpan.FromMinutes(1), binding.SendTimeout);
				var received = service.Received.Single();
				Assert.Equal("v", received.Descendants(XName.Get("h", "urn:h")).Single().Value);
				Assert.NotEmpty(received.Descendants("ok"));

				// A fault from the service comes out of the scope as a FaultException.
				Assert.Throws<FaultException>(() => WorkflowInvoker.Invoke(new BindingScope { Body = service.CreateSend("fail") }));
			}
		}

		[Fact]
		public void BindingScope2TakesABinding()
		{
			using (var service = new RecordingService())
			{
				// Binding configuration XML can't be read under Mono: its BindingsSection needs a configuration context.
				var given = new BasicHttpBinding { MaxReceivedMessageSize = 4096 };
				// BindingScope2 takes a binding object as an argument instead of a settings
				// string.
				var second = new BindingScope2 { Binding = new InArgument<object>(c => given), Body = service.CreateSend("object") };
				WorkflowInvoker.Invoke(second);
				// The given instance itself is placed on the Endpoint.
				Assert.Same(given, second.Body.Endpoint.Binding);
				Assert.NotEmpty(service.Received.Single().Descendants("object"));
			}
			Assert.Contains("Missing a Send Activity", Assert.Throws<InvalidWorkflowException>(() => WorkflowInvoker.Invoke(new BindingScope2())).Message);
		}

		[Fact]
		public void SendMessageInspectorCopiesPropertiesAndHeaders()
		{
			// The channel never sends anything. Port 1 only gives it an address, so that an
			// OperationContextScope can be opened on it.
			var factory = new ChannelFactory<IRecorder>(new BasicHttpBinding(), new EndpointAddress("http://127.0.0.1:1/none"));
			var channel = (IContextChannel)factory.CreateChannel();
			var bmp = new BrokeredMessageProperty { Label = "l" };
			using (new OperationContextScope(channel))
			{
				var context = OperationContext.Current;
				// Each call runs a new inspector once on the same context, so properties and
				// headers build up across the calls.
				Action<object, object> apply = (given, headers) => ((ISendMessageCallback)new SendMessageInspector { MessageProperties = given, MessageHeaders = headers }).OnSendMessage(context);
				// Properties are tried as a dictionary, as MessageProperties and as a
				// BrokeredMessageProperty. Headers are tried as one MessageHeader, as a list and
				// as an XElement.
				apply(new Dictionary<string, object> { { "a", 1 } }, MessageHeader.CreateHeader("one", "urn:h", "1"));
				var properties = new MessageProperties();
				properties["b"] = 2;
				apply(properties, new List<MessageHeader> { MessageHeader.CreateHeader("two", "urn:h", "2") });
				apply(bmp, XElement.Parse("<three xmlns='urn:h'>3</three>"));
				Assert.Equal(1, context.OutgoingMessageProperties["a"]);
				Assert.Equal(2, context.OutgoingMessageProperties["b"]);
				// A BrokeredMessageProperty is stored as a whole under its standard name.
				Assert.Same(bmp, context.OutgoingMessageProperties[BrokeredMessageProperty.Name]);
				Assert.Equal(new[] { "one", "two", "three" }, context.OutgoingMessageHeaders.Select(h => h.Name));
				// A header value of any other type, here an integer, is refused with this message.
				Assert.Equal("Wrong MessageHeader type", Assert.Throws<Exception>(() => apply(null, 42)).Message);
			}
			factory.Abort();
		}

		[Fact]
		public void ClientCredentialsComeFromConfiguration()
		{
			// The configured password is replaced by one protected on this machine, as DPAPI secrets are.
			var secret = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("pa55"), null, DataProtectionScope.LocalMachine));
			// Decrypt is expected to turn the machine-protected value back into the original
			// password.
			Assert.Equal("pa55", Cryptor.Decrypt(secret, true));
			// The custom bindings credentials and windowsCredentials are defined in the test
			// configuration file.
			var section = (System.ServiceModel.Configuration.BindingsSection)ConfigurationManager.GetSection("system.serviceModel/bindings");
			foreach (var name in new[] { "credentials", "windowsCredentials" })
			{
				var binding = new CustomBinding();
				// ApplyConfiguration builds the binding's elements, including the
				// ClientCredentialsBindingElement, from the configured element.
				section.CustomBinding.Bindings[name].ApplyConfiguration(binding);
				var element = binding.Elements.Find<ClientCredentialsBindingElement>();
				// Swapping in the protected password checks that the plain password reaches the
				// factory's credentials.
				element.Password = secret;
				var factory = new ChannelFactory<IRecorder>(binding, new EndpointAddress("http://127.0.0.1:1/none"));
				// The credentials are checked once the factory is open. Nothing is ever sent to
				// the unused address.
				factory.Open();
				// credentials fills in user name credentials, while windowsCredentials fills in a
				// Windows credential that also has a domain.
				if (name == "credentials")
				{
					Assert.Equal("me", factory.Credentials.UserName.UserName);
					Assert.Equal("pa55", factory.Credentials.UserName.Password);
				}
				else
				{
					Assert.Equal("corp", factory.Credentials.Windows.ClientCredential.Domain);
					Assert.Equal("me", factory.Credentials.Windows.ClientCredential.UserName);
					Assert.Equal("pa55", factory.Credentials.Windows.ClientCredential.Password);
				}
				factory.Abort();
			}
		}
	}
}
