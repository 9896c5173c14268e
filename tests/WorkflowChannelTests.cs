using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.Xml.Linq;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using WelvaLix.MessageMediationActivityLibrary;
using WelvaLix.WorkflowChannel;
using Xunit;

namespace WelvaLix.Tests
{
	/// <summary>Azurite's blob service on 127.0.0.1:10000, started here unless it runs already, and a
	/// second one over https on 127.0.0.1:10001 for blobs that pointers name by address.</summary>
	public class AzuriteFixture : IDisposable
	{
		/// <summary>
		/// Keeps the development credentials but points the blob endpoint at the https emulator on
		/// port 10001.
		/// </summary>
		internal static readonly CloudStorageAccount Https = new CloudStorageAccount(CloudStorageAccount.DevelopmentStorageAccount.Credentials, new Uri("https://127.0.0.1:10001/devstoreaccount1"), null, null, null);
		/// <summary>
		/// Only processes that this fixture started are tracked, so Dispose never kills an emulator
		/// that was already running.
		/// </summary>
		private readonly List<Process> started = new List<Process>();

		public AzuriteFixture()
		{
			// The https instance's certificate is made here, so it is trusted here.
			ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
			Start(10000, "");
			var folder = Folder();
			Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout key.pem -out cert.pem") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
			Start(10001, string.Format("--cert {0}/cert.pem --key {0}/key.pem", folder));
		}

