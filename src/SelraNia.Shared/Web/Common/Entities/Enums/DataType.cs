namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum DataType
	{
		BOOLEAN,
		DATE,
		Date,
		INT,
		LINK,
		MULTI_SELECT,
		MultiSelect,
		Participant,
		RichText,
		SINGLE_SELECT,
		SingleSelect,
		SysPickList,
		SysPickListMultiSelect,
		TEXT,
		YesNo,
	}
}
