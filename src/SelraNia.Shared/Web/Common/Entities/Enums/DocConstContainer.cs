namespace SelraNia.Shared.Web.Common.Entities.Enums
{
	// Doc and folder ids with a fixed meaning: 100 the inbox folder (InboxFolderID), -1 no doc / no lookup value selected.
	public enum DocConstContainer
	{
		INBOX_FOLDER = 100,
		NA = -1,
		SELECTING_NONE = -1,
	}
}
