namespace SelraNia.Common.Types
{
	/// <summary>Folders with fixed ids: Archive, the archived actions folder (101, as the meeting logic checks it).</summary>
	public enum FolderEmumType
	{
		Archive = 101,
	}
}
