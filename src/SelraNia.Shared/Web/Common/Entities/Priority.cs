namespace SelraNia.Shared.Web.Common.Entities
{
	public enum Priority
	{
		Medium,
	}
}
