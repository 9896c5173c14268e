// Stand-in for the Azure Service Bus service: a small broker on the local file system. The folder is
// named by the environment setting SERVICEBUS_BROKER_FOLDER (a "servicebus" folder in the temporary
// folder when unset). Layout: <namespace>/<entity>/messages/*.xml for a queue, and
// <namespace>/<topic>/subscriptions/<name>/{subscription.xml, messages/*.xml} for a topic's subscriptions.
using System;
using System.IO;
using System.Linq;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.ServiceBus.Messaging
{
	internal static class Broker
	{
		internal const string FolderSetting = "SERVICEBUS_BROKER_FOLDER";

		internal static string Folder
		{
			get { return Environment.GetEnvironmentVariable(FolderSetting) ?? Path.Combine(Path.GetTempPath(), "servicebus"); }
		}

		/// <summary>The folder of the namespace that a service address such as sb://name.servicebus.windows.net/ names.</summary>
		internal static string NamespaceFolder(Uri address)
		{
			return Path.Combine(Folder, address.Host.Split('.')[0]);
		}

		internal static string EntityFolder(Uri address)
		{
			var path = address.AbsolutePath.Trim('/');
			if (path.Length == 0) throw new ArgumentException("The address names no queue or topic: " + address);
			return Path.Combine(NamespaceFolder(address), path);
		}

		internal static string SubscriptionFolder(string namespaceFolder, string topicPath, string name)
		{
			return Path.Combine(namespaceFolder, topicPath, "subscriptions", name);
		}

		/// <summary>Stores a message in a queue, or hands a copy to each subscription of a topic whose rule takes it.</summary>
		internal static void Send(Uri address, Message message, BrokeredMessageProperty property)
		{
			var entity = EntityFolder(address);
			var subscriptions = Path.Combine(entity, "subscriptions");
			if (!Directory.Exists(subscriptions))
			{
				Store(Path.Combine(entity, "messages"), message, property);
				return;
			}
			using (var buffer = message.CreateBufferedCopy(int.MaxValue))
				foreach (var subscription in Directory.GetDirectories(subscriptions))
				{
					var rule = XElement.Load(Path.Combine(subscription, "subscription.xml"));
					var copy = property.Clone();
					if (!new SqlFilter((string)rule.Element("Filter")).Match(copy.Message)) continue;
					if (rule.Element("Action") != null) new SqlRuleAction((string)rule.Element("Action")).Execute(copy.Message);
					Store(Path.Combine(subscription, "messages"), buffer.CreateMessage(), copy);
				}
		}

		private static void Store(string folder, Message message, BrokeredMessageProperty property)
		{
			Directory.CreateDirectory(folder);
			var envelope = new XDocument();
			using (var writer = envelope.CreateWriter())
			using (var dictionaryWriter = XmlDictionaryWriter.CreateDictionaryWriter(writer))
				message.WriteMessage(dictionaryWriter);
			var file = Path.Combine(folder, string.Format("{0:D19}-{1}.xml", DateTime.UtcNow.Ticks, property.MessageId));
			new XElement("BrokeredMessage", property.ToXElement(), new XElement("Envelope", envelope.Root)).Save(file);
		}

		internal static IAsyncResult Completed<T>(AsyncCallback callback, object state, Func<T> work)
		{
			var task = Task.Factory.StartNew(_ => work(), state);
			if (callback != null) task.ContinueWith(t => callback(t));
			return task;
		}

		internal static T End<T>(IAsyncResult result)
		{
			try { return ((Task<T>)result).Result; }
			catch (AggregateException exception) { throw exception.InnerException; }
		}
	}
}
