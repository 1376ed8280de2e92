namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum TemplateFieldDataTypeEnum
	{
		// ABFields.DataType codes, as DocLogic.3's switch reads each kind's value.
		DATE = 2,
		DECIMAL = 3,
		INTEGER = 1,
		MIXED = 5,
		MULTIPLELIST = 6,
		STRING = 4,
		// TEXTLIST: no stored number is known; a string-valued code the switch doesn't otherwise name (7, kept as text).
		TEXTLIST = 7,
	}
}
