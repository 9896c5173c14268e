/*
 * Console activity that writes a cyan prompt, reads one line and returns it, optionally
 * reformatting and echoing it. Only Prompt is declared as a runtime argument; OutputFormat and
 * OutputEcho are plain properties fixed at design time.
 */
using System;
using System.Activities;
using System.Collections.ObjectModel;

namespace WelvaLix.MessageMediationActivityLibrary {
  public sealed class ReadLine : CodeActivity<string> {
    public InArgument<string> Prompt { get; set; }

    public string OutputFormat { get; set; }

    public bool OutputEcho { get; set; }

    protected override void CacheMetadata(CodeActivityMetadata metadata) {
      var runtimeArguments = new Collection<RuntimeArgument>();
      var argument = new RuntimeArgument("Prompt", typeof(string), ArgumentDirection.In);
      metadata.Bind(this.Prompt, argument);
      runtimeArguments.Add(argument);

      metadata.SetArgumentsCollection(runtimeArguments);
    }

    protected override string Execute(CodeActivityContext context) {
      Console.ForegroundColor = ConsoleColor.Cyan;

      Console.Write(Prompt.Get(context));
      Console.ForegroundColor = ConsoleColor.White;
      var result = Console.ReadLine();
      // Input starting with @ is passed without the @ into OutputFormat: with format "{0}.xml",
      // "@orders" returns "orders.xml". At end of input Console.ReadLine returns null, and that
      // null is returned.
      if (result != null && result.StartsWith("@") && !string.IsNullOrEmpty(OutputFormat))
        result = string.Format(OutputFormat, result.Substring(1));

      if (OutputEcho) {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine(result);
        Console.WriteLine();
        Console.ForegroundColor = ConsoleColor.White;
      }

      return result;
    }
  }
}
