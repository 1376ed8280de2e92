using System;
using System.Globalization;

namespace SelraNia.Common.Helpers
{
	/// <summary>Sizes in bytes as people read them.</summary>
	public static class BytesHelper
	{
		private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

		/// <summary>1536 gives "1.5 KB"; negative sizes keep their sign.</summary>
		public static string FormatBytes(long bytes)
		{
			double value = Math.Abs((double)bytes);
			int unit = 0;
			// Division stops at TB, so 2^50 bytes gives "1024 TB".
			while (value >= 1024 && unit < Units.Length - 1)
			{
				value /= 1024;
				unit++;
			}
			// Bytes show no decimals. Larger units show up to two, with trailing zeros dropped and
			// a dot from the invariant culture: 1048576 gives "1 MB".
			string number = unit == 0 ? value.ToString("0", CultureInfo.InvariantCulture) : value.ToString("0.##", CultureInfo.InvariantCulture);
			return (bytes < 0 ? "-" : string.Empty) + number + " " + Units[unit];
		}
	}
}
