namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	public enum DocTypes
	{
		// ABDocs.DocType as the SQL and code hold it: a view's 0 filters nothing (GridLogic's "DocType != 0"),
		// Task 1 and Meeting 2 as DocTypeEnum. The others have no known stored code.
		ALL = 0,
		/// <summary>
		/// ALL and All are the same 0, so ToString of 0 may give either name.
		/// </summary>
		All = 0,
		Task = 1,
		Meeting = 2,
		Documents = 3,
		ITEM = 4,
		MeetingDocument = 5,
		MeetingItem = 6,
		NEED = 7,
	}
}
