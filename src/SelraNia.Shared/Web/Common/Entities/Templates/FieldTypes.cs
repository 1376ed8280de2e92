namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	public enum FieldTypes
	{
		// ABFields.DataType codes: 5 lookup, 6 multi-lookup.
		LookUp = 5,
		LookUpTable = 6,
		Lookup = 5,
		MultiLookup = 6,
	}
}
