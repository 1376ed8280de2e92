/*
 * Parses and evaluates a formula in a single pass by recursive descent over a character cursor.
 * Evaluate makes an instance for the text and calls ParseOr, which descends through ParseAnd,
 * ParseComparison, ParseAdditive, ParseMultiplicative and ParseUnary to ParsePrimary. Each level
 * computes its value as soon as its operands are read, so no syntax tree is built and every
 * operand and function argument is evaluated. Values are plain objects (double, bool, string,
 * DateTime or a variable's List<object>), and the static conversions decide how each operator
 * reads them. Syntax errors, unknown names or functions and missing arguments raise
 * FormatException, and Format turns a result back into stored text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SelraNia.Server.Calculations
{
	/// <summary>
	/// Evaluates the expression of a calculated field once its bookmarks are resolved: numbers, "texts", dates,
	/// variables (resolved bookmarks), + - * / %, comparisons, AND/OR/NOT (also &amp;&amp; || !), parentheses and the functions
	/// IF, AND, OR, NOT, ROUND, ROUNDUP, ROUNDDOWN, FLOOR, CEILING, INT, ABS, MIN, MAX, SUM, AVG, AVERAGE, COUNT, LEN, CONCAT,
	/// UPPER, LOWER, TRIM, LEFT, RIGHT, TODAY, NOW, DATE, YEAR, MONTH, DAY, ADDDAYS, ADDMONTHS, DAYS, ISEMPTY.
	/// A variable may hold a list (the values of the sub items): in arithmetic it counts as its sum.
	/// Date minus date gives days; date plus a number adds days.
	/// </summary>
	public class FormulaEvaluator
	{
		/// <summary>
		/// The formula with its leading "=" removed; never null, so the parse methods can index it
		/// without checks.
		/// </summary>
		private readonly string text;
		private readonly IDictionary<string, object> variables;
		private readonly bool useDateTime;
		/// <summary>
		/// Cursor shared by every parse method: each one consumes its part of the text and leaves
		/// pos just after it, so the order of the calls follows the order of the text.
		/// </summary>
		private int pos;

		private FormulaEvaluator(string text, IDictionary<string, object> variables, bool useDateTime)
		{
			this.text = text ?? "";
			this.variables = variables ?? new Dictionary<string, object>();
			this.useDateTime = useDateTime;
		}

		/// <summary>
		/// Blank input gives "" without parsing. Text left over after a complete expression throws:
		/// "1 2" parses 1, then finds "2" remaining and fails with "Unexpected '2'".
		/// </summary>
		public static object Evaluate(string expression, IDictionary<string, object> variables, bool useDateTime)
		{
			if (string.IsNullOrWhiteSpace(expression))
			{
				return "";
			}
			string trimmed = expression.Trim();
			if (trimmed.StartsWith("="))
			{
				trimmed = trimmed.Substring(1);
			}
			FormulaEvaluator evaluator = new FormulaEvaluator(trimmed, variables, useDateTime);
			object value = evaluator.ParseOr();
			evaluator.SkipSpaces();
			if (evaluator.pos < evaluator.text.Length)
			{
				throw new FormatException("Unexpected '" + evaluator.text.Substring(evaluator.pos) + "' in formula: " + expression);
			}
			return value;
		}

		/// <summary>
		/// Invariant culture, so the decimal point stays '.': 1/3 gives "0.3333333333", 2.50 gives
		/// "2.5", and NaN or Infinity give "0". A list gives its numeric sum and a bool gives "1"
		/// or "0".
		/// </summary>
		public static string Format(object value)
		{
			if (value == null)
			{
				return "";
			}
			if (value is List<object>)
			{
				return Format(ToNumber(value));
			}
			if (value is double)
			{
				double d = (double)value;
				if (double.IsNaN(d) || double.IsInfinity(d))
				{
					return "0";
				}
				return Math.Round(d, 10).ToString("0.##########", CultureInfo.InvariantCulture);
			}
			if (value is bool)
			{
				return (bool)value ? "1" : "0";
			}
			if (value is DateTime)
			{
				return ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
			}
			return value.ToString();
		}

		#region conversions

		/// <summary>
		/// Only double, bool, list and string are read; a value of any other type gives false, and
		/// ToNumber then makes it 0. A list always counts as a number: the sum of its parsable
		/// items, or 0 when none parse. Commas are dropped before parsing, so "1,234.5" gives
		/// 1234.5, while blank text gives false.
		/// </summary>
		public static bool TryNumber(object value, out double number)
		{
			number = 0;
			if (value == null)
			{
				return false;
			}
			if (value is double)
			{
				number = (double)value;
				return true;
			}
			if (value is bool)
			{
				number = (bool)value ? 1 : 0;
				return true;
			}
			if (value is List<object>)
			{
				double sum = 0;
				foreach (object item in (List<object>)value)
				{
					double n;
					if (TryNumber(item, out n))
					{
						sum += n;
					}
				}
				number = sum;
				return true;
			}
			string s = value as string;
			if (s != null)
			{
				s = s.Trim();
				if (s.Length == 0)
				{
					return false;
				}
				return double.TryParse(s.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
			}
			return false;
		}

		public static double ToNumber(object value)
		{
			double n;
			return TryNumber(value, out n) ? n : 0;
		}

		/// <summary>
		/// Only a DateTime, or text in exactly one of these invariant formats, counts as a date; a
		/// number never does.
		/// </summary>
		public static bool TryDate(object value, out DateTime date)
		{
			date = DateTime.MinValue;
			if (value is DateTime)
			{
				date = (DateTime)value;
				return true;
			}
			string s = value as string;
			if (string.IsNullOrWhiteSpace(s))
			{
				return false;
			}
			string[] formats = { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-dd", "dd/MM/yyyy", "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss" };
			return DateTime.TryParseExact(s.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
		}

		/// <summary>
		/// Numbers, numeric text and lists (through their sum) are true when non-zero, so "0" is
		/// false. Other text is true unless it is empty or "false", and any other non-null value is
		/// true.
		/// </summary>
		private static bool ToBool(object value)
		{
			if (value is bool)
			{
				return (bool)value;
			}
			double n;
			if (TryNumber(value, out n))
			{
				return n != 0;
			}
			string s = value as string;
			if (s != null)
			{
				return s.Length > 0 && !s.Equals("false", StringComparison.OrdinalIgnoreCase);
			}
			return value != null;
		}

		/// <summary>
		/// A list joins its items' texts with commas and no spaces; other non-text values go
		/// through Format, so 2.0 becomes "2".
		/// </summary>
		private static string ToText(object value)
		{
			if (value is string)
			{
				return (string)value;
			}
			if (value is List<object>)
			{
				return string.Join(",", ((List<object>)value).Select(ToText));
			}
			return Format(value);
		}

		/// <summary>
		/// Nested lists are opened recursively, so SUM, COUNT and Numbers see one flat sequence of
		/// values.
		/// </summary>
		private static List<object> Flatten(IEnumerable<object> values)
		{
			List<object> result = new List<object>();
			foreach (object value in values)
			{
				if (value is List<object>)
				{
					result.AddRange(Flatten((List<object>)value));
				}
				else
				{
					result.Add(value);
				}
			}
			return result;
		}

		/// <summary>
		/// Dates are compared only when one side already is a DateTime. Otherwise numbers are
		/// tried, so "10" &gt; "9" holds, and then case-insensitive text, so "abc" = "ABC" holds. A
		/// bool reads as 1 or 0, so TRUE = 1 is true.
		/// </summary>
		private static int Compare(object left, object right)
		{
			DateTime ld, rd;
			if ((left is DateTime || right is DateTime) && TryDate(left, out ld) && TryDate(right, out rd))
			{
				return ld.CompareTo(rd);
			}
			double ln, rn;
			if (TryNumber(left, out ln) && TryNumber(right, out rn))
			{
				return ln.CompareTo(rn);
			}
			return string.Compare(ToText(left), ToText(right), StringComparison.OrdinalIgnoreCase);
		}

		#endregion conversions

		#region parser

		private void SkipSpaces()
		{
			while (pos < text.Length && char.IsWhiteSpace(text[pos]))
			{
				pos++;
			}
		}

		/// <summary>
		/// Case-sensitive and consumes nothing; it is used only to keep a single "&amp;" from
		/// taking the first half of "&amp;&amp;".
		/// </summary>
		private bool PeekAt(string token)
		{
			SkipSpaces();
			return string.Compare(text, pos, token, 0, token.Length, StringComparison.Ordinal) == 0;
		}

		/// <summary>
		/// Case-insensitive, and it consumes the token only on a match. Because of the letter
		/// check, a name such as ORDERS is never taken as the operator OR.
		/// </summary>
		private bool Accept(string token)
		{
			SkipSpaces();
			if (string.Compare(text, pos, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) == 0)
			{
				// word operators must not run into a following name
				if (char.IsLetter(token[0]) && pos + token.Length < text.Length && (char.IsLetterOrDigit(text[pos + token.Length]) || text[pos + token.Length] == '_'))
				{
					return false;
				}
				pos += token.Length;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Lowest precedence. Both operands are always evaluated, and the result is a bool.
		/// </summary>
		private object ParseOr()
		{
			object left = ParseAnd();
			while (Accept("||") || Accept("OR"))
			{
				object right = ParseAnd();
				left = ToBool(left) || ToBool(right);
			}
			return left;
		}

		private object ParseAnd()
		{
			object left = ParseComparison();
			while (Accept("&&") || Accept("AND"))
			{
				object right = ParseComparison();
				left = ToBool(left) && ToBool(right);
			}
			return left;
		}

		/// <summary>
		/// Comparisons run left to right, and each bool result becomes the next left operand: "1
		/// &lt; 2 = TRUE" is (1 &lt; 2) = TRUE, which is true. Two-character tokens are tried
		/// before their one-character prefixes, so "&lt;=" is never read as "&lt;" followed by "=".
		/// </summary>
		private object ParseComparison()
		{
			object left = ParseAdditive();
			while (true)
			{
				if (Accept("==") || Accept("="))
				{
					left = Compare(left, ParseAdditive()) == 0;
				}
				else if (Accept("!=") || Accept("<>"))
				{
					left = Compare(left, ParseAdditive()) != 0;
				}
				else if (Accept("<="))
				{
					left = Compare(left, ParseAdditive()) <= 0;
				}
				else if (Accept(">="))
				{
					left = Compare(left, ParseAdditive()) >= 0;
				}
				else if (Accept("<"))
				{
					left = Compare(left, ParseAdditive()) < 0;
				}
				else if (Accept(">"))
				{
					left = Compare(left, ParseAdditive()) > 0;
				}
				else
				{
					return left;
				}
			}
		}

		/// <summary>
		/// "+", "-" and "&amp;" share one level and run left to right: 1 + 2 &amp; "x" gives "3x".
		/// </summary>
		private object ParseAdditive()
		{
			object left = ParseMultiplicative();
			while (true)
			{
				if (Accept("+"))
				{
					left = Add(left, ParseMultiplicative());
				}
				else if (Accept("-"))
				{
					left = Subtract(left, ParseMultiplicative());
				}
				else if (!PeekAt("&&") && Accept("&"))
				{
					left = ToText(left) + ToText(ParseMultiplicative());
				}
				else
				{
					return left;
				}
			}
		}

		/// <summary>
		/// Days are added only when one side is an actual DateTime; date text plus a number joins
		/// as text. Empty counts as 0, so "" + 5 gives 5, and two numeric texts add, so "1" + "2"
		/// gives 3. Anything else concatenates: "a" + 5 gives "a5".
		/// </summary>
		private static object Add(object left, object right)
		{
			DateTime date;
			if (left is DateTime && TryDate(left, out date))
			{
				return date.AddDays(ToNumber(right));
			}
			if (right is DateTime && TryDate(right, out date))
			{
				return date.AddDays(ToNumber(left));
			}
			double ln, rn;
			bool leftIsNumber = TryNumber(left, out ln) || IsEmpty(left);
			bool rightIsNumber = TryNumber(right, out rn) || IsEmpty(right);
			if (leftIsNumber && rightIsNumber)
			{
				return ln + rn;
			}
			return ToText(left) + ToText(right);
		}

		/// <summary>
		/// A date on the left (a DateTime or date text) minus a date gives fractional days, and
		/// minus anything else gives a DateTime that many days earlier. Otherwise the subtraction
		/// is numeric, with non-numbers as 0: "a" - 1 gives -1.
		/// </summary>
		private static object Subtract(object left, object right)
		{
			DateTime ld, rd;
			if ((left is DateTime || left is string) && TryDate(left, out ld))
			{
				if (right is DateTime || (right is string && TryDate(right, out rd)))
				{
					// When right is a DateTime, the || above short-circuits and rd is never
					// assigned; this call fills it in.
					TryDate(right, out rd);
					return (ld - rd).TotalDays;
				}
				return ld.AddDays(-ToNumber(right));
			}
			return ToNumber(left) - ToNumber(right);
		}

		/// <summary>
		/// An empty list is not empty here; ISEMPTY checks for that separately.
		/// </summary>
		private static bool IsEmpty(object value)
		{
			return value == null || (value is string && ((string)value).Trim().Length == 0);
		}

		/// <summary>
		/// A zero divisor yields 0 rather than Infinity or NaN: 5/0 and 5%0 both give 0.
		/// </summary>
		private object ParseMultiplicative()
		{
			object left = ParseUnary();
			while (true)
			{
				if (Accept("*"))
				{
					left = ToNumber(left) * ToNumber(ParseUnary());
				}
				else if (Accept("/"))
				{
					double divisor = ToNumber(ParseUnary());
					left = divisor == 0 ? 0d : ToNumber(left) / divisor;
				}
				else if (Accept("%"))
				{
					double divisor = ToNumber(ParseUnary());
					left = divisor == 0 ? 0d : ToNumber(left) % divisor;
				}
				else
				{
					return left;
				}
			}
		}

		/// <summary>
		/// Unary operators bind tighter than any binary one, and they recurse: "--3" gives 3, "-a *
		/// b" is (-a) * b, and "!x = y" compares (!x) with y.
		/// </summary>
		private object ParseUnary()
		{
			if (Accept("-"))
			{
				return -ToNumber(ParseUnary());
			}
			if (Accept("+"))
			{
				return ToNumber(ParseUnary());
			}
			if (Accept("!") || Accept("NOT"))
			{
				return !ToBool(ParseUnary());
			}
			return ParsePrimary();
		}

		private object ParsePrimary()
		{
			SkipSpaces();
			if (pos >= text.Length)
			{
				throw new FormatException("Unexpected end of formula: " + text);
			}
			char c = text[pos];
			if (c == '(')
			{
				pos++;
				object value = ParseOr();
				Expect(")");
				return value;
			}
			if (c == '"' || c == '\'')
			{
				return ParseString(c);
			}
			// A number is read as digits and dots plus an optional exponent: ".5" gives 0.5 and
			// "1.5e3" gives 1500. Text such as "1.2.3" reaches double.Parse and throws
			// FormatException.
			if (char.IsDigit(c) || c == '.')
			{
				int start = pos;
				while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.'))
				{
					pos++;
				}
				if (pos < text.Length && (text[pos] == 'e' || text[pos] == 'E') && pos + 1 < text.Length && (char.IsDigit(text[pos + 1]) || text[pos + 1] == '-' || text[pos + 1] == '+'))
				{
					// Skips the 'e' together with the sign or first digit that follows it.
					pos += 2;
					while (pos < text.Length && char.IsDigit(text[pos]))
					{
						pos++;
					}
				}
				return double.Parse(text.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
			}
			if (char.IsLetter(c) || c == '_')
			{
				int start = pos;
				while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
				{
					pos++;
				}
				string name = text.Substring(start, pos - start);
				SkipSpaces();
				// A name followed by "(" is a function, even with spaces between, and is matched
				// case-insensitively through the upper-casing. Otherwise variables are looked up
				// first, so a variable named TRUE hides the literal.
				if (pos < text.Length && text[pos] == '(')
				{
					pos++;
					return CallFunction(name.ToUpperInvariant(), ParseArguments());
				}
				object variable;
				if (variables.TryGetValue(name, out variable))
				{
					return variable;
				}
				if (name.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
				if (name.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
				{
					return false;
				}
				throw new FormatException("Unknown name '" + name + "' in formula: " + text);
			}
			throw new FormatException("Unexpected '" + c + "' in formula: " + text);
		}

		private void Expect(string token)
		{
			if (!Accept(token))
			{
				throw new FormatException("'" + token + "' expected in formula: " + text);
			}
		}

		/// <summary>
		/// A doubled quote inside the text stands for one quote: 'it''s' gives it's. Reaching the
		/// end without a closing quote throws.
		/// </summary>
		private string ParseString(char quote)
		{
			pos++;
			StringBuilder sb = new StringBuilder();
			while (pos < text.Length)
			{
				char c = text[pos++];
				if (c == quote)
				{
					if (pos < text.Length && text[pos] == quote)
					{
						sb.Append(quote);
						pos++;
						continue;
					}
					return sb.ToString();
				}
				sb.Append(c);
			}
			throw new FormatException("Unterminated text in formula: " + text);
		}

		/// <summary>
		/// "()" gives no arguments. Commas and semicolons both separate arguments, and each
		/// argument is a full expression.
		/// </summary>
		private List<object> ParseArguments()
		{
			List<object> args = new List<object>();
			if (Accept(")"))
			{
				return args;
			}
			do
			{
				args.Add(ParseOr());
			}
			while (Accept(",") || Accept(";"));
			Expect(")");
			return args;
		}

		/// <summary>
		/// Every argument is already evaluated at this point. IF therefore returns one branch, but
		/// an error in the branch not taken still throws; without a third argument, a false IF
		/// gives "".
		/// </summary>
		private object CallFunction(string name, List<object> args)
		{
			List<object> values;
			switch (name)
			{
				case "IF":
					return ToBool(Arg(args, 0)) ? Arg(args, 1) : (args.Count > 2 ? args[2] : "");
				case "AND":
					return args.All(ToBool);
				case "OR":
					return args.Any(ToBool);
				case "NOT":
					return !ToBool(Arg(args, 0));
				case "ROUND":
					// Rounds half away from zero: ROUND(2.5) gives 3, ROUND(-2.5) gives -3, and
					// ROUND(3.14159, 2) gives 3.14.
					return Math.Round(ToNumber(Arg(args, 0)), Digits(args), MidpointRounding.AwayFromZero);
				case "ROUNDUP":
					return RoundWith(ToNumber(Arg(args, 0)), Digits(args), Math.Ceiling);
				case "ROUNDDOWN":
					return RoundWith(ToNumber(Arg(args, 0)), Digits(args), Math.Floor);
				case "FLOOR":
					return Math.Floor(ToNumber(Arg(args, 0)));
				case "CEILING":
					return Math.Ceiling(ToNumber(Arg(args, 0)));
				case "INT":
					// INT truncates toward zero: INT(-2.7) gives -2, whereas FLOOR gives -3.
					return Math.Truncate(ToNumber(Arg(args, 0)));
				case "ABS":
					return Math.Abs(ToNumber(Arg(args, 0)));
				case "SUM":
					// SUM counts non-numeric items as 0, while MIN, MAX and AVG drop them through
					// Numbers and give 0 when nothing is left.
					return Flatten(args).Sum(v => ToNumber(v));
				case "MIN":
					values = Numbers(args);
					return values.Count == 0 ? 0d : values.Min(v => (double)v);
				case "MAX":
					values = Numbers(args);
					return values.Count == 0 ? 0d : values.Max(v => (double)v);
				case "AVG":
				case "AVERAGE":
					values = Numbers(args);
					return values.Count == 0 ? 0d : values.Average(v => (double)v);
				case "COUNT":
					// COUNT counts every non-blank item, numeric or not.
					return (double)Flatten(args).Count(v => !IsEmpty(v));
				case "LEN":
					return (double)ToText(Arg(args, 0)).Length;
				case "CONCAT":
					return string.Concat(args.Select(ToText));
				case "UPPER":
					return ToText(Arg(args, 0)).ToUpperInvariant();
				case "LOWER":
					return ToText(Arg(args, 0)).ToLowerInvariant();
				case "TRIM":
					return ToText(Arg(args, 0)).Trim();
				case "LEFT":
					// The count is clamped to the text length, and a negative count gives "":
					// LEFT("abc", 5) gives "abc" and RIGHT("abc", -1) gives "".
					return Substring(ToText(Arg(args, 0)), 0, (int)ToNumber(Arg(args, 1)));
				case "RIGHT":
					string s = ToText(Arg(args, 0));
					int count = Math.Min(s.Length, Math.Max(0, (int)ToNumber(Arg(args, 1))));
					return s.Substring(s.Length - count);
				case "ISEMPTY":
					return IsEmpty(Arg(args, 0)) || (Arg(args, 0) is List<object> && ((List<object>)Arg(args, 0)).Count == 0);
				case "TODAY":
					// Without useDateTime this is today at midnight; with it, TODAY equals NOW.
					return useDateTime ? DateTime.Now : DateTime.Today;
				case "NOW":
					return DateTime.Now;
				case "DATE":
					// Three arguments are truncated to year, month and day, and an impossible
					// combination throws from the DateTime constructor. With fewer arguments, the
					// first one is read as a date.
					if (args.Count >= 3)
					{
						return new DateTime((int)ToNumber(args[0]), (int)ToNumber(args[1]), (int)ToNumber(args[2]));
					}
					return DateArg(args, 0);
				case "YEAR":
					return (double)DateArg(args, 0).Year;
				case "MONTH":
					return (double)DateArg(args, 0).Month;
				case "DAY":
					return (double)DateArg(args, 0).Day;
				case "ADDDAYS":
					return DateArg(args, 0).AddDays(ToNumber(Arg(args, 1)));
				case "ADDMONTHS":
					return DateArg(args, 0).AddMonths((int)ToNumber(Arg(args, 1)));
				case "DAYS":
					// The first date minus the second, in fractional days, so swapping the
					// arguments flips the sign.
					return (DateArg(args, 0) - DateArg(args, 1)).TotalDays;
				default:
					throw new FormatException("Unknown function '" + name + "' in formula: " + text);
			}
		}

		private static object Arg(List<object> args, int index)
		{
			if (index >= args.Count)
			{
				throw new FormatException("Missing argument " + (index + 1));
			}
			return args[index];
		}

		private static DateTime DateArg(List<object> args, int index)
		{
			DateTime date;
			if (!TryDate(Arg(args, index), out date))
			{
				throw new FormatException("Argument " + (index + 1) + " is not a date");
			}
			return date;
		}

		/// <summary>
		/// Clamps the digits to 0..15, the range Math.Round accepts for double. Negative digits
		/// become 0, so ROUND(1234, -2) gives 1234.
		/// </summary>
		private static int Digits(List<object> args)
		{
			return args.Count > 1 ? Math.Max(0, Math.Min(15, (int)ToNumber(args[1]))) : 0;
		}

		/// <summary>
		/// Scales the absolute value by 10^digits in decimal. The decimal product of 0.29 and 100
		/// is exactly 29, so ROUNDDOWN(0.29, 2) stays 0.29, where the double product
		/// 28.999999999999996 would floor to 28. The sign is applied after rounding, so
		/// ROUNDUP(-1.21, 1) gives -1.3 and ROUNDDOWN(-1.27, 1) gives -1.2.
		/// </summary>
		private static double RoundWith(double value, int digits, Func<double, double> round)
		{
			double factor = Math.Pow(10, digits);
			// This double product is kept when the decimal conversion throws OverflowException.
			double scaled = Math.Abs(value) * factor;
			try
			{
				scaled = (double)((decimal)Math.Abs(value) * (decimal)factor);
			}
			catch (OverflowException)
			{
			}
			return (value < 0 ? -round(scaled) : round(scaled)) / factor;
		}

		/// <summary>
		/// Returns boxed doubles only, so the (double) casts in MIN, MAX and AVG always succeed.
		/// </summary>
		private static List<object> Numbers(List<object> args)
		{
			List<object> result = new List<object>();
			foreach (object value in Flatten(args))
			{
				double n;
				if (TryNumber(value, out n))
				{
					result.Add(n);
				}
			}
			return result;
		}

		private static string Substring(string s, int start, int length)
		{
			length = Math.Max(0, Math.Min(length, s.Length - start));
			return s.Substring(start, length);
		}

		#endregion parser
	}
}
