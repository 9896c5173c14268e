using System;
using System.Activities;
using System.Activities.XamlIntegration;
using System.IO;

namespace WelvaLix.Examples
{
	/// <summary>Runs the workflow XAML file named on the command line and prints its outputs.</summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: RunWorkflow.exe <workflow.xaml>");
				return 2;
			}
			Activity workflow;
			using (var stream = File.OpenRead(args[0]))
				workflow = ActivityXamlServices.Load(stream);
			foreach (var output in WorkflowInvoker.Invoke(workflow))
				Console.WriteLine("{0} = {1}", output.Key, output.Value);
			return 0;
		}
	}
}
