// Stand-in for System.Activities: arguments, variables and their locations.
using System.Activities.Expressions;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace System.Activities
{
	public abstract class Location
	{
		internal Location() { }

		public object Value { get { return Store; } set { Store = value; } }

		internal object Store;
	}

	public class Location<T> : Location
	{
		public new T Value { get { return Store == null ? default(T) : (T)Store; } set { Store = value; } }
	}

	public abstract class LocationReference
	{
		public string Name { get { return NameCore; } }
		public Type Type { get { return TypeCore; } }

		protected abstract string NameCore { get; }
		protected abstract Type TypeCore { get; }

		public abstract Location GetLocation(ActivityContext context);
	}

	public sealed class RuntimeArgument : LocationReference
	{
		private readonly string name;
		private readonly Type type;

		public RuntimeArgument(string name, Type argumentType, ArgumentDirection direction) : this(name, argumentType, direction, false) { }
		/// <summary>
		/// The overloadGroupNames list is ignored here, in this overload and in the five-argument
		/// one. The framework's RuntimeArgument keeps the list in OverloadGroupNames and uses it
		/// for overload-group validation; this stub has no such property.
		/// </summary>
		public RuntimeArgument(string name, Type argumentType, ArgumentDirection direction, List<string> overloadGroupNames) : this(name, argumentType, direction, false) { }
		public RuntimeArgument(string name, Type argumentType, ArgumentDirection direction, bool isRequired) : this(name, argumentType, direction, isRequired, null) { }
		public RuntimeArgument(string name, Type argumentType, ArgumentDirection direction, bool isRequired, List<string> overloadGroupNames)
		{
			this.name = name;
			type = argumentType;
			Direction = direction;
			IsRequired = isRequired;
		}

		public ArgumentDirection Direction { get; private set; }
		public bool IsRequired { get; private set; }

		/// <summary>The argument of the activity that this one is bound to.</summary>
		internal Argument BoundArgument;

		protected override string NameCore { get { return name; } }
		protected override Type TypeCore { get { return type; } }

		public override Location GetLocation(ActivityContext context) { return context.Find(this); }
		public object Get(ActivityContext context) { return GetLocation(context).Value; }
		public T Get<T>(ActivityContext context) { return (T)Get(context); }
		public void Set(ActivityContext context, object value) { GetLocation(context).Value = value; }
	}

	public abstract class Argument
	{
		internal Argument() { }

		public Type ArgumentType { get; internal set; }
		public ArgumentDirection Direction { get; internal set; }
		public int EvaluationOrder { get; set; }

		public ActivityWithResult Expression { get { return ExpressionCore; } set { ExpressionCore = value; } }
		internal abstract ActivityWithResult ExpressionCore { get; set; }

		public object Get(ActivityContext context) { return context.Find(this).Value; }
		public T Get<T>(ActivityContext context) { return (T)Get(context); }
		public void Set(ActivityContext context, object value) { context.Find(this).Value = value; }

		public static Argument Create(Type type, ArgumentDirection direction)
		{
			var open = direction == ArgumentDirection.In ? typeof(InArgument<>) : direction == ArgumentDirection.Out ? typeof(OutArgument<>) : typeof(InOutArgument<>);
			return (Argument)Activator.CreateInstance(open.MakeGenericType(type));
		}
	}

	public abstract class InArgument : Argument
	{
		internal InArgument() { Direction = ArgumentDirection.In; }
	}

	public abstract class OutArgument : Argument
	{
		internal OutArgument() { Direction = ArgumentDirection.Out; }
	}

	public abstract class InOutArgument : Argument
	{
		internal InOutArgument() { Direction = ArgumentDirection.InOut; }
	}

	public sealed class InArgument<T> : InArgument
	{
		public InArgument() { ArgumentType = typeof(T); }
		public InArgument(T constValue) : this() { Expression = new Literal<T>(constValue); }
		public InArgument(Variable variable) : this() { Expression = new VariableValue<T>(variable); }
		public InArgument(Activity<T> expression) : this() { Expression = expression; }
		public InArgument(Expression<Func<ActivityContext, T>> expression) : this() { Expression = new LambdaValue<T>(expression); }

		public new Activity<T> Expression { get; set; }
		internal override ActivityWithResult ExpressionCore { get { return Expression; } set { Expression = (Activity<T>)value; } }

		public new T Get(ActivityContext context) { return ((Location<T>)context.Find(this)).Value; }
		public void Set(ActivityContext context, T value) { context.Find(this).Value = value; }

		public static implicit operator InArgument<T>(T constValue) { return new InArgument<T>(constValue); }
		public static implicit operator InArgument<T>(Variable variable) { return new InArgument<T>(variable); }
		public static implicit operator InArgument<T>(Activity<T> expression) { return new InArgument<T>(expression); }
	}

	public sealed class OutArgument<T> : OutArgument
	{
		public OutArgument() { ArgumentType = typeof(T); }
		public OutArgument(Variable variable) : this() { Expression = new VariableReference<T>(variable); }
		public OutArgument(Activity<Location<T>> expression) : this() { Expression = expression; }

		public new Activity<Location<T>> Expression { get; set; }
		internal override ActivityWithResult ExpressionCore { get { return Expression; } set { Expression = (Activity<Location<T>>)value; } }

		public new T Get(ActivityContext context) { return ((Location<T>)context.Find(this)).Value; }
		public void Set(ActivityContext context, T value) { context.Find(this).Value = value; }

		public static implicit operator OutArgument<T>(Variable variable) { return new OutArgument<T>(variable); }
		public static implicit operator OutArgument<T>(Activity<Location<T>> expression) { return new OutArgument<T>(expression); }
	}

	public sealed class InOutArgument<T> : InOutArgument
	{
		public InOutArgument() { ArgumentType = typeof(T); }
		public InOutArgument(Variable variable) : this() { Expression = new VariableReference<T>(variable); }
		public InOutArgument(Variable<T> variable) : this() { Expression = new VariableReference<T>(variable); }
		public InOutArgument(Activity<Location<T>> expression) : this() { Expression = expression; }

		public new Activity<Location<T>> Expression { get; set; }
		internal override ActivityWithResult ExpressionCore { get { return Expression; } set { Expression = (Activity<Location<T>>)value; } }

		public new T Get(ActivityContext context) { return ((Location<T>)context.Find(this)).Value; }
		public void Set(ActivityContext context, T value) { context.Find(this).Value = value; }

		public static implicit operator InOutArgument<T>(Variable<T> variable) { return new InOutArgument<T>(variable); }
		public static implicit operator InOutArgument<T>(Activity<Location<T>> expression) { return new InOutArgument<T>(expression); }
	}

	public abstract class Variable : LocationReference
	{
		internal Variable() { }

		public new string Name { get; set; }
		public VariableModifiers Modifiers { get; set; }

		public ActivityWithResult Default { get { return DefaultCore; } set { DefaultCore = value; } }
		internal abstract ActivityWithResult DefaultCore { get; set; }

		protected override string NameCore { get { return Name; } }

		public override Location GetLocation(ActivityContext context) { return context.Find(this); }
		public object Get(ActivityContext context) { return GetLocation(context).Value; }
		public void Set(ActivityContext context, object value) { GetLocation(context).Value = value; }
	}

	public sealed class Variable<T> : Variable
	{
		public Variable() { }
		public Variable(string name) { Name = name; }
		public Variable(string name, T defaultValue) : this(name) { Default = new Literal<T>(defaultValue); }
		public Variable(Expression<Func<ActivityContext, T>> defaultExpression) { Default = new LambdaValue<T>(defaultExpression); }
		public Variable(string name, Expression<Func<ActivityContext, T>> defaultExpression) : this(defaultExpression) { Name = name; }

		public new Activity<T> Default { get; set; }
		internal override ActivityWithResult DefaultCore { get { return Default; } set { Default = (Activity<T>)value; } }

		protected override Type TypeCore { get { return typeof(T); } }

		public new Location<T> GetLocation(ActivityContext context) { return (Location<T>)context.Find(this); }
		public new T Get(ActivityContext context) { return GetLocation(context).Value; }
		public void Set(ActivityContext context, T value) { GetLocation(context).Value = value; }
	}
}
