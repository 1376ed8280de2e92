using System.Data;
using SelraNia.Common.Entities;

namespace SelraNia.Server.Logic
{
	/// <summary>The shorter forms of DocLogic members that some parts call.</summary>
	public partial class DocLogic
	{
		/// <summary>Adds the child to the parent as a new item's parent link: no existence check, nothing copied from the parent.</summary>
		public Doc AddToParent(long parentID, long childID)
		{
			return AddToParent(parentID, childID, false, false);
		}

		public Doc AddToParent(long parentID, long childID, bool checkIfExists, bool copyFromParent, bool addParentActivity)
		{
			return AddToParent(parentID, childID, checkIfExists, copyFromParent, addParentActivity, true, true);
		}

		private long FindFolderID(long principalID, string fullPath, bool createIfNotFound)
		{
			return FindFolderID(principalID, fullPath, createIfNotFound, -1);
		}

		private bool IsTableDirty(DataTable table)
		{
			return IsTableDirty(table, 0);
		}
	}
}
