/*
 * Runs each activity of the mediation library through WorkflowInvoker and checks its outputs, the
 * exceptions it throws and the tracking records it writes. Arguments come from In, which wraps a
 * fixed value in a lambda. Track runs an activity once with a RecordingParticipant added as an
 * extension, so a test can read the custom records that run produced. Messages are made with
 * Message.CreateMessage and compared through the library's ToXml and ToXmlBody helpers. The HTTP
 * test borrows HttpHelperTests as a local server, and the console test swaps Console.In and
 * Console.Out for its own length.
 */
using System;
using System.Activities;
using System.Activities.Tracking;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceModel.Channels;
using System.Xml.Linq;
using WelvaLix.MessageMediationActivityLibrary;
using Xunit;

namespace WelvaLix.Tests
{
	/// <summary>Keeps the tracking records that reach it.</summary>
	public class RecordingParticipant : TrackingParticipant
	{
		/// <summary>
		/// Filled by Track, which casts every record to CustomTrackingRecord, so the tests that
		/// read it expect only custom records, such as those Log writes, to arrive.
		/// </summary>
		public readonly List<CustomTrackingRecord> Records = new List<CustomTrackingRecord>();

		protected override void Track(TrackingRecord record, TimeSpan timeout) { Records.Add((CustomTrackingRecord)record); }
	}

	public class Person
	{
		public string Name { get; set; }
		public int Age { get; set; }
	}

	public class ActivityTests
	{
		private const string Stylesheet = @"<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
  <xsl:param name='greeting'/>
  <xsl:template match='/'>
    <s:Envelope xmlns:s='http://www.w3.org/2003/05/soap-envelope' xmlns:a='http://www.w3.org/2005/08/addressing'>
      <s:Header><a:Action s:mustUnderstand='1'>urn:act</a:Action></s:Header>
      <s:Body><hello><xsl:value-of select='$greeting'/><xsl:value-of select='/in/@n'/></hello></s:Body>
    </s:Envelope>
  </xsl:template>
</xsl:stylesheet>";

		/// <summary>
		/// A lambda is used rather than a literal because a literal argument holds only value types
		/// and strings; the lambda also returns the same instance on every read, which the
		/// Assert.Same on AssignToXml relies on.
		/// </summary>
		private static InArgument<T> In<T>(T value) { return new InArgument<T>(c => value); }

		/// <summary>
		/// Invokes the activity once, with an empty input dictionary when none is given, and
		/// returns the participant so its Records can be checked after the run.
		/// </summary>
		private static RecordingParticipant Track(Activity activity, IDictionary<string, object> inputs = null)
		{
			var participant = new RecordingParticipant();
			var invoker = new WorkflowInvoker(activity);
			invoker.Extensions.Add(participant);
			invoker.Invoke(inputs ?? new Dictionary<string, object>());
			return participant;
		}

		[Fact]
		public void CreateMessageTransformsParametersIntoAMessageWithHeaders()
		{
			var create = new CreateMessage
			{
				Mediator = In(XElement.Parse(Stylesheet)),
				MessageVersion = MessageVersionOption.Soap12WSAddressing10,
				Headers = new InArgument<object>(c => XElement.Parse("<Header><h xmlns='urn:h'>v</h></Header>")),
			};
			// Each Parameters entry reaches the stylesheet as the xsl:param of the same name, here
			// greeting.
			create.Parameters.Add("greeting", new InArgument<string>("hi "));
			var message = (Message)WorkflowInvoker.Invoke(create)["Message"];
			Assert.Equal(MessageVersion.Soap12WSAddressing10, message.Version);
			Assert.Equal("hi ", message.ToXmlBody().Value);
			Assert.Equal("v", message.Headers.GetHeader<string>("h", "urn:h"));
		}

