/*
 * Null-tolerant static helpers: membership tests, a joiner for log text, a lenient parser for
 * number lists, a strict hex decoder, and a reader that takes IDs from an EntityIDDataSet.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Utilities
{
	/// <summary>Conversions between arrays, comma separated lists and hex strings.</summary>
	public static class UtilitiesFormat
	{
		/// <summary>
		/// Array.IndexOf compares with the element type's default equality; a null array counts as
		/// not containing the value.
		/// </summary>
		public static bool ArrayContains<T>(T[] array, T value)
		{
			return array != null && Array.IndexOf(array, value) >= 0;
		}

		public static bool ArrayContains<T>(IEnumerable<T> items, T value)
		{
			if (items == null)
			{
				return false;
			}
			foreach (T item in items)
			{
				if (EqualityComparer<T>.Default.Equals(item, value))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>"a, b, c" (for log texts); "null" for null.</summary>
		public static string ArrayToString(this System.Collections.IEnumerable items)
		{
			if (items == null)
			{
				return "null";
			}
			StringBuilder sb = new StringBuilder();
			foreach (object item in items)
			{
				if (sb.Length > 0)
				{
					sb.Append(", ");
				}
				// The invariant culture formats numbers the same whatever the thread's culture.
				sb.Append(item == null ? "null" : Convert.ToString(item, CultureInfo.InvariantCulture));
			}
			return sb.ToString();
		}

		/// <summary>"1,2, 3" to { 1, 2, 3 }; null or empty gives an empty array; entries that are not numbers are skipped.</summary>
		public static long[] CommaSeperatedLongsToArray(string list)
		{
			if (string.IsNullOrEmpty(list))
			{
				return new long[0];
			}
			List<long> result = new List<long>();
			// Semicolons separate entries too, and empty entries are dropped, so "1,,2;3" gives {
			// 1, 2, 3 }.
			foreach (string part in list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				long value;
				// Numbers out of long range fail TryParse and are skipped like text, so no
				// overflow exception escapes.
				if (long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
				{
					result.Add(value);
				}
			}
			return result.ToArray();
		}

		public static byte[] HexToBytes(string hex)
		{
			if (hex == null)
			{
				throw new ArgumentNullException("hex");
			}
			hex = hex.Trim();
			if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				hex = hex.Substring(2);
			}
			// Checked after the 0x prefix is removed, so "0xABC" leaves three digits and throws.
			if (hex.Length % 2 != 0)
			{
				throw new FormatException("A hex string has an even number of digits.");
			}
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				// byte.Parse throws FormatException on a pair that is not hex, e.g. "ZZ".
				bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			}
			return bytes;
		}

		/// <summary>The IDs of an EntityIDDataSet (its first table's first column).</summary>
		public static long[] ConvertEntityIDDSToLong(EntityIDDataSet ds)
		{
			if (ds == null || ds.Tables.Count == 0)
			{
				return new long[0];
			}
			DataTable table = ds.Tables[0];
			List<long> ids = new List<long>(table.Rows.Count);
			foreach (DataRow row in table.Rows)
			{
				// Deleted rows are skipped because reading their values throws, and null IDs are
				// skipped rather than read as zero.
				if (row.RowState != DataRowState.Deleted && !row.IsNull(0))
				{
					ids.Add(Convert.ToInt64(row[0], CultureInfo.InvariantCulture));
				}
			}
			return ids.ToArray();
		}
	}
}
