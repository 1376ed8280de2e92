namespace SelraNia.Shared.Web.Common.Entities
{
	public enum ItemAccessRight
	{
		Update,
	}
}
