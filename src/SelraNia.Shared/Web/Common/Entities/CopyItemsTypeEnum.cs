namespace SelraNia.Shared.Web.Common.Entities
{
	public enum CopyItemsTypeEnum
	{
		CopyAll,
		None,
	}
}
