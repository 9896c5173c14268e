// Stand-in for the workflow designer's System.Activities.Presentation.dll: the interface through
// which the designer shows XAML load errors, which activities implement.
using System.Collections.Generic;

namespace System.Activities.Presentation
{
	public interface IXamlLoadErrorService
	{
		void ShowXamlLoadErrors(IList<XamlLoadErrorInfo> errors);
	}

	public class XamlLoadErrorInfo
	{
		public XamlLoadErrorInfo(string message, int lineNumber, int linePosition)
		{
			Message = message;
			LineNumber = lineNumber;
			LinePosition = linePosition;
		}

		public string Message { get; private set; }
		public int LineNumber { get; private set; }
		public int LinePosition { get; private set; }
		public string FileName { get; set; }
	}
}
