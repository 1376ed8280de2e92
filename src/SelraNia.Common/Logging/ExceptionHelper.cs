/*
 * Guards method arguments by throwing ArgumentNullException, ArgumentException or
 * ArgumentOutOfRangeException under the parameter's name. The Empty checks let null pass, so
 * callers that must reject null as well use the NullOrEmpty forms, which run the null check first.
 */
using System;
using System.Collections;

namespace SelraNia.Common.Logging
{
	/// <summary>Argument checks that throw the matching ArgumentException.</summary>
	public static class ExceptionHelper
	{
		public static void ThrowIfArgumentNull(object value, string name)
		{
			if (value == null)
			{
				throw new ArgumentNullException(name);
			}
		}

		public static void ThrowIfArgumentEmpty(string value, string name)
		{
			// Only a zero-length string fails; whitespace such as " " passes.
			if (value != null && value.Length == 0)
			{
				throw new ArgumentException("The argument is empty.", name);
			}
		}

		public static void ThrowIfArgumentEmpty(ICollection value, string name)
		{
			if (value != null && value.Count == 0)
			{
				throw new ArgumentException("The argument is empty.", name);
			}
		}

		/// <summary>A data set is empty when none of its tables has a row.</summary>
		public static void ThrowIfArgumentEmpty(System.Data.DataSet value, string name)
		{
			if (value == null)
			{
				return;
			}
			// A data set with tables but no rows, or with no tables at all, counts as empty.
			foreach (System.Data.DataTable table in value.Tables)
			{
				if (table.Rows.Count > 0)
				{
					return;
				}
			}
			throw new ArgumentException("The argument is empty.", name);
		}

		public static void ThrowIfArgumentNullOrEmpty(string value, string name)
		{
			ThrowIfArgumentNull(value, name);
			ThrowIfArgumentEmpty(value, name);
		}

		public static void ThrowIfArgumentNullOrEmpty(ICollection value, string name)
		{
			ThrowIfArgumentNull(value, name);
			ThrowIfArgumentEmpty(value, name);
		}

		public static void ThrowIfArgumentNullOrEmpty(System.Data.DataSet value, string name)
		{
			ThrowIfArgumentNull(value, name);
			ThrowIfArgumentEmpty(value, name);
		}

		public static void ThrowIfArgumentZero(long value, string name)
		{
			// Negative values pass here; ThrowIfArgumentZeroOrNegative rejects them as well.
			if (value == 0)
			{
				// The rejected value goes into the exception as its actual value.
				throw new ArgumentOutOfRangeException(name, value, "The argument is zero.");
			}
		}

		public static void ThrowIfArgumentZeroOrNegative(long value, string name)
		{
			if (value <= 0)
			{
				throw new ArgumentOutOfRangeException(name, value, "The argument is zero or negative.");
			}
		}
	}
}
