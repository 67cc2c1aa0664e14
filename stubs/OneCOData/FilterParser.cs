// Stand-in for the 1C:Enterprise OData server: the $filter language that the connector writes (eq ne gt ge lt le,
// and, or, not, parentheses, substringof; literals 'text', guid'...', datetime'...', numbers, true, false).
// A path Tab/Column reads the table part row, any other the record.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace OneCOData
{
	public class FilterParser
	{
		private readonly List<string> _tokens = new List<string>();
		private int _position;

		public FilterParser(string filter)
		{
			foreach (Match match in Regex.Matches(filter, @"\s*((guid|datetime)?'(?:[^']|'')*'|[()]|,|[^\s(),']+)"))
			{
				_tokens.Add(match.Groups[1].Value);
			}
		}

		public Func<JObject, JObject, bool> Parse()
		{
			var result = ParseOr();
			if (_position != _tokens.Count)
			{
				throw new FormatException("Ошибка в $filter у " + _tokens[_position]);
			}
			return result;
		}

		private string Next()
		{
			if (_position >= _tokens.Count)
			{
				throw new FormatException("Неожиданный конец $filter");
			}
			return _tokens[_position++];
		}

		private bool Accept(string token)
		{
			if (_position < _tokens.Count && string.Equals(_tokens[_position], token, StringComparison.OrdinalIgnoreCase))
			{
				_position++;
				return true;
			}
			return false;
		}

		private void Expect(string token)
		{
			if (!Accept(token))
			{
				throw new FormatException("Ожидалось " + token + " в $filter");
			}
		}

		private Func<JObject, JObject, bool> ParseOr()
		{
			var left = ParseAnd();
			while (Accept("or"))
			{
				var l = left;
				var right = ParseAnd();
				left = (r, row) => l(r, row) || right(r, row);
			}
			return left;
		}

		private Func<JObject, JObject, bool> ParseAnd()
		{
			var left = ParseUnary();
			while (Accept("and"))
			{
				var l = left;
				var right = ParseUnary();
				left = (r, row) => l(r, row) && right(r, row);
			}
			return left;
		}

		private Func<JObject, JObject, bool> ParseUnary()
		{
			if (Accept("not"))
			{
				var operand = ParseUnary();
				return (r, row) => !operand(r, row);
			}
			if (Accept("("))
			{
				var inner = ParseOr();
				Expect(")");
				return inner;
			}
			if (Accept("substringof"))
			{
				Expect("(");
				var text = (string)ParseLiteral(Next());
				Expect(",");
				var path = Next();
				Expect(")");
				return (r, row) => (Read(r, row, path)?.ToString() ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
			}
			var column = Next();
			var op = Next().ToLowerInvariant();
			var literal = ParseLiteral(Next());
			return (r, row) => Compare(Read(r, row, column), literal, op);
		}

		private static JToken Read(JObject record, JObject row, string path)
		{
			var slash = path.IndexOf('/');
			return slash < 0 ? record[path] : row?[path.Substring(slash + 1)];
		}

		private static object ParseLiteral(string token)
		{
			var match = Regex.Match(token, @"^(guid|datetime)?'(.*)'$", RegexOptions.Singleline);
			if (match.Success)
			{
				var text = match.Groups[2].Value.Replace("''", "'");
				switch (match.Groups[1].Value)
				{
					case "guid": return Guid.Parse(text);
					case "datetime": return DateTime.Parse(text, CultureInfo.InvariantCulture);
					default: return text;
				}
			}
			if (token == "true" || token == "false")
			{
				return token == "true";
			}
			if (token == "null")
			{
				return null;
			}
			return double.Parse(token, CultureInfo.InvariantCulture);
		}

		private static bool Compare(JToken token, object literal, string op)
		{
			var isNull = token == null || token.Type == JTokenType.Null;
			IComparable value;
			switch (literal)
			{
				case null:
					return op == "eq" ? isNull : !isNull;
				case Guid _:
					value = isNull || !Guid.TryParse(token.ToString(), out var guid) ? Guid.Empty : guid;
					break;
				case DateTime _:
					value = isNull ? DateTime.MinValue : token.Type == JTokenType.Date ? (DateTime)token : DateTime.Parse(token.ToString(), CultureInfo.InvariantCulture);
					break;
				case double _:
					value = isNull ? 0 : (double)token;
					break;
				case bool _:
					value = !isNull && (bool)token;
					break;
				default:
					value = isNull ? "" : token.ToString();
					break;
			}
			var comparison = value is string s ? string.CompareOrdinal(s, (string)literal) : value.CompareTo(literal);
			switch (op)
			{
				case "eq": return comparison == 0;
				case "ne": return comparison != 0;
				case "gt": return comparison > 0;
				case "ge": return comparison >= 0;
				case "lt": return comparison < 0;
				case "le": return comparison <= 0;
				default: throw new FormatException("Неизвестная операция " + op);
			}
		}
	}
}
