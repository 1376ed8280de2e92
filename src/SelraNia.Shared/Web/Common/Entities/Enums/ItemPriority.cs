namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ItemPriority
	{
		High,
		Low,
		Medium,
	}
}
