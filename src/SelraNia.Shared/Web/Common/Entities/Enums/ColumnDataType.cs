namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// Data types of grid columns (GridColumn.DataType, an int), the field data type codes: 3 number
	// (ExcelExportAspose tests DataType == 3 where ExcelExport tests NumberColumn).
	public static class ColumnDataType
	{
		/// <summary>
		/// A const int, so it compares with int data types without a cast.
		/// </summary>
		public const int NumberColumn = 3;
	}
}
