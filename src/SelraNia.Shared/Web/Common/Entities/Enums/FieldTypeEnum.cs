namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum FieldTypeEnum
	{
		LookupQuery,
		LookupValue,
		User,
	}
}
