/*
 * NPoco mapping of ABFolders: a principal's named folder, optionally nested under a parent folder,
 * with a generated FolderID and a TStamp.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABFolders")]
	[PrimaryKey("FolderID")]
	public class ABFolder
	{
		public long FolderID { get; set; }
		public string Name { get; set; }
		public long? ParentFolderID { get; set; }
		public long PrincipalID { get; set; }
		public int TStamp { get; set; }
	}
}
