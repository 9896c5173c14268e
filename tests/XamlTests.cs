/*
 * Tests the workflow activities in three ways. One builds an EnterpriseVariableScope in code and
 * runs it. One loads and runs a designer-style XAML workflow against a local recording service and
 * a tracking participant. One checks how a broken Visual Basic expression reports its error. The
 * Vb and VbTo helpers wrap expression text as input and output arguments that are compiled and
 * bound when the workflow runs.
 */
using System;
using System.Activities;
using System.Activities.Statements;
using System.Activities.XamlIntegration;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.VisualBasic.Activities;
using WelvaLix.MessageMediationActivityLibrary;
using Xunit;

namespace WelvaLix.Tests
{
	/// <summary>The shared values that EnterpriseVariableScope's "_" variables read through EVar.</summary>
	public class EnterpriseVariables
	{
		/// <summary>
		/// Keyed by the name the scope builds, either the bare name or the display name plus a dot
		/// plus the bare name.
		/// </summary>
		public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

		/// <summary>
		/// A missing name throws KeyNotFoundException, and a stored value of another type fails the
		/// cast.
		/// </summary>
		public T GetValue<T>(string name) { return (T)Values[name]; }
	}

	public class XamlTests
	{
		private static InArgument<XElement> Vb(string expression) { return new InArgument<XElement>(new VisualBasicValue<XElement>(expression)); }
		/// <summary>
		/// Builds a reference rather than a value, so the expression must name a variable or
		/// argument that can be assigned.
		/// </summary>
		private static OutArgument<XElement> VbTo(string expression) { return new OutArgument<XElement>(new VisualBasicReference<XElement>(expression)); }

		[Fact]
		public void EnterpriseVariableScopeRunsChildrenInTurnWithSharedVariables()
		{
			foreach (var fullName in new[] { false, true })
			{
				var values = new EnterpriseVariables();
				// With the display name "Orders", the underscore variable _Timeout reads
				// "Orders.Timeout" in full-name mode and "Timeout" otherwise.
				values.Values[fullName ? "Orders.Timeout" : "Timeout"] = 30;
				var scope = new EnterpriseVariableScope { DisplayName = "Orders", VariableFullName = fullName };
				scope.Variables.Add(new Variable<int>("_Timeout"));
				scope.Variables.Add(new Variable<XElement>("first"));
				scope.Activities.Add(new AssignToXml { Value = Vb("<t><%= _Timeout %></t>"), To = VbTo("first") });
				scope.Activities.Add(new AssignToXml { Value = Vb("<u><%= first.Value + 1 %></u>"), To = VbTo("result") });
				var workflow = new DynamicActivity
				{
					Implementation = () => new Sequence { Variables = { new Variable<EnterpriseVariables>("EVar", c => values) }, Activities = { scope } }
				};
				workflow.Properties.Add(new DynamicActivityProperty { Name = "result", Type = typeof(OutArgument<XElement>) });
				Assert.Equal("31", ((XElement)WorkflowInvoker.Invoke(workflow)["result"]).Value);
			}
			var named = new EnterpriseVariableScope { DisplayName = "Orders", VariableFullName = true };
			named.Variables.Add(new Variable<List<string>>("_Names"));
			// The generated default spells out the full generic type in Visual Basic syntax and
			// drops the leading underscore from the key.
			Assert.Equal("EVar.GetValue(Of System.Collections.Generic.List(Of System.String))(\"Orders.Names\")", ((VisualBasicValue<List<string>>)named.Variables[0].Default).ExpressionText);
			Assert.Throws<Exception>(() => named.Activities.Add(null));
		}

		[Fact]
		public void WorkflowXamlLoadsAndRunsOnItsInputs()
		{
			using (var service = new RecordingService())
			{
				// The designer's form: generic activities with property elements, short assembly names, Send content.
				var xaml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "Order.xaml")).Replace("http://127.0.0.1:8000/recorder", service.Address.ToString());
				Activity workflow;
				using (var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xaml))) workflow = ActivityXamlServices.Load(stream);
				Assert.True(((DynamicActivity)workflow).Properties.Contains("_inMessage"));
				var participant = new RecordingParticipant();
				var invoker = new WorkflowInvoker(workflow);
				invoker.Extensions.Add(participant);
				var outputs = invoker.Invoke(new Dictionary<string, object> { { "order", XElement.Parse("<order><qty>3</qty><price>2.5</price></order>") } });
				// 3 × 2.5 gives 7.5, and this order is not flagged big.
				Assert.Equal("<total big=\"false\">7.5</total>", ((XElement)outputs["total"]).ToString(SaveOptions.DisableFormatting));
				Assert.Equal("7.5", participant.Records.Single().Data["amount"].ToString());
				Assert.Equal("{\"amount\":7.5}", participant.Records.Single().Data["prices"]);
				Assert.Equal("<order-total to=\"http://orders.example:8080/\">7.5</order-total>", service.Received.Single().Descendants("order-total").Single().ToString());

				var big = invoker.Invoke(new Dictionary<string, object> { { "order", XElement.Parse("<order><qty>300</qty><price>2</price></order>") } });
				Assert.Equal("true", ((XElement)big["total"]).Attribute("big").Value);
				// The participant is shared across both runs, so the count covers every record
				// from both of them.
				Assert.Equal(1, participant.Records.Count(r => r.Name == "big order"));
			}
			var unknown = "<Activity x:Class='U' xmlns='http://schemas.microsoft.com/netfx/2009/xaml/activities' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'><Sequence><Missing.Activities /></Sequence></Activity>";
			// An element whose type cannot be resolved fails the load, and the message names that
			// element.
			Assert.Contains("Missing.Activities", Assert.Throws<InvalidOperationException>(() => ActivityXamlServices.Load(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(unknown)))).Message);
		}

		[Fact]
		public void ExpressionErrorsNameTheExpression()
		{
			var broken = new AssignToXml { Value = Vb("<a><%= missing %></a>") };
			// The undeclared identifier makes the expression fail when it is compiled, and the
			// error names it.
			Assert.Contains("missing", Assert.Throws<InvalidOperationException>(() => WorkflowInvoker.Invoke(broken)).Message);
		}
	}
}
