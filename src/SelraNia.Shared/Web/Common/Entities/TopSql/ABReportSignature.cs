/*
 * Maps ABReportSignatures rows keyed by three caller-set columns: PrincipalID, reportID and
 * ReportIdentifyUnique.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABReportSignatures")]
	[PrimaryKey("PrincipalID,reportID,ReportIdentifyUnique", AutoIncrement = false)]
	public class ABReportSignature
	{
		public string PrecedentText { get; set; }
		public long PrincipalID { get; set; }
		public long ReportIdentifyUnique { get; set; }
		public string Subject { get; set; }
		/// <summary>
		/// The lowercase name matches the reportID entry of the key list, so renaming it means
		/// changing the key too.
		/// </summary>
		public long reportID { get; set; }
	}
}
