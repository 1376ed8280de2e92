namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// Data types of grid columns (GridColumn.DataType, an int), the field data type codes: an ID is an int (1).
	public static class enumDataTypes
	{
		public const int ID = 1;
	}
}
