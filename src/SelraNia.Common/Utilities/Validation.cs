using System;
using System.Globalization;
using System.Text.RegularExpressions;
using SelraNia.Common.Logging;

namespace SelraNia.Common.Utilities
{
	/// <summary>Checks of values the clients send: changed data set values, lengths, field default values.</summary>
	public static class Validation
	{
		private static readonly Regex DateDefault = new Regex(@"^\s*(today|now)?\s*(?<days>[+-]?\s*\d+)?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

		/// <summary>Equal values, null and DBNull counting as equal to each other.</summary>
		public static bool IsEqual(object current, object original)
		{
			bool currentNull = current == null || current is DBNull;
			bool originalNull = original == null || original is DBNull;
			if (currentNull || originalNull)
			{
				return currentNull && originalNull;
			}
			return current.Equals(original) || string.Equals(Convert.ToString(current, CultureInfo.InvariantCulture), Convert.ToString(original, CultureInfo.InvariantCulture), StringComparison.Ordinal);
		}

		/// <summary>Equal values, a null or DBNull counting as nullValue.</summary>
		public static bool IsEqual(object current, object original, object nullValue)
		{
			if (current == null || current is DBNull)
			{
				current = nullValue;
			}
			if (original == null || original is DBNull)
			{
				original = nullValue;
			}
			return IsEqual(current, original);
		}

		/// <summary>Throws when value is longer than maxLength characters.</summary>
		public static void CheckExceedMaxLength(string value, int maxLength, string name)
		{
			if (value != null && value.Length > maxLength)
			{
				throw new LogicException(string.Format(CultureInfo.InvariantCulture, "{0} is longer than {1} characters.", name, maxLength), ServerErrorCodes.InvalidData);
			}
		}

		/// <summary>A boolean field's default: "true"/"false" or "1"/"0".</summary>
		public static bool ValidateBoolFieldDefaultValue(string value)
		{
			string trimmed = (value ?? string.Empty).Trim();
			bool result;
			if (bool.TryParse(trimmed, out result))
			{
				return result;
			}
			if (trimmed == "1")
			{
				return true;
			}
			if (trimmed == "0")
			{
				return false;
			}
			throw new LogicException("Invalid default value for a boolean field: " + value, ServerErrorCodes.InvalidData);
		}

		/// <summary>
		/// A date field's default, as days from the day the value is set: "0", "+3", "-1", "Today", "Today+7".
		/// Returns the number of days.
		/// </summary>
		public static int ValidateDateFieldDefaultValue(string value)
		{
			Match match = DateDefault.Match(value ?? string.Empty);
			if (!match.Success || (value ?? string.Empty).Trim().Length == 0)
			{
				throw new LogicException("Invalid default value for a date field: " + value, ServerErrorCodes.InvalidData);
			}
			Group days = match.Groups["days"];
			if (!days.Success)
			{
				return 0;
			}
			int result;
			if (!int.TryParse(days.Value.Replace(" ", string.Empty), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result))
			{
				throw new LogicException("Invalid default value for a date field: " + value, ServerErrorCodes.InvalidData);
			}
			return result;
		}
	}
}
