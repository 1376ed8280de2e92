namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum TemplateFieldDataTypeEnum
	{
		DATE,
		DECIMAL,
		INTEGER,
		MIXED,
		MULTIPLELIST,
		STRING,
		TEXTLIST,
	}
}
