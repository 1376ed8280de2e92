/*
 * Maps ABSolutionRights rows: one principal's integer right on one solution, keyed by both ids
 * with auto-increment off.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABSolutionRights")]
	[PrimaryKey("SolutionID,PrincipalID", AutoIncrement = false)]
	public class ABSolutionRight
	{
		public int AccessRight { get; set; }
		public long PrincipalID { get; set; }
		public long SolutionID { get; set; }
	}
}
