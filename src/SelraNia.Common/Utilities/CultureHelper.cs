using System;
using System.Globalization;
using System.Threading;
using SelraNia.Common.Entities;

namespace SelraNia.Common.Utilities
{
	/// <summary>The culture a principal works in: its interface language, with its own date format.</summary>
	public static class CultureHelper
	{
		/// <summary>Digits kept after the decimal point unless increased precision is asked for.</summary>
		public const int DefaultDecimalDigits = 2;

		public static CultureInfo CreatePrincipalCulture(Principal principal)
		{
			if (principal == null)
			{
				return (CultureInfo)CultureInfo.CurrentCulture.Clone();
			}
			return CreatePrincipalCulture(principal.Interface, principal.DateFormat);
		}

		/// <summary>cultureName (e.g. "he-IL"; the invariant culture when unknown) with dateFormat as its short date pattern.</summary>
		public static CultureInfo CreatePrincipalCulture(string cultureName, string dateFormat)
		{
			CultureInfo culture;
			try
			{
				culture = string.IsNullOrEmpty(cultureName)
					? (CultureInfo)CultureInfo.CurrentCulture.Clone()
					: new CultureInfo(cultureName.Trim());
			}
			catch (ArgumentException)
			{
				culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
			}
			if (culture.IsNeutralCulture)
			{
				culture = CultureInfo.CreateSpecificCulture(culture.Name);
			}
			if (!string.IsNullOrEmpty(dateFormat))
			{
				try
				{
					culture.DateTimeFormat.ShortDatePattern = dateFormat;
				}
				catch (ArgumentException)
				{
				}
			}
			return culture;
		}

		public static void SetCurrentCulture(Principal principal)
		{
			SetCurrentCulture(principal, true);
		}

		/// <summary>Sets the thread's culture and UI culture to the principal's; limitPrecision keeps DefaultDecimalDigits decimals.</summary>
		public static void SetCurrentCulture(Principal principal, bool limitPrecision)
		{
			CultureInfo culture = CreatePrincipalCulture(principal);
			if (limitPrecision && !culture.IsReadOnly)
			{
				culture.NumberFormat.NumberDecimalDigits = DefaultDecimalDigits;
			}
			Thread.CurrentThread.CurrentCulture = culture;
			Thread.CurrentThread.CurrentUICulture = culture;
		}
	}
}
