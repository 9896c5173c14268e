using System;
using System.Activities;
using System.Collections.Generic;
using System.Xml.Linq;
using WelvaLix.MessageMediationActivityLibrary;
using Xunit;

namespace WelvaLix.Tests
{
	public class ActivityTests
	{
		[Fact]
		public void AssignToXmlCopiesItsValue()
		{
			var x = new XElement("a", "1");
			var outputs = WorkflowInvoker.Invoke(new AssignToXml { Value = new InArgument<XElement>(c => x) });
			Assert.Same(x, outputs["To"]);
		}

		[Fact]
		public void GetWorkflowIdGivesTheInstanceId()
		{
			Assert.NotEqual(Guid.Empty, WorkflowInvoker.Invoke<Guid>(new GetWorkflowID()));
		}
	}
}
