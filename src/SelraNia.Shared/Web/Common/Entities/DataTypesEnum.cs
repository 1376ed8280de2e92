namespace SelraNia.Shared.Web.Common.Entities
{
	/// <summary>
	/// Only these two DataType codes are named. Other codes have no member here.
	/// </summary>
	public enum DataTypesEnum
	{
		// ABFields.DataType codes: 5 lookup, 6 multi-lookup.
		LookupForeignKey = 5,
		LookupForeignKeyNoCache = 6,
	}
}
