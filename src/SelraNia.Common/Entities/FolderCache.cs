/*
 * Gives access to Folder entities by ID, by ID array or by ID data set through one shared
 * EntityCacheWrapper, which builds each Folder from its loaded FolderDataSet; the refresh flag is
 * passed straight to the wrapper.
 */
using System.Collections.Generic;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>The Folder entities, read through the entity reader and cached.</summary>
	public static class FolderCache
	{
		public static readonly EntityCacheWrapper<FolderDataSet, Folder> Wrapper = new EntityCacheWrapper<FolderDataSet, Folder>(typeof(FolderCache), d => new Folder(d));

		public static Folder GetFolder(long id, bool refresh = false)
		{
			return Wrapper.Get(id, refresh);
		}

		public static List<Folder> GetFolders(long[] ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}

		public static List<Folder> GetFolders(EntityIDDataSet ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}
	}
}
