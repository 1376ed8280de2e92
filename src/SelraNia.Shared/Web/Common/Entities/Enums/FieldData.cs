namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// A field's data type as ABFields.DataType holds it: 5 lookup, 6 multi-lookup (the template's lookup lists); Lookup, a lookup of ids outside the template, gets a code of its own.
	public enum FieldData
	{
		Lookup = 100,
		TemplateLookup = 5,
		TemplateMultiLookup = 6,
	}
}
