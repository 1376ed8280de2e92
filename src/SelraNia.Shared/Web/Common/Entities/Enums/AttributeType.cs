namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// A field's kind as ABFields.DataType holds it: 5 lookup, 6 multi-lookup (list of values); Calculated gets a code of its own.
	public enum AttributeType
	{
		Lookup = 5,
		ListofValues = 6,
		Calculated = 100,
	}
}
