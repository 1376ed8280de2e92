namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum ColumnInternalEnum
	{
		// The SubItems column's FieldID, as ReportsModal makes it.
		SubItems = -1,
	}
}
