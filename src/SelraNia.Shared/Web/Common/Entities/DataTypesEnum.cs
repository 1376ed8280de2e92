namespace SelraNia.Shared.Web.Common.Entities
{
	public enum DataTypesEnum
	{
		LookupForeignKey,
		LookupForeignKeyNoCache,
	}
}
