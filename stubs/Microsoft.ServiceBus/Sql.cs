// Stand-in for the Azure Service Bus broker's SQL filters and rule actions: a parser and evaluator
// for the subset that subscriptions use, over a message's custom and system properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.ServiceBus.Messaging
{
	/// <summary>A parsed expression; Evaluate gives null for unknown, as SQL does.</summary>
	internal abstract class SqlExpression
	{
		internal abstract object Evaluate(BrokeredMessageProperty message);
	}

	/// <summary>One SET or REMOVE of a rule action.</summary>
	internal sealed class SqlAssignment
	{
		internal SqlProperty Target;
		internal SqlExpression Value;

		internal void Apply(BrokeredMessageProperty message)
		{
			if (Value == null) message.Properties.Remove(Target.Name);
			else Target.Assign(message, Value.Evaluate(message));
		}
	}

	internal sealed class SqlProperty : SqlExpression
	{
		internal string Name;
		internal bool IsSystem;

		internal override object Evaluate(BrokeredMessageProperty message)
		{
			if (IsSystem) return message.GetSystem(BrokeredMessageProperty.SystemProperties.FirstOrDefault(p => string.Equals(p, Name, StringComparison.OrdinalIgnoreCase)) ?? Name);
			object value;
			return message.Properties.TryGetValue(Name, out value) ? value : null;
		}

		internal void Assign(BrokeredMessageProperty message, object value)
		{
			if (IsSystem) message.SetSystem(BrokeredMessageProperty.SystemProperties.FirstOrDefault(p => string.Equals(p, Name, StringComparison.OrdinalIgnoreCase)) ?? Name, value);
			else message.Properties[Name] = value;
		}
	}

	internal sealed class SqlConstant : SqlExpression
	{
		internal object Value;

		internal override object Evaluate(BrokeredMessageProperty message) { return Value; }
	}

	internal sealed class SqlOperation : SqlExpression
	{
		internal string Operator;
		internal SqlExpression Left, Right;
		internal List<SqlExpression> List;

		internal override object Evaluate(BrokeredMessageProperty message)
		{
			var left = Left.Evaluate(message);
			switch (Operator)
			{
				case "NOT": return left == null ? null : (object)!(bool)left;
				case "IS NULL": return left == null;
				case "IS NOT NULL": return left != null;
				case "AND":
					{
						var right = Right.Evaluate(message);
						if (Equals(left, false) || Equals(right, false)) return false;
						return left == null || right == null ? null : (object)true;
					}
				case "OR":
					{
						var right = Right.Evaluate(message);
						if (Equals(left, true) || Equals(right, true)) return true;
						return left == null || right == null ? null : (object)false;
					}
				case "IN":
				case "NOT IN":
					if (left == null) return null;
					var found = List.Any(item => Compare(left, item.Evaluate(message)) == 0);
					return Operator == "IN" ? found : !found;
				case "LIKE":
				case "NOT LIKE":
					{
						var pattern = Right.Evaluate(message) as string;
						if (left == null || pattern == null) return null;
						// The pattern supports only the % and _ wildcards. The broker's LIKE also
						// accepts an ESCAPE clause, but this stub's parser never reads one, so a
						// literal % or _ cannot be matched here.
						var regex = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
						var like = Regex.IsMatch(Convert.ToString(left, CultureInfo.InvariantCulture), regex, RegexOptions.Singleline);
						return Operator == "LIKE" ? like : !like;
					}
			}
			var value = Right.Evaluate(message);
			if (left == null || value == null) return null;
			// Only +, -, * and / are handled. The broker's filter grammar also has % for modulo,
			// which this stub neither tokenizes nor evaluates.
			switch (Operator)
			{
				case "+":
					if (left is string || value is string) return Convert.ToString(left, CultureInfo.InvariantCulture) + Convert.ToString(value, CultureInfo.InvariantCulture);
					return Number(left) + Number(value);
				case "-": return Number(left) - Number(value);
				case "*": return Number(left) * Number(value);
				case "/": return Number(left) / Number(value);
			}
			var comparison = Compare(left, value);
			if (comparison == null) return null;
			switch (Operator)
			{
				case "=": return comparison == 0;
				case "<>": return comparison != 0;
				case "<": return comparison < 0;
				case "<=": return comparison <= 0;
				case ">": return comparison > 0;
				case ">=": return comparison >= 0;
			}
			throw new InvalidOperationException("Unknown operator " + Operator);
		}

		private static bool IsNumber(object value) { return value is int || value is long || value is short || value is byte || value is double || value is float || value is decimal; }

		private static decimal Number(object value)
		{
			if (!IsNumber(value)) throw new InvalidOperationException(string.Format("'{0}' is not a number", value));
			return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
		}

		/// <summary>Numbers with numbers, strings with strings, booleans with booleans; other pairs are unknown.</summary>
		private static int? Compare(object left, object right)
		{
			if (left == null || right == null) return null;
			if (IsNumber(left) && IsNumber(right)) return Number(left).CompareTo(Number(right));
			if (left is string && right is string) return string.CompareOrdinal((string)left, (string)right);
			if (left is bool && right is bool) return ((bool)left).CompareTo((bool)right);
			if (left is Guid || right is Guid || left is DateTime || right is DateTime)
				return string.CompareOrdinal(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture));
			return null;
		}
	}

	internal sealed class SqlParser
	{
		private static readonly Regex Token = new Regex(@"\s*(?:(?<string>'(?:[^']|'')*')|(?<number>\d+(?:\.\d+)?)|(?<name>\[[^\]]+\]|[A-Za-z_][A-Za-z0-9_.]*)|(?<op><>|!=|<=|>=|[=<>(),;+\-*/]))", RegexOptions.Compiled);
		private readonly List<string> tokens = new List<string>();
		private readonly string text;
		private int position;

		internal SqlParser(string text)
		{
			this.text = text;
			var index = 0;
			while (index < text.Length)
			{
				if (string.IsNullOrWhiteSpace(text.Substring(index))) break;
				var match = Token.Match(text, index);
				if (!match.Success || match.Index != index) throw Error("unexpected character at " + index);
				tokens.Add(match.Value.Trim());
				index += match.Length;
			}
		}

		private Exception Error(string reason) { return new InvalidOperationException(string.Format("The SQL expression '{0}' is not valid: {1}", text, reason)); }

		private string Peek { get { return position < tokens.Count ? tokens[position] : null; } }

		private bool Accept(string keyword)
		{
			if (Peek == null || !string.Equals(Peek, keyword, StringComparison.OrdinalIgnoreCase)) return false;
			position++;
			return true;
		}

		private void Expect(string keyword)
		{
			if (!Accept(keyword)) throw Error(string.Format("'{0}' expected", keyword));
		}

		internal SqlExpression ParseFilter()
		{
			var expression = Or();
			if (Peek != null) throw Error("unexpected '" + Peek + "'");
			return expression;
		}

		internal List<SqlAssignment> ParseAction()
		{
			var result = new List<SqlAssignment>();
			do
			{
				if (Peek == null) break;
				if (Accept("SET"))
				{
					var target = Property();
					Expect("=");
					result.Add(new SqlAssignment { Target = target, Value = Or() });
				}
				else if (Accept("REMOVE")) result.Add(new SqlAssignment { Target = Property() });
				else throw Error("SET or REMOVE expected");
			} while (Accept(";"));
			if (Peek != null || result.Count == 0) throw Error("unexpected '" + Peek + "'");
			return result;
		}

		private SqlExpression Or()
		{
			var left = And();
			while (Accept("OR")) left = new SqlOperation { Operator = "OR", Left = left, Right = And() };
			return left;
		}

		private SqlExpression And()
		{
			var left = Not();
			while (Accept("AND")) left = new SqlOperation { Operator = "AND", Left = left, Right = Not() };
			return left;
		}

		private SqlExpression Not()
		{
			return Accept("NOT") ? new SqlOperation { Operator = "NOT", Left = Not() } : Predicate();
		}

		private SqlExpression Predicate()
		{
			var left = Sum();
			if (Accept("IS"))
			{
				var op = Accept("NOT") ? "IS NOT NULL" : "IS NULL";
				Expect("NULL");
				return new SqlOperation { Operator = op, Left = left };
			}
			var negated = Accept("NOT");
			if (Accept("LIKE")) return new SqlOperation { Operator = negated ? "NOT LIKE" : "LIKE", Left = left, Right = Sum() };
			if (Accept("IN"))
			{
				Expect("(");
				var list = new List<SqlExpression> { Sum() };
				while (Accept(",")) list.Add(Sum());
				Expect(")");
				return new SqlOperation { Operator = negated ? "NOT IN" : "IN", Left = left, List = list };
			}
			if (negated) throw Error("LIKE or IN expected after NOT");
			foreach (var op in new[] { "=", "<>", "!=", "<=", ">=", "<", ">" })
				if (Accept(op)) return new SqlOperation { Operator = op == "!=" ? "<>" : op, Left = left, Right = Sum() };
			return left;
		}

		private SqlExpression Sum()
		{
			var left = Term();
			while (Peek == "+" || Peek == "-") left = new SqlOperation { Operator = tokens[position++], Left = left, Right = Term() };
			return left;
		}

		private SqlExpression Term()
		{
			var left = Primary();
			while (Peek == "*" || Peek == "/") left = new SqlOperation { Operator = tokens[position++], Left = left, Right = Primary() };
			return left;
		}

		/// <summary>
		/// This stub parses no function calls. EXISTS(...) in a filter, or newid() in an action,
		/// both accepted by the broker, are read here as a property name followed by an unexpected
		/// '(' and are rejected.
		/// </summary>
		private SqlExpression Primary()
		{
			var token = Peek;
			if (token == null) throw Error("the expression ends early");
			if (Accept("("))
			{
				var inner = Or();
				Expect(")");
				return inner;
			}
			if (Accept("-")) return new SqlOperation { Operator = "-", Left = new SqlConstant { Value = 0m }, Right = Primary() };
			if (token.StartsWith("'"))
			{
				position++;
				return new SqlConstant { Value = token.Substring(1, token.Length - 2).Replace("''", "'") };
			}
			if (char.IsDigit(token[0]))
			{
				position++;
				return new SqlConstant { Value = token.Contains('.') ? (object)decimal.Parse(token, CultureInfo.InvariantCulture) : long.Parse(token, CultureInfo.InvariantCulture) };
			}
			if (Accept("TRUE")) return new SqlConstant { Value = true };
			if (Accept("FALSE")) return new SqlConstant { Value = false };
			if (Accept("NULL")) return new SqlConstant { Value = null };
			return Property();
		}

		private SqlProperty Property()
		{
			var token = Peek;
			if (token == null || !(char.IsLetter(token[0]) || token[0] == '_' || token[0] == '[')) throw Error("a property name expected");
			position++;
			var name = token.Trim('[', ']');
			if (name.StartsWith("sys.", StringComparison.OrdinalIgnoreCase)) return new SqlProperty { Name = name.Substring(4), IsSystem = true };
			if (name.StartsWith("user.", StringComparison.OrdinalIgnoreCase)) name = name.Substring(5);
			return new SqlProperty { Name = name };
		}
	}
}
