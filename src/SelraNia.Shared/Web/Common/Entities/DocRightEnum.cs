namespace SelraNia.Shared.Web.Common.Entities
{
	public enum DocRightEnum
	{
		Owner,
		Read,
	}
}