		/// <summary>
		/// Every call makes a new uniquely named temporary folder, so each emulator gets its own
		/// storage location.
		/// </summary>
		private static string Folder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "azurite-" + Guid.NewGuid().ToString("N"))).FullName; }

		private void Start(int port, string options)
		{
			// A port that already accepts connections is used as it is.
			if (Listening(port)) return;
			started.Add(Process.Start(new ProcessStartInfo("azurite-blob", string.Format("--blobHost 127.0.0.1 --blobPort {0} --silent --skipApiVersionCheck --loose --disableTelemetry --location {1} {2}", port, Folder(), options)) { UseShellExecute = false }));
			// Polls up to 100 times at 100 ms intervals, about ten seconds in all, then carries on
			// whether or not the port opened.
			for (var i = 0; i < 100 && !Listening(port); i++) System.Threading.Thread.Sleep(100);
		}

		private static bool Listening(int port)
		{
			// A successful TCP connect counts as listening, and the connection is closed right
			// away.
			try { using (new TcpClient("127.0.0.1", port)) return true; }
			catch (SocketException) { return false; }
		}

		public void Dispose()
		{
			// HasExited filters out emulators that have already stopped, since Kill on an exited
			// process throws.
			foreach (var process in started.Where(p => !p.HasExited)) process.Kill();
		}
	}

	public class WorkflowChannelTests : IClassFixture<AzuriteFixture>
	{
		/// <summary>
		/// Development storage, which is the emulator on port 10000.
		/// </summary>
		private static readonly CloudBlobClient Blobs = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient();
		/// <summary>
		/// Echo.xaml is a template workflow, and tests make variants of it by replacing its
		/// expression text.
		/// </summary>
		private static readonly string Echo = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "Echo.xaml"));

		/// <summary>
		/// metadata is read as name and value pairs.
		/// </summary>
		private static CloudBlockBlob Upload(string container, string name, string text, string contentType = "application/xml", params string[] metadata)
		{
			return Upload(Blobs, container, name, text, contentType, metadata);
		}

		private static CloudBlockBlob Upload(CloudBlobClient blobs, string container, string name, string text, string contentType, params string[] metadata)
		{
			var reference = blobs.GetContainerReference(container);
			// Creating the container only if it does not exist lets tests upload to the same
			// container again and again.
			reference.CreateIfNotExists(BlobContainerPublicAccessType.Blob);
			var blob = reference.GetBlockBlobReference(name);
			blob.Properties.ContentType = contentType;
			// Takes the pairs two at a time. For example, "a", "b", "c", "d" sets a to b and c to
			// d.
			for (var i = 0; i < metadata.Length; i += 2) blob.Metadata[metadata[i]] = metadata[i + 1];
			blob.UploadText(text);
			return blob;
		}

		private static Message Send(string address, string body = "ping", UserNameSecurityToken user = null, Binding binding = null)
		{
			// Without a binding, the client endpoint named workflow in configuration is used, with
			// the given address.
			var factory = binding == null ? new ChannelFactory<IRecorder>("workflow", new EndpointAddress(address)) : new ChannelFactory<IRecorder>(binding, new EndpointAddress(address));
			var message = Message.CreateMessage(MessageVersion.Default, "urn:ping", new XElement("ping", body).CreateReader());
			// The user token goes in as an incoming supporting token of the message's security
			// property, which is where the credential check is expected to find it.
			if (user != null)
			{
				message.Properties.Security = new SecurityMessageProperty();
				message.Properties.Security.IncomingSupportingTokens.Add(new SupportingTokenSpecification(user, new ReadOnlyCollection<IAuthorizationPolicy>(new IAuthorizationPolicy[0]), SecurityTokenAttachmentMode.Signed));
			}
			// The factory is aborted after every call, whether it succeeded or not, so no channels
			// are left open between tests.
			try { return factory.CreateChannel().ProcessMessage(message); }
			finally { factory.Abort(); }
		}

		/// <summary>
		/// Returns the reply's body as XML.
		/// </summary>
		private static XElement Reply(string address) { return Send(address).ToXmlBody(); }

		[Fact]
		public void TransportRunsTheNamedWorkflowAndAnswersWithItsOutMessage()
		{
			Upload("activities", "Echo", Echo, "application/xml", "owner", "ann");
			// The query's xaml names the blob in container activities. The echoed body comes back
			// as the value, and the blob's owner metadata comes back as an attribute.
			var reply = Reply("wf://repository/activities?xaml=Echo");
			Assert.Equal("ping", reply.Value);
			Assert.Equal("ann", (string)reply.Attribute("owner"));

			// Dividing by a count minus itself forces a divide-by-zero inside the workflow, which
			// comes back to the caller as a fault.
			Upload("activities", "Throws", Echo.Replace("_inMessage.ToXmlBody().Value", "CStr(1 \\ (_metadata.Count - _metadata.Count))"));
			Assert.Contains("divide", Assert.Throws<FaultException>(() => Send("wf://repository/activities?xaml=Throws")).Message, StringComparison.OrdinalIgnoreCase);
			// A missing blob, an empty query and an authority other than repository each fail with
			// these messages.
			Assert.Contains("GetResource name=Missing", Assert.ThrowsAny<Exception>(() => Send("wf://repository/activities?xaml=Missing")).Message);
			Assert.Contains("uri.query is empty", Assert.ThrowsAny<Exception>(() => Send("wf://repository/activities")).Message);
			Assert.Contains("Authority 'elsewhere'", Assert.ThrowsAny<Exception>(() => Send("wf://elsewhere/activities?xaml=Echo")).Message);
		}

		[Fact]
		public void TransportReadsItsStorageFromANamedSettingAndKeepsItsTimeout()
		{
			Upload("activities", "Echo", Echo);
			// Slow waits three seconds before answering, which is longer than the one-second
			// timeout set below.
			Upload("activities", "Slow", Echo.Replace("_inMessage.ToXmlBody().Value", "System.Threading.Tasks.Task.Delay(3000).ContinueWith(Function(t) &quot;late&quot;).Result"));
			// The storage connection is read from the setting named WorkflowStorage.
			var binding = new CustomBinding(new TextMessageEncodingBindingElement(), new WorkflowTransportBindingElement { RepositorySettingName = "WorkflowStorage" });
			Assert.Equal("ping", Send("wf://repository/activities?xaml=Echo", binding: binding).ToXmlBody().Value);
			// Send builds a new factory from this binding, so the shorter timeout applies to the
			// next call.
			binding.SendTimeout = TimeSpan.FromSeconds(1);
			Assert.ThrowsAny<TimeoutException>(() => Send("wf://repository/activities?xaml=Slow", binding: binding));
		}

		[Fact]
		public void PointerBlobsTakeTheirMetadataFromWhereTheySay()
		{
			Upload("library", "Echo", Echo, "application/xml", "owner", "target");
			Upload("library", "Settings", "settings", "text/xml", "owner", "settings");
			// A text/plain blob whose content starts with ~/ points at another blob in the same
			// account. By default the pointer's own metadata is used.
			Upload("activities", "Pointer", "~/library/Echo", "text/plain", "owner", "pointer");
			// With _metadataLocation set to remote, metadata comes from the target blob. With a ~/
			// path, as on the next line, it comes from the blob that path names.
			Upload("activities", "Remote", "~/library/Echo", "text/plain", "owner", "pointer", "_metadataLocation", "remote");
			Upload("activities", "Elsewhere", "~/library/Echo", "text/plain", "owner", "pointer", "_metadataLocation", "~/library/Settings");
			Assert.Equal("pointer", (string)Reply("wf://repository/activities?xaml=Pointer").Attribute("owner"));
			Assert.Equal("target", (string)Reply("wf://repository/activities?xaml=Remote").Attribute("owner"));
			Assert.Equal("settings", (string)Reply("wf://repository/activities?xaml=Elsewhere").Attribute("owner"));
			// The repository query parameter picks the container instead of the path.
			Assert.Equal("ping", Reply("wf://repository/?repository=library&xaml=Echo").Value);

			// Pointers can also name a blob by its full https address, here on the second
			// emulator.
			var remote = AzuriteFixture.Https.CreateCloudBlobClient();
			var target = Upload(remote, "shared", "Echo", Echo, "application/xml", "owner", "remote");
			var settings = Upload(remote, "shared", "Settings", "settings", "text/xml", "owner", "remote settings");
			Upload("activities", "ByAddress", target.Uri.AbsoluteUri, "text/plain", "owner", "pointer", "_metadataLocation", settings.Uri.AbsoluteUri);
			Assert.Equal("remote settings", (string)Reply("wf://repository/activities?xaml=ByAddress").Attribute("owner"));
		}

		[Fact]
		public void WorkflowsThatRequireCredentialsRefuseRequestsWithoutThem()
		{
			// _username and _password metadata require matching credentials, so a call with no
			// token is refused.
			Upload("activities", "Guarded", Echo, "application/xml", "_username", "ann", "_password", "secret");
			Assert.Contains("Unknown Username or Incorrect Password", Assert.ThrowsAny<Exception>(() => Send("wf://repository/activities?xaml=Guarded")).Message);
			// * for both user name and password accepts calls that carry no credentials.
			Upload("activities", "Open", Echo, "application/xml", "_username", "*", "_password", "*");
			Assert.Equal("ping", Reply("wf://repository/activities?xaml=Open").Value);
			// * as the user name with a set password accepts any user who gives that password.
			Upload("activities", "AnyUser", Echo, "application/xml", "_username", "*", "_password", "secret");
			Assert.Equal("ping", Send("wf://repository/activities?xaml=AnyUser", user: new UserNameSecurityToken("bob", "secret")).ToXmlBody().Value);
			Assert.Contains("Incorrect Password", Assert.ThrowsAny<Exception>(() => Send("wf://repository/activities?xaml=AnyUser", user: new UserNameSecurityToken("bob", "wrong"))).Message);
		}

		[Fact]
		public void TrackingProfilesAreFoundByName()
		{
			// Each built-in name returns a profile of that same name.
			foreach (var name in new[] { "Troubleshooting", "E2E", "Health", "Health2", "Health3", "ErrorsOnly", "Off" })
				Assert.Equal(name, TrackingProfiles.GetProfile(name, "Echo").Name);
			Assert.Equal(6, TrackingProfiles.GetProfile("Troubleshooting", "Echo").Queries.Count);
			// Names are case sensitive: health is unknown and yields an empty profile for the
			// given definition id.
			var unknown = TrackingProfiles.GetProfile("health", "Echo");
			Assert.Null(unknown.Name);
			Assert.Equal("Echo", unknown.ActivityDefinitionId);
			Assert.Empty(unknown.Queries);
			// Orders is not built in. Its profile is expected to come from configuration, with a
			// wildcard definition id and a Log query.
			var configured = TrackingProfiles.GetProfile("Orders", "Echo");
			Assert.Equal("*", configured.ActivityDefinitionId);
			Assert.Equal("Log", configured.Queries.OfType<System.Activities.Tracking.CustomTrackingQuery>().Single().ActivityName);
		}

		[Fact]
		public void MissingAssembliesAreLoadedFromTheAssembliesContainer()
		{
			var name = "Plugin" + Guid.NewGuid().ToString("N");
			var output = Path.Combine(Path.GetTempPath(), name + ".dll");
			// A small assembly is compiled to a temporary file, uploaded under its own name and
			// deleted locally, so Assembly.Load can find it only through the blob.
			var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
				new CompilerParameters { OutputAssembly = output }, "public static class Plugin { public static string Hello() { return \"hello\"; } }");
			Assert.Empty(compiled.Errors);
			var blob = Blobs.GetContainerReference("assemblies");
			blob.CreateIfNotExists();
			blob.GetBlockBlobReference(name).UploadFromFile(output);
			File.Delete(output);

			// Constructing the element is expected to hook assembly loading up to the assemblies
			// container. The instance itself is not kept.
			new WorkflowTransportElement { RepositorySettingName = "UseDevelopmentStorage=true", ContainerNameForAssemblies = "assemblies" };
			var loaded = Assembly.Load(name);
			Assert.Equal("hello", loaded.GetType("Plugin").GetMethod("Hello").Invoke(null, null));
		}

		[Fact]
		public void NoneUserNameValidatorAcceptsAnyUser()
		{
			// The test passes as long as Validate throws nothing for an arbitrary user name and
			// password.
			new NoneUserNameValidator().Validate("anyone", "anything");
		}
	}
}
