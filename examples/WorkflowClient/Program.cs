using System;
using System.Configuration;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Linq;
using Microsoft.WindowsAzure.Storage;

namespace WelvaLix.Examples
{
	[ServiceContract]
	public interface IWorkflow
	{
		[OperationContract(Action = "*", ReplyAction = "*")]
		Message Process(Message request);
	}

	/// <summary>
	/// Sends a message through the workflow transport as app.config configures it and prints the reply.
	/// "upload file.xaml name" first stores a workflow in the repository's "activities" container.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length == 3 && args[0] == "upload")
			{
				var storage = CloudStorageAccount.Parse(ConfigurationManager.AppSettings["WelvaLix.VirtualBridges.Storage.ConnectionString"]);
				var container = storage.CreateCloudBlobClient().GetContainerReference("activities");
				container.CreateIfNotExists();
				container.GetBlockBlobReference(args[2]).UploadText(File.ReadAllText(args[1]));
				Console.WriteLine("uploaded {0} as activities/{1}", args[1], args[2]);
				return 0;
			}
			var factory = new ChannelFactory<IWorkflow>("workflow");
			var request = Message.CreateMessage(MessageVersion.Default, "urn:hello", new XElement("name", args.Length > 0 ? args[0] : "world").CreateReader());
			Console.WriteLine(factory.CreateChannel().Process(request));
			factory.Close();
			return 0;
		}
	}
}
