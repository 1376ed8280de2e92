namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum DataType
	{
		// ABFields.DataType codes where the callers compare them: 1 yes/no, 2 date, 5 lookup, 6 multi-lookup, 7 users.
		// BOOLEAN, INT, LINK, RichText and TEXT keep their values: no stored value is known for them.
		BOOLEAN = 0,
		/// <summary>
		/// DATE and Date are both 2, and 5 and 6 have three names each; ToString may give any of
		/// them.
		/// </summary>
		DATE = 2,
		Date = 2,
		INT = 3,
		LINK = 4,
		MULTI_SELECT = 6,
		MultiSelect = 6,
		Participant = 7,
		RichText = 8,
		SINGLE_SELECT = 5,
		SingleSelect = 5,
		SysPickList = 5,
		SysPickListMultiSelect = 6,
		TEXT = 13,
		YesNo = 1,
	}
}