		[Fact]
		public void CreateMessageRejectsBadStylesheetsAndHeaders()
		{
			var bad = new CreateMessage { Mediator = In(new XElement("notxsl")) };
			// A root that is not an xsl:stylesheet fails while the transform is being loaded; a
			// header value of 42 instead of an element fails with 'Wrong MessageHeader type',
			// carried as the inner exception.
			Assert.Contains("XslCompiledTransform loading", Assert.ThrowsAny<Exception>(() => WorkflowInvoker.Invoke(bad)).Message);
			var wrongHeader = new CreateMessage { Mediator = In(XElement.Parse(Stylesheet)), Headers = new InArgument<object>(c => 42) };
			Assert.Equal("Wrong MessageHeader type", Assert.ThrowsAny<Exception>(() => WorkflowInvoker.Invoke(wrongHeader)).InnerException.Message);
		}

		[Fact]
		public void TransformAppliesXsltToAnElement()
		{
			var xslt = XElement.Parse(@"<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>
  <xsl:param name='p'/><xsl:template match='/in'><out><xsl:value-of select='concat($p, @n)'/></out></xsl:template></xsl:stylesheet>");
			var transform = new Transform { Input = In(new XElement("in", new XAttribute("n", "7"))), Mediator = In(xslt) };
			transform.Parameters.Add("p", new InArgument<string>("n="));
			// concat($p, @n) with p set to 'n=' and n set to '7' gives n=7.
			Assert.Equal("n=7", ((XElement)WorkflowInvoker.Invoke(transform)["Output"]).Value);
			var broken = new Transform { Input = In(new XElement("in")), Mediator = In(new XElement("x")) };
			Assert.Contains("loading", Assert.ThrowsAny<Exception>(() => WorkflowInvoker.Invoke(broken)).Message);
		}

		[Fact]
		public void AssignToMessageAndAssignToXmlNeedAValue()
		{
			// The envelope written by ToXml keeps its action, so AssignToMessage gives back a
			// message with action urn:a.
			var envelope = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:a", new XElement("b", "x").CreateReader()).ToXml();
			var message = (Message)WorkflowInvoker.Invoke(new AssignToMessage { Value = In(envelope) })["To"];
			Assert.Equal("urn:a", message.Headers.Action);
			// A plain element is not a SOAP envelope and gives XmlFormatException, while a null
			// value gives an ArgumentNullException whose ParamName names the activity and its
			// argument.
			Assert.Throws<XmlFormatException>(() => WorkflowInvoker.Invoke(new AssignToMessage { Value = In(new XElement("plain")) }));
			Assert.Equal("AssignToMessage.Value", Assert.Throws<ArgumentNullException>(() => WorkflowInvoker.Invoke(new AssignToMessage { Value = In<XElement>(null) })).ParamName);
			var x = new XElement("a");
			// AssignToXml hands back the very element it was given, not a copy.
			Assert.Same(x, WorkflowInvoker.Invoke(new AssignToXml { Value = In(x) })["To"]);
			Assert.Throws<ArgumentNullException>(() => WorkflowInvoker.Invoke(new AssignToXml { Value = In<XElement>(null) }));
		}

		[Fact]
		public void AssignFromXmlReadsChildrenOrAttributes()
		{
			// The children are in namespace urn:r while the To keys are bare local names, so
			// matching goes by local name; the Key and Value pairs under d become a dictionary,
			// and the two l elements become one sequence.
			var children = new AssignFromXml { From = In(XElement.Parse("<r xmlns='urn:r'><n>5</n><s>t</s><d><i><Key>k</Key><Value>v</Value></i></d><l>a</l><l>b</l></r>")) };
			children.To.Add("n", new OutArgument<int>());
			children.To.Add("s", new OutArgument<string>());
			children.To.Add("d", new OutArgument<Dictionary<string, string>>());
			// No element is named '// note', and with ValidateName left off this output does not
			// make the run fail.
			children.To.Add("// note", new OutArgument<string>());
			children.To.Add("l", new OutArgument<IEnumerable<string>>());
			var outputs = WorkflowInvoker.Invoke(children);
			Assert.Equal(new[] { "a", "b" }, outputs["l"]);
			Assert.Equal(5, outputs["n"]);
			Assert.Equal("t", outputs["s"]);
			Assert.Equal("v", ((Dictionary<string, string>)outputs["d"])["k"]);

			// The element has no children, so id is read from the attribute and converted to a
			// Guid.
			var attributes = new AssignFromXml { From = In(XElement.Parse("<r id='3f2504e0-4f89-11d3-9a0c-0305e82c3301'/>")) };
			attributes.To.Add("id", new OutArgument<Guid>());
			Assert.Equal(new Guid("3f2504e0-4f89-11d3-9a0c-0305e82c3301"), WorkflowInvoker.Invoke(attributes)["id"]);

			// Under ValidateName a To name with no matching element gives XmlFormatException; a
			// target type with no conversion, here Uri, gives NotSupportedException.
			var strict = new AssignFromXml { From = In(XElement.Parse("<r><a>1</a></r>")), ValidateName = true };
			strict.To.Add("missing", new OutArgument<string>());
			Assert.Throws<XmlFormatException>(() => WorkflowInvoker.Invoke(strict));
			var unsupported = new AssignFromXml { From = In(XElement.Parse("<r><a>1</a></r>")) };
			unsupported.To.Add("a", new OutArgument<Uri>());
			Assert.Throws<NotSupportedException>(() => WorkflowInvoker.Invoke(unsupported));
		}

		[Fact]
		public void DictionariesAreReadAndWritten()
		{
			var dictionary = new Dictionary<string, string> { { "n", "4" } };
			// The stored strings are converted to each output's type: '4' becomes the int 4, and
			// '<e>1</e>' is parsed into an XElement whose value is 1.
			var from = new AssignFromDictionary<string> { From = In(dictionary) };
			from.To.Add("n", new OutArgument<int>());
			Assert.Equal(4, WorkflowInvoker.Invoke(from)["n"]);
			var xml = new AssignFromDictionary<string> { From = In(new Dictionary<string, string> { { "e", "<e>1</e>" } }) };
			xml.To.Add("e", new OutArgument<XElement>());
			Assert.Equal("1", ((XElement)WorkflowInvoker.Invoke(xml)["e"]).Value);
			// Here a missing key under ValidateName gives an ArgumentException that names the key,
			// and a null From gives one that mentions From.
			var strict = new AssignFromDictionary<string> { From = In(dictionary), ValidateName = true };
			strict.To.Add("x", new OutArgument<int>());
			Assert.Contains("'x' doesn't exist", Assert.Throws<ArgumentException>(() => WorkflowInvoker.Invoke(strict)).Message);
			Assert.Contains("From", Assert.Throws<ArgumentException>(() => WorkflowInvoker.Invoke(new AssignFromDictionary<string> { From = In<Dictionary<string, string>>(null) })).Message);

			// The dictionary arrives through the To input holding a = 0 and leaves with a = 1, so
			// parameters overwrite keys that already exist; the value 'ignored' given for
			// WorkflowInstanceId is replaced by a string that parses as a Guid.
			var to = new AssignToDictionary<string> { To = new InOutArgument<Dictionary<string, string>>() };
			to.Parameters.Add("a", new InArgument<string>("1"));
			to.Parameters.Add("WorkflowInstanceId", new InArgument<string>("ignored"));
			var result = (Dictionary<string, string>)WorkflowInvoker.Invoke(to, new Dictionary<string, object> { { "To", new Dictionary<string, string> { { "a", "0" } } } })["To"];
			Assert.Equal("1", result["a"]);
			Assert.True(Guid.TryParse(result["WorkflowInstanceId"], out _));
			Assert.Contains("'To' nust be initiated", Assert.Throws<ArgumentException>(() => WorkflowInvoker.Invoke(new AssignToDictionary<string> { To = new InOutArgument<Dictionary<string, string>>() }, new Dictionary<string, object> { { "To", null } })).Message);
		}

		[Fact]
		public void Assign2SetsPropertiesOfAnObject()
		{
			// Each parameter name must be a property of Person: Name and Age are set on the object
			// passed in as To, and Height, which Person lacks, gives an ArgumentException naming
			// it.
			var assign = new Assign2<Person> { To = new InOutArgument<Person>() };
			assign.Parameters.Add("Name", new InArgument<string>("Ann"));
			assign.Parameters.Add("Age", new InArgument<int>(30));
			var person = (Person)WorkflowInvoker.Invoke(assign, new Dictionary<string, object> { { "To", new Person() } })["To"];
			Assert.Equal("Ann", person.Name);
			Assert.Equal(30, person.Age);
			var unknown = new Assign2<Person> { To = new InOutArgument<Person>() };
			unknown.Parameters.Add("Height", new InArgument<int>(1));
			Assert.Contains("'Height' doesn't exist", Assert.Throws<ArgumentException>(() => WorkflowInvoker.Invoke(unknown, new Dictionary<string, object> { { "To", new Person() } })).Message);
			Assert.Contains("nust be initiated", Assert.Throws<ArgumentException>(() => WorkflowInvoker.Invoke(new Assign2<Person> { To = new InOutArgument<Person>() }, new Dictionary<string, object> { { "To", null } })).Message);
		}

		[Fact]
		public void LogTracksItsParametersSelectedByTheProfile()
		{
			// Text becomes the record's Name and Severity its Level; each parameter goes into Data
			// under its own name, an int as it is and a Message as its envelope XElement.
			var log = new Log { Text = "step", Severity = System.Diagnostics.TraceLevel.Warning };
			log.Parameters.Add("n", new InArgument<int>(3));
			log.Parameters.Add("m", new InArgument<Message>(c => Message.CreateMessage(MessageVersion.Soap11, "urn:log")));
			var record = Track(log).Records.Single();
			Assert.Equal("step", record.Name);
			Assert.Equal(System.Diagnostics.TraceLevel.Warning, record.Level);
			Assert.Equal(3, record.Data["n"]);
			Assert.Equal("Envelope", ((XElement)record.Data["m"]).Name.LocalName);
			Assert.Equal("Log", record.Activity.Name);

			// Logging a message leaves it readable to later steps: an In message is only looked at,
			// an InOut one is given back as a fresh copy. Messages that can't be read are reported.
			var kept = Message.CreateMessage(MessageVersion.Soap11, "urn:kept", new XElement("b", "v").CreateReader());
			var read = Message.CreateMessage(MessageVersion.Soap11, "urn:read");
			// ToXml reads the body of read here and uses it up, so the Log finds it already read
			// for both read1 and read2.
			read.ToXml();
			var messages = new Log { Text = "messages" };
			messages.Parameters.Add("in", new InArgument<Message>(c => kept));
			messages.Parameters.Add("inOut", new InOutArgument<Message>());
			messages.Parameters.Add("read1", new InArgument<Message>(c => read));
			messages.Parameters.Add("read2", new InArgument<Message>(c => read));
			var data = Track(messages, new Dictionary<string, object> { { "inOut", Message.CreateMessage(MessageVersion.Soap11, "urn:io", new XElement("io")) } }).Records.Single().Data;
			Assert.Equal("v", kept.ToXmlBody().Value);
			Assert.Equal("Envelope", ((XElement)data["inOut"]).Name.LocalName);
			// The unreadable message shows up only as the LogInternalError key; the run itself
			// does not throw.
			Assert.True(data.ContainsKey("LogInternalError"));

			// The profile's only query asks for records named other, and this Log has no Text, so
			// nothing passes the profile and the participant receives no record.
			var participant = new RecordingParticipant { TrackingProfile = new TrackingProfile() };
			participant.TrackingProfile.Queries.Add(new CustomTrackingQuery { Name = "other", ActivityName = "*" });
			var invoker = new WorkflowInvoker(new Log());
			invoker.Extensions.Add(participant);
			invoker.Invoke();
			Assert.Empty(participant.Records);
		}

		[Fact]
		public void IfThenRunsItsBodyOnlyWhenTrue()
		{
			// Condition is a plain bool, and the body is set as the Handler of Body; its one
			// record, named body, shows whether it ran.
			Func<bool, IfThen> make = condition => new IfThen { Condition = condition, Body = { Handler = new Log { Text = "body" } } };
			Assert.Equal("body", Track(make(true)).Records.Single().Name);
			Assert.Empty(Track(make(false)).Records);
			// Its missing body is only a warning, which does not stop the run.
			Assert.Empty(Track(new IfThen { Condition = true }).Records);
		}

		[Fact]
		public void ConsoleActivitiesReadTheirAnswer()
		{
			// A fresh temp folder holding a.xml and b.xml, which the finally block deletes
			// whatever the outcome.
			var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			File.WriteAllText(Path.Combine(dir, "a.xml"), "<a/>");
			File.WriteAllText(Path.Combine(dir, "b.xml"), "<b/>");
			// The console streams belong to the whole process, so the originals are kept here and
			// restored in finally.
			var input = Console.In;
			var output = Console.Out;
			try
			{
				Console.SetOut(new StringWriter());
				Console.SetIn(new StringReader("@x\n9\n1\n\n"));
				// ReadLine takes the first line, @x, and gives back <x> through OutputFormat; the
				// remaining lines are left for the SelectFileName calls.
				Assert.Equal("<x>", WorkflowInvoker.Invoke(new ReadLine { Prompt = "?", OutputFormat = "<{0}>" }));
				Assert.Equal(Path.Combine(dir, "b.xml"), WorkflowInvoker.Invoke(new SelectFileName { Prompt = "pick", DirectoryPathName = dir }));
				// Enter over a directory with no matching file selects nothing.
				Assert.Null(WorkflowInvoker.Invoke(new SelectFileName { Prompt = "pick", DirectoryPathName = dir, SearchPattern = "*.none" }));
			}
			finally
			{
				Console.SetIn(input);
				Console.SetOut(output);
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void SendHttpRequestPostsContentWithHeaders()
		{
			// Used here only as a loopback HTTP server that records each request in Seen and
			// answers ok.
			using (var server = new HttpHelperTests())
			{
				var participant = new RecordingParticipant();
				var invoker = new WorkflowInvoker(new SendHttpRequest
				{
					AddressUri = server.Address + "svc?q=1",
					Method = HttpMethods.POST,
					Content = new InArgument<HttpContent>(c => new StringContent("body")),
					Headers = new InArgument<NameValueCollection>(c => new NameValueCollection { { "Authorization", "me" } }),
				});
				invoker.Extensions.Add(participant);
				var response = (HttpResponseMessage)invoker.Invoke()["Result"];
				Assert.Equal("ok", response.Content.ReadAsStringAsync().Result);
				// Each Seen entry lists the method, the path, Authorization, x-ms-blob-type and
				// the body; with no blob type, two spaces come before the body.
				Assert.Contains("POST /svc me  body", server.Seen);
				Assert.Equal("POST " + server.Address + "svc", participant.Records.Single().Name);
			}
			// Inside a Sequence, the missing required Content argument fails validation with an
			// InvalidWorkflowException naming the activity, so the address on port 1 is never
			// contacted.
			var unset = new System.Activities.Statements.Sequence { Activities = { new SendHttpRequest { AddressUri = "http://127.0.0.1:1/" } } };
			Assert.Contains("'SendHttpRequest': Value for a required activity argument 'Content' was not supplied", Assert.Throws<InvalidWorkflowException>(() => WorkflowInvoker.Invoke(unset)).Message);
		}
	}
}
