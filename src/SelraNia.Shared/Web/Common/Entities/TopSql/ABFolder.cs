using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class ABFolder
	{
		public long FolderID { get; set; }
		public string Name { get; set; }
		public long? ParentFolderID { get; set; }
		public long PrincipalID { get; set; }
		public int TStamp { get; set; }
	}
}
