/*
 * NPoco mapping of ABDocPrincipals: a document as one principal has it, in a folder, with optional
 * user status and work duration; both ids form the key.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABDocPrincipals")]
	[PrimaryKey("DocID,PrincipalID", AutoIncrement = false)]
	public class ABDocPrincipal
	{
		public double? ActualWorkDuration { get; set; }
		public long DocID { get; set; }
		public long FolderID { get; set; }
		public long PrincipalID { get; set; }
		public int? UserStatus { get; set; }
	}
}
