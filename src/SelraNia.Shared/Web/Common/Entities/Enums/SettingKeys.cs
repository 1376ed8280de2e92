namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// Keys of the server settings (ABSettings.SettingKey) the admin console reads by name.
	public enum SettingKeys
	{
		DefaultClientType,
	}
}
