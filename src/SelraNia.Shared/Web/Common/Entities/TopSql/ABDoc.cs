/*
 * NPoco mapping of ABDocs, keyed by DocID, carrying only the optional actual work duration.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABDocs")]
	[PrimaryKey("DocID")]
	public class ABDoc
	{
		public double? ActualWorkDuration { get; set; }
	}
}
