/*
 * Console activity that lists the files matching SearchPattern in a directory, lets the user pick
 * one by number and returns the chosen path. The directory comes from DirectoryPathName or, when
 * that is empty, from the current directory. A number past the end asks again, and other text is
 * returned as typed, after the same @ reformatting used by ReadLine.
 */
using System;
using System.Activities;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace WelvaLix.MessageMediationActivityLibrary {
  public sealed class SelectFileName : CodeActivity<string> {
    public InArgument<string> Prompt { get; set; }

    public string SearchPattern { get; set; }

    public InArgument<string> DirectoryPathName { get; set; }

    public string OutputFormat { get; set; }

    public SelectFileName() {
      // SearchPattern is always empty when the constructor runs, so this sets *.xml as a default
      // that a later property assignment can replace.
      if (string.IsNullOrEmpty(this.SearchPattern))
        this.SearchPattern = "*.xml";
    }

    protected override void CacheMetadata(CodeActivityMetadata metadata) {
      var runtimeArguments = new Collection<RuntimeArgument>();
      var argument = new RuntimeArgument("Prompt", typeof(string), ArgumentDirection.In);
      metadata.Bind(this.Prompt, argument);
      runtimeArguments.Add(argument);


      var directoryPathNameArgument = new RuntimeArgument("DirectoryPathName", typeof(string), ArgumentDirection.In);
      metadata.Bind(this.DirectoryPathName, directoryPathNameArgument);
      runtimeArguments.Add(directoryPathNameArgument);

      metadata.SetArgumentsCollection(runtimeArguments);
    }

    protected override string Execute(CodeActivityContext context) {
      Console.ForegroundColor = ConsoleColor.Cyan;
      Console.WriteLine(Prompt.Get(context));

      var dir = string.IsNullOrEmpty(DirectoryPathName.Get(context)) ? Directory.GetCurrentDirectory() : DirectoryPathName.Get(context) ;
      Console.WriteLine("Directory '{0}'", dir);

      var index = 0;
      // Sorting by full path keeps the printed indexes in line with Skip(index) below. The query is
      // deferred, so the directory is read again at each use.
      var files = from f in Directory.GetFiles(dir, SearchPattern) orderby f select f;
      // index numbers the printed files from 0; TryParse reuses the same variable afterwards, once
      // the listing is done.
      files.ToList().ForEach(item => { Console.WriteLine("[{0}] {1}", index++, Path.GetFileName(item)); });

      Console.ForegroundColor = ConsoleColor.White;
      var selected = string.Empty;

      while (true) {
        Console.Write("Select=");
        selected = Console.ReadLine();
        // Empty input selects the first listed file, or nothing (null) when none is listed.
        if (string.IsNullOrEmpty(selected) == true) {
          selected = files.FirstOrDefault();
          break;
        }
        else if (int.TryParse(selected, out index)) {
          // A number at or past the file count loops back to the prompt: with three files, 3 asks
          // again while 2 returns the third path in sorted order.
          if (index >= files.Count()) continue;
          selected = files.Skip(index).FirstOrDefault();
        }
        break;
      }


      if (selected != null && selected.StartsWith("@") && !string.IsNullOrEmpty(OutputFormat))
        selected = string.Format(OutputFormat, selected.Substring(1));

      // Path.GetFileName of a null selection gives null, so an empty directory prints an empty
      // name.
      Console.WriteLine("Selected file: '{0}'", Path.GetFileName(selected));
      Console.WriteLine();


      return selected;
    }
  }
}
