/*
 * Per-principal view settings keyed by ViewID and PrincipalID; with no TableName attribute, the
 * class name is the table name.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[PrimaryKey("ViewID,PrincipalID", AutoIncrement = false)]
	public class ABViewPrincipal
	{
		public bool IsFavorite { get; set; }
		public long PrincipalID { get; set; }
		public long ViewID { get; set; }
	}
}
