namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum FieldTypeEnum
	{
		// ABFields.DataType codes: 5 lookup, 6 multi-lookup, 7 multi-user (compared with field.DataType).
		LookupQuery = 6,
		LookupValue = 5,
		User = 7,
	}
}
