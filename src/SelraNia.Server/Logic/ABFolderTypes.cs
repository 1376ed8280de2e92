namespace SelraNia.Server.Logic
{
	/// <summary>
	/// The system folders of ABDocPrincipals.FolderID: the action box every item starts in (100) and the archive (101),
	/// as the grid's archive filter reads them.
	/// </summary>
	public enum ABFolderTypes
	{
		FT_ActionBox = 100,
		FT_Archive = 101
	}
}
