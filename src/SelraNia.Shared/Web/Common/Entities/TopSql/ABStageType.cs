/*
 * Maps ABStageTypes rows linking a StageID to a TemplateID, keyed by both together.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABStageTypes")]
	[PrimaryKey("StageID,TemplateID", AutoIncrement = false)]
	public class ABStageType
	{
		public long StageID { get; set; }
		public long TemplateID { get; set; }
	}
}
