/*
 * Maps ABTemplateFavorite rows, one per TemplateID and PrincipalID pair; each row holds nothing
 * but that pair.
 */
using System;
using System.Collections.Generic;
using NPoco;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	[TableName("ABTemplateFavorite")]
	[PrimaryKey("TemplateID,PrincipalID", AutoIncrement = false)]
	public class ABTemplateFavorite
	{
		public long PrincipalID { get; set; }
		public long TemplateID { get; set; }
	}
}
