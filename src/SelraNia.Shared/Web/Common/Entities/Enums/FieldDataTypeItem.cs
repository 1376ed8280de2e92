namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// Field data types as the int of ABFields.DataType; the queries show users as 7.
	public static class FieldDataTypeItem
	{
		public const int User = 7;
	}
}
