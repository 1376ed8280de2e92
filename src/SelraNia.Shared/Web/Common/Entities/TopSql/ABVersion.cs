/*
 * Maps ABVersions rows keyed by a generated VersionID, holding a four-part Major, Minor, Build and
 * Revision number.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABVersions")]
	[PrimaryKey("VersionID")]
	public class ABVersion
	{
		public int Build { get; set; }
		public int Major { get; set; }
		public int Minor { get; set; }
		public int Revision { get; set; }
		public long VersionID { get; set; }
	}
}
