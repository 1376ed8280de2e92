namespace SelraNia.Common.Entities
{
	/// <summary>A folder as the folder lists and the client exchange it.</summary>
	public class FolderItem
	{
		public long FolderID { get; set; }
		public string Name { get; set; }
		public long ParentFolderID { get; set; }
		public long PrincipalID { get; set; }
	}
}
