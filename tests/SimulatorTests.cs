/*
 * Checks WsdlHelper, which loads WSDL metadata from a reader, a local file or an HTTP
 * metadata-exchange address. Also checks MessageHelper.ShowMessage, which renders a message as
 * text. The HTTP test stands up a one-shot HttpListener that answers a single WS-Transfer Get with
 * a Metadata envelope wrapping the calc.wsdl file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Simulator1;
using Xunit;

namespace WelvaLix.Tests
{
	public class SimulatorTests
	{
		/// <summary>
		/// calc.wsdl sits next to the test assembly and describes one endpoint, ICalc, with a
		/// single Echo operation.
		/// </summary>
		private static readonly string Wsdl = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "calc.wsdl");

		[Fact]
		public void WsdlIsImportedFromAFile()
		{
			var endpoint = WsdlHelper.GetWsdlMetadata(XmlReader.Create(Wsdl)).ImportAllEndpoints().Single();
			Assert.Equal("http://127.0.0.1:8741/calc", endpoint.Address.Uri.AbsoluteUri);
			Assert.Equal("Echo", endpoint.Contract.Operations.Single().Name);
			Assert.Equal("ICalc", WsdlHelper.GetWsdlMetadata(Wsdl).ImportAllEndpoints().Single().Contract.Name);
			// A missing file and an unsupported scheme are rejected with plain Exceptions that
			// carry these messages.
			Assert.Equal("File doesn't exist", Assert.Throws<Exception>(() => WsdlHelper.GetWsdlMetadata(Wsdl + ".missing")).Message);
			Assert.Contains("Not supported schema", Assert.Throws<Exception>(() => WsdlHelper.GetWsdlMetadata("ftp://127.0.0.1/x")).Message);
		}

		[Fact]
		public void WsdlIsImportedByMetadataExchangeOverHttp()
		{
			var address = "http://127.0.0.1:" + HttpHelperTests.FreePort() + "/mex/";
			var listener = new HttpListener();
			listener.Prefixes.Add(address);
			listener.Start();
			// Serves exactly one request on a background task.
			var served = Task.Run(() =>
			{
				var context = listener.GetContext();
				var request = XElement.Load(context.Request.InputStream);
				// The reply uses the request's own SOAP namespace, so it fits the client's message
				// version. Its RelatesTo echoes the request's MessageID and is left empty if there
				// is none.
				XNamespace s = request.Name.Namespace, a = "http://www.w3.org/2005/08/addressing", mex = "http://schemas.xmlsoap.org/ws/2004/09/mex";
				var reply = new XElement(s + "Envelope",
					new XElement(s + "Header",
						new XElement(a + "Action", new XAttribute(s + "mustUnderstand", "1"), "http://schemas.xmlsoap.org/ws/2004/09/transfer/GetResponse"),
						new XElement(a + "RelatesTo", request.Descendants(a + "MessageID").Select(m => m.Value).FirstOrDefault())),
					new XElement(s + "Body", new XElement(mex + "Metadata",
						new XElement(mex + "MetadataSection", new XAttribute("Dialect", "http://schemas.xmlsoap.org/wsdl/"), new XAttribute("Identifier", "urn:calc"), XElement.Load(Wsdl)))));
				var bytes = Encoding.UTF8.GetBytes(reply.ToString());
				// Echoing the request's content type lets the client's encoder accept the reply.
				context.Response.ContentType = context.Request.ContentType;
				context.Response.OutputStream.Write(bytes, 0, bytes.Length);
				context.Response.Close();
			});
			try
			{
				Assert.Equal("Echo", WsdlHelper.GetWsdlMetadata(address).ImportAllEndpoints().Single().Contract.Operations.Single().Name);
				// Waiting on the task brings out any exception thrown while serving.
				served.Wait();
			}
			finally { listener.Close(); }
		}

		[Fact]
		public void MessageHelperShowsTheWholeEnvelope()
		{
			var message = Message.CreateMessage(MessageVersion.Soap11, "urn:a", new XElement("order", "1").CreateReader());
			// The message is passed by ref, so ShowMessage can hand the caller a message that is
			// still readable after it has been read.
			var text = MessageHelper.ShowMessage(ref message);
			Assert.Equal("1", XElement.Parse(text).Descendants("order").Single().Value);
			// The caller's message is still readable afterwards.
			Assert.Equal(text, MessageHelper.ShowMessage(ref message));
			message = null;
			// A null message yields an empty string instead of an exception.
			Assert.Equal(string.Empty, MessageHelper.ShowMessage(ref message));
		}
	}
}
