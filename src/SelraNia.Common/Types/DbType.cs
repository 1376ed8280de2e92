namespace SelraNia.Common.Types
{
	/// <summary>
	/// The codes of a custom field's data type (ABFields.DataType, CDocDataSet.CustomFields.FieldDataType) as the
	/// converters switch on them: 1 int, 2 date, 3 float, 4 string, 5 lookup, 6 multi-lookup (ids as a string),
	/// 7 multi-user (ids as a string).
	/// </summary>
	public static class DbType
	{
		public const int Int = 1;
		public const int Date = 2;
		public const int Double = 3;
		public const int String = 4;
		public const int DropDown = 5;
		public const int Bool = 6;
		public const int Admin = 7;
	}
}
