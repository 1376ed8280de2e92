namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// A field's data type as the int the database keeps in ABFields.DataType (the queries: 4 string, 5 lookup, 6 multi lookup).
	public static class DataTypeEnum
	{
		public const int Text = 4;
		public const int DB_LOOKUP = 5;
		public const int DB_MULTI_LOOKUP = 6;
		// no query here shows the boolean type's number
		public const int DB_BOOLEAN = 8;
	}
}
