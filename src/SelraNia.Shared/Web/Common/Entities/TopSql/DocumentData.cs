using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class DocumentData
	{
		public List<TopSql.DocumentItem> DocumentItems { get; set; }
	}
}
