using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelraNia.Common.Helpers
{
	public static class CustomFieldHelper
	{
		/// <summary>The IDs of a multi-value field's value ("12,15,18"); entries that are not numbers are skipped.</summary>
		public static long[] ParseCSVString(string value)
		{
			List<long> ids = new List<long>();
			if (string.IsNullOrEmpty(value))
			{
				return ids.ToArray();
			}
			foreach (string part in value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				long id;
				if (long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
				{
					ids.Add(id);
				}
			}
			return ids.ToArray();
		}
	}
}
