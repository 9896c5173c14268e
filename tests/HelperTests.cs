/*
 * Checks the library's extension helpers for XElement, strings, dictionaries, collections,
 * objects, WCF messages, HTTP clients and tasks; each assert pairs one input with the result or
 * exception it gives. HttpHelperTests also runs a loopback HttpListener that records and answers
 * every request, and ActivityTests uses it as a server too. The assembly attributes run the tests
 * one at a time and hand the ordering of collections to SimulatorTestsLast.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using WelvaLix.MessageMediationActivityLibrary;
using Xunit;
using Xunit.Abstractions;

// The tests share Mono's configuration system and local ports, so they run one at a time, and
// SimulatorTests last: Mono's metadata exchange client swaps the program's configuration for the
// web's, which the other tests read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("WelvaLix.Tests.SimulatorTestsLast", "WelvaLix.Tests")]

namespace WelvaLix.Tests
{
	public class SimulatorTestsLast : ITestCollectionOrderer
	{
		public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
		{
			// OrderBy on a bool key puts false first, so collections whose name ends in
			// .SimulatorTests come after all others; the rest go in ordinal name order.
			return testCollections.OrderBy(c => c.DisplayName.EndsWith(".SimulatorTests")).ThenBy(c => c.DisplayName, StringComparer.Ordinal);
		}
	}

	public class XElementHelperTests
	{
		/// <summary>
		/// The default namespace urn:t covers every child, so lookups below use names qualified
		/// with t; the Property elements with Key and Value children are the shape ToDictionary
		/// reads.
		/// </summary>
		private static readonly XElement Doc = XElement.Parse(
			"<r xmlns='urn:t' id='7'><Property><Key>a</Key><Value>1</Value></Property><Property><Key>b</Key><Value>2</Value></Property><n>42</n></r>");

		[Fact]
		public void ReadsPropertiesChildrenAndXPath()
		{
			XNamespace t = "urn:t";
			// The element form yields a = 1 and b = 2 as strings, and the generic form over the
			// Property elements converts the values, giving the int 2 for b.
			Assert.Equal(new Dictionary<string, string> { { "a", "1" }, { "b", "2" } }, Doc.ToDictionary());
			Assert.Equal(2, Doc.Elements(t + "Property").ToDictionary<int>()["b"]);
			Assert.Equal(42, Doc.RequiredElement(t + "n").ValueMustBeInt());
			Assert.Equal(7, Doc.AttributeValueMustBeInt("id"));
			Assert.Equal("x", Doc.ValueOrDefault(t + "missing", "x"));
			// XName.Get("t", "urn:t") binds the prefix t to urn:t for the XPath; passing false
			// gives null when nothing matches, where the default throws, as the next test shows.
			Assert.Equal("42", Doc.XPathSelectElement("//t:n", XName.Get("t", "urn:t")).Value);
			Assert.Null(Doc.XPathSelectElement("//t:none", XName.Get("t", "urn:t"), false));
		}

		[Fact]
		public void ChecksThrowXmlFormatException()
		{
			XNamespace t = "urn:t";
			// The exception carries the failing element in Xml, and a null element fails the same
			// way rather than with a NullReferenceException.
			var e = Assert.Throws<XmlFormatException>(() => Doc.MustBe("other"));
			Assert.Same(Doc, e.Xml);
			Assert.Throws<XmlFormatException>(() => ((XElement)null).MustBe("r"));
			Assert.Throws<XmlFormatException>(() => Doc.RequiredElement(t + "missing"));
			Assert.Throws<XmlFormatException>(() => Doc.RequiredAttribute("missing"));
			Assert.Throws<XmlFormatException>(() => Doc.MustNotExist(t + "n"));
			Assert.Throws<XmlFormatException>(() => Doc.XPathSelectElement("//t:none", XName.Get("t", "urn:t")));
			Assert.Throws<XmlFormatException>(() => new XElement("x", "no").ValueMustBeInt());
		}

		[Fact]
		public void RecognisesSoapEnvelopes()
		{
			var message = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:act", new XElement("body", "hi"));
			var xml = message.ToXml();
			Assert.Equal(MessageVersion.Soap12WSAddressing10, xml.GetMessageVersion());
			// An element that is not an envelope has no message version, and ToMessage rebuilds a
			// message whose body reads back as hi.
			Assert.Null(new XElement("plain").GetMessageVersion());
			Assert.Equal("hi", xml.ToMessage().ToXmlBody().Value);
		}
	}

	/// <summary>
	/// Next refers back to its own type, Notes holds arbitrary objects and Tag has no properties,
	/// so ToXml can be tried on nulls, object arrays and empty types.
	/// </summary>
	[System.Xml.Serialization.XmlRoot("card")]
	public class Card
	{
		public Card Next { get; set; }
		public int[] Marks { get; set; }
		public object[] Notes { get; set; }
		public Tag Tag { get; set; }
	}

	[System.Xml.Serialization.XmlRoot("tag")]
	public class Tag { }

	public class StringAndCollectionHelperTests
	{
		[Fact]
		public void ConvertsAndChecksStrings()
		{
			Assert.Equal("a", "{ a }".TrimBrackets());
			// With true the prefix check ignores case, so key:b matches KEY: and the rest, b, is
			// returned.
			Assert.Equal("b", "key:b".MustStartWithAndGetAfter("KEY:", true, "no key"));
			// MustAdd joins items with ' | ' and compares whole items, so bc joins abc even though
			// it is a substring, while Y added to x | y with true throws below.
			Assert.Equal("x | y", "x".MustAdd("y", true, "dup"));
			Assert.Equal("abc | bc", "abc".MustAdd("bc", true, "dup"));
			// Pairs split on ; and each pair on its first =, so B=x=y keeps x=y as its value.
			Assert.Equal(new Dictionary<string, string> { { "A", "1" }, { "B", "x=y" } }, "A=1; B=x=y".ToDictionary());
			Assert.Equal(TimeSpan.FromMinutes(1), "t=00:01:00".ToDictionary<TimeSpan>(';')["t"]);
			// The two strings differ only by the trailing =, and the true flag lets the unpadded
			// one through; NotBase64 returns plain text unchanged and gives the words Base64 text
			// for Base64 input.
			Assert.Equal("hello", "aGVsbG8".FromBase64(true));
			Assert.True("aGVsbG8=".IsBase64());
			Assert.Equal("plain text", "plain text".NotBase64());
			Assert.Equal("Base64 text", "aGVsbG8=".NotBase64());
			Assert.True("1.5".IsNumeric());
		}

		[Fact]
		public void StringChecksThrowTheirMessage()
		{
			// The message is formatted with the extra arguments, so 'no brackets {0}' with 1 gives
			// 'no brackets 1'; these string checks throw a plain Exception.
			Assert.Equal("no brackets 1", Assert.Throws<Exception>(() => "a}".MustTrimBrackets("no brackets {0}", 1)).Message);
			Assert.Throws<Exception>(() => "x | y".MustAdd("Y", true, "dup"));
			Assert.Throws<Exception>(() => "a".MustBe("b", false, "differs"));
			Assert.Throws<Exception>(() => "".NotNullOrEmpty("empty"));
			Assert.Throws<Exception>(() => "???".FromBase64("bad {0}", "base64"));
			Assert.Throws<NotSupportedException>(() => "a=1".ToDictionary<Version>());
		}

		[Fact]
		public void DictionaryItemsAreRequired()
		{
			var d = new Dictionary<string, string> { { "a", "1" } };
			Assert.Equal("1", d.RequiredItemElse("missing", "a"));
			Assert.Equal("z", d.RequiredItemOrDefault("b", "z"));
			// For a new key the value is added and returned; for an existing key the joined '1 |
			// 3' is returned, yet ToXml below still shows a as 1.
			Assert.Equal("2", d.RequiredAddValue("b", "2", "dup"));
			Assert.Equal("1 | 3", d.RequiredAddValue("a", "3", "dup"));
			Assert.Equal("<root><a>1</a><b>2</b></root>", d.ToXml().ToString(SaveOptions.DisableFormatting));
			// The message is formatted from its arguments, while an empty key or a null dictionary
			// gives ArgumentNullException instead.
			Assert.Equal("key c", Assert.Throws<ArgumentException>(() => d.RequiredItem("c", "key {0}", "c")).Message);
			Assert.Throws<ArgumentException>(() => d.RequiredItem("c"));
			Assert.Throws<ArgumentNullException>(() => d.RequiredItem(""));
			Assert.Throws<ArgumentNullException>(() => ((Dictionary<string, string>)null).RequiredItem("a"));
		}

		[Fact]
		public void CollectionsListsAndIntegers()
		{
			var nv = new NameValueCollection { { "k", "v" } };
			Assert.Equal("v", nv.ToDictionary()["k"]);
			// The default separator is ' | ', and a char argument replaces it.
			Assert.Equal("1 | 2", new[] { 1, 2 }.ConvertToString());
			Assert.Equal("1;2", new[] { 1, 2 }.ConvertToString(';'));
			Assert.True(new[] { "urn:a/*", "x" }.ContainsAny("URN:A/op"));
			Assert.False(new[] { "urn:a/?" }.ContainsAny("urn:a/op"));
			// A passing check returns the value, 3 here; a failing one throws a plain Exception,
			// and zero counts as neither positive nor negative.
			Assert.Equal(3, 3.MustBePositive("p"));
			Assert.Throws<Exception>(() => 0.MustBePositive("p"));
			Assert.Throws<Exception>(() => 1.MustBeZero("z"));
			Assert.Throws<Exception>(() => 0.MustBeNegative("n"));
			Assert.Throws<Exception>(() => (-1).MustBePositiveOrZero("pz"));
		}

		[Fact]
		public void ExceptionDataAndObjectXml()
		{
			// Adding k again replaces its value instead of failing, and null is stored as an empty
			// string.
			var e = new InvalidOperationException().AddData("k", "v").AddData("k", null);
			Assert.Equal("", e.Data["k"]);
			// An anonymous object is written under the root name object, and array items as
			// elements named after the property with Child appended.
			var xml = new { Name = "n", Count = 2, Tags = new[] { "a" } }.ToXml();
			Assert.Equal("object", xml.Name.LocalName);
			Assert.Equal("2", xml.Element("Count").Value);
			Assert.Equal("a", xml.Element("Tags").Element("TagsChild").Value);
			Assert.True(typeof(int).IsSimpleType());
			// Null values, and root names without a namespace, are written too.
			var card = new Card { Notes = new object[] { "n", null }, Tag = new Tag() }.ToXml();
			Assert.Equal("card", card.Name.LocalName);
			Assert.Null(card.Element("Next"));
			Assert.Null(card.Element("Marks"));
			Assert.Equal(new[] { "n", "" }, card.Element("Notes").Elements().Select(x => x.Value));
			Assert.Equal("Tag", (string)card.Element("Tag").Attribute("type"));
			Assert.Equal(new[] { "a", "" }, new List<string> { "a", null }.ToXml().Elements().Select(x => x.Value));
			Assert.True(typeof(List<int>).IsEnumerable());
		}

		[Fact]
		public void DebugTextWriterDiscardsText()
		{
			var w = new DebugTextWriter();
			w.Write("text");
			w.WriteLine(42);
			Assert.NotNull(w.Encoding);
		}
	}

	public class MessageHelperTests
	{
		private static Message Create()
		{
			// Body hi, action urn:act and one header h in urn:h, shared by the tests below.
			var m = Message.CreateMessage(MessageVersion.Soap11, "urn:act", new XElement("body", "hi").CreateReader());
			m.Headers.Add(MessageHeader.CreateHeader("h", "urn:h", "value"));
			return m;
		}

		[Fact]
		public void HeadersAreReadCopiedAndRemoved()
		{
			var m = Create();
			Assert.Equal("value", m.Header<string>(XName.Get("h", "urn:h")));
			Assert.Equal("value", m.Headers.GetHeaderOrDefault<string>(XName.Get("h", "urn:h")));
			// With a default, a missing header yields that default; without one it throws
			// MessageHeaderException.
			Assert.Equal("d", m.Headers.GetHeaderOrDefault(XName.Get("none", "urn:h"), "d"));
			Assert.Throws<MessageHeaderException>(() => m.Headers.GetHeaderOrDefault<string>(XName.Get("none", "urn:h")));
			var other = Message.CreateMessage(MessageVersion.Soap11, "urn:other").CopyHeaderFrom(m, XName.Get("h", "urn:h"));
			Assert.Equal("value", other.Header<string>(XName.Get("h", "urn:h")));
			Assert.Equal(-1, m.RemoveHeader(XName.Get("h", "urn:h")).Headers.FindHeader("h", "urn:h"));
		}

		[Fact]
		public void ChangeVersionKeepsBodyAndHeaders()
		{
			// Converting from SOAP 1.1 to SOAP 1.2 with WS-Addressing keeps the action, the header
			// and the body.
			var changed = Create().ChangeVersion(MessageVersion.Soap12WSAddressing10);
			Assert.Equal(MessageVersion.Soap12WSAddressing10, changed.Version);
			Assert.Equal("urn:act", changed.Headers.Action);
			Assert.Equal("value", changed.Header<string>(XName.Get("h", "urn:h")));
			Assert.Equal("hi", changed.ToXmlBody().Value);
		}

		[Fact]
		public void CopiesBytesAndFaults()
		{
			var m = Create();
			var copy = MessageExtension.CreateMessageCopy(ref m);
			Assert.Contains("<body>hi</body>", System.Text.Encoding.UTF8.GetString(copy.GetMessageBytes()));
			// MustNotBeFault returns the same message when it is not a fault and throws
			// FaultException when it is.
			Assert.Same(m, m.MustNotBeFault());
			var fault = Message.CreateMessage(MessageVersion.Soap11, MessageFault.CreateFault(new FaultCode("Sender"), "broken"), "urn:fault");
			Assert.Throws<FaultException>(() => fault.MustNotBeFault());
		}
	}

	/// <summary>
	/// xUnit creates a new instance for each test, so each test, and each using block in
	/// ActivityTests, gets its own listener on a fresh port, which Dispose closes.
	/// </summary>
	public class HttpHelperTests : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly string address;
		private readonly List<string> seen = new List<string>();

		public string Address { get { return address; } }
		public List<string> Seen { get { return seen; } }

		public HttpHelperTests()
		{
			address = "http://127.0.0.1:" + FreePort() + "/";
			listener.Prefixes.Add(address);
			listener.Start();
			// Serves requests on a background task; once Dispose closes the listener, GetContext
			// throws and the loop returns.
			Task.Run(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext ctx;
					try { ctx = listener.GetContext(); } catch { return; }
					string body;
					using (var r = new StreamReader(ctx.Request.InputStream)) body = r.ReadToEnd();
					// The lock is needed because this runs apart from the thread of the test that
					// reads seen.
					lock (seen) seen.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " " + ctx.Request.Headers["Authorization"] + " " + ctx.Request.Headers["x-ms-blob-type"] + " " + body);
					// Paths ending in WRAPv0.9/ get a form-encoded token reply, with token tok%3D1
					// and an expiry of 60; every other path gets ok.
					var reply = System.Text.Encoding.UTF8.GetBytes(ctx.Request.Url.AbsolutePath.EndsWith("WRAPv0.9/") ? "wrap_access_token=tok%3D1&wrap_access_token_expires_in=60" : "ok");
					ctx.Response.OutputStream.Write(reply, 0, reply.Length);
					ctx.Response.Close();
				}
			});
		}

		/// <summary>
		/// Port 0 lets the system pick a free loopback port, which is read and released for the
		/// HttpListener.
		/// </summary>
		public static int FreePort()
		{
			var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			l.Start();
			var port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public void Dispose() { listener.Close(); }

		[Fact]
		public void SendsMessagesWithTokens()
		{
			using (var client = new HttpClient { BaseAddress = new Uri(address) })
			{
				// The account name and key go out as wrap_name and wrap_password in the first
				// request; the token comes back still encoded as tok%3D1, and SendMessage decodes
				// it into a WRAP access_token header carrying tok=1.
				var token = client.GetAcsToken("AccountName=me;AccountKey=secret", "http://scope/");
				Assert.Equal("tok%3D1", token);
				var response = client.SendMessage(address + "svc", new XElement("payload"), token);
				Assert.Equal("ok", response.Content.ReadAsStringAsync().Result);
				Assert.Contains("POST /svc WRAP access_token=\"tok=1\"  <payload />", seen);
				Assert.Contains("wrap_name=me&wrap_password=secret", seen[0]);
				Assert.StartsWith("Method: POST", response.ShowRequest());
			}
			Assert.Equal("(null)", ((HttpResponseMessage)null).ShowRequest());
			Assert.Throws<ArgumentNullException>(() => ((HttpRequestMessage)null).CreateResponse());
			// The header helpers return the content, so calls chain: X-One is added and then
			// removed, while X-Two stays.
			var content = new StringContent("x").AddHeader("X-One", "1").AddHeader(new NameValueCollection { { "X-Two", "2" } }).RemoveHeader("X-One");
			Assert.False(content.Headers.Contains("X-One"));
			Assert.True(content.Headers.Contains("X-Two"));
		}

		[Fact]
		public void PutsBlobsWithWebClient()
		{
			using (var client = new WebClient())
			{
				// ToBlob PUTs the text as a BlockBlob and returns the reply; the Authorization
				// header set once on the client goes out with both uploads.
				Assert.Equal("ok", client.AddHeader("Authorization", "a").ToBlob(address + "c/b", "<x/>"));
				client.ToBlob(address + "c/d", "<y/>");
			}
			Assert.Contains("PUT /c/b a BlockBlob <x/>", seen);
			Assert.Contains("PUT /c/d a BlockBlob <y/>", seen);
		}
	}

	public class TaskExtensionsTests
	{
		[Fact]
		public void ToApmCallsBackWithStateAndCarriesFaults()
		{
			var done = new ManualResetEventSlim();
			IAsyncResult seen = null;
			// The callback receives the same IAsyncResult that ToAPM returns, which carries the
			// state object and the task's result.
			var apm = Task.FromResult(5).ToAPM(r => { seen = r; done.Set(); }, "state");
			Assert.True(done.Wait(5000));
			Assert.Same(apm, seen);
			Assert.Equal("state", apm.AsyncState);
			Assert.Equal(5, apm.Result);
			// A null callback is accepted, and reading Result rethrows the task's exception
			// wrapped in an AggregateException.
			var failed = Task.Run(new Func<int>(() => { throw new InvalidOperationException("x"); })).ToAPM(null, "s");
			Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => failed.Result).InnerException);
		}
	}
}
