using System;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>A folder of a principal (its ABFolders record).</summary>
	public class Folder : Entity
	{
		/// <summary>Folder IDs below this one are the built-in folders (100 = inbox, 101 = recycle bin, ...).</summary>
		public const long FirstUserFolderID = 1000L;

		public Folder(FolderDataSet data) : base(data)
		{
		}

		public static bool IsSystemFolder(long folderID)
		{
			return folderID > 0 && folderID < FirstUserFolderID;
		}

		public string Name { get { return Get("Name", string.Empty); } set { Set("Name", value); } }
		public long ParentFolder { get { return Get("ParentFolderID", 0L); } set { Set("ParentFolderID", value); } }
		public long PrincipalID { get { return Get("PrincipalID", 0L); } set { Set("PrincipalID", value); } }
	}
}
