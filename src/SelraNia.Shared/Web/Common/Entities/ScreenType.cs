namespace SelraNia.Shared.Web.Common.Entities
{
	// The kind of a dashboard screen (ScreenItem.Type).
	public enum ScreenType
	{
		ListView,
		Statistics,
	}
}
