namespace SelraNia.Shared.Web.Common.Entities.Templates
{
	// A template field's data type; 2 is date as ABFields.DataType holds it, Numerator gets a code of its own.
	public enum eTemplateFieldDataType
	{
		Date = 2,
		Numerator = 100,
	}
}
