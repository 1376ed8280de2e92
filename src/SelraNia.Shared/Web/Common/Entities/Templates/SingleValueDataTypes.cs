namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	// Single-value lookup kinds of a field; 5 is lookup as ABFields.DataType holds it.
	public enum SingleValueDataTypes
	{
		Lookup = 5,
		LookupText,
	}
}
