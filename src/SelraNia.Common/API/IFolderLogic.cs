/*
 * Declares folder operations. CreateFolder has two forms: one returns a Folder made from a parent
 * and a name, the other takes explicit folder and user IDs and returns a long.
 */
using System.Collections.Generic;
using SelraNia.Common.Entities;

namespace SelraNia.Common.API
{
	public interface IFolderLogic
	{
		Folder CreateFolder(long parentFolderID, string name);
		long CreateFolder(long folderID, long userID, long parentFolderID, string folderName);
		bool DeleteFolder(long userID, long folderID);
		List<Folder> GetSubFolders(long folderID);
		List<FolderItem> GetUserFolders(long userID, bool filterEmpty = false);
		bool MoveToFolder(long userID, List<long> docIDs, long folderID, long oldFolderID);
	}
}
