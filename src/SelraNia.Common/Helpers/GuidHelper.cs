using System;

namespace SelraNia.Common.Helpers
{
	public static class GuidHelper
	{
		/// <summary>A new unique reference (a GUID without braces or dashes, upper case).</summary>
		public static string CreateReference()
		{
			return Guid.NewGuid().ToString("N").ToUpperInvariant();
		}
	}
}
