// Stand-in for System.Activities: the expressions that arguments and variables are bound to.
using System.Linq.Expressions;

namespace System.Activities.Expressions
{
	/// <summary>
	/// This stub accepts a value of any type T; in System.Activities, a Literal of a mutable
	/// reference type other than string is reported as a validation error.
	/// </summary>
	public sealed class Literal<T> : CodeActivity<T>, IExpression
	{
		public Literal() { }
		public Literal(T value) { Value = value; }

		public T Value { get; set; }

		protected override T Execute(CodeActivityContext context) { return Value; }
		object IExpression.Evaluate(ActivityContext scope) { return Value; }
		public override string ToString() { return Value == null ? "null" : Value.ToString(); }
	}

	public sealed class VariableValue<T> : CodeActivity<T>, IExpression
	{
		public VariableValue() { }
		public VariableValue(Variable variable) { Variable = variable; }

		public Variable Variable { get; set; }

		protected override T Execute(CodeActivityContext context) { return (T)Variable.Get(context); }
		object IExpression.Evaluate(ActivityContext scope) { return Variable.Get(scope); }
	}

	public sealed class VariableReference<T> : CodeActivity<Location<T>>, IReference
	{
		public VariableReference() { }
		public VariableReference(Variable variable) { Variable = variable; }

		public Variable Variable { get; set; }

		protected override Location<T> Execute(CodeActivityContext context) { return (Location<T>)Variable.GetLocation(context); }
		object IExpression.Evaluate(ActivityContext scope) { return Variable.Get(scope); }
		void IReference.Assign(ActivityContext scope, object value) { Variable.Set(scope, value); }
	}

	public sealed class LambdaValue<TResult> : CodeActivity<TResult>, IExpression
	{
		private readonly Func<ActivityContext, TResult> compiled;

		public LambdaValue(Expression<Func<ActivityContext, TResult>> lambdaValue)
		{
			if (lambdaValue == null) throw new ArgumentNullException("lambdaValue");
			compiled = lambdaValue.Compile();
		}

		protected override TResult Execute(CodeActivityContext context) { return compiled(context); }
		object IExpression.Evaluate(ActivityContext scope) { return compiled(scope); }
	}
}
