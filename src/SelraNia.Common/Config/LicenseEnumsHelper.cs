using SelraNia.Common.Types;

namespace SelraNia.Common.Config
{
	/// <summary>Names of the licence file's sections and settings (sections upper case, as "USERS", "COMPANY").</summary>
	public static class LicenseEnumsHelper
	{
		public static string SectionToString(LicenseSectionsEnum section)
		{
			return section.ToString().ToUpperInvariant();
		}

		public static string SettingToString(LicenseSettingsEnum setting)
		{
			return setting.ToString();
		}
	}
}
