namespace SelraNia.Common.Types
{
	public enum SystemSettingsKey
	{
	}
}
