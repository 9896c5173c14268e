// Stand-in for System.Activities: Visual Basic expressions, as workflow XAML writes them.
using System;
using System.Activities;

namespace Microsoft.VisualBasic.Activities
{
	public sealed class VisualBasicValue<TResult> : CodeActivity<TResult>
	{
		public VisualBasicValue() { }
		public VisualBasicValue(string expressionText) { ExpressionText = expressionText; }

		public string ExpressionText { get; set; }

		protected override TResult Execute(CodeActivityContext context)
		{
			throw new NotSupportedException("Visual Basic expressions are not compiled yet: " + ExpressionText);
		}
	}

	public sealed class VisualBasicReference<TResult> : CodeActivity<System.Activities.Location<TResult>>
	{
		public VisualBasicReference() { }
		public VisualBasicReference(string expressionText) { ExpressionText = expressionText; }

		public string ExpressionText { get; set; }

		protected override System.Activities.Location<TResult> Execute(CodeActivityContext context)
		{
			throw new NotSupportedException("Visual Basic expressions are not compiled yet: " + ExpressionText);
		}
	}
}
